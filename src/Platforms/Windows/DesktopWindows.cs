using Microsoft.Maui.Controls;
using Microsoft.Web.WebView2.Core;
using Window = Microsoft.Maui.Controls.Window;

namespace ObdeTro.Mobile.Platforms.Windows;

/// <summary>
/// The app's windows, one DesktopTabs each: restored from DesktopSessionStore at start and saved
/// back whenever a window asks or closes.
/// </summary>
internal static class DesktopWindows
{
    private static readonly DesktopWindowList<DesktopPage> windows = new();
    private static readonly DesktopSessionStore store = DesktopSessionStore.Create();
    private static bool restored;

    internal static Window CreateMainWindow()
    {
        // Only the first window MAUI asks for restores the session; a later one opens empty.
        if (restored) return Create(new SavedDesktopWindow([], 0), false);
        restored = true;
        var arguments = Environment.GetCommandLineArgs();
        // Autostart with "start in the background", or --minimized, keeps every window hidden
        // until the app is started again.
        var hidden = arguments.Contains("--autostart", StringComparer.OrdinalIgnoreCase)
            && (new DesktopPreferenceStore().Load().StartMinimized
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
        var page = new DesktopPage(saved, keepLastTab: windows.Items.Count == 0, hidden, PrepareAsync);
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
        page.Tabs.LastTabClosed += () => Application.Current?.CloseWindow(window);
        page.Tabs.MoveRequested += (tab, _) =>
        {
            if (windows.Items.Count >= DesktopSessionStore.MaximumWindows) return;
            Application.Current?.OpenWindow(Create(new SavedDesktopWindow([new SavedTab(tab.Address, tab.Title ?? "")], 0), false));
            page.Tabs.Close(tab);
        };
        windows.Add(page);
        return window;
    }

    private static Task PrepareAsync(DesktopPage page, DesktopTab tab, CoreWebView2 core) => Task.CompletedTask;

    internal static void Activated(DesktopPage page) => windows.Activate(page);

    internal static void Closed(DesktopPage page)
    {
        // The last window stays in the saved session, so the next start brings it back.
        if (windows.Items.Count > 1) windows.Remove(page);
        Save();
        windows.Remove(page);
        page.Tabs.Dispose();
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
