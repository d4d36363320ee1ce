using System.Diagnostics.CodeAnalysis;
using System.Text.Encodings.Web;
using Microsoft.Maui.Controls;

namespace ObdeTro.Mobile;

/// <summary>
/// Otwieranie adresów ObdeTro przekazanych z zewnątrz: z powiadomień, linków aplikacji, wklejonych linków i linków protokołu obdetro://.
/// </summary>
public static class DeepLink
{
    /// <summary>Identyfikator rozmowy czekającej na otwarcie.</summary>
    public static string? PendingConversationId { get; set; }

    /// <summary>Żądanie otwarcia rozmowy.</summary>
    public static event Action<string>? NavigateRequested;

    /// <summary>Zapamiętuje rozmowę i zgłasza żądanie jej otwarcia.</summary>
    public static void Request(string? conversationId)
    {
        PendingConversationId = conversationId;
        // PendingConversationId is set before the event, so a listener attached later can still
        // read it. Request(null) passes null to handlers despite the non-null signature.
        NavigateRequested?.Invoke(conversationId!);
    }

    /// <summary>Żądanie otwarcia lokalnego adresu ObdeTro.</summary>
    public static event Action? UrlRequested;

    public static void RequestFromNotification(string? url, string? conversationId, bool restored)
    {
        // Restored notifications are dropped entirely, and nothing becomes pending.
        if (restored) return;
        // A valid local url takes priority. The conversation id is used only when the url is
        // missing or rejected.
        if (IsLocalUrl(url))
        {
            RequestUrl(url);
            return;
        }
        if (!string.IsNullOrEmpty(conversationId))
            Request(conversationId);
    }

    /// <summary>Zapamiętuje lokalny adres ObdeTro i zgłasza żądanie jego otwarcia.</summary>
    public static void RequestUrl(string? url)
    {
        if (!IsLocalUrl(url)) return;
        // Only one target is pending at a time, so a url request discards any waiting
        // conversation.
        PendingConversationId = null;
        // The url is stored before the event so a handler can fetch it through TakePendingUrl. A
        // newer request replaces one that was never taken.
        _pendingUrl = url;
        UrlRequested?.Invoke();
    }

    static string? _pendingUrl;

    /// <summary>Zwraca i czyści adres oczekujący na otwarcie.</summary>
    public static string? TakePendingUrl()
    {
        // Take-and-clear: a second call returns null until RequestUrl runs again.
        var wynik = _pendingUrl;
        _pendingUrl = null;
        return wynik;
    }

    /// <summary>Najdłuższy przyjmowany adres.</summary>
    private const int MaxUrlLength = 2000;

    /// <summary>Czy adres jest względną ścieżką spod serwera ObdeTro.</summary>
    public static bool IsLocalUrl([NotNullWhen(true)] string? url) =>
        !string.IsNullOrEmpty(url) &&
        url.Length <= MaxUrlLength &&
        url[0] == '/' &&
        (url.Length == 1 || url[1] != '/') &&
        // Ukośnik odwrotny bywa normalizowany przez przeglądarki do zwykłego i zamienia względny adres na adres innego hosta.
        url.All(znak => znak is not ('\\' or < ' ' or (char)127));

    /// <summary>Skrypt przejścia na adres ObdeTro: na tej samej stronie przez nawigację Blazora, w przeciwnym razie pełnym ładowaniem; null dla adresu spoza serwera.</summary>
    public static string? NavigateScript(string url)
    {
        var baza = AppConfig.ServerBaseUrl.TrimEnd('/');
        if (!url.StartsWith(baza, StringComparison.Ordinal) || !IsLocalUrl(url.Substring(baza.Length)))
            return null;
        var rozdzielnikSchematu = baza.IndexOf("://", StringComparison.Ordinal);
        if (rozdzielnikSchematu < 0)
            return null;
        var relativePath = url.Substring(url.IndexOf('/', rozdzielnikSchematu + 3));
        if (!IsLocalUrl(relativePath))
            return null;

        // Both values go in as encoded string literals. In-page Blazor navigation is tried only
        // when the page is already on the server origin, and a thrown error falls back to a full
        // load.
        return "(function(){var p=" + Js(relativePath) + ",a=" + Js(url) + ";" +
               "if(location.origin===" + Js(AppConfig.ServerOrigin) + "&&window.Blazor&&window.Blazor.navigateTo){" +
               "try{window.Blazor.navigateTo(p,false);return;}catch(e){}}location.assign(a);})()";
    }

