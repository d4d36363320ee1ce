using Microsoft.Maui.Controls;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Grid = Microsoft.UI.Xaml.Controls.Grid;
using StackPanel = Microsoft.UI.Xaml.Controls.StackPanel;
using Microsoft.Web.WebView2.Core;
using Windows.Graphics;

namespace ObdeTro.Mobile.Platforms.Windows;

/// <summary>
/// The page of one app window: that window's tab strip, shown through DesktopTabHost.
/// </summary>
internal sealed class DesktopPage : ContentPage
{
    private readonly SavedDesktopPlacement? placement;
    private readonly bool startHidden;

    internal DesktopTabs Tabs { get; }
    /// <summary>The download bars, over the bottom of the tab area.</summary>
    internal StackPanel Bars { get; } = DesktopDownloads.CreateBarHost();
    internal Microsoft.UI.Xaml.Window? Native { get; private set; }

    internal DesktopPage(SavedDesktopWindow saved, bool keepLastTab, bool startHidden,
        Func<DesktopPage, DesktopTab, CoreWebView2, Task> prepare)
    {
        Tabs = new DesktopTabs((tab, core) => prepare(this, tab, core), saved, keepLastTab);
        placement = saved.Placement;
        this.startHidden = startHidden;
        Grid.SetRow(Bars, 1);
        Tabs.Root.Children.Add(Bars);
        Content = new DesktopTabHost(Tabs);
    }

    /// <summary>
    /// WebView2 keeps its data under the profile folder; this must run before anything creates a
    /// WebView2 environment.
    /// </summary>
    internal static void InitializeProfile() => Environment.SetEnvironmentVariable(
        "WEBVIEW2_USER_DATA_FOLDER", Path.Combine(DesktopUpdater.ProfileFolder(), "WebView2"));

    internal void AttachWindow(Microsoft.Maui.Controls.Window window)
    {
        if (window.Handler?.PlatformView is not Microsoft.UI.Xaml.Window native) return;
        Native = native;
        Tabs.AttachWindow(window, native);
        if (placement is { } bounds)
            native.AppWindow.MoveAndResize(new RectInt32(bounds.Left, bounds.Top,
                bounds.Right - bounds.Left, bounds.Bottom - bounds.Top));
        native.Activated += (_, args) =>
        {
            if (args.WindowActivationState != WindowActivationState.Deactivated)
                DesktopWindows.Activated(this);
        };
        native.Closed += (_, _) => DesktopWindows.Closed(this);
        if (startHidden)
        {
            Tabs.SetVisible(false);
            // MAUI activates the window right after Created, so hiding waits until that is done.
            native.DispatcherQueue.TryEnqueue(() => native.AppWindow.Hide());
        }
    }

    internal SavedDesktopWindow Snapshot() => Tabs.Snapshot(Native?.AppWindow is { } app
        ? new SavedDesktopPlacement(app.Position.X, app.Position.Y,
            app.Position.X + app.Size.Width, app.Position.Y + app.Size.Height)
        : placement);

    /// <summary>Shows a hidden or minimised window and brings it forward.</summary>
    internal void Show()
    {
        if (Native is not { } native) return;
        Tabs.SetVisible(true);
        native.AppWindow.Show();
        if (native.AppWindow.Presenter is OverlappedPresenter { State: OverlappedPresenterState.Minimized } presenter)
            presenter.Restore();
        native.Activate();
    }
}
