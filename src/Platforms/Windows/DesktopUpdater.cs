/*
 * Keeps a newer desktop installer in a local cache folder and runs it silently at program start.
 * DownloadTrustedAsync streams a release into a .part file and checks it with Verify for size,
 * SHA-256, Authenticode signature and product version. Only after that check is the file renamed
 * and recorded as pending in a small JSON state file. At startup TryApplyAtStartup calls Launch,
 * which asks Decide whether to install, wait, drop or abandon the pending version, verifies the
 * file again offline and starts it. The state file also counts install attempts per version, and
 * Clean deletes every cached file except the state file, the log and one kept installer.
 */
using System.Security.Cryptography;
using System.Diagnostics;
using System.Text.Json;
using System.Reflection;
using System.IO;
using System.ComponentModel;

namespace ObdeTro.Mobile.Platforms.Windows;

/// <summary>Zapisany stan aktualizacji: oczekujący instalator, porzucona wersja i próby instalacji.</summary>
internal sealed record DesktopUpdateState(
    string? PendingVersion = null,
    string? PendingSha256 = null,
    string? AbandonedVersion = null,
    string? AttemptVersion = null,
    int AttemptCount = 0,
    DateTimeOffset? LastAttempt = null);

/// <summary>
/// Pobiera, weryfikuje i uruchamia oficjalny instalator desktopu.
/// SHA-256, podpis Authenticode i oczekiwana wersja muszą wszystkie się zgadzać.
/// Stan jest zapisywany atomowo.
/// </summary>
sealed class DesktopUpdater
{
    /// <summary>
    /// 400 MiB, which is 419,430,400 bytes. It is checked against the Content-Length header,
    /// against the running total while streaming, and again in Verify.
    /// </summary>
    internal const long MaximumInstallerBytes = 400L * 1024 * 1024;
    /// <summary>
    /// Used in two places. DownloadTrustedAsync refuses to download a version that has reached this
    /// count, and Decide abandons it.
    /// </summary>
    internal const int MaximumAttempts = 3;
    internal const string Publisher = "WelviRo Sp. z o. o.";
    /// <summary>
    /// Minimum gap between automatic install attempts of the same version, unless the request is
    /// explicit.
    /// </summary>
    internal static readonly TimeSpan RetryInterval = TimeSpan.FromHours(24);
    /// <summary>
    /// The overall limit covers the whole download. The stall limit applies separately to waiting
    /// for response headers and to each single read.
    /// </summary>
    internal static readonly TimeSpan DownloadTimeout = TimeSpan.FromMinutes(30), StallTimeout = TimeSpan.FromSeconds(60);
    const string StateFileName = "stan.json", LogFileName = "instalacja.log";
    readonly HttpClient? client;
    readonly TimeProvider time;
    internal string Folder { get; }
    /// <summary>
    /// Allows one download at a time. A second caller is not queued; it gets Busy straight away.
    /// </summary>
    readonly SemaphoreSlim downloadGate = new(1, 1);

    /// <summary>
    /// A null client is allowed. Launch never downloads, and DownloadAsync throws
    /// InvalidOperationException only when it needs a network source. A null folder means an
    /// "Aktualizacje" subfolder of ProfileFolder().
    /// </summary>
    internal DesktopUpdater(HttpClient? downloadClient, string? folder = null, TimeProvider? timeProvider = null)
    {
        client = downloadClient;
        time = timeProvider ?? TimeProvider.System;
        Folder = folder ?? Path.Combine(ProfileFolder(), "Aktualizacje");
    }