    /// <summary>
    /// The encoder escapes quotes and control characters, so the value cannot end the surrounding
    /// "..." literal.
    /// </summary>
    static string Js(string value) => "\"" + JavaScriptEncoder.Default.Encode(value) + "\"";

    /// <summary>
    /// Trasy ObdeTro otwierane z linku aplikacji.
    /// </summary>
    public static readonly string[] AppLinkPaths =
    [
        "/dashboard",
        "/inbox",
        "/conversations",
        "/email",
        "/tasks",
        "/chat",
        "/board",
        "/clients",
        "/customers",
        "/vault",
        "/notifications",
        "/projects",
        "/calendar",
        "/team-calendar",
    ];

    /// <summary>Przedrostki tras otwieranych z linku aplikacji.</summary>
    public static readonly string[] AppLinkPathPrefixes =
    [
        "/conversation/",
        "/inbox/",
        "/email/",
        "/tasks/",
        "/chat/",
        "/clients/",
        "/customers/",
        "/vault/",
        "/projects/",
    ];

    /// <summary>
    /// Trasy, których link protokołu nie otwiera: konto, logowanie, konfiguracja, API i pliki.
    /// </summary>
    public static readonly string[] ProtocolLinkBlockedPrefixes =
    [
        "/account",
        "/signin",
        "/connectors",
        "/google-calendar",
        "/invite",
        "/setup",
        "/legal",
        "/api",
        "/_",
        "/.well-known",
        "/media",
        "/vault-file",
        "/attachments",
        "/f/",
        "/applications",
    ];

    /// <summary>
    /// Względny adres z linku aplikacji (App Links) — tylko dla znanych tras ObdeTro.
    /// </summary>
    public static bool TryFromAppLink(string? dataString, [NotNullWhen(true)] out string? path)
    {
        path = null;
        // Only https app links are accepted.
        if (dataString is null || !dataString.StartsWith("https://", StringComparison.Ordinal))
            return false;
        if (!TryLocalPart(dataString, out var local))
            return false;

        // The route check ignores query and fragment, but the returned path keeps them.
        var koniec = local.IndexOfAny(['?', '#']);
        var sciezka = koniec < 0 ? local : local[..koniec];
        // This rejects dot segments, plain or encoded. For example, "/tasks/%2e%2e/Account" would
        // otherwise pass the "/tasks/" prefix.
        if (sciezka.Contains("/.", StringComparison.Ordinal) || sciezka.Contains("%2e", StringComparison.OrdinalIgnoreCase))
            return false;
        // The match is case-sensitive. A prefix needs something after it: "/tasks/" alone fails,
        // "/tasks/12" passes, and "/Tasks" fails.
        if (!AppLinkPaths.Contains(sciezka, StringComparer.Ordinal) &&
            !AppLinkPathPrefixes.Any(p => sciezka.Length > p.Length && sciezka.StartsWith(p, StringComparison.Ordinal)))
            return false;

        path = local;
        return true;
    }

    /// <summary>
    /// Adres ObdeTro z wklejonego tekstu: względna ścieżka albo pełny adres serwera.
    /// </summary>
    public static bool TryFromPastedLink(string? text, [NotNullWhen(true)] out string? url)
    {
        url = null;
        var trimmed = text?.Trim();
        if (string.IsNullOrEmpty(trimmed))
            return false;

        string path;
        // A leading "/" means a relative path. Anything else must be a full server address.
        if (trimmed[0] == '/')
        {
            if (!IsLocalUrl(trimmed)) return false;
            path = trimmed;
        }
        else if (!TryLocalPart(trimmed, out path))
            return false;

        url = AppConfig.ServerOrigin + path;
        return true;
    }

    /// <summary>Prefiks linku protokołu aplikacji.</summary>
    public const string ProtocolLinkPrefix = "obdetro://otworz?adres=";
    public const string TestProtocolLinkPrefix = "obdetro-test://otworz?adres=";

