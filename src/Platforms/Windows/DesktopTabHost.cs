using Microsoft.Maui.Controls;
using Microsoft.Maui.Handlers;
using Grid = Microsoft.UI.Xaml.Controls.Grid;

namespace ObdeTro.Mobile.Platforms.Windows;

/// <summary>The MAUI view that carries a window's tab strip.</summary>
internal sealed class DesktopTabHost(DesktopTabs tabs) : View
{
    internal DesktopTabs Tabs { get; } = tabs;
}

/// <summary>Shows DesktopTabs.Root as the native content of DesktopTabHost.</summary>
internal sealed class DesktopTabHostHandler() : ViewHandler<DesktopTabHost, Grid>(ViewMapper)
{
    protected override Grid CreatePlatformView() => VirtualView.Tabs.Root;
}
