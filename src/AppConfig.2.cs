namespace ObdeTro.Mobile;

/// <summary>
/// Adresy serwera. Gdy serwer pójdzie pod inną domenę — zmienić tylko te dwie stałe.
/// </summary>
public static class AppConfig
{
    public const string ServerBaseUrl = "https://portal.example";
    public const string ServerHost = "portal.example";

    // Konsola przeglądarki w widoku — tylko na czas diagnozowania.
    public const bool WebViewDebugging = false;

    /// <summary>Początek właściwego serwera (schemat i host).</summary>
    public static string ServerOrigin { get; } = Uri.TryCreate(ServerBaseUrl, UriKind.Absolute, out var uriSerwera)
        ? uriSerwera.GetLeftPart(UriPartial.Authority)
        : ServerBaseUrl;

    /// <summary>
    /// This is plain concatenation with no normalisation, so the path must start with "/".
    /// </summary>
    private static string Abs(string path) => ServerBaseUrl + path;

    /// <summary>
    /// Czy adres prowadzi pod właściwy serwer: inny schemat niż http/https
    /// albo inny host to nie jest serwer.
    /// </summary>
    public static bool IsServerUrl(string? url) =>
        !string.IsNullOrWhiteSpace(url)
        && Uri.TryCreate(url, UriKind.Absolute, out var uri)
        && (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp)
        && string.Equals(uri.Host, ServerHost, StringComparison.OrdinalIgnoreCase);

    // Start: od razu do poczty
    public static string StartUrl => EmailUrl;

    // Widoki klasyczne
    public static string EmailUrl => Abs("/email");
    public static string TasksUrl => Abs("/tasks");
    public static string ChatUrl => Abs("/chat");
    public static string AlertsUrl => Abs("/notifications");
    public static string AccountUrl => Abs("/Account/Manage");
}
