/*
 * Checks the client that asks the server for the newest desktop release. Each test feeds a canned
 * HTTP answer through the shared Server handler, which records every requested URI, and then
 * inspects what LatestAsync returns. A good JSON answer must map to the Release record below and
 * reach exactly one URL, ServerBaseUrl plus LatestPath. Any other status, a non-JSON or incomplete
 * body, a thrown request error or a cancellation must come back as null instead of an exception.
 * The static helpers for comparing version strings and vetting a release are tested without any
 * network.
 */
using System.Net;
using ObdeTro.Mobile.Platforms.Windows;

namespace ObdeTro.Mobile.Tests;

public class DesktopReleaseClientTests
{
    /// <summary>
    /// The same release as Release below, written as server JSON; the hash is just 64 identical
    /// characters, the length IsValid accepts.
    /// </summary>
    const string Answer = """{"version":"2.0.1","sha256":"AAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAA","downloadUrl":"https://portal.example/pobierz/ObdeTro-2.0.1-win-x64.exe"}""";

    /// <summary>
    /// Internal so the updater tests can reuse it and change single fields with with-expressions.
    /// </summary>
    internal static readonly DesktopRelease Release =
        new("2.0.1", new string('A', 64), "https://portal.example/pobierz/ObdeTro-2.0.1-win-x64.exe");

    [Fact]
    public async Task LatestReleaseIsAskedOfThePortal()
    {
        var server = new Server(_ => new HttpResponseMessage(HttpStatusCode.OK)
        {
            Content = new StringContent(Answer)
        });
        using var client = new DesktopReleaseClient(new HttpClient(server));

        var release = await client.LatestAsync(CancellationToken.None);

        Assert.Equal(Release, release);
        // Assert.Single also proves the client sent exactly one request, with no retry or
        // redirect.
        Assert.Equal(new Uri(AppConfig.ServerBaseUrl + DesktopReleaseClient.LatestPath), Assert.Single(server.Requests));
        Assert.True(DesktopReleaseClient.IsValid(release!));
    }

    /// <summary>
    /// A 302 carrying a valid body still gives null, so a redirect is not followed into a release,
    /// and a body of {} lacks the fields a release needs.
    /// </summary>
    [Theory]
    [InlineData(HttpStatusCode.InternalServerError, Answer)]
    [InlineData(HttpStatusCode.Found, Answer)]
    [InlineData(HttpStatusCode.OK, "<html>")]
    [InlineData(HttpStatusCode.OK, "{}")]
    public async Task NoUsableAnswerIsNoRelease(HttpStatusCode status, string body)
    {
        using var client = new DesktopReleaseClient(new HttpClient(new Server(_ =>
            new HttpResponseMessage(status) { Content = new StringContent(body) })));
        Assert.Null(await client.LatestAsync(CancellationToken.None));
    }

    [Fact]
    public async Task UnreachableServerIsNoRelease()
    {
        using var client = new DesktopReleaseClient(new HttpClient(new Server(_ => throw new HttpRequestException("offline"))));
        Assert.Null(await client.LatestAsync(CancellationToken.None));
        // A TaskCanceledException from the handler, as a timeout raises, also gives null even
        // though the caller's token was never cancelled.
        using var slow = new DesktopReleaseClient(new HttpClient(new Server(_ => throw new TaskCanceledException())));
        Assert.Null(await slow.LatestAsync(CancellationToken.None));
    }

    [Fact]
    public void VersionsCompareByNumbers()
    {
        // Parts compare as numbers, 10 against 9, so 2.10 is newer than 2.9 where a string
        // comparison would say the opposite.
        Assert.True(DesktopReleaseClient.CompareVersions("2.10", "2.9") > 0);
        Assert.True(DesktopReleaseClient.IsNewer("1.0.1", "1.0"));
        Assert.False(DesktopReleaseClient.IsNewer("1.0.0.0", "1.0"));
        Assert.False(DesktopReleaseClient.IsNewer("x.1", "1.0"));
        Assert.True(DesktopReleaseClient.IsSame("2.4", "2.4.0.0"));
        // IsSame is false even for identical strings when either side has a non-numeric part, only
        // one part, or a suffix after +.
        Assert.False(DesktopReleaseClient.IsSame("2.x", "2.x"));
        Assert.False(DesktopReleaseClient.IsSame("2", "2"));
        Assert.False(DesktopReleaseClient.IsSame("2.4.1+abc", "2.4.1+abc"));
        // An unparsable version sorts below any parsable one, so 0.1 comes out ahead of bad.
        Assert.True(DesktopReleaseClient.CompareVersions("0.1", "bad") > 0);
    }

    /// <summary>
    /// Each row changes one thing from the valid first row: plain http, another host, an .msi file,
    /// a 63-character hash, or a pre-release suffix in the version.
    /// </summary>
    [Theory]
    [InlineData("2.0.1", "https://portal.example/a.exe", 64, true)]
    [InlineData("2.0.1", "http://portal.example/a.exe", 64, false)]
    [InlineData("2.0.1", "https://evil.example/a.exe", 64, false)]
    [InlineData("2.0.1", "https://portal.example/a.msi", 64, false)]
    [InlineData("2.0.1", "https://portal.example/a.exe", 63, false)]
    [InlineData("2.0-beta", "https://portal.example/a.exe", 64, false)]
    public void OnlyAWellFormedPortalInstallerIsValid(string version, string url, int shaLength, bool valid) =>
        Assert.Equal(valid, DesktopReleaseClient.IsValid(new DesktopRelease(version, new string('f', shaLength), url)));
}
