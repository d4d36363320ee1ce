/*
 * Keeps the desktop build's local preferences and runs its update flow. A settings window edits
 * and saves preferences through the store, while a background loop and a manual button both run
 * CheckAsync. CheckAsync asks the release client for the latest release, compares it with the
 * running version and passes a newer valid one to the updater for download. Release state and
 * phase are written on the UI dispatcher through OnUi and shown by Refresh and ReleaseStatus. A
 * one-slot semaphore keeps checks from overlapping, and Dispose cancels the shared lifetime token
 * that the loop, the release lookup and the download observe.
 */
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using System.Net.Http;
using Windows.Graphics;

namespace ObdeTro.Mobile.Platforms.Windows;

/// <summary>Lokalne ustawienia wersji komputerowej; nigdy nie trafiają do konta ani serwera.</summary>
internal sealed class DesktopSettings : IDisposable
{
    private readonly DesktopPreferenceStore store = new();
    private readonly DesktopReleaseClient releases;
    private readonly DesktopUpdater updater;
    private readonly HttpClient downloadClient;
    private readonly DispatcherQueue dispatcher;
    private readonly Action preferencesChanged;
    /// <summary>
    /// Shows a notification from a title, a body and a click action. A false result leaves the
    /// notified-version markers unsaved, so the notice can be tried again on a later check.
    /// </summary>
    private readonly Func<string, string, Action, bool> notify;
    private readonly Action restartForUpdate;
    private readonly CancellationTokenSource lifetime = new();
    /// <summary>
    /// One-slot gate that CheckAsync takes without waiting, so a check started while another runs
    /// returns at once; the check button's initial state is read from its free count.
    /// </summary>
    private readonly SemaphoreSlim checkGate = new(1, 1);
    /// <summary>
    /// The window and its controls are null while no settings window is open; Refresh and the
    /// handlers null-check them before touching the UI.
    /// </summary>
    private Window? window;
    private TextBlock? status;
    private Button? download;
    private Button? check;
    private Button? restart;
    /// <summary>
    /// Newer valid release found by the latest check; it enables the download button and supplies
    /// the version text.
    /// </summary>
    private DesktopRelease? available;
    /// <summary>
    /// Version the updater reports as downloaded and pending; it enables the restart button.
    /// </summary>
    private string? readyVersion;
    private UpdatePhase phase;
    /// <summary>
    /// Set once Launch succeeds; it blocks a second launch and keeps the restart button disabled.
    /// </summary>
    private bool installerStarted;
    private bool disposed;
    /// <summary>
    /// Read once per process and compared against every release and pending version.
    /// </summary>
    private static readonly string RunningVersion = DesktopUpdater.RunningVersion();

    internal DesktopPreferences Preferences { get; private set; }
    internal string Version => Microsoft.Maui.ApplicationModel.AppInfo.Current.VersionString;

