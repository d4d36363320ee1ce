using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.UI.Dispatching;
using Microsoft.Web.WebView2.Core;
using Microsoft.Windows.AppNotifications;
using Microsoft.Windows.AppNotifications.Builder;
using Window = Microsoft.Maui.Controls.Window;

namespace ObdeTro.Mobile.Platforms.Windows;

/// <summary>
/// The app's windows, one DesktopTabs each: restored from DesktopSessionStore at start and saved
/// back whenever a window asks or closes. Each tab's WebView2 is wired here, with the app's one
/// DesktopSettings and one DesktopDownloads.
/// </summary>
internal static class DesktopWindows
{
    private static readonly DesktopWindowList<DesktopPage> windows = new();
    private static readonly DesktopSessionStore store = DesktopSessionStore.Create();
    /// <summary>Toast clicks waiting for their action, by the toast's argument.</summary>
    private static readonly Dictionary<string, Action> toastActions = [];
    private static DesktopSettings settings = null!;
    private static DesktopDownloads downloads = null!;
    private static bool restored;

    internal static Window CreateMainWindow()
    {
        // Only the first window MAUI asks for restores the session; a later one opens empty.
        if (restored) return Create(new SavedDesktopWindow([], 0), false);
        restored = true;
        var dispatcher = DispatcherQueue.GetForCurrentThread();
        var clients = IPlatformApplication.Current!.Services.GetRequiredService<IHttpClientFactory>();
        AppNotificationManager.Default.NotificationInvoked += (_, args) => dispatcher.TryEnqueue(() =>
        {
            if (args.Arguments.TryGetValue("akcja", out var key) && toastActions.Remove(key, out var action))
                action();
        });
        AppNotificationManager.Default.Register();
        // The constructor starts the automatic update checks.
        settings = new DesktopSettings(dispatcher, ApplyPreferences, Notify,
            clients.CreateClient("DesktopUpdates"), clients.CreateClient("DesktopUpdateDownloads"), RestartForUpdate);
        downloads = new DesktopDownloads(() => settings.Preferences.AskWhereToSave);
        var arguments = Environment.GetCommandLineArgs();
        // Autostart with "start in the background", or --minimized, keeps every window hidden
        // until the app is started again.
        var hidden = arguments.Contains("--autostart", StringComparer.OrdinalIgnoreCase)
            && (settings.Preferences.StartMinimized
                || arguments.Contains("--minimized", StringComparer.OrdinalIgnoreCase));
        DesktopInstance.Redirected += Reopen;
        var session = store.Load();
        var opened = session.Windows.Select(saved => Create(saved, hidden)).ToList();
        var active = windows.Items[session.ActiveWindow];
        if (!hidden) active.Tabs.Started += active.Show;
        if (DeepLink.TryFromProtocolLink(DesktopInstance.StartupLink, false, out var address))
            active.Tabs.OpenAddress(address);
        opened[0].Created += (_, _) => opened[0].Dispatcher.Dispatch(() =>
        {
            foreach (var window in opened.Skip(1))
                Application.Current?.OpenWindow(window);
        });
        return opened[0];
    }

    private static Window Create(SavedDesktopWindow saved, bool hidden)
    {
        var keepLastTab = windows.Items.Count == 0;
        var page = new DesktopPage(saved, keepLastTab, hidden, PrepareAsync);
        var window = new Window(page)
        {
            Title = "ObdeTro",
            Width = 1280,
            Height = 900,
            MinimumWidth = 800,
            MinimumHeight = 600
        };
        // The page gets its window only once Created fires, so DesktopPage cannot rely on it in
        // its constructor.
        window.Created += (_, _) => page.AttachWindow(window);
        page.Tabs.SaveRequested += Save;
        // The first window keeps a fresh tab in place of its last one, so it stays open.
        if (!keepLastTab) page.Tabs.LastTabClosed += () => Application.Current?.CloseWindow(window);
        page.Tabs.MoveRequested += (tab, _) =>
        {
            if (Open(new SavedDesktopWindow([new SavedTab(tab.Address, tab.Title ?? "")], 0)) is not null)
                page.Tabs.Close(tab);
        };
        windows.Add(page);
        return window;
    }

    /// <summary>A new app window, at most DesktopSessionStore.MaximumWindows of them.</summary>
    private static DesktopPage? Open(SavedDesktopWindow saved)
    {
        if (windows.Items.Count >= DesktopSessionStore.MaximumWindows) return null;
        var window = Create(saved, false);
        Application.Current?.OpenWindow(window);
        return (DesktopPage)window.Page!;
    }

