namespace ObdeTro.Mobile;

/// <summary>
/// Co pokazujemy zamiast błędu systemowego WebView, gdy strony ObdeTro nie da się pobrać.
/// <para>Brak sieci rozpoznajemy po domenie i kodzie błędu nawigacji.</para>
/// </summary>
public static class BrakPolaczenia
{
    /// <summary>
    /// BladSieci matches the domain ordinally and case-sensitively. A failure from any other
    /// domain, or a code outside KodyBrakuSieci, is not treated as lost connectivity, so these
    /// texts do not apply to it.
    /// </summary>
    public const string Tytul = "Brak połączenia z ObdeTro";

    public const string Opis =
        "Sprawdź internet (Wi-Fi lub dane komórkowe) i spróbuj ponownie. Aplikacja połączy się sama, gdy sieć wróci.";

    public const string Przycisk = "Spróbuj ponownie";

    /// <summary>
    /// Domena błędów, w której szukamy kodów braku sieci.
    /// </summary>
    public const string DomenaBledowSieci = "NSURLErrorDomain";

    /// <summary>
    /// Kody <c>NSURLErrorDomain</c> oznaczające brak połączenia z serwerem.
    /// </summary>
    public static readonly long[] KodyBrakuSieci =
    [
        -1001, // TimedOut
        -1003, // CannotFindHost
        -1004, // CannotConnectToHost
        -1005, // NetworkConnectionLost
        -1006, // DNSLookupFailed
        -1009, // NotConnectedToInternet
        -1018, // InternationalRoamingOff
        -1020, // DataNotAllowed
        -1200, // SecureConnectionFailed
    ];

    /// <summary>Czy domena i kod błędu nawigacji oznaczają brak połączenia z serwerem.</summary>
    public static bool BladSieci(string domena, long kod) =>
        string.Equals(domena, DomenaBledowSieci, StringComparison.Ordinal) && KodyBrakuSieci.Contains(kod);
}
