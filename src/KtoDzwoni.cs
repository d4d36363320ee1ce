using System.Text.Json;
using System.Text.Json.Serialization;

namespace ObdeTro.Mobile;

/// <summary>
/// Wykrywanie połączeń telefonicznych i nazywanie, kto dzwoni (katalog telefonów
/// serwera). Ten plik zawiera czystą logikę: poprawność numeru, zdarzenie wysyłane
/// serwerowi i treść nakładki.
/// </summary>
public static class KtoDzwoni
{
    /// <summary>Adres interfejsu zdarzenia połączenia — względny wobec serwera.</summary>
    public const string Sciezka = "/api/mobile/call-event";

    /// <summary>Limit zapytania do serwera.</summary>
    public static readonly TimeSpan LimitZapytania = TimeSpan.FromSeconds(3);

    /// <summary>Najdłuższy czas wyświetlania nakładki.</summary>
    public static readonly TimeSpan MaksCzasNakladki = TimeSpan.FromMinutes(3);

    /// <summary>Najdłuższy dopuszczalny numer (znaki).</summary>
    public const int MaksDlugoscNumeru = 40;

    /// <summary>
    /// Numer z adresu <c>tel:</c> — dozwolone tylko cyfry i znaki spacji, nawiasów, <c>+</c>, <c>-</c>, <c>.</c>,
    /// co najmniej 9 cyfr. Zwraca numer po przycięciu albo <c>null</c>.
    /// </summary>
    public static string? Numer(string schemat, string? czescSchematu)
    {
        // Only the "tel" scheme is accepted, in any case.
        if (!string.Equals(schemat, "tel", StringComparison.OrdinalIgnoreCase) || string.IsNullOrWhiteSpace(czescSchematu)) return null;
        var czysty = czescSchematu.Trim();
        if (czysty.Length > MaksDlugoscNumeru) return null;
        foreach (var c in czysty)
            if (!char.IsAsciiDigit(c) && c is not (' ' or '(' or ')' or '+' or '-' or '.')) return null;
        // At least 9 digits must remain after trimming.
        if (czysty.Count(char.IsAsciiDigit) < 9) return null;
        return czysty;
    }

    /// <summary>
    /// Bezpieczny zapis numeru — tylko trzy ostatnie cyfry.
    /// </summary>
    public static string Maska(string? numer)
    {
        var cyfry = new string((numer ?? "").Where(char.IsAsciiDigit).ToArray());
        // "+48 123 456 789" gives "…789". Three or fewer digits give just "…", so a short number
        // is never shown.
        return cyfry.Length > 3 ? "…" + cyfry[^3..] : "…";
    }

    /// <summary>Czy wolno zgłosić zdarzenie połączenia — trzy warunki naraz.</summary>
    public static bool WolnoWyslac(bool wlaczona, bool zalogowany, string? numer) =>
        wlaczona && zalogowany && numer != null;

    public enum Pokaz { Nic, Nakladka, Powiadomienie }

    /// <summary>
    /// Co pokazać po rozpoznaniu numeru przez serwer: nic, gdy numer nie jest rozpoznany albo brak firm;
    /// nakładkę, gdy jest na nią zgoda; w przeciwnym razie powiadomienie.
    /// </summary>
    public static Pokaz CoPokazac(KartaPolaczenia? karta, bool zgodaNakladki)
    {
        // Returns Nic for a null card, an unrecognised number or an empty Firmy list.
        if (karta is not { Rozpoznany: true, Firmy.Count: > 0 }) return Pokaz.Nic;
        return zgodaNakladki ? Pokaz.Nakladka : Pokaz.Powiadomienie;
    }

