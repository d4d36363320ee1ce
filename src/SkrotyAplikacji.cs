namespace ObdeTro.Mobile;

/// <summary>
/// Skróty aplikacji — przytrzymanie ikony daje szybkie działania/sekcje.
/// Sekcje, które użytkownik ma wyłączone, są pomijane.
/// </summary>
public static class SkrotyAplikacji
{
    /// <summary>
    /// This key has no entry in Sciezka, which returns null for it as for any unknown key.
    /// </summary>
    public const string DodajZadanie = "dodaj-zadanie";
    public const string Zadania = "zadania";
    public const string Zgloszenia = "zgloszenia";
    public const string Poczta = "poczta";

    public const string Dodatek = "obdetro_skrot";
    public const string DodatekCelu = "obdetro_cel";

    /// <summary>Ścieżka wewnątrz aplikacji dla klucza skrótu.</summary>
    public static string? Sciezka(string klucz) => klucz switch
    {
        Zadania => "/tasks",
        Zgloszenia => "/inbox",
        Poczta => "/email",
        _ => null,
    };

    /// <summary>Skróty widoczne przy danych prawach dostępu (Zadania/Zgłoszenia wyłączone → pomijane).</summary>
    public static IReadOnlyList<(string Klucz, string Etykieta)> Widoczne(bool? zadania, bool? zgloszenia)
    {
        var lista = new List<(string, string)>();
        // Only an explicit false hides a section; null leaves it visible, so both pairs are listed
        // when rights are unknown.
        if (zadania != false) { lista.Add((DodajZadanie, "Dodaj zadanie")); lista.Add((Zadania, "Zadania")); }
        // Mail is tied to the tickets flag, so turning off tickets also drops the mail shortcut.
        if (zgloszenia != false) { lista.Add((Zgloszenia, "Zgłoszenia")); lista.Add((Poczta, "Poczta")); }
        return lista;
    }
}
