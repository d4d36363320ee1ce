/*
 * Holds the rules for home-screen widgets. ZOdpowiedzi accepts a server response only at version 1
 * with a non-blank company and fills in missing item lists, while DoJson and ZJson store
 * PamiecWidzetow with the same web JSON options. InnaFirma, OdstepPoLicznikach and PoraOdswiezyc
 * decide when a refresh is due. Stan turns the stored data and a section into a tile state, and
 * Komunikat turns that state into message text. The remaining helpers format counts, update times,
 * due dates and ticket numbers, and build or check click-target paths.
 */
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Text.Json;

namespace ObdeTro.Mobile;

/// <summary>
/// Reguły widżetów ekranu głównego: odczyt i zapis danych, odstępy odświeżania,
/// stan i komunikat kafelka, formatowanie dat oraz dozwolone cele kliknięcia.
/// </summary>
public static class Widzety
{
    public const string NazwaPliku = "widzety.json";
    public const string SciezkaMoichZgloszen = "/inbox?mine=1";
    public const string SciezkaPowiadomien = "/notifications";

    /// <summary>
    /// Web defaults mean camelCase names and case-insensitive property matching; one shared
    /// instance serves every call.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// One minute applies when data is already stored and ten seconds when it is not, as chosen by
    /// OdstepPoLicznikach.
    /// </summary>
    public static readonly TimeSpan OdstepZAplikacji = TimeSpan.FromMinutes(1);
    public static readonly TimeSpan OdstepRecznie = TimeSpan.FromSeconds(10);

