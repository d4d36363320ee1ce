namespace ObdeTro.Mobile;

/// <summary>
/// Wspólne adresy używane przez aplikację: baza serwera, nazwa hosta i punkty startowe.
/// </summary>
public static class AppConfig
{
    /// <summary>Główny adres wdrożenia produkcyjnego ObdeTro.</summary>
    public const string ServerBaseUrl = "https://portal.example";

    /// <summary>Host obsługiwany przez aplikację; poza nim adres jest uznawany za zewnętrzny.</summary>
    public const string ServerHost = "portal.example";

    /// <summary>Włącza debugowanie platformowego WebView; zwykły build pozostawia je wyłączone.</summary>
    public const bool WebViewDebugging = false;

    /// <summary>Origin (schemat + host + port) bez końcowego ukośnika.</summary>
    public static string ServerOrigin { get; } =
        Uri.TryCreate(ServerBaseUrl, UriKind.Absolute, out var u) ? u.GetLeftPart(UriPartial.Authority) : ServerBaseUrl;

    /// <summary>Dołącza ścieżkę do bazy: "/path" staje się adresem serwerowym.</summary>
    private static string Abs(string path) => ServerBaseUrl + path;

    /// <summary>Czy adres należy do serwera ObdeTro (schemat HTTP lub HTTPS i host serwera, wielkość liter hosta dowolna).</summary>
    public static bool IsServerUrl(string? url) =>
        !string.IsNullOrWhiteSpace(url) &&
        Uri.TryCreate(url, UriKind.Absolute, out var u) &&
        (u.Scheme == Uri.UriSchemeHttps || u.Scheme == Uri.UriSchemeHttp) &&
        string.Equals(u.Host, ServerHost, StringComparison.OrdinalIgnoreCase);

    /// <summary>Startowy adres aplikacji: skrzynka e-mail.</summary>
    public static string StartUrl => EmailUrl;

    public static string EmailUrl => Abs("/email");
    public static string TasksUrl => Abs("/tasks");
    public static string ChatUrl => Abs("/chat");
    public static string AlertsUrl => Abs("/notifications");
    /// <summary>
    /// The capitals are kept. PasekDolny compares case-insensitively and keeps the bottom bar
    /// visible under "/Account/Manage".
    /// </summary>
    public static string AccountUrl => Abs("/Account/Manage");
}
