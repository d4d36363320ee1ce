namespace ObdeTro.Mobile;

/// <summary>
/// Termin may be null, and Pozycje lists may hold fewer items than the counts.
/// </summary>
public sealed record ZadanieWidzetu(Guid Id, string Tytul, DateTimeOffset? Termin);

/// <summary>Liczniki zadań dla widżetu: moje + po terminie + nieprzydzielone.</summary>
public sealed record ZadaniaWidzetu(int Moje, int PoTerminie, int BezWykonawcy, List<ZadanieWidzetu> Pozycje);

/// <summary>
/// Numer is nullable, so a ticket can be listed without a number.
/// </summary>
public sealed record ZgloszenieWidzetu(Guid Id, int? Numer, string Temat, string Klient);

public sealed record ZgloszeniaWidzetu(int Moje, int BezOpiekuna, List<ZgloszenieWidzetu> Pozycje);

public sealed record ListWidzetu(Guid Id, string Temat, string Nadawca);

/// <summary>Liczba nieprzeczytanych wiadomości i ostatnie z nich.</summary>
public sealed record PocztaWidzetu(int Nieprzeczytane, List<ListWidzetu> Pozycje);

/// <summary>Dane wszystkich kafelków widżetu.</summary>
public sealed record DaneWidzetow(
    int Wersja,
    string? Firma,
    string? FirmaNazwa,
    bool Wsparcie,
    ZadaniaWidzetu Zadania,
    ZgloszeniaWidzetu Zgloszenia,
    PocztaWidzetu Poczta,
    int Powiadomienia);
