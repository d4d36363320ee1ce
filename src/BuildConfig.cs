namespace ObdeTro.Mobile;

/// <summary>
/// Miejsce, pod które aplikacja jest skierowana w tej konkretnej kompilacji.
/// </summary>
internal static class BuildConfig
{
    /// <summary>
    /// The host name must match the one in ServerBaseUrl.
    /// </summary>
    public const string ServerBaseUrl = "https://obdetro.welviro.pl";
    public const string ServerHost = "obdetro.welviro.pl";
    /// <summary>
    /// Constant false: WebView debugging stays off in this build.
    /// </summary>
    public const bool WebViewDebugging = false;
}
