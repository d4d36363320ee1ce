/*
 * Exercises the desktop updater, which keeps its state in stan.json inside a working folder, saves
 * installers next to it and decides at startup whether to run one. Decide is a pure function of
 * saved state, running version, current time and two switches. Launch acts on that decision: it
 * starts the installer through a delegate, or clears, marks or keeps the state and deletes
 * leftover installers. DownloadTrustedAsync fetches only releases that pass validation and are not
 * abandoned, and keeps the file only when its hash matches. A fixed clock makes the retry window
 * testable, and the start delegate means no process ever runs.
 */
using System.Diagnostics;
using System.Net;
using System.Security.Cryptography;
using ObdeTro.Mobile.Platforms.Windows;
using static ObdeTro.Mobile.Platforms.Windows.DesktopStartupDecision;

namespace ObdeTro.Mobile.Tests;

public class DesktopUpdaterTests : TemporaryFolder
{
    /// <summary>
    /// Every time-based expectation below is measured from this instant through Clock.
    /// </summary>
    static readonly DateTimeOffset Now = new(2026, 12, 14, 10, 0, 0, TimeSpan.Zero);

    sealed class Clock : TimeProvider
    {
        public override DateTimeOffset GetUtcNow() => Now;
    }

    /// <summary>Stays readable after the response is disposed, so the test can see what was read.</summary>
    sealed class KeptStream() : MemoryStream([1, 2, 3])
    {
        protected override void Dispose(bool disposing) { }
    }

    /// <summary>
    /// Without a handler the updater gets a null HttpClient, which is enough for the tests that
    /// never download.
    /// </summary>
    DesktopUpdater Updater(HttpMessageHandler? server = null) =>
        new(server is null ? null : new HttpClient(server), Folder, new Clock());

    [Fact]
    public void StartupDecisionFollowsThePendingInstaller()
    {
        var pending = new DesktopUpdateState("2.0", AttemptVersion: "2.0", AttemptCount: 1);
        // No pending version gives Nothing; a pending version equal to the running one means it is
        // already Installed; an abandoned version gives Abandon; automatic updates off give
        // Disabled unless explicitly requested.
        Assert.Equal(Nothing, DesktopUpdater.Decide(new(), "1.0", Now, true));
        Assert.Equal(Installed, DesktopUpdater.Decide(new("1.0"), "1.0", Now, true));
        Assert.Equal(Abandon, DesktopUpdater.Decide(new("2.0", AbandonedVersion: "2.0"), "1.0", Now, true));
        Assert.Equal(Disabled, DesktopUpdater.Decide(new("2.0"), "1.0", Now, false));
        Assert.Equal(Apply, DesktopUpdater.Decide(new("2.0"), "1.0", Now, false, explicitRequest: true));
        // A third recorded attempt of the same version abandons it; 23 hours after the last
        // attempt it waits unless explicitly requested, and at 25 hours it retries, so the gap
        // lies between those two.
        Assert.Equal(Abandon, DesktopUpdater.Decide(pending with { AttemptCount = 3 }, "1.0", Now, true));
        Assert.Equal(Wait, DesktopUpdater.Decide(pending with { LastAttempt = Now.AddHours(-23) }, "1.0", Now, true));
        Assert.Equal(Apply, DesktopUpdater.Decide(pending with { LastAttempt = Now.AddHours(-23) }, "1.0", Now, true, true));
        Assert.Equal(Apply, DesktopUpdater.Decide(pending with { LastAttempt = Now.AddHours(-25) }, "1.0", Now, true));
        // A last attempt stamped in the future, as after a clock change, does not block a retry.
        Assert.Equal(Apply, DesktopUpdater.Decide(pending with { LastAttempt = Now.AddHours(1) }, "1.0", Now, true));
    }

    [Fact]
    public void PendingVersionNeedsANewerUnabandonedInstallerOnDisk()
    {
        var updater = Updater();
        updater.SaveState(new DesktopUpdateState("2.0"));
        // A pending version in state is not enough; its installer file must also exist.
        Assert.Null(updater.PendingVersion("1.0"));
        File.WriteAllText(updater.InstallerPath("2.0"), "x");
        Assert.Equal("2.0", updater.PendingVersion("1.0"));
        // When 2.0 is already running, the same version no longer counts as pending.
        Assert.Null(updater.PendingVersion("2.0"));
        updater.SaveState(new DesktopUpdateState("2.0", AbandonedVersion: "2.0"));
        Assert.Null(updater.PendingVersion("1.0"));
    }