    internal DesktopSettings(
        DispatcherQueue dispatcher,
        Action preferencesChanged,
        Func<string, string, Action, bool> notify,
        HttpClient updateClient,
        HttpClient downloadClient,
        Action restartForUpdate)
    {
        this.dispatcher = dispatcher;
        this.preferencesChanged = preferencesChanged;
        this.notify = notify;
        this.restartForUpdate = restartForUpdate;
        this.downloadClient = downloadClient;
        releases = new DesktopReleaseClient(updateClient);
        updater = new DesktopUpdater(downloadClient);
        // Loaded before the loop starts, so the loop's first pass sees the stored AutomaticUpdates
        // value.
        Preferences = store.Load();
        // A pending download from an earlier run opens in the Ready phase; file errors leave the
        // phase Unknown with no ready version.
        try
        {
            readyVersion = updater.PendingVersion(RunningVersion);
            if (readyVersion is not null)
            {
                phase = UpdatePhase.Ready;
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
        // Started without awaiting; if automatic updates are on, its first pass checks
        // immediately.
        _ = AutomaticLoopAsync();
    }

    /// <summary>
    /// Manual means a newer release must be fetched by hand, and Failed means the automatic
    /// download did not succeed.
    /// </summary>
    private enum UpdatePhase
    {
        Unknown,
        Checking,
        UpToDate,
        Unavailable,
        Manual,
        Downloading,
        Ready,
        Failed
    }

    /// <summary>
    /// Checks once at start, then on every six-hour tick. AutomaticUpdates is read on each round,
    /// so turning it off only skips checks. When Dispose cancels the tick wait, the
    /// OperationCanceledException ends the loop quietly.
    /// </summary>
    private async Task AutomaticLoopAsync()
    {
        using PeriodicTimer timer = new(TimeSpan.FromHours(6));
        try
        {
            while (true)
            {
                if (Preferences.AutomaticUpdates)
                {
                    await CheckAsync(false);
                }
                if (!await timer.WaitForNextTickAsync(lifetime.Token))
                {
                    return;
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>
    /// Brings back an open window. Otherwise it builds a new one from the current Preferences and
    /// update state, because Closed drops every control reference.
    /// </summary>
    internal void Show()
    {
        if (disposed)
        {
            return;
        }
        if (window is not null)
        {
            window.AppWindow.Show();
            window.Activate();
            return;
        }
        window = new Window { Title = "Ustawienia ObdeTro" };
        window.AppWindow.SetIcon(Path.Combine(AppContext.BaseDirectory, "ObdeTro.ico"));
        window.AppWindow.Resize(new SizeInt32(600, 840));
        var panel = new StackPanel { Spacing = 16, Margin = new Thickness(28) };
        panel.Children.Add(new TextBlock
        {
            Text = "ObdeTro na komputerze",
            FontSize = 24,
            FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
            TextWrapping = TextWrapping.Wrap
        });
        panel.Children.Add(new TextBlock { Text = "Wersja " + Version, FontSize = 14 });
        var autostart = Toggle("Uruchamiaj po zalogowaniu do Windows", Preferences.Autostart);
        var minimized = Toggle("Przy autostarcie uruchamiaj w tle", Preferences.StartMinimized);
        var notifications = Toggle("Powiadomienia na tym komputerze", Preferences.Notifications);
        var automatic = Toggle("Aktualizuj automatycznie", Preferences.AutomaticUpdates);
        var askWhereToSave = Toggle("Pytaj, gdzie zapisać pobierane pliki", Preferences.AskWhereToSave);
        var rememberPasswords = Toggle("Proponuj zapamiętanie hasła", Preferences.RememberPasswords);
        panel.Children.Add(autostart);
        panel.Children.Add(minimized);
        panel.Children.Add(notifications);
        panel.Children.Add(new TextBlock { Text = "Rodzaje i dźwięki powiadomień wybierasz w ustawieniach ObdeTro w aplikacji. Wymagana jest również zgoda na powiadomienia w Windows i w aplikacji.", TextWrapping = TextWrapping.Wrap });
        panel.Children.Add(askWhereToSave);
        panel.Children.Add(new TextBlock
        {
            Text = "Wyłączone — pliki zapisują się od razu w folderze Pobrane.",
            TextWrapping = TextWrapping.Wrap,
        });
        panel.Children.Add(rememberPasswords);
        panel.Children.Add(new TextBlock
        {
            Text = "Przy logowaniu i otwieraniu sejfu aplikacja zaproponuje zapamiętanie hasła na tym komputerze, a potem sama je podpowie. Wyłączone — nie proponuje zapisu nowych haseł.",
            TextWrapping = TextWrapping.Wrap,
        });
        panel.Children.Add(automatic);
        panel.Children.Add(new TextBlock
        {
            Text = "Nowa wersja pobiera się w tle i instaluje przy następnym uruchomieniu aplikacji.",
            TextWrapping = TextWrapping.Wrap
        });
        var save = new Button { Content = "Zapisz ustawienia" };
        panel.Children.Add(save);
        status = new TextBlock { Text = ReleaseStatus(), TextWrapping = TextWrapping.Wrap };
        panel.Children.Add(status);
        var actions = new StackPanel { Spacing = 12 };
        // Each button's initial state mirrors the current state: check is off while a check holds
        // the gate, download needs an available release, and restart needs a ready version.
        check = new Button { Content = "Sprawdź aktualizacje", IsEnabled = checkGate.CurrentCount > 0 };
        download = new Button { Content = "Pobierz nową wersję", IsEnabled = available is not null };
        restart = new Button { Content = "Uruchom ponownie i zaktualizuj", IsEnabled = readyVersion is not null };
        actions.Children.Add(check);
        actions.Children.Add(restart);
        actions.Children.Add(download);
        panel.Children.Add(actions);
        save.Click += (_, _) =>
        {
            try
            {
                var old = Preferences;
                var next = Preferences with
                {
                    Autostart = autostart.IsOn,
                    StartMinimized = minimized.IsOn,
                    Notifications = notifications.IsOn,
                    AutomaticUpdates = automatic.IsOn,
                    AskWhereToSave = askWhereToSave.IsOn,
                    RememberPasswords = rememberPasswords.IsOn
                };
                // The second argument is true only when Autostart or StartMinimized changed.
                // Preferences is replaced only after Save returns, so a failed save keeps the old
                // values in memory.
                store.Save(next, old.Autostart != next.Autostart || old.StartMinimized != next.StartMinimized);
                Preferences = next;
                preferencesChanged();
                status.Text = "Ustawienia zapisane. " + ReleaseStatus();
                // Turning automatic updates on checks at once instead of waiting up to six hours
                // for the next tick.
                if (!old.AutomaticUpdates && next.AutomaticUpdates)
                {
                    _ = CheckAsync(false);
                }
            }
            catch (Exception)
            {
                status.Text = "Nie udało się zapisać ustawień. Spróbuj ponownie.";
            }
        };
        check.Click += async (_, _) =>
        {
            try
            {
                await CheckAsync(true);
            }
            catch (OperationCanceledException)
            {
                // Dispose cancelled the pending check; nothing is left to show.
            }
        };
        restart.Click += (_, _) => restartForUpdate();
        download.Click += async (_, _) =>
        {
            // Snapshot, because a running check may replace available while the launcher is
            // awaited; a release failing IsValid is never opened.
            var release = available;
            if (release is null || !DesktopReleaseClient.IsValid(release))
            {
                return;
            }
            try
            {
                await Microsoft.Maui.ApplicationModel.Launcher.Default.OpenAsync(new Uri(release.DownloadUrl));
            }
            catch (Exception)
            {
                if (status is not null) status.Text = "Nie udało się otworzyć pobierania.";
            }
        };
        window.Content = new ScrollViewer { Content = panel, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled };
        // Clearing the references makes later Refresh calls skip UI work while no window exists,
        // and makes the next Show build a new window.
        window.Closed += (_, _) => { window = null; status = null; download = null; check = null; restart = null; };
        window.Activate();
    }

    internal void Hide() => window?.AppWindow.Hide();
    private static ToggleSwitch Toggle(string text, bool enabled) => new()
    {
        Header = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap },
        IsOn = enabled,
        OnContent = "Włączone",
        OffContent = "Wyłączone"
    };

    /// <summary>
    /// Ready, Downloading and Failed need their version value. When it is null they fall through,
    /// so Failed with no available release shows the generic prompt.
    /// </summary>
    private string ReleaseStatus() => phase switch
    {
        UpdatePhase.Ready when readyVersion is not null => Preferences.AutomaticUpdates
            ? "Wersja " + readyVersion + " jest gotowa — zainstaluje się przy następnym uruchomieniu."
            : "Wersja " + readyVersion + " jest pobrana. Zainstalujesz ją przyciskiem „Uruchom ponownie i zaktualizuj”.",
        UpdatePhase.Checking => "Sprawdzanie aktualizacji…",
        UpdatePhase.UpToDate => "Masz aktualną wersję ObdeTro.",
        UpdatePhase.Unavailable => "Informacja o wersji jest chwilowo niedostępna. Spróbuj później.",
        UpdatePhase.Downloading when available is not null => "Pobieranie wersji " + available.Version + " w tle…",
        UpdatePhase.Failed when available is not null =>
            "Nie udało się automatycznie pobrać wersji " + available.Version + ". Pobierz ją przyciskiem „Pobierz nową wersję” i uruchom instalator samodzielnie.",
        _ when available is not null => "Dostępna wersja " + available.Version + ". Pobierz podpisany instalator i uruchom go samodzielnie.",
        _ => "Możesz sprawdzić dostępność nowej wersji."
    };

    /// <summary>
    /// Runs on the UI thread, through OnUi or event handlers.
    /// </summary>
    private void Refresh()
    {
        if (status is not null) status.Text = ReleaseStatus();
        if (download is not null) download.IsEnabled = available is not null;
        if (restart is not null) restart.IsEnabled = readyVersion is not null && !installerStarted;
    }

    /// <summary>
    /// Both paths download a newer valid release. A manual check differs in three ways: it shows
    /// Checking, it skips the two early returns that protect an ongoing or finished download, and
    /// before the download it sets Manual or Ready instead of Downloading.
    /// </summary>
    internal async Task CheckAsync(bool manual)
    {
        // A zero timeout returns false at once if another check holds the gate.
        if (!await checkGate.WaitAsync(0))
        {
            return;
        }
        try
        {
            OnUi(() =>
            {
                if (check is not null) check.IsEnabled = false;
                if (manual && phase is not UpdatePhase.Downloading)
                {
                    phase = UpdatePhase.Checking;
                    Refresh();
                }
            });
            // ConfigureAwait(false) lets the rest run off the UI thread, which is why every state
            // change below goes through OnUi.
            var release = await releases.LatestAsync(lifetime.Token).ConfigureAwait(false);
            // Dispose may have run during the lookup; nothing further is shown then.
            if (disposed)
            {
                return;
            }
            // newer is kept only when CompareVersions of the running version against the release
            // is negative and IsValid passes.
            var newer = release is not null && DesktopReleaseClient.CompareVersions(RunningVersion, release.Version) < 0
                && DesktopReleaseClient.IsValid(release) ? release : null;
            // An automatic check leaves an ongoing download alone whenever a release was found.
            if (!manual && phase is UpdatePhase.Downloading && release is not null)
            {
                return;
            }
            // An automatic check also stops when the ready version compares at or above the latest
            // release, so that release is not downloaded again.
            if (!manual && readyVersion is not null
                && release is not null
                && DesktopReleaseClient.CompareVersions(readyVersion, release.Version) >= 0)
            {
                return;
            }
            if (newer is not null && !manual)
            {
                OnUi(() =>
                {
                    available = newer;
                    // A ready copy of the same version is kept; otherwise the old ready version is
                    // dropped and the phase shows the background download.
                    if (readyVersion != newer.Version)
                    {
                        readyVersion = null;
                        phase = UpdatePhase.Downloading;
                    }
                    Refresh();
                });
            }
            else
            {
                OnUi(() =>
                {
                    available = newer;
                    if (newer is null)
                    {
                        // With no newer release, a failed lookup (null release) keeps any ready
                        // version and shows Ready or Unavailable, while a successful lookup clears
                        // it and shows UpToDate.
                        readyVersion = release is null ? readyVersion : null;
                        phase = release is null
                            ? readyVersion is null ? UpdatePhase.Unavailable : UpdatePhase.Ready
                            : UpdatePhase.UpToDate;
                    }
                    else
                    {
                        // Ready if this exact version is already downloaded; otherwise Manual,
                        // which also triggers the manual notification below.
                        phase = readyVersion == newer.Version ? UpdatePhase.Ready : UpdatePhase.Manual;
                    }
                    Refresh();
                    if (newer is not null && phase is UpdatePhase.Manual)
                    {
                        NotifyManual(newer.Version);
                    }
                });
            }
            if (newer is null)
            {
                return;
            }
            // The lifetime token lets Dispose cancel the download. disposed is checked again
            // afterwards because the await can finish after Dispose.
            var outcome = await updater.DownloadTrustedAsync(newer, RunningVersion, lifetime.Token).ConfigureAwait(false);
            if (!disposed)
            {
                OnUi(() =>
                {
                    available = newer;
                    // Only a Ready outcome records the version and sends the ready notice; any
                    // other outcome clears the ready version and shows Failed or Manual.
                    if (outcome is DesktopUpdateOutcome.Ready)
                    {
                        readyVersion = newer.Version;
                        phase = UpdatePhase.Ready;
                        Refresh();
                        NotifyReady(newer.Version);
                    }
                    else
                    {
                        readyVersion = null;
                        phase = outcome is DesktopUpdateOutcome.Failed ? UpdatePhase.Failed : UpdatePhase.Manual;
                        Refresh();
                        NotifyManual(newer.Version);
                    }
                });
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            OnUi(() =>
            {
                // Errors change the text only for manual checks, and never over a Ready message.
                // Cancellation is not caught and reaches the caller.
                if (manual && status is not null && phase is not UpdatePhase.Ready)
                {
                    status.Text = "Nie można teraz sprawdzić aktualizacji. Sprawdź połączenie i spróbuj później.";
                }
            });
        }
        finally
        {
            // Runs even after an early return or an exception, so the button comes back and the
            // gate is always released.
            OnUi(() =>
            {
                if (check is not null) check.IsEnabled = true;
            });
            checkGate.Release();
        }
    }

    /// <summary>
    /// Skipped when notifications are off or this version was already announced. The marker is
    /// stored only after notify returns true, so a refused notice is retried on a later check.
    /// </summary>
    private void NotifyReady(string version)
    {
        if (!Preferences.Notifications || Preferences.LastReadyNotifiedVersion == version ||
            !notify("ObdeTro " + version + " jest gotowa", "Zainstaluje się przy ponownym uruchomieniu aplikacji.", Show))
        {
            return;
        }
        SaveMarker(Preferences with { LastReadyNotifiedVersion = version });
    }

    private void NotifyManual(string version)
    {
        if (!Preferences.Notifications || Preferences.LastNotifiedVersion == version ||
            !notify("Nowa wersja ObdeTro " + version, "Otwórz ustawienia, aby pobrać podpisany instalator.", Show))
        {
            return;
        }
        SaveMarker(Preferences with { LastNotifiedVersion = version });
    }

    /// <summary>
    /// Returns true only on the first call; the marker stays in memory even if saving it fails.
    /// </summary>
    internal bool TakeBrowserLinksOffer()
    {
        if (disposed || Preferences.BrowserLinksOffered)
        {
            return false;
        }
        SaveMarker(Preferences with { BrowserLinksOffered = true });
        return true;
    }

    /// <summary>
    /// Preferences is set before saving, so the marker holds for this run even if Save throws;
    /// false is passed because markers never change the autostart settings.
    /// </summary>
    private void SaveMarker(DesktopPreferences next)
    {
        try
        {
            Preferences = next;
            store.Save(next, false);
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// After one successful launch every later call returns false. When an explicit request fails,
    /// the pending version is read again to choose Ready, Unknown or Failed, and the status
    /// explains the failure.
    /// </summary>
    internal bool StartPendingUpdate(DesktopRelaunch relaunch, bool explicitRequest)
    {
        if (disposed || installerStarted)
        {
            return false;
        }
        installerStarted = updater.Launch(RunningVersion, relaunch, Preferences.AutomaticUpdates, explicitRequest);
        if (!installerStarted && explicitRequest)
        {
            readyVersion = updater.PendingVersion(RunningVersion);
            phase = readyVersion is not null ? UpdatePhase.Ready : available is null ? UpdatePhase.Unknown : UpdatePhase.Failed;
            Refresh();
            if (status is not null)
            {
                status.Text = "Nie udało się uruchomić aktualizacji. " + ReleaseStatus();
            }
        }
        return installerStarted;
    }

    /// <summary>
    /// disposed is checked again when the queued work runs, so updates queued before Dispose are
    /// dropped.
    /// </summary>
    private void OnUi(Action action) => dispatcher.TryEnqueue(() =>
    {
        if (!disposed)
        {
            action();
        }
    });

    /// <summary>
    /// A second call does nothing. The token is cancelled first so the loop and any in-flight check
    /// stop, then the window is closed and the clients are released.
    /// </summary>
    public void Dispose()
    {
        if (disposed)
        {
            return;
        }
        disposed = true;
        lifetime.Cancel();
        window?.Close();
        releases.Dispose();
        downloadClient.Dispose();
    }
}
