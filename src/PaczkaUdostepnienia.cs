/*
 * The record carries a shared subject, text and files plus a list of skipped entries, and
 * round-trips through System.Text.Json with default options. ZJson turns blank or malformed input
 * into null and fills missing lists, so callers can rely on Pliki and Pominiete being non-null.
 * The static helpers cut text, clean a file name, decide whether a content URI may be read and
 * build a screen path from a server id. The constants set the caps on file count, file size and
 * text length.
 */
using System.IO;
using System.Text.Json;

namespace ObdeTro.Mobile;

/// <summary>
/// Paczka udostępniona do aplikacji: temat, tekst i pliki oraz lista pominiętych pozycji.
/// Zapisywana i odczytywana jako JSON.
/// </summary>
public sealed record PaczkaUdostepnienia(
    string? Temat,
    string? Tekst,
    List<PlikUdostepnienia> Pliki,
    List<string> Pominiete,
    bool Nowe = false)
{
    public const int MaksPlikow = 10;
    public const long MaksBajtowPliku = 100L * 1024 * 1024;
    public const int MaksTekstu = 40_000;
    public const string NazwaPlikuOpisu = "udostepnienie.json";

    /// <summary>
    /// A package flagged Nowe never counts as empty, even with no subject, text or files.
    /// </summary>
    public bool Pusta => !Nowe && string.IsNullOrWhiteSpace(Temat) && string.IsNullOrWhiteSpace(Tekst) && Pliki.Count == 0;

    /// <summary>Pusta paczka oznaczona jako nowe zadanie.</summary>
    public static PaczkaUdostepnienia NoweZadanie() => new(null, null, new List<PlikUdostepnienia>(), new List<string>(), Nowe: true);

    public string DoJson() => JsonSerializer.Serialize(this);

    public static PaczkaUdostepnienia? ZJson(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return null;
        }
        try
        {
            var p = JsonSerializer.Deserialize<PaczkaUdostepnienia>(json);
            // A missing or null list in the JSON would leave Pliki or Pominiete null, and Pusta
            // calls Pliki.Count, so both are replaced with empty lists.
            return p is null ? null : p with
            {
                Pliki = p.Pliki ?? new List<PlikUdostepnienia>(),
                Pominiete = p.Pominiete ?? new List<string>(),
            };
        }
        catch (JsonException)
        {
            // Malformed JSON gives null, the same result as blank input.
            return null;
        }
    }

    public static string? Przytnij(string? tekst, int ile = MaksTekstu)
    {
        if (string.IsNullOrEmpty(tekst))
        {
            return null;
        }
        // Null characters are removed before the length check, so the limit counts only the
        // cleaned text.
        var t = tekst.Replace("\0", "");
        return t.Length > ile ? t[..ile] : t;
    }

    /// <summary>Sama nazwa pliku, bez ścieżki i znaków niedozwolonych, najwyżej 120 znaków
    /// z zachowanym krótkim rozszerzeniem.</summary>
    public static string CzystaNazwa(string? nazwa, string zapasowa = "plik")
    {
        // Backslashes are turned into slashes so both separator styles drop the directory part,
        // for example "C:\a\b.txt" becomes "b.txt".
        var koncowaCzesc = (nazwa ?? "").Replace('\\', '/');
        var ostatni = koncowaCzesc.LastIndexOf('/');
        if (ostatni >= 0)
        {
            koncowaCzesc = koncowaCzesc[(ostatni + 1)..];
        }
        // Dots are trimmed from both ends after the spaces, so ".hidden" becomes "hidden" and
        // "a.txt." becomes "a.txt".
        koncowaCzesc = new string(koncowaCzesc.Where(c => !char.IsControl(c) && c is not '"' and not '*' and not ':'
            and not '<' and not '>' and not '?' and not '|').ToArray()).Trim().Trim('.');
        if (koncowaCzesc.Length == 0)
        {
            koncowaCzesc = zapasowa;
        }
        if (koncowaCzesc.Length > 120)
        {
            // A 130-character name ending in ".pdf" keeps its first 116 characters plus ".pdf",
            // giving 120; an extension longer than 10 characters is dropped and the name is simply
            // cut.
            var rozszerzenie = Path.GetExtension(koncowaCzesc);
            if (rozszerzenie.Length > 10)
            {
                rozszerzenie = "";
            }
            koncowaCzesc = koncowaCzesc[..(120 - rozszerzenie.Length)] + rozszerzenie;
        }
        return koncowaCzesc;
    }

    /// <summary>Wolno czytać tylko URI <c>content</c> spoza własnego pakietu.</summary>
    public static bool WolnoCzytac(string? scheme, string? authority, string nasPakiet)
    {
        // The package check is a prefix match, so any authority that begins with the package name
        // is refused too.
        return string.Equals(scheme, "content", StringComparison.OrdinalIgnoreCase)
            && !string.IsNullOrEmpty(authority)
            && !authority.StartsWith(nasPakiet, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Ścieżka ekranu udostępnienia dla poprawnego, niepustego identyfikatora.</summary>
    public static string? SciezkaEkranu(string? idZSerwera)
    {
        // Non-GUID text and the all-zero GUID give null; the "D" format rewrites any accepted
        // input, such as braced or uppercase forms, into lowercase hyphenated form.
        if (string.IsNullOrWhiteSpace(idZSerwera) || !Guid.TryParse(idZSerwera, out var guid) || guid == Guid.Empty)
        {
            return null;
        }
        return $"/tasks/share/{guid.ToString("D")}";
    }
}