    /// <summary>
    /// Lokalna symulacja używa tylko testowego profilu w C:\dev.
    /// Pusta zmienna oznacza normalny tryb produkcyjny.
    /// </summary>
    internal static string ProfileFolder()
    {
        // When the variable is set, its full path must lie under the fixed development root, or
        // construction fails with InvalidOperationException. When it is unset or blank, a fixed
        // subfolder of the local application data folder is used.
        string? test = Environment.GetEnvironmentVariable("OBDETRO_DESKTOP_TEST_PROFILE");
        if (!string.IsNullOrWhiteSpace(test))
        {
            string root = Path.GetFullPath(test);
            if (!root.StartsWith(@"C:\dev\", StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Profil testowy musi znajdować się w C:\\dev.");
            return root;
        }
        return Path.Combine(Environment.GetFolderPath(
            Environment.SpecialFolder.LocalApplicationData), "WelviRo", "ObdeTro");
    }

    internal static string RunningVersion()
    {
        // Falls back to this assembly when there is no entry assembly, for example under a test
        // host. It tries the informational version first, then the file version, and finally
        // "0.0".
        Assembly assembly = Assembly.GetEntryAssembly() ?? typeof(DesktopUpdater).Assembly;
        string? version = NormalizeVersion(assembly
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion);
        return version ?? NormalizeVersion(
            assembly.GetCustomAttribute<AssemblyFileVersionAttribute>()?.Version) ?? "0.0";
    }

    static string? NormalizeVersion(string? text)
    {
        // Example: "1.4.2+abc123" is cut at '+' to "1.4.2". The text is kept only if
        // DesktopReleaseClient.IsSame accepts it compared with itself, so IsSame is used here as a
        // format check. Unparsable text becomes null.
        if (string.IsNullOrWhiteSpace(text)) return null;
        // Wersja informacyjna SDK może dopisywać identyfikator commita.
        int build = text.IndexOf('+');
        text = (build >= 0 ? text[..build] : text).Trim();
        return DesktopReleaseClient.IsSame(text, text) ? text : null;
    }

    /// <summary>
    /// The file name includes the version, so each version has its own cached installer path.
    /// Clean's keep argument is compared against paths built this way.
    /// </summary>
    internal string InstallerPath(string version) => Path.Combine(Folder,
        "ObdeTro-" + version + "-win-x64.exe");

    internal static IReadOnlyList<string> InstallerArguments(DesktopRelaunch relaunch, string logPath)
    {
        // Maps the relaunch choice to the value of the /RELAUNCH argument: Window gives "1", Tray
        // gives "2", and any other value gives "0".
        string destination = relaunch switch
        {
            DesktopRelaunch.Window => "1",
            DesktopRelaunch.Tray => "2",
            _ => "0"
        };
        return ["/VERYSILENT", "/SUPPRESSMSGBOXES", "/NORESTART",
            "/RELAUNCH=" + destination, "/LOG=" + logPath];
    }

    internal DesktopUpdateState LoadState()
    {
        try
        {
            // Missing files, files larger than 16384 bytes, unreadable files and invalid JSON all
            // produce a default, empty state. A JSON literal null produces the same empty state.
            string path = Path.Combine(Folder, StateFileName);
            var info = new FileInfo(path);
            if (info is { Exists: true, Length: <= 16384L })
                return JsonSerializer.Deserialize<DesktopUpdateState>(File.ReadAllText(path)) ?? new();
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException)
        {
        }
        return new();
    }

    internal void SaveState(DesktopUpdateState state)
    {
        // The state is written to a .tmp file and then moved over stan.json. A failure during
        // writing therefore leaves the previous state file whole. The leftover .tmp file is
        // removed by a later Clean.
        Directory.CreateDirectory(Folder);
        string path = Path.Combine(Folder, StateFileName), part = path + ".tmp";
        File.WriteAllText(part, JsonSerializer.Serialize(state));
        File.Move(part, path, overwrite: true);
    }

    /// <summary>Oczekujący instalator wskazany przez ostatnio obserwowane wydanie.</summary>
    internal string? PendingVersion(string runningVersion)
    {
        // The version counts as pending only if it is newer than the running one, is not the
        // abandoned version, and its installer file exists. The file's contents are not checked
        // here; Launch calls Verify for that.
        DesktopUpdateState state = LoadState();
        string? version = state.PendingVersion;
        if (version is null || !DesktopReleaseClient.IsNewer(version, runningVersion)
            || state.AbandonedVersion == version
            || !File.Exists(InstallerPath(version)))
            return null;
        return version;
    }

    internal void Clean(string? keep)
    {
        if (!Directory.Exists(Folder)) return;
        // Deletes leftovers such as .part files, .tmp files and installers of other versions. The
        // keep path is compared without regard to case, and must be built by InstallerPath to
        // match the enumerated path.
        foreach (string path in Directory.EnumerateFiles(Folder))
        {
            string name = Path.GetFileName(path);
            bool state = name is StateFileName or LogFileName;
            if (!state && (keep is null || !string.Equals(path, keep, StringComparison.OrdinalIgnoreCase)))
                TryDelete(path);
        }
    }

    static void TryDelete(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            // Uszkodzony cache nie może zatrzymać zwykłego działania programu.
        }
    }