    /// <summary>
    /// Web defaults write camelCase and read property names case-insensitively.
    /// </summary>
    private static readonly JsonSerializerOptions Opcje = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Odebrane and CzasSekund are left out of the JSON when they are null.
    /// </summary>
    private sealed record ZdarzenieDto(
        [property: JsonPropertyName("numer")] string Numer,
        [property: JsonPropertyName("kierunek")] string Kierunek,
        [property: JsonPropertyName("faza")] string Faza,
        [property: JsonPropertyName("polaczenieId")] Guid PolaczenieId,
        [property: JsonPropertyName("odebrane"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] bool? Odebrane,
        [property: JsonPropertyName("czasSekund"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] int? CzasSekund);

    /// <summary>
    /// Zdarzenie jednego połączenia w postaci JSON wysyłanej serwerowi.
    /// </summary>
    public static string Zdarzenie(string numer, bool wychodzace, string faza, Guid polaczenie, bool? odebrane = null, int? czasSekund = null) =>
        JsonSerializer.Serialize(new ZdarzenieDto(numer, wychodzace ? "wychodzace" : "przychodzace", faza, polaczenie, odebrane, czasSekund), Opcje);

    /// <summary>Karta rozpoznania z odpowiedzi serwera; przy nieprawidłowych danych <c>null</c>.</summary>
    public static KartaPolaczenia? Karta(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        try
        {
            var karta = JsonSerializer.Deserialize<KartaPolaczenia>(json, Opcje);
            // Null lists become empty ones, so the later SelectMany calls and Firmy[0] never meet
            // null. Other fields are kept as received.
            return karta is null ? null : karta with
            {
                Firmy = (karta.Firmy ?? []).Select(f => f with
                {
                    Klienci = f.Klienci ?? [],
                    Zgloszenia = f.Zgloszenia ?? [],
                    Zamowienia = f.Zamowienia ?? [],
                }).ToList(),
            };
        }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// Tytuł nakładki: pierwszy rozpoznany klient, z liczbą pozostałych; bez nazw — „Kupujący z zamówienia”.
    /// </summary>
    public static string Tytul(KartaPolaczenia karta)
    {
        // Blank names are skipped. With three names the title is "first (+2)".
        var nazwy = karta.Firmy.SelectMany(f => f.Klienci).Select(k => k.Nazwa).Where(n => !string.IsNullOrWhiteSpace(n)).ToList();
        var glowna = nazwy.FirstOrDefault() ?? "Kupujący z zamówienia";
        return nazwy.Count > 1 ? $"{glowna} (+{nazwy.Count - 1})" : glowna;
    }

    /// <summary>Skrót pod tytułem: nazwa firmy, liczba otwartych zgłoszeń i pierwsze zamówienie.</summary>
    public static string Skrot(KartaPolaczenia karta)
    {
        // This assumes at least one firm. CoPokazac returns Nic in that case, so call it first.
        var wiersze = new List<string> { karta.Firmy[0].Nazwa };

        var otwarte = karta.Firmy.Sum(f => f.OtwarteZgloszenia);
        if (otwarte > 0)
        {
            // Polish plural forms: endings 2–4, except 12–14, take "zgłoszenia". For example, 22
            // gives "22 otwarte zgłoszenia", while 12 or 25 give "otwartych zgłoszeń".
            var opis = otwarte == 1 ? "1 otwarte zgłoszenie"
                     : otwarte % 10 is >= 2 and <= 4 && otwarte % 100 is < 12 or > 14 ? $"{otwarte} otwarte zgłoszenia"
                     : $"{otwarte} otwartych zgłoszeń";
            wiersze.Add(opis);
        }

        var zamowienie = karta.Firmy.SelectMany(f => f.Zamowienia).FirstOrDefault();
        if (zamowienie is not null)
        {
            // Only the first order across all firms is shown. Missing parts are dropped and the
            // rest are joined with spaces.
            var dane = new[] { "zam.", zamowienie.Kwota, string.IsNullOrEmpty(zamowienie.Status) ? null : $"({zamowienie.Status})", zamowienie.Data };
            wiersze.Add(string.Join(" ", dane.Where(s => !string.IsNullOrWhiteSpace(s))));
        }

        return string.Join(" · ", wiersze);
    }

    /// <summary>
    /// Adres otwierany z karty — tylko lokalny (<see cref="DeepLink.IsLocalUrl"/>), w przeciwnym razie <c>null</c>.
    /// </summary>
    public static string? AdresOtwarcia(KartaPolaczenia karta) =>
        DeepLink.IsLocalUrl(karta.Adres) ? karta.Adres : null;
}
