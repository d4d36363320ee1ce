using System.Diagnostics.CodeAnalysis;
using System.Text.Encodings.Web;

namespace ObdeTro.Mobile;

/// <summary>
/// Głębokie linki: otwarcie konkretnej rozmowy lub miejsca z powiadomienia albo z linku
/// przenosi użytkownika prosto tam.
/// </summary>
public static class DeepLink
{
    /// <summary>
    /// Shared by IsLocalUrl and TryLocalPart. Anything longer is rejected outright.
    /// </summary>
    private const int MaxUrlLength = 2000;

    /// <summary>
    /// The position of '?' matters: TryFromProtocolLink builds the accepted "otworz/?adres="
    /// variant by inserting "/" before the first '?'.
    /// </summary>
    public const string ProtocolLinkPrefix = "obdetro://otworz?adres=";
    public const string TestProtocolLinkPrefix = "obdetro-test://otworz?adres=";

    /// <summary>
    /// Ścieżki, które aplikacja otwiera bezpośrednio z linków.
    /// Linki spoza tego zbioru zostają w przeglądarce.
    /// </summary>
    public static readonly string[] AppLinkPaths =
    [
        "/dashboard", "/inbox", "/conversations", "/email", "/tasks", "/chat", "/board", "/clients",
        "/customers", "/vault", "/notifications", "/projects",
        "/calendar", "/team-calendar",
    ];

    /// <summary>Prefiksy tras z identyfikatorem — <c>/conversation/&lt;id&gt;</c> itp.</summary>
    public static readonly string[] AppLinkPathPrefixes =
        ["/conversation/", "/inbox/", "/email/", "/tasks/", "/chat/", "/clients/", "/customers/", "/vault/", "/projects/"];

    /// <summary>
    /// Przedrostki ścieżek, których nie wolno otwierać linkiem protokołu (<c>obdetro://</c>).
    /// </summary>
    public static readonly string[] ProtocolLinkBlockedPrefixes =
    [
        "/account", "/signin", "/connectors", "/google-calendar", "/invite", "/setup", "/legal",
        "/api", "/_", "/.well-known", "/media", "/vault-file", "/attachments", "/f/", "/applications",
    ];

    /// <summary>
    /// Request sets this and RequestUrl clears it, so a later address request wins over an earlier
    /// conversation id.
    /// </summary>
    public static string? PendingConversationId { get; set; }
    public static event Action<string?>? NavigateRequested;

    /// <summary>Zaległe żądanie otwarcia miejsca (adres względny wobec serwera).</summary>
    private static string? _pendingUrl;
    /// <summary>
    /// The event carries no address. Handlers fetch and clear it through TakePendingUrl.
    /// </summary>
    public static event Action? UrlRequested;

    public static void Request(string? conversationId)
    {
        PendingConversationId = conversationId;
        NavigateRequested?.Invoke(conversationId);
    }

    /// <summary>
    /// Powiadomienie z lokalnym adresem otwiera wskazane miejsce (o ile stan nie został przywrócony);
    /// w przeciwnym razie otwiera rozmowę o podanym identyfikatorze.
    /// </summary>
    public static void RequestFromNotification(string? url, string? conversationId, bool restored)
    {
        // A local address takes precedence. When restored is true nothing opens, and the
        // conversation id is ignored as well.
        if (IsLocalUrl(url))
        {
            if (!restored) RequestUrl(url!);
            return;
        }

        if (!string.IsNullOrEmpty(conversationId)) Request(conversationId);
    }

    /// <summary>
    /// Zgłasza żądanie otwarcia miejsca (adres względny). Adres nielokalny (<see cref="IsLocalUrl"/>)
    /// jest pomijany; widok odbiera żądanie przez <see cref="TakePendingUrl"/>.
    /// </summary>
    public static void RequestUrl(string url)
    {
        if (!IsLocalUrl(url)) return;

        // Clearing the id stops an older conversation request from opening after this address.
        PendingConversationId = null;
        _pendingUrl = url;
        UrlRequested?.Invoke();
    }

    /// <summary>Odbiera zaległe żądanie otwarcia miejsca i zeruje je, żeby nie dało się go odebrać dwa razy.</summary>
    public static string? TakePendingUrl()
    {
        var url = _pendingUrl;
        _pendingUrl = null;
        return url;
    }

    /// <summary>
    /// Sprawdza, czy adres jest lokalny (względny wobec serwera): zaczyna się od pojedynczego
    /// <c>/</c>, nie zawiera <c>\</c> ani znaków sterujących i nie przekracza limitu długości.
    /// </summary>
    public static bool IsLocalUrl([NotNullWhen(true)] string? url)
    {
        // Linki zewnętrzne (https://…, //host, javascript:) nie są lokalne.
        if (string.IsNullOrEmpty(url) || url.Length > MaxUrlLength) return false;
        if (url[0] != '/') return false;
        // Exactly one leading slash is allowed, because "//host" is a protocol-relative link to
        // another host.
        if (url.Length > 1 && url[1] == '/') return false;
        foreach (var c in url)
            if (c == '\\' || c < ' ' || c == 127) return false;
        return true;
    }