    internal async Task<DesktopUpdateOutcome> DownloadTrustedAsync(
        DesktopRelease release, string runningVersion, CancellationToken cancellationToken)
    {
        // A release that is not newer also clears any obsolete pending installer, through
        // DiscardObsolete.
        if (!DesktopReleaseClient.IsNewer(release.Version, runningVersion))
        {
            DiscardObsolete(runningVersion);
            return DesktopUpdateOutcome.UpToDate;
        }
        // Test releases skip DesktopReleaseClient.IsValid, but they still need a SHA-256. Because
        // DesktopUpdateTestHook.Active is false, testRelease is false here.
        bool testRelease = DesktopUpdateTestHook.Active && DesktopUpdateTestHook.IsValidTestRelease(release);
        // Wydanie bez sumy SHA-256 wymaga ręcznej aktualizacji.
        if (release.Sha256 is null || (!testRelease && !DesktopReleaseClient.IsValid(release)))
            return DesktopUpdateOutcome.Manual;
        // A zero timeout makes this a try-acquire. The finally below releases the gate, and only a
        // call that got past this point reaches that finally.
        if (!await downloadGate.WaitAsync(0, cancellationToken))
            return DesktopUpdateOutcome.Busy;
        string part = InstallerPath(release.Version) + ".part";
        try
        {
            var state = LoadState();
            // Once a version is abandoned, or has failed MaximumAttempts installs, it is never
            // downloaded again automatically. The cache is emptied and the user is sent to a
            // manual update.
            if (state.AbandonedVersion == release.Version
                || (state.AttemptVersion == release.Version
                    && state.AttemptCount >= MaximumAttempts))
            {
                Clean(null);
                return DesktopUpdateOutcome.Manual;
            }
            string installer = InstallerPath(release.Version);
            // A cached installer is reused only when the state names the same version and hash and
            // the file still passes an offline Verify. Every other cached file is then deleted.
            if (state.PendingVersion == release.Version
                && string.Equals(state.PendingSha256, release.Sha256,
                    StringComparison.OrdinalIgnoreCase)
                && File.Exists(installer))
            {
                using FileStream? valid = Verify(installer, release.Sha256, release.Version,
                    online: false, out DesktopInstallerCheck reusable);
                if (reusable == DesktopInstallerCheck.Valid)
                {
                    Clean(installer);
                    return DesktopUpdateOutcome.Ready;
                }
            }
            // The pending entry is cleared and saved before downloading. This way, an interrupted
            // download never leaves the state pointing at a deleted or partial installer.
            Clean(null);
            state = state with { PendingVersion = null, PendingSha256 = null };
            SaveState(state);
            // Nagłówek długości nie może przekroczyć limitu; strumień jest też
            // liczony podczas zapisu.
            await DownloadAsync(release, part, testRelease, cancellationToken);
            // The online check may consult revocation information. The returned stream is disposed
            // at once, so no handle stays open when the file is moved below.
            Verify(part, release.Sha256, release.Version,
                online: true, out DesktopInstallerCheck check)?.Dispose();
            if (check != DesktopInstallerCheck.Valid)
            {
                TryDelete(part);
                return DesktopUpdateOutcome.Failed;
            }
            // The file is renamed only after it passes Verify. Attempt counters survive a
            // re-download of the same version. Example: AttemptVersion "2.1" with count 2 and
            // release "2.1" keeps count 2, while release "2.2" resets the count to 0.
            File.Move(part, installer, overwrite: true);
            SaveState(state with
            {
                PendingVersion = release.Version,
                PendingSha256 = release.Sha256.ToUpperInvariant(),
                AttemptVersion = state.AttemptVersion == release.Version ? state.AttemptVersion : null,
                AttemptCount = state.AttemptVersion == release.Version ? state.AttemptCount : 0,
                LastAttempt = state.AttemptVersion == release.Version ? state.LastAttempt : null
            });
            return DesktopUpdateOutcome.Ready;
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            TryDelete(part);
            throw;
        }
        catch (Exception error) when (error is HttpRequestException or IOException
            or UnauthorizedAccessException or InvalidDataException
            or OperationCanceledException or Win32Exception or CryptographicException
            or JsonException)
        {
            TryDelete(part);   // cache mógł zniknąć lub zostać całkowicie uszkodzony
            return DesktopUpdateOutcome.Failed;
        }
        finally { downloadGate.Release(); }
    }