    [Fact]
    public void LaunchRecordsTheOutcomeOfEachDecision()
    {
        var updater = Updater();
        var started = false;
        bool Start(ProcessStartInfo _) => started = true;

        updater.SaveState(new DesktopUpdateState("2.0"));
        // Automatic off with no explicit request decides Disabled: nothing starts and the pending
        // version stays saved.
        Assert.False(updater.Launch("1.0", DesktopRelaunch.Window, automatic: false, explicitRequest: false, Start));
        Assert.Equal("2.0", updater.LoadState().PendingVersion);

        updater.SaveState(new DesktopUpdateState("1.0", "AB", AttemptVersion: "1.0", AttemptCount: 2));
        File.WriteAllText(updater.InstallerPath("1.0"), "x");
        // Pending 1.0 equals the running version, so the decision is Installed: state resets to
        // empty and the leftover installer is deleted.
        Assert.False(updater.Launch("1.0", DesktopRelaunch.Window, true, false, Start));
        Assert.Equal(new DesktopUpdateState(), updater.LoadState());
        Assert.False(File.Exists(updater.InstallerPath("1.0")));

        updater.SaveState(new DesktopUpdateState("2.0", "AB", AttemptVersion: "2.0", AttemptCount: 3));
        // Three attempts already recorded mean Abandon: only the abandoned version and the attempt
        // record survive.
        Assert.False(updater.Launch("1.0", DesktopRelaunch.Window, true, false, Start));
        Assert.Equal(new DesktopUpdateState(AbandonedVersion: "2.0", AttemptVersion: "2.0", AttemptCount: 3), updater.LoadState());

        // Instalator o innej sumie SHA-256 niż zapisana nie zostaje uruchomiony.
        updater.SaveState(new DesktopUpdateState("3.0", new string('0', 64)));
        File.WriteAllText(updater.InstallerPath("3.0"), "podmieniony");
        // The decision here is Apply, but the file's hash differs from the saved one, so the
        // pending state and file are removed and the delegate never runs.
        Assert.False(updater.Launch("1.0", DesktopRelaunch.Window, true, false, Start));
        Assert.Null(updater.LoadState().PendingVersion);
        Assert.False(File.Exists(updater.InstallerPath("3.0")));
        Assert.False(started);
    }

    [Fact]
    public async Task DownloadedInstallerWithAWrongShaFails()
    {
        var server = new Server(_ => new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent([1, 2, 3]) });
        // The expected hash is of bytes 1, 2, 4 while the server sends 1, 2, 3, so verification
        // fails after the download.
        var release = DesktopReleaseClientTests.Release with { Sha256 = Convert.ToHexString(SHA256.HashData([1, 2, 4])) };

        var outcome = await Updater(server).DownloadTrustedAsync(release, "1.0", CancellationToken.None);

        Assert.Equal(DesktopUpdateOutcome.Failed, outcome);
        Assert.Equal(new Uri(release.DownloadUrl), Assert.Single(server.Requests));
        // Only the state file remains: the downloaded file is deleted and no pending version is
        // recorded.
        Assert.Equal(["stan.json"], Directory.EnumerateFiles(Folder).Select(Path.GetFileName));
        Assert.Null(Updater().LoadState().PendingVersion);
    }

    [Fact]
    public async Task InstallerOverTheSizeLimitIsNotDownloaded()
    {
        var body = new KeptStream();
        var content = new StreamContent(body);
        // The declared length is one byte over the limit while the body holds three bytes, so the
        // rejection rests on the header alone.
        content.Headers.ContentLength = DesktopUpdater.MaximumInstallerBytes + 1;
        var server = new Server(_ => new HttpResponseMessage(HttpStatusCode.OK) { Content = content });

        var outcome = await Updater(server).DownloadTrustedAsync(DesktopReleaseClientTests.Release, "1.0", CancellationToken.None);

        Assert.Equal(DesktopUpdateOutcome.Failed, outcome);
        // Position 0 proves the body was never read.
        Assert.Equal(0, body.Position);
        Assert.Equal(["stan.json"], Directory.EnumerateFiles(Folder).Select(Path.GetFileName));
    }

    [Fact]
    public async Task NothingIsDownloadedForAnOlderInvalidOrAbandonedRelease()
    {
        // The handler throws if called, so any request would fail the test; the final check also
        // confirms none was made.
        var server = new Server(_ => throw new InvalidOperationException("no request expected"));
        var updater = Updater(server);
        var release = DesktopReleaseClientTests.Release;

        // Release 2.0.1 against running 2.0.1 is UpToDate; a missing hash, plain http or an
        // abandoned version give Manual without any request.
        Assert.Equal(DesktopUpdateOutcome.UpToDate, await updater.DownloadTrustedAsync(release, "2.0.1", CancellationToken.None));
        Assert.Equal(DesktopUpdateOutcome.Manual,
            await updater.DownloadTrustedAsync(release with { Sha256 = null }, "1.0", CancellationToken.None));
        Assert.Equal(DesktopUpdateOutcome.Manual,
            await updater.DownloadTrustedAsync(release with { DownloadUrl = "http://portal.example/a.exe" }, "1.0", CancellationToken.None));
        updater.SaveState(new DesktopUpdateState(AbandonedVersion: release.Version));
        Assert.Equal(DesktopUpdateOutcome.Manual, await updater.DownloadTrustedAsync(release, "1.0", CancellationToken.None));
        Assert.Empty(server.Requests);
    }
}