    public static bool TryFromProtocolLink(string? link, bool allowTestScheme, [NotNullWhen(true)] out string? url)
    {
        url = null;
        // Zbyt długi link odrzucamy.
        if (string.IsNullOrEmpty(link) || link.Length > 6_000)
            return false;

        // Przyjmujemy prefiks także z ukośnikiem po nazwie hosta (obdetro://otworz/?adres=).
        string? after = null;
        // The test scheme is accepted only when allowTestScheme is true.
        var prefixes = allowTestScheme ? new[] { ProtocolLinkPrefix, TestProtocolLinkPrefix } : new[] { ProtocolLinkPrefix };
        foreach (var p in prefixes)
        {
            var hostEnd = p.IndexOf('?');
            var slashVariant = p[..hostEnd] + "/" + p[hostEnd..];
            if (link.StartsWith(p, StringComparison.OrdinalIgnoreCase))
                after = link[p.Length..];
            else if (link.StartsWith(slashVariant, StringComparison.OrdinalIgnoreCase))
                after = link[slashVariant.Length..];
            if (after is not null)
                break;
        }
        if (after is null)
            return false;

        // Adres w linku musi być zakodowany w całości; surowe znaki rozdzielające, spacje i cudzysłowy odrzucają link.
        if (after.Length == 0 || after.IndexOfAny(['&', '#', '?', ' ', '"', '\'', '<', '>']) >= 0)
            return false;

        string decoded;
        try { decoded = Uri.UnescapeDataString(after); }
        catch (UriFormatException) { return false; }

        // After one decode, the value must be a local path. "%2Ftasks" becomes "/tasks" and is
        // accepted, while "%2F%2Fhost" becomes "//host" and is rejected.
        if (!IsLocalUrl(decoded))
            return false;

        // Ścieżkę sprawdzamy po ponownym rozkodowaniu, żeby podwójnie zakodowane znaki nie ominęły blokad.
        var e = decoded.IndexOfAny(['?', '#']);
        // Query and fragment are split off here. They stay in the result but are not checked
        // against the blocked prefixes.
        var pathPart = e < 0 ? decoded : decoded[..e];
        string decodedPath;
        // For example, "%252e%252e" decodes first to "%2e%2e" and only now to "..", which the "/."
        // check catches.
        try { decodedPath = Uri.UnescapeDataString(pathPart); }
        catch (UriFormatException) { return false; }

        if (decodedPath.Contains("/.", StringComparison.Ordinal) || decodedPath.Contains('\\') ||
            // Podwójny ukośnik na początku prowadziłby do innego hosta.
            decodedPath.StartsWith("//", StringComparison.Ordinal) || decodedPath.Any(c => c < ' ' || c == (char)127))
            return false;
        // The match is a case-insensitive prefix. "/Account/Manage" and "/apis" are blocked;
        // "/files" passes because "/f/" needs the slash.
        if (ProtocolLinkBlockedPrefixes.Any(p => decodedPath.StartsWith(p, StringComparison.OrdinalIgnoreCase)))
            return false;

        // The result keeps the once-decoded form, not decodedPath.
        url = AppConfig.ServerOrigin + decoded;
        return true;
    }

    /// <summary>
    /// Wyszukuje link obdetro:// (lub obdetro-test://) w wierszu poleceń uruchomienia; link kończy się na spacji, cudzysłowie lub tabulatorze.
    /// </summary>
    public static string? FindProtocolLink(string? commandLine)
    {
        if (string.IsNullOrEmpty(commandLine)) return null;
        foreach (var marker in new[] { "obdetro://", "obdetro-test://" })
        {
            var i = commandLine.IndexOf(marker, StringComparison.OrdinalIgnoreCase);
            if (i < 0)
                continue;

            // The search starts at the marker, so a quoted argument yields the link without its
            // opening quote.
            var stop = commandLine.IndexOfAny([' ', '"', '\t'], i);
            return stop < 0 ? commandLine[i..] : commandLine[i..stop];
        }

        return null;
    }

    /// <summary>Względna część pełnego adresu serwera ObdeTro.</summary>
    static bool TryLocalPart(string link, [NotNullWhen(true)] out string? local)
    {
        local = null;
        // The limit counts the whole link, origin included.
        if (link.Length > MaxUrlLength) return false;

        if (!link.StartsWith(AppConfig.ServerOrigin, StringComparison.OrdinalIgnoreCase))
            return false;
        var rest = link[AppConfig.ServerOrigin.Length..];
        if (rest.Length == 0)
            rest = "/";
        else if (rest[0] is '#' or '?')
            // Adres bez ukośnika przed # lub ? traktujemy jak {origin}/#… lub {origin}/?….
            rest = "/" + rest;
        else if (rest[0] != '/')
            // Inny host zaczynający się jak origin odrzucamy.
            return false;

        if (!IsLocalUrl(rest)) return false;
        local = rest;
        return true;
    }
}
