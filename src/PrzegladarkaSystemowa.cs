namespace ObdeTro.Mobile;

/// <summary>
/// Najniższa główna wersja systemowej przeglądarki (WebView), przy której wyświetlamy ObdeTro; poniżej prosimy o aktualizację.
/// </summary>
public static class PrzegladarkaSystemowa
{
    public const int Minimalna = 90;

    /// <summary>Główna wersja przeglądarki: <c>148.0.7778.200</c> → <c>148</c>.</summary>
    public static int? Glowna(string? wersja)
    {
        if (string.IsNullOrWhiteSpace(wersja))
            return null;
        var trimmed = wersja.Trim();
        var kropka = trimmed.IndexOf('.');
        // Text before the first dot is trimmed, so " 148 .0" gives 148.
        var cz = kropka < 0 ? trimmed : trimmed[..kropka].Trim();
        // Zero, negative or non-numeric input such as "abc" gives null.
        return int.TryParse(cz, out var v) && v > 0 ? v : null;
    }

    /// <summary>
    /// An unreadable version is never "too old", so the page is shown. Version 89 is blocked and 90
    /// passes.
    /// </summary>
    public static bool ZaStara(string? wersja) => Glowna(wersja) is { } v && v < Minimalna;

    public static string Komunikat(string? nazwaAplikacji) =>
        "Ten telefon ma za starą wersję przeglądarki systemowej (" + (nazwaAplikacji ?? "Android System WebView") +
        "), żeby wyświetlić ObdeTro. Zaktualizuj ją w Sklepie Play, a potem otwórz ObdeTro jeszcze raz.";
}