    public static DaneWidzetow? ZOdpowiedzi(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return null;
        }
        try
        {
            var dane = JsonSerializer.Deserialize<DaneWidzetow>(json, Json);
            // A response is refused if its version is not 1 or its company is blank, since
            // InnaFirma compares against that company.
            if (dane is null || dane.Wersja != 1 || string.IsNullOrWhiteSpace(dane.Firma))
            {
                return null;
            }
            // A missing section stays null, which Stan reads as no access; only the item list
            // inside a present section is replaced with an empty list, so the Count checks cannot
            // throw.
            return dane with
            {
                FirmaNazwa = dane.FirmaNazwa ?? "",
                Zadania = dane.Zadania is null ? null : dane.Zadania with
                {
                    Pozycje = dane.Zadania.Pozycje ?? new List<ZadanieWidzetu>(),
                },
                Zgloszenia = dane.Zgloszenia is null ? null : dane.Zgloszenia with
                {
                    Pozycje = dane.Zgloszenia.Pozycje ?? new List<ZgloszenieWidzetu>(),
                },
                Poczta = dane.Poczta is null ? null : dane.Poczta with
                {
                    Pozycje = dane.Poczta.Pozycje ?? new List<ListWidzetu>(),
                },
            };
        }
        catch (JsonException)
        {
            return null;
        }
    }

    public static string DoJson(PamiecWidzetow p) => JsonSerializer.Serialize(p, Json);

    public static PamiecWidzetow? ZJson(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return null;
        }
        try
        {
            return JsonSerializer.Deserialize<PamiecWidzetow>(json, Json);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>Czy zapamiętane dane należą do innej firmy niż ta z liczników.</summary>
    public static bool InnaFirma(PamiecWidzetow? p, string? firmaZLicznikow)
    {
        // With nothing stored, the data is never treated as another company's; a null company from
        // the counters is compared as an empty string, ignoring case.
        var dane = p?.Dane;
        return dane is not null
            && !string.Equals(dane.Firma, firmaZLicznikow ?? "", StringComparison.OrdinalIgnoreCase);
    }

    public static TimeSpan OdstepPoLicznikach(PamiecWidzetow? p) =>
        p?.Dane is not null ? OdstepZAplikacji : OdstepRecznie;

    /// <summary>Odświeżenie należy się, gdy nie było żadnego, minął odstęp albo ostatnie leży w przyszłości.</summary>
    public static bool PoraOdswiezyc(DateTimeOffset? ostatnie, DateTimeOffset teraz, TimeSpan odstep)
    {
        if (ostatnie is not { } ostatnio)
        {
            return true;
        }
        // A last refresh dated in the future also forces a refresh. Example: last 12:00, now
        // 12:00:30, interval one minute gives false.
        return teraz - ostatnio >= odstep || ostatnio > teraz;
    }

    public static StanWidzetu Stan(PamiecWidzetow? p, Sekcja sekcja)
    {
        // The checks run in order: not logged in comes first, and the loading state shows only
        // while no earlier data exists, so old data stays visible during a reload.
        if (p is null || p.Niezalogowany)
        {
            return StanWidzetu.ZalogujSie;
        }
        if (p.Wczytywanie && p.Dane is null)
        {
            return StanWidzetu.Wczytywanie;
        }
        var dane = p.Dane;
        if (dane is null)
        {
            return StanWidzetu.ZalogujSie;
        }
        // A support session overrides every section.
        if (dane.Wsparcie)
        {
            return StanWidzetu.Wsparcie;
        }
        // Tickets count as empty only when there are no items and BezOpiekuna is zero; an unknown
        // section gives Dane.
        return sekcja switch
        {
            Sekcja.Zadania => dane.Zadania is null ? StanWidzetu.BrakDostepu
                : dane.Zadania.Pozycje.Count == 0 ? StanWidzetu.Pusto
                : StanWidzetu.Dane,
            Sekcja.Zgloszenia => dane.Zgloszenia is null ? StanWidzetu.BrakDostepu
                : dane.Zgloszenia.Pozycje.Count == 0 && dane.Zgloszenia.BezOpiekuna == 0 ? StanWidzetu.Pusto
                : StanWidzetu.Dane,
            Sekcja.Poczta => dane.Poczta is null ? StanWidzetu.BrakDostepu
                : dane.Poczta.Pozycje.Count == 0 ? StanWidzetu.Pusto
                : StanWidzetu.Dane,
            _ => StanWidzetu.Dane,
        };
    }

    /// <summary>
    /// Dane and any other state give an empty string, and the default inner branches cover the mail
    /// section.
    /// </summary>
    public static string Komunikat(StanWidzetu stan, Sekcja sekcja) => stan switch
    {
        StanWidzetu.ZalogujSie => "Zaloguj się w aplikacji ObdeTro",
        StanWidzetu.Wczytywanie => "Wczytuję…",
        StanWidzetu.Wsparcie => "Widżety są wyłączone w sesji wsparcia",
        StanWidzetu.BrakDostepu => sekcja switch
        {
            Sekcja.Zadania => "Zadania są wyłączone w tej firmie albo nie masz do nich dostępu",
            Sekcja.Zgloszenia => "Nie masz dostępu do zgłoszeń w tej firmie",
            _ => "Nie masz dostępu do poczty w tej firmie",
        },
        StanWidzetu.Pusto => sekcja switch
        {
            Sekcja.Zadania => "Nie masz otwartych zadań",
            Sekcja.Zgloszenia => "Nie masz otwartych zgłoszeń",
            _ => "Wszystko przeczytane",
        },
        _ => "",
    };

    /// <summary>
    /// 150 gives "99+" and -3 gives "0".
    /// </summary>
    public static string Liczba(int n) =>
        n > 99 ? "99+" : Math.Max(0, n).ToString(CultureInfo.InvariantCulture);

    /// <summary>Godzina pobrania, z datą, gdy to nie dziś w podanej strefie.</summary>
    public static string Zaktualizowano(DateTimeOffset pobrano, DateTimeOffset teraz, TimeZoneInfo strefa)
    {
        // Both times are converted to the same zone before their dates are compared, so "today"
        // follows that zone and not UTC.
        var lokalnie = TimeZoneInfo.ConvertTime(pobrano, strefa);
        var dzis = TimeZoneInfo.ConvertTime(teraz, strefa);
        var format = lokalnie.Date == dzis.Date ? "HH:mm" : "dd.MM, HH:mm";
        return "Zaktualizowano " + lokalnie.ToString(format, CultureInfo.InvariantCulture);
    }

    /// <summary>Opis terminu i znacznik przeterminowania. Termin o północy UTC liczy się jako cały dzień.</summary>
    public static (string, bool) Termin(DateTimeOffset? termin, DateTimeOffset teraz, TimeZoneInfo strefa)
    {
        if (termin is not { } t)
        {
            return ("", false);
        }
        var dzis = DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(teraz, strefa).DateTime);
        // A due time of exactly midnight UTC is treated as a whole day: its date is taken from the
        // UTC value, not shifted by the zone, and no time is shown.
        var calyDzien = t.UtcDateTime.TimeOfDay == TimeSpan.Zero;
        var lokalnie = TimeZoneInfo.ConvertTime(t, strefa).DateTime;
        var dzien = calyDzien ? DateOnly.FromDateTime(t.UtcDateTime) : DateOnly.FromDateTime(lokalnie);
        // A due date with a time is overdue as soon as it passes; a whole-day due date is overdue
        // only once its day is before today in the zone.
        if (calyDzien ? dzien < dzis : t < teraz)
        {
            return ("po terminie", true);
        }
        var godzina = calyDzien ? "" : ", " + lokalnie.ToString("HH:mm", CultureInfo.InvariantCulture);
        // "dziś" and "jutro" are measured from today in the zone; any other day is shown as dd.MM.
        var data = dzien == dzis ? "dziś"
            : dzien == dzis.AddDays(1) ? "jutro"
            : dzien.ToString("dd.MM", CultureInfo.InvariantCulture);
        return (data + godzina, false);
    }

    /// <summary>
    /// A null number gives an empty string.
    /// </summary>
    public static string NumerZgloszenia(int? numer) =>
        numer is { } n ? "#" + n.ToString(CultureInfo.InvariantCulture) : "";

    /// <summary>
    /// These paths use the "D" GUID format, which CelDozwolony parses exactly.
    /// </summary>
    public static string SciezkaZadania(Guid id) => $"/tasks/{id:D}";

    public static string SciezkaZgloszenia(Guid id) => $"/conversation/{id:D}";

    public static string SciezkaListu(Guid id) => $"/email/thread/{id:D}";

    /// <summary>Cel kliknięcia musi być lokalną listą albo pozycją o niepustym identyfikatorze.</summary>
    public static bool CelDozwolony([NotNullWhen(true)] string? sciezka)
    {
        // Every path must pass DeepLink.IsLocalUrl before any other check.
        if (!DeepLink.IsLocalUrl(sciezka))
        {
            return false;
        }
        // List paths must match exactly, so the query form is accepted only as "/inbox?mine=1".
        if (sciezka is "/tasks" or "/inbox" or SciezkaMoichZgloszen or "/email" or SciezkaPowiadomien)
        {
            return true;
        }
        foreach (var prefiks in new[] { "/tasks/", "/conversation/", "/email/thread/" })
        {
            // The prefix match is ordinal and case-sensitive, and the rest must be exactly one
            // non-zero GUID, so "/tasks/share/" followed by a GUID or any trailing segment is
            // refused.
            if (sciezka!.StartsWith(prefiks, StringComparison.Ordinal)
                && Guid.TryParseExact(sciezka[prefiks.Length..], "D", out var id)
                && id != Guid.Empty)
            {
                return true;
            }
        }
        return false;
    }
}