    internal void DiscardObsolete(string runningVersion)
    {
        try
        {
            DesktopUpdateState state = LoadState();
            string? version = state.PendingVersion;
            // A pending version that is no longer newer is taken to be installed or superseded. If
            // nothing usable is still pending, the whole cache except state and log is removed.
            if (version is not null && !DesktopReleaseClient.IsNewer(version, runningVersion))
                SaveState(state with { PendingVersion = null, PendingSha256 = null });
            if (PendingVersion(runningVersion) is null) Clean(null);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
        }
    }

    async Task DownloadAsync(
        DesktopRelease release, string part, bool testSource, CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(Folder);
        // The overall timer is linked to the caller's token, so either one cancels the download.
        using var overall = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        overall.CancelAfter(DownloadTimeout);
        HttpResponseMessage? response = null;
        try
        {
            Stream source;
            long? length;
            // For a test source, the URL must be a file URI; its local path is opened directly.
            if (testSource)
            {
                // Pomijamy wyłącznie rzeczywiste wychodzenie do Internetu.
                source = new FileStream(new Uri(release.DownloadUrl).LocalPath,
                    FileMode.Open, FileAccess.Read, FileShare.Read, 81920, useAsync: true);
                length = source.Length;
            }
            else
            {
                if (client is null)
                    throw new InvalidOperationException("Brak klienta pobierania.");
                using (var stall = CancellationTokenSource.CreateLinkedTokenSource(overall.Token))
                {
                    stall.CancelAfter(StallTimeout);
                    // With ResponseHeadersRead the call returns once headers arrive, and the body
                    // is streamed below. The stall token limits only the wait for headers.
                    response = await client.GetAsync(new Uri(release.DownloadUrl),
                        HttpCompletionOption.ResponseHeadersRead, stall.Token);
                }
                response.EnsureSuccessStatusCode();
                length = response.Content.Headers.ContentLength;
                if (length > MaximumInstallerBytes)
                    throw new InvalidDataException("Instalator przekracza limit rozmiaru.");
                source = await response.Content.ReadAsStreamAsync(overall.Token);
            }
            await using (source)
            {
                // This repeats the size check so that a test source file, whose length comes from
                // the file itself, gets it too.
                if (length > MaximumInstallerBytes)
                    throw new InvalidDataException("Instalator przekracza limit rozmiaru.");
                await using var target = new FileStream(part, FileMode.Create, FileAccess.Write,
                    FileShare.None, 81920, useAsync: true);
                byte[] buffer = new byte[81920];
                long total = 0;
                while (true)
                {
                    int read;
                    // A new stall timer is created for each read. Any single read that makes no
                    // progress for 60 seconds cancels the download, even while the overall 30
                    // minutes have not run out.
                    using var stall = CancellationTokenSource.CreateLinkedTokenSource(overall.Token);
                    stall.CancelAfter(StallTimeout);
                    read = await source.ReadAsync(buffer.AsMemory(0, buffer.Length), stall.Token);
                    if (read == 0) break;
                    total += read;
                    // The running total is checked as well, so a missing or false Content-Length
                    // header cannot push the download past the limit.
                    if (total > MaximumInstallerBytes)
                        throw new InvalidDataException("Instalator przekracza limit rozmiaru.");
                    await target.WriteAsync(buffer.AsMemory(0, read), overall.Token);
                }
                // Example: the header promises 1000 bytes but the stream ends after 900, which
                // throws "incomplete installer". Without a header, only the size limit applies.
                if (length is not null && total != length.Value)
                    throw new InvalidDataException("Pobrano niepełny instalator.");
                await target.FlushAsync(overall.Token);
            }
        }
        finally
        {
            response?.Dispose();
        }
    }

