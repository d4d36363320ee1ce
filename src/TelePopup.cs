/*
 * Immutable records that describe one phone call: whether the caller was recognised, the number
 * and direction, and for each matching company its clients, open-ticket count, tickets and orders.
 */
using System.Collections.Generic;
using System.Linq;
namespace ObdeTro.Mobile;
public sealed record KartaPolaczenia(bool Rozpoznany, string Numer, string Kierunek,
    List<FirmaPolaczenia> Firmy, string Adres);

/// <summary>
/// OtwarteZgloszenia is a separate count and is not computed from Zgloszenia.
/// </summary>
public sealed record FirmaPolaczenia(string Nazwa, List<KlientPolaczenia> Klienci,
    int OtwarteZgloszenia, List<ZgloszeniePolaczenia> Zgloszenia, List<ZamowieniePolaczenia> Zamowienia);

public sealed record KlientPolaczenia(string Nazwa, string Adres, string? Email = null, string? Nip = null,
    List<string>? Tagi = null, string? Notatka = null, string? OstatniKontakt = null, string? OstatniaRozmowa = null)
{
    // E-mail i NIP złączone kropką środkową, puste pozycje pominięte.
    public string Kontakt => string.Join(" · ", new[] { Email, string.IsNullOrWhiteSpace(Nip) ? null : $"NIP {Nip}" }
        .Where(s => !string.IsNullOrWhiteSpace(s)));
}

public sealed record ZgloszeniePolaczenia(string Numer, string Temat, bool Otwarte, string Adres, string? Data = null);
/// <summary>
/// Kwota and Data are held as plain text, not parsed.
/// </summary>
public sealed record ZamowieniePolaczenia(string Numer, string Kwota, string Status, string Data);