    /// <summary>Wires one tab's WebView2: title, links, downloads, passwords and notifications.</summary>
    private static Task PrepareAsync(DesktopPage page, DesktopTab tab, CoreWebView2 core)
    {
        ApplyPreferences(core);
        core.DocumentTitleChanged += (_, _) => page.Tabs.SetTitle(tab, core.DocumentTitle);
        // NavigationStarting is raised for the main frame only.
        core.NavigationStarting += (_, args) =>
        {
            if (!LinkiObce.WyjscDoPrzegladarki(args.Uri, true, args.IsRedirected, core.Source)) return;
            args.Cancel = true;
            OpenInBrowser(args.Uri);
        };
        core.NewWindowRequested += (_, args) =>
        {
            var target = DesktopLinkRules.NewWindowTarget(args.Uri, args.WindowFeatures.HasSize);
            args.Handled = target is not null;
            if (target is DesktopNewWindowTarget.Browser)
                OpenInBrowser(args.Uri);
            else if (target is DesktopNewWindowTarget.Tab && page.Tabs.CanAdd)
                page.Tabs.Add(args.Uri, true);
            else if (target is DesktopNewWindowTarget.Window)
                Open(new SavedDesktopWindow([], 0))?.Tabs.OpenAddress(args.Uri);
        };
        downloads.Attach(core, () => page.Native, page.Bars);
        core.PermissionRequested += (_, args) =>
        {
            if (args.PermissionKind == CoreWebView2PermissionKind.Notifications && !settings.Preferences.Notifications)
                args.State = CoreWebView2PermissionState.Deny;
        };
        core.NotificationReceived += (_, args) =>
        {
            args.Handled = true;
            if (!settings.Preferences.Notifications) return;
            var notification = args.Notification;
            // WebView2 ends a notification whose object is collected, so it is kept for good.
            PowiadomieniaWebViewBezSprzatania.Trzymaj(notification);
            if (Notify(notification.Title, notification.Body, () =>
                {
                    if (tab.Closed) return;
                    page.Show();
                    page.Tabs.Select(tab);
                    notification.ReportClicked();
                }))
                notification.ReportShown();
        };
        return Task.CompletedTask;
    }

    private static void OpenInBrowser(string address) => _ = Launcher.Default.OpenAsync(new Uri(address));

    private static void ApplyPreferences()
    {
        foreach (var page in windows.Items)
            foreach (var tab in page.Tabs.Ordered)
                if (tab.Core is { } core) ApplyPreferences(core);
    }

    private static void ApplyPreferences(CoreWebView2 core)
    {
        core.Settings.IsPasswordAutosaveEnabled = settings.Preferences.RememberPasswords;
        core.Settings.IsGeneralAutofillEnabled = settings.Preferences.RememberPasswords;
    }

    /// <summary>A Windows toast; a click on it runs the action. False when it was not shown.</summary>
    private static bool Notify(string title, string body, Action clicked)
    {
        if (AppNotificationManager.Default.Setting != AppNotificationSetting.Enabled) return false;
        var key = Guid.NewGuid().ToString("N");
        var toast = new AppNotificationBuilder().AddArgument("akcja", key).AddText(title).AddText(body).BuildNotification();
        AppNotificationManager.Default.Show(toast);
        if (toast.Id == 0) return false;
        toastActions[key] = clicked;
        return true;
    }

    private static void RestartForUpdate()
    {
        if (settings.StartPendingUpdate(DesktopRelaunch.Window, true))
            Application.Current?.Quit();
    }

    internal static void Activated(DesktopPage page) => windows.Activate(page);

    internal static void Closed(DesktopPage page)
    {
        // The last window stays in the saved session, so the next start brings it back.
        if (windows.Items.Count > 1) windows.Remove(page);
        Save();
        windows.Remove(page);
        page.Tabs.Dispose();
        if (windows.Items.Count == 0) settings.Dispose();
    }

    private static void Save() => store.Save(new SavedDesktopSession(
        windows.Items.Select(page => page.Snapshot()).ToList(),
        windows.Active is { } active ? windows.Items.IndexOf(active) : 0));

    /// <summary>
    /// A later start shows the hidden windows, brings the active one forward and opens the
    /// obdetro:// link of its command line there.
    /// </summary>
    private static void Reopen(string? commandLine)
    {
        var active = windows.Active;
        foreach (var page in windows.Items)
            if (page != active && page.Native?.AppWindow.IsVisible == false) page.Show();
        active?.Show();
        if (DeepLink.TryFromProtocolLink(DeepLink.FindProtocolLink(commandLine), false, out var address))
            active?.Tabs.OpenAddress(address);
    }
}