    /// <summary>
    /// Zwraca otwarty plik wyłącznie dla w pełni zweryfikowanego instalatora.
    /// </summary>
    internal static FileStream? Verify(string path, string sha256, string version,
        bool online, out DesktopInstallerCheck result)
    {
        FileStream? stream = null;
        try
        {
            // The checks run in order, each one cheaper than the next: existence, size, hash,
            // signature, product version. Each failure disposes the stream and names the failed
            // step in result.
            if (sha256 is null || !File.Exists(path))
            {
                result = DesktopInstallerCheck.Missing;
                return null;
            }
            // FileShare.Read stops others from writing to the file while this stream is open. On
            // success, the caller owns the returned stream and keeps that lock until it disposes
            // it.
            stream = new FileStream(path, FileMode.Open, FileAccess.Read,
                FileShare.Read, 81920, FileOptions.SequentialScan);
            if (stream.Length > MaximumInstallerBytes)
            {
                result = DesktopInstallerCheck.TooLarge;
                stream.Dispose();
                return null;
            }
            string actual = Convert.ToHexString(SHA256.HashData(stream));
            if (!string.Equals(actual, sha256, StringComparison.OrdinalIgnoreCase))
            {
                result = DesktopInstallerCheck.ShaMismatch;
                stream.Dispose();
                return null;
            }
            // Hashing reads to the end of the stream, so the position is rewound before the
            // Authenticode check reads it.
            stream.Position = 0;
            result = DesktopAuthenticode.Check(stream, path, online);
            // An unsigned file is accepted only while the test hook is active.
            if (result == DesktopInstallerCheck.Unsigned && DesktopUpdateTestHook.Active)
                result = DesktopInstallerCheck.Valid;
            if (result != DesktopInstallerCheck.Valid)
            {
                stream.Dispose();
                return null;
            }
            // The product version in the file's version resource must match the expected release
            // version. A build suffix after '+' is dropped first.
            string? actualVersion = NormalizeVersion(FileVersionInfo.GetVersionInfo(path).ProductVersion);
            if (actualVersion is null || !DesktopReleaseClient.IsSame(actualVersion, version))
            {
                result = DesktopInstallerCheck.WrongVersion;
                stream.Dispose();
                return null;
            }
            return stream;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            stream?.Dispose();
            result = DesktopInstallerCheck.Missing;
            return null;
        }
    }

