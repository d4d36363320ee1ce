namespace ObdeTro.Mobile;

/// <summary>
/// Adresy spoza ObdeTro — <c>http/https</c> pod innym hostem, <c>mailto</c>, <c>tel</c> — otwieramy w systemie zamiast wewnątrz aplikacji.
/// </summary>
public static class LinkiObce
{
    /// <summary>Czy adres prowadzi poza ObdeTro.</summary>
    public static bool IsExternal(string? url) =>
        !string.IsNullOrWhiteSpace(url) &&
        Uri.TryCreate(url, UriKind.Absolute, out var u) &&
        u.Scheme is "http" or "https" or "mailto" or "tel" &&
        !AppConfig.IsServerUrl(url);

    /// <summary>
    /// Czy nawigację głównej ramki ze strony ObdeTro na adres obcy (bez przekierowania) oddać przeglądarce systemowej.
    /// </summary>
    public static bool WyjscDoPrzegladarki(string cel, bool glownaRamka, bool przekierowanie, string? biezacyAdres) =>
        glownaRamka && !przekierowanie && IsExternal(cel) && AppConfig.IsServerUrl(biezacyAdres);

    /// <summary>
    /// Czy nawigacja głównej ramki prowadzi dokładnie do originu ObdeTro (schemat, host i port).
    /// </summary>
    public static bool MostDozwolony(bool glownaRamka, string? schemat, string? host, int port)
    {
        // Only main-frame navigations qualify. A missing scheme or host never matches.
        if (!glownaRamka || string.IsNullOrEmpty(schemat) || string.IsNullOrEmpty(host))
            return false;
        // If ServerOrigin does not parse, nothing qualifies.
        if (!Uri.TryCreate(AppConfig.ServerOrigin, UriKind.Absolute, out var origin))
            return false;
        // Brak portu oznacza domyślny port schematu (443/80).
        var efektywny = port > 0 ? port : schemat.Equals("https", StringComparison.OrdinalIgnoreCase) ? 443 : schemat.Equals("http", StringComparison.OrdinalIgnoreCase) ? 80 : -1;
        return string.Equals(schemat, origin.Scheme, StringComparison.OrdinalIgnoreCase) &&
               string.Equals(host, origin.Host, StringComparison.OrdinalIgnoreCase) &&
               efektywny == origin.Port;
    }
}
