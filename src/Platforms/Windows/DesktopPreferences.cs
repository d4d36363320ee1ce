using System.Text.Json;
using Microsoft.Win32;

namespace ObdeTro.Mobile.Platforms.Windows;

/// <summary>Lokalne ustawienia wersji komputerowej i znaczniki wyświetlonych powiadomień.</summary>
internal sealed record DesktopPreferences(
    bool Autostart = false,
    bool StartMinimized = false,
    bool Notifications = true,
    bool AutomaticUpdates = true,
    bool AskWhereToSave = false,
    bool RememberPasswords = true,
    string? LastReadyNotifiedVersion = null,
    string? LastNotifiedVersion = null,
    bool BrowserLinksOffered = false);

/// <summary>
/// Zapisuje ustawienia jako JSON w profilu; autostart to wpis Run bieżącego użytkownika Windows,
/// który uruchamia program z --autostart.
/// </summary>
internal sealed class DesktopPreferenceStore(string? folder = null, string? runKey = null)
{
    const string FileName = "ustawienia.json", RunValue = "ObdeTro";
    readonly string runKey = runKey ?? @"Software\Microsoft\Windows\CurrentVersion\Run";

    string FilePath => Path.Combine(folder ?? DesktopUpdater.ProfileFolder(), FileName);

    /// <summary>
    /// A missing, oversized, unreadable or broken file gives the defaults; Load never throws.
    /// </summary>
    internal DesktopPreferences Load()
    {
        try
        {
            var info = new FileInfo(FilePath);
            if (info is { Exists: true, Length: <= 16384L })
                return JsonSerializer.Deserialize<DesktopPreferences>(File.ReadAllText(info.FullName)) ?? new();
        }
        catch (Exception)
        {
        }
        return new();
    }

    /// <summary>Zapis może rzucić wyjątek; wtedy poprzednie ustawienia zostają w pliku.</summary>
    internal void Save(DesktopPreferences next, bool autostartChanged)
    {
        string path = FilePath, part = path + ".tmp";
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(part, JsonSerializer.Serialize(next));
        File.Move(part, path, overwrite: true);
        if (!autostartChanged || !OperatingSystem.IsWindows()) return;
        using var run = Registry.CurrentUser.CreateSubKey(runKey);
        if (next.Autostart)
            run.SetValue(RunValue, "\"" + Environment.ProcessPath + "\" --autostart");
        else
            run.DeleteValue(RunValue, throwOnMissingValue: false);
    }
}