    /// <summary>
    /// Skrypt, którym widok nawiguje na pełny adres serwera: gdy strona jest już na serwerze
    /// i Blazor jest gotowy, używa <c>Blazor.navigateTo</c>, w przeciwnym razie <c>location.assign</c>.
    /// Adres spoza serwera albo nielokalny (<see cref="IsLocalUrl"/>) daje <c>null</c>.
    /// </summary>
    public static string? NavigateScript(string url)
    {
        var origin = AppConfig.ServerBaseUrl.TrimEnd('/');
        // The address must begin with ServerBaseUrl exactly, with case counted.
        if (!url.StartsWith(origin, StringComparison.Ordinal)) return null;

        var sciezka = url[origin.Length..];
        if (!IsLocalUrl(sciezka)) return null;

        // Ścieżka względna: wszystko od pierwszego '/' po schemacie i hoście.
        var sep = origin.IndexOf("://", StringComparison.Ordinal);
        if (sep < 0) return null;
        // The search for '/' starts after "://" and so finds where the path begins.
        var bezwzgledna = url[url.IndexOf('/', sep + 3)..];
        if (!IsLocalUrl(bezwzgledna)) return null;

        // Both values pass through Js, which escapes them with JavaScriptEncoder, so quotes or "<"
        // cannot end the string literal. Blazor.navigateTo is used only on the server origin;
        // otherwise, or if it throws, the page does a full load.
        return "(function(){"
             + "var p=" + Js(bezwzgledna) + ",a=" + Js(url) + ";"
             + "if(location.origin===" + Js(AppConfig.ServerOrigin) + "&&window.Blazor&&window.Blazor.navigateTo){"
             + "try{window.Blazor.navigateTo(p,false);return;}catch(e){}}"
             + "location.assign(a);})()";
    }

    private static string Js(string value) => "\"" + JavaScriptEncoder.Default.Encode(value) + "\"";

    /// <summary>
    /// Rozpoznaje otwarcie aplikacji linkiem <c>https</c> do serwera. Przyjmuje <b>tylko</b> adresy
    /// serwera (<see cref="AppConfig.ServerOrigin"/>) ze ścieżką z <see cref="AppLinkPaths"/> albo
    /// z przedrostkiem z <see cref="AppLinkPathPrefixes"/>. Zwraca ścieżkę wraz z zapytaniem
    /// i kotwicą (np. <c>/tasks/12?ok=1#opis</c>).
    /// </summary>
    public static bool TryFromAppLink(string? dataString, [NotNullWhen(true)] out string? path)
    {
        path = null;
        // Only https is accepted here; http links to the server are not.
        if (dataString == null || !dataString.StartsWith("https://", StringComparison.Ordinal)) return false;
        if (!TryLocalPart(dataString, out var sciezka)) return false;

        // Route matching ignores the query and fragment, but the returned path keeps them.
        var bezZapytania = sciezka.IndexOfAny(['?', '#']);
        var miejsce = bezZapytania < 0 ? sciezka : sciezka[..bezZapytania];

        // Kropkowe segmenty (także zakodowane) są odrzucane; dalej dokładne dopasowanie trasy
        // albo przedrostek z dalszym ciągiem.
        if (miejsce.Contains("/.", StringComparison.Ordinal) || miejsce.Contains("%2e", StringComparison.OrdinalIgnoreCase))
            return false;
        // A prefix needs at least one more character after it, so "/tasks/" alone is rejected.
        if (!AppLinkPaths.Contains(miejsce, StringComparer.Ordinal)
            && !AppLinkPathPrefixes.Any(p => miejsce.Length > p.Length && miejsce.StartsWith(p, StringComparison.Ordinal)))
            return false;

        path = sciezka;
        return true;
    }

    /// <summary>
    /// Rozpoznaje wklejony link: pełny adres serwera (<see cref="AppConfig.ServerOrigin"/>) albo
    /// ścieżkę względną zaczynającą się od <c>/</c>. Zwraca PEŁNY adres serwera gotowy do załadowania.
    /// </summary>
    public static bool TryFromPastedLink(string? text, [NotNullWhen(true)] out string? url)
    {
        url = null;
        var t = text?.Trim();
        if (string.IsNullOrEmpty(t)) return false;

        // Ścieżka względna musi być lokalna; pełny adres — tylko pod ten serwer.
        string sciezka;
        if (t[0] == '/') {
            if (!IsLocalUrl(t)) return false; // odrzuca //host, '\' i znaki sterujące
            sciezka = t;
        } else {
            if (!TryLocalPart(t, out sciezka)) return false;
        }
        url = AppConfig.ServerOrigin + sciezka;
        return true;
    }

