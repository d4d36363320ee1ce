namespace ObdeTro.Mobile.Platforms.Windows;

/// <summary>Nazwy i miejsca zapisu pobieranych plików.</summary>
internal static class DesktopDownloadNames
{
    /// <summary>The same cleaning as shared files: no path, no characters Windows forbids.</summary>
    internal static string SafeFileName(string? name) => PaczkaUdostepnienia.CzystaNazwa(name);

    /// <summary>
    /// The name itself when free, otherwise "name (1).ext", "name (2).ext" and so on.
    /// </summary>
    internal static string UniquePath(string folder, string name)
    {
        var path = Path.Combine(folder, name);
        var stem = Path.GetFileNameWithoutExtension(name);
        var extension = Path.GetExtension(name);
        for (var number = 1; File.Exists(path) || Directory.Exists(path); number++)
            path = Path.Combine(folder, $"{stem} ({number}){extension}");
        return path;
    }

    /// <summary>
    /// Filtr okna „Zapisz jako” (pary opis\0wzorzec\0) i domyślne rozszerzenie bez kropki;
    /// plik bez rozszerzenia dostaje tylko „Wszystkie pliki” i null.
    /// </summary>
    internal static (string Filter, string? Extension) SaveDialogFilter(string fileName)
    {
        const string all = "Wszystkie pliki (*.*)\0*.*\0";
        var extension = Path.GetExtension(fileName).TrimStart('.');
        if (extension.Length == 0) return (all + "\0", null);
        return ($"Plik {extension.ToUpperInvariant()} (*.{extension})\0*.{extension}\0" + all + "\0", extension);
    }
}