    /// <summary>Rozstrzyga, co zrobić przy starcie z pobranym instalatorem.</summary>
    internal static DesktopStartupDecision Decide(DesktopUpdateState state, string runningVersion,
        DateTimeOffset now, bool automatic, bool explicitRequest = false)
    {
        string? version = state.PendingVersion;
        // The checks run in a fixed order. Example: pending "2.1", running "2.0", automatic on,
        // AttemptVersion "2.1" with count 1 and last attempt 10 hours ago gives Wait. With the
        // last attempt 25 hours ago it gives Apply, and with count 3 it gives Abandon.
        if (version is null) return DesktopStartupDecision.Nothing;
        if (!DesktopReleaseClient.IsNewer(version, runningVersion))
            return DesktopStartupDecision.Installed;
        if (state.AbandonedVersion == version)
            return DesktopStartupDecision.Abandon;
        // Wyłączone automatyczne aktualizacje blokują instalację, chyba że prośba jest jawna.
        if (!automatic && !explicitRequest) return DesktopStartupDecision.Disabled;
        if (state.AttemptVersion == version)
        {
            if (state.AttemptCount >= MaximumAttempts) return DesktopStartupDecision.Abandon;
            // The now >= last condition means a clock set back before the last attempt does not
            // cause a Wait. An explicit request skips the waiting period but not the attempt
            // limit.
            if (!explicitRequest && state.LastAttempt is { } last
                && now - last < RetryInterval && now >= last)
                return DesktopStartupDecision.Wait;
        }
        return DesktopStartupDecision.Apply;
    }

    internal bool Launch(string runningVersion, DesktopRelaunch relaunch, bool automatic, bool explicitRequest,
        Func<ProcessStartInfo, bool>? start = null)
    {
        try
        {
            DesktopUpdateState state = LoadState();
            switch (Decide(state, runningVersion, time.GetUtcNow(), automatic, explicitRequest))
            {
                // In these cases the state is left unchanged, so a later start decides again.
                case DesktopStartupDecision.Nothing or DesktopStartupDecision.Disabled or DesktopStartupDecision.Wait:
                    return false;
                case DesktopStartupDecision.Installed:
                    // Aktualizacja weszła — zwykły start programu nie ma być kolejną próbą instalacji.
                    SaveState(state with { PendingVersion = null, PendingSha256 = null,
                        AttemptVersion = null, AttemptCount = 0, LastAttempt = null });
                    Clean(null);
                    return false;
                case DesktopStartupDecision.Abandon:
                    // Records the version as abandoned, so Decide, PendingVersion and
                    // DownloadTrustedAsync all refuse it from now on.
                    SaveState(state with { PendingVersion = null, PendingSha256 = null,
                        AbandonedVersion = state.PendingVersion });
                    Clean(null);
                    return false;
            }
            string version = state.PendingVersion!;
            string path = InstallerPath(version);
            using FileStream? verified = Verify(path, state.PendingSha256!,
                version, online: false, out DesktopInstallerCheck check);
            if (verified is null)
            {
                // Failed verification drops the pending version without marking it abandoned, so a
                // later DownloadTrustedAsync may download it again.
                SaveState(state with { PendingVersion = null, PendingSha256 = null });
                Clean(null);
                return false;
            }
            // The attempt is counted before the process starts, so a crash or failed install still
            // uses up one of the MaximumAttempts tries. Example: AttemptVersion "2.1" with count 1
            // becomes count 2, while a different AttemptVersion resets the count to 1.
            SaveState(state with { AttemptVersion = version,
                AttemptCount = state.AttemptVersion == version ? state.AttemptCount + 1 : 1,
                LastAttempt = time.GetUtcNow() });
            // Without the shell, ArgumentList passes each argument separately, and the installer
            // writes its log into the same folder as the cache.
            var info = new ProcessStartInfo(path) { UseShellExecute = false, WorkingDirectory = Folder };
            foreach (string argument in InstallerArguments(relaunch, Path.Combine(Folder, LogFileName)))
                info.ArgumentList.Add(argument);
            // Zweryfikowany plik pozostaje otwarty do uruchomienia, więc nie może zostać podmieniony.
            return (start ?? StartProcess)(info);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException
            or Win32Exception or InvalidOperationException or JsonException) { return false; }
    }

