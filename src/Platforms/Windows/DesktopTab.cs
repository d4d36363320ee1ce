/*
 * Holds one browser tab's state: its TabViewItem, the WebView2 once created, the address to load
 * until the view has a source, and per-tab flags.
 */
using Microsoft.UI.Xaml.Controls;
using Microsoft.Web.WebView2.Core;
using System.Threading.Tasks;

namespace ObdeTro.Mobile.Platforms.Windows;

internal sealed class DesktopTab(TabViewItem item, string address, string title)
{
    internal TabViewItem Item { get; } = item;
    internal WebView2? View { get; set; }
    internal CoreWebView2? Core => View?.CoreWebView2;
    internal string? PendingAddress { get; set; } = address;
    internal Task? Loading { get; set; }
    /// <summary>
    /// Falls back to PendingAddress while the view has no source or shows about:blank.
    /// </summary>
    internal string Address =>
        Core?.Source is { Length: > 0 } address && address != "about:blank"
            ? address
            : PendingAddress;
    internal string? Title { get; set; } = title;
    internal bool Unread { get; set; }
    internal bool? Dark { get; set; }
    internal bool AcceptingNotifications { get; set; }
    internal bool Closed { get; set; }
}
