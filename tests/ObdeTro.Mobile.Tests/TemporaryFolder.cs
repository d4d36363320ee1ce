namespace ObdeTro.Mobile.Tests;

/// <summary>Każdy test pisze tylko we własnym folderze tymczasowym.</summary>
public abstract class TemporaryFolder : IDisposable
{
    protected string Folder { get; } = Directory.CreateTempSubdirectory("obdetro-tests-").FullName;

    public void Dispose() => Directory.Delete(Folder, recursive: true);
}

/// <summary>Serwer wydań zastąpiony odpowiedzią podaną przez test.</summary>
sealed class Server(Func<HttpRequestMessage, HttpResponseMessage> answer) : HttpMessageHandler
{
    internal List<Uri?> Requests { get; } = [];

    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        Requests.Add(request.RequestUri);
        return Task.FromResult(answer(request));
    }
}