    static bool StartProcess(ProcessStartInfo info)
    {
        // Process.Start returns null when it did not start a new process. That case is reported as
        // false.
        using var process = Process.Start(info);
        return process is not null;
    }

    /// <summary>Jedyny automatyczny punkt programu, zanim powstanie menedżer okna/trybowej.</summary>
    internal static bool TryApplyAtStartup(string[] arguments)
    {
        try
        {
            // Example: "--autostart" with StartMinimized set relaunches to the tray. "--minimized"
            // without "--autostart" still relaunches to the window.
            DesktopPreferences preferences = new DesktopPreferenceStore(null, null).Load();
            bool minimized = arguments.Contains("--autostart", StringComparer.OrdinalIgnoreCase)
                && (preferences.StartMinimized
                    || arguments.Contains("--minimized", StringComparer.OrdinalIgnoreCase));
            // The updater is built without an HTTP client and with the default folder and clock.
            // That is enough, because Launch only reads the cache.
            return new DesktopUpdater(null, null, null).Launch(RunningVersion(),
                minimized ? DesktopRelaunch.Tray : DesktopRelaunch.Window,
                preferences.AutomaticUpdates, explicitRequest: false);
        }
        catch (Exception) { return false; }   // błąd startupu nie blokuje normalnego programu
    }
}

/// <summary>
/// Lokalna symulacja aktualizacji. Pusta zmienna oznacza
/// zwykłą pracę; testy nigdy nie wychodzą do Internetu.
/// </summary>
static class DesktopUpdateTestHook
{
    /// <summary>
    /// Active is fixed at false and ReleaseFile at null. As a result, ReadRelease always returns
    /// null and IsValidTestRelease always returns false.
    /// </summary>
    internal const string Variable = "OBDETRO_DESKTOP_UPDATE_TEST"; // C:\dev\...\release.json
    internal static bool Active => false;
    static string? ReleaseFile => null;

    static string? TestReleaseFile()
    {
        string? value = Environment.GetEnvironmentVariable(Variable);
        if (string.IsNullOrWhiteSpace(value)) return null;
        string path = Path.GetFullPath(value);
        if (!path.StartsWith(@"C:\dev\", StringComparison.OrdinalIgnoreCase)
            || !path.EndsWith(".json", StringComparison.OrdinalIgnoreCase)) return null;
        return path;
    }

    internal static DesktopRelease? ReadRelease()
    {
        // When active, the release file must exist and be at most 16384 bytes, and property names
        // are matched without regard to case.
        if (!Active || ReleaseFile is not { } path || new FileInfo(path) is not { Exists: true, Length: <= 16384L })
            return null;
        DesktopRelease? value = JsonSerializer.Deserialize<DesktopRelease>(File.ReadAllText(path),
            new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
        return value is not null && IsValidTestRelease(value) ? value : null;
    }

    internal static bool IsValidTestRelease(DesktopRelease release)
    {
        // A test release needs a version that IsSame accepts against itself, a 64-character
        // hexadecimal SHA-256, and an absolute file URI. That URI must point to an .exe under the
        // fixed development root.
        if (!Active || !DesktopReleaseClient.IsSame(release.Version, release.Version)
            || release.Sha256 is not { Length: 64 } || !release.Sha256.All(Uri.IsHexDigit)
            || !Uri.TryCreate(release.DownloadUrl, UriKind.Absolute, out Uri? uri) || !uri.IsFile)
            return false;
        string path = Path.GetFullPath(uri.LocalPath);
        return path.StartsWith(@"C:\dev\", StringComparison.OrdinalIgnoreCase)
            && path.EndsWith(".exe", StringComparison.OrdinalIgnoreCase);
    }
}