    /// <summary>
    /// Rozpoznaje link protokołu <c>obdetro://otworz?adres=…</c> (opcjonalnie także
    /// <c>obdetro-test://</c>). Ścieżka musi być lokalna, bez kropkowych segmentów i nie może zaczynać
    /// się od przedrostków z <see cref="ProtocolLinkBlockedPrefixes"/>. Zwraca adres serwera gotowy do załadowania.
    /// </summary>
    public static bool TryFromProtocolLink(string? link, bool allowTestScheme, [NotNullWhen(true)] out string? url)
    {
        url = null;
        // The 6000 limit applies before decoding. The decoded path is still held to MaxUrlLength
        // by IsLocalUrl.
        if (string.IsNullOrEmpty(link) || link.Length > 6000) return false;

        string? path = null;
        foreach (var prefix in allowTestScheme ? new[] { ProtocolLinkPrefix, TestProtocolLinkPrefix } : new[] { ProtocolLinkPrefix })
        {
            // Przyjmuje też zapis z ukośnikiem przed '?' (np. obdetro://otworz/?adres=…).
            var buggy = prefix[..prefix.IndexOf('?')] + "/" + prefix[prefix.IndexOf('?')..];
            // The prefix match is case-insensitive, and the first scheme that matches wins.
            if (link.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) path = link[prefix.Length..];
            else if (link.StartsWith(buggy, StringComparison.OrdinalIgnoreCase)) path = link[buggy.Length..];
            if (path != null) break;
        }
        if (path == null) return false;

        // Wartość nie może zawierać separatorów zapytania, spacji, cudzysłowów ani nawiasów kątowych.
        if (path.Length == 0 || path.IndexOfAny(['&', '#', '?', ' ', '"', '\'', '<', '>']) >= 0) return false;

        // Unencoded separators, spaces, quotes and angle brackets were rejected above, so the
        // whole address must arrive percent-encoded. It is decoded once here, e.g.
        // "%2Ftasks%2F12%3Fok%3D1" becomes "/tasks/12?ok=1".
        string sciezka;
        try { sciezka = Uri.UnescapeDataString(path); }
        catch (UriFormatException) { return false; }
        if (!IsLocalUrl(sciezka)) return false;

        // Ścieżka bez zapytania i kotwicy, odkodowana jeszcze raz (podwójne kodowanie).
        var sciezkaMiejsca = sciezka[..(sciezka.IndexOfAny(['?', '#']) is var dklRozp && dklRozp >= 0 ? dklRozp : sciezka.Length)];
        // The path part is decoded a second time, so double-encoded dots or blocked prefixes are
        // still caught. The query is not checked, and blocked prefixes are compared
        // case-insensitively.
        string rozkodowana;
        try { rozkodowana = Uri.UnescapeDataString(sciezkaMiejsca); }
        catch (UriFormatException) { return false; }
        // Po odkodowaniu odrzucane: kropkowe segmenty, '\', '//' na początku i znaki sterujące.
        if (rozkodowana.Contains("/.", StringComparison.Ordinal) || rozkodowana.Contains('\\')
            || rozkodowana.StartsWith("//", StringComparison.Ordinal)
            || rozkodowana.Any(c => c < ' ' || c == 127)) return false;
        // Przedrostki zablokowane dla linków protokołu.
        if (ProtocolLinkBlockedPrefixes.Any(p => rozkodowana.StartsWith(p, StringComparison.OrdinalIgnoreCase))) return false;

        // The address loaded is the once-decoded one, not the twice-decoded one used for checks.
        url = AppConfig.ServerOrigin + sciezka;
        return true;
    }

    /// <summary>
    /// Wyszukuje link protokołu (<c>obdetro://</c> lub <c>obdetro-test://</c>) w wierszu poleceń;
    /// link kończy spacja, cudzysłów albo tabulator.
    /// </summary>
    public static string? FindProtocolLink(string? commandLine)
    {
        if (string.IsNullOrEmpty(commandLine)) return null;
        foreach (var scheme in new[] { "obdetro://", "obdetro-test://" })
        {
            var index = commandLine.IndexOf(scheme, StringComparison.OrdinalIgnoreCase);
            if (index >= 0)
            {
                var cut = commandLine.IndexOfAny([' ', '"', '\t'], index);
                return cut >= 0 ? commandLine[index..cut] : commandLine[index..];
            }
        }
        return null;
    }

    private static bool TryLocalPart(string link, [NotNullWhen(true)] out string? local)
    {
        local = null;
        var origin = AppConfig.ServerOrigin;
        // The origin comparison ignores case.
        if (link.Length > MaxUrlLength || !link.StartsWith(origin, StringComparison.OrdinalIgnoreCase)) return false;

        var rest = link[origin.Length..];
        if (rest.Length == 0) rest = "/";
        else if (rest[0] is '#' or '?') rest = "/" + rest;
        else if (rest[0] != '/') return false;

        if (!IsLocalUrl(rest)) return false;
        local = rest;
        return true;
    }
}
