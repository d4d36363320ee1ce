namespace ObdeTro.Mobile.Platforms.Windows;

/// <summary>
/// Which addresses a desktop tab may restore or move: only the portal's own origin, outside its
/// sign-in and account pages.
/// </summary>
internal static class DesktopLinkRules
{
    /// <summary>Schemat, host i port adresu są dokładnie originem portalu.</summary>
    internal static bool IsTrustedOrigin(string? address) =>
        Uri.TryCreate(address, UriKind.Absolute, out var uri) &&
        LinkiObce.MostDozwolony(true, uri.Scheme, uri.Host, uri.Port);

    /// <summary>
    /// The routes a protocol link may not open (account, sign-in, setup, API and files) are the
    /// same routes a tab is not restored or moved on.
    /// </summary>
    internal static bool IsAuthenticationBoundary(string? address) =>
        Uri.TryCreate(address, UriKind.Absolute, out var uri) &&
        DeepLink.ProtocolLinkBlockedPrefixes.Any(prefix =>
            uri.AbsolutePath.StartsWith(prefix, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// An outside address goes to the system browser, a portal popup that asks for a size to its
    /// own window, any other portal address to a tab; null leaves the request to WebView2.
    /// </summary>
    internal static DesktopNewWindowTarget? NewWindowTarget(string address, bool asksForSize) =>
        LinkiObce.IsExternal(address) ? DesktopNewWindowTarget.Browser
        : !AppConfig.IsServerUrl(address) ? null
        : asksForSize ? DesktopNewWindowTarget.Window : DesktopNewWindowTarget.Tab;
}
