using System.Globalization;
using System.Text.Json;

namespace ObdeTro.Mobile.Platforms.Windows;

/// <summary>Wydanie instalatora ogłoszone przez portal.</summary>
internal sealed record DesktopRelease(string Version, string? Sha256, string DownloadUrl);

/// <summary>
/// Pyta portal o najnowsze wydanie wersji komputerowej i porównuje numery wersji.
/// </summary>
sealed class DesktopReleaseClient(HttpClient client) : IDisposable
{
    internal const string LatestPath = "/api/desktop/windows/latest";
    static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>Najnowsze wydanie albo null, gdy serwer nie odpowiedział poprawnie.</summary>
    internal async Task<DesktopRelease?> LatestAsync(CancellationToken cancellationToken)
    {
        if (DesktopUpdateTestHook.Active) return DesktopUpdateTestHook.ReadRelease();
        try
        {
            using var response = await client.GetAsync(new Uri(AppConfig.ServerBaseUrl + LatestPath), cancellationToken);
            // Klient nie podąża za przekierowaniami, więc 3xx też nie jest odpowiedzią.
            if (!response.IsSuccessStatusCode) return null;
            var release = JsonSerializer.Deserialize<DesktopRelease>(
                await response.Content.ReadAsStringAsync(cancellationToken), Json);
            return release is { Version: not null, DownloadUrl: not null } ? release : null;
        }
        // Only the caller's own cancellation propagates; the client's timeout reads as no answer.
        catch (Exception error) when (error is HttpRequestException or JsonException
            || (error is OperationCanceledException && !cancellationToken.IsCancellationRequested))
        {
            return null;
        }
    }

    /// <summary>
    /// Wydanie do pobrania: poprawna wersja, 64 cyfry szesnastkowe SHA-256 i instalator .exe
    /// pod adresem https serwera.
    /// </summary>
    internal static bool IsValid(DesktopRelease release) =>
        IsSame(release.Version, release.Version)
        && release.Sha256 is { Length: 64 } && release.Sha256.All(Uri.IsHexDigit)
        && Uri.TryCreate(release.DownloadUrl, UriKind.Absolute, out Uri? uri)
        && uri.Scheme == Uri.UriSchemeHttps && AppConfig.IsServerUrl(release.DownloadUrl)
        && uri.AbsolutePath.EndsWith(".exe", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Od dwóch do czterech liczb oddzielonych kropkami; brakujące części liczą się jako 0,
    /// więc "2.4" i "2.4.0.0" to ta sama wersja.
    /// </summary>
    static int[]? Parts(string? version)
    {
        string[] parts = version?.Split('.') ?? [];
        if (parts.Length is < 2 or > 4) return null;
        var numbers = new int[4];
        for (int i = 0; i < parts.Length; i++)
        {
            if (parts[i].Length is 0 or > 9 || !parts[i].All(char.IsAsciiDigit)) return null;
            numbers[i] = int.Parse(parts[i], CultureInfo.InvariantCulture);
        }
        return numbers;
    }

    /// <summary>
    /// A malformed version sorts below every valid one, so it never counts as newer.
    /// </summary>
    internal static int CompareVersions(string? left, string? right)
    {
        int[]? a = Parts(left), b = Parts(right);
        if (a is null || b is null) return (a is null ? 0 : 1) - (b is null ? 0 : 1);
        for (int i = 0; i < a.Length; i++)
            if (a[i] != b[i]) return a[i].CompareTo(b[i]);
        return 0;
    }

    internal static bool IsNewer(string? candidate, string? running) =>
        Parts(candidate) is not null && CompareVersions(candidate, running) > 0;

    /// <summary>Ta sama wersja; fałsz, gdy któraś jest nieczytelna.</summary>
    internal static bool IsSame(string? left, string? right) =>
        Parts(left) is not null && Parts(right) is not null && CompareVersions(left, right) == 0;

    public void Dispose() => client.Dispose();
}
