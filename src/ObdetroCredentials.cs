using Microsoft.Maui.Storage;

namespace ObdeTro.Mobile;

/// <summary>
/// Pamięta login i hasło do ObdeTro na urządzeniu (szyfrowany magazyn systemu).
/// </summary>
internal static class ObdetroCredentials
{
    private const string EmailKey = "abc_login_email";
    private const string PasswordKey = "abc_login_pw";
    private static volatile bool _armed;

    /// <summary>
    /// Zapamiętywanie działa tylko wtedy, gdy widok jest na stronie logowania.
    /// </summary>
    public static void Arm(bool onLoginPage)
    {
        _armed = onLoginPage;
    }

    public static void Save(string? email, string? password)
    {
        // Saving happens only after Arm(true). A blank email or an empty password is ignored, so
        // stored values are never overwritten with nothing. A whitespace-only password still
        // passes.
        if (!_armed || string.IsNullOrWhiteSpace(email) || string.IsNullOrEmpty(password)) return;
        // The save runs without being awaited, so the caller is not blocked. Failures are logged
        // inside SaveAsync and never reach the caller.
        _ = SaveAsync(email, password);
    }

    private static async Task SaveAsync(string email, string password)
    {
        try
        {
            await SecureStorage.Default.SetAsync(EmailKey, email);
            await SecureStorage.Default.SetAsync(PasswordKey, password);
        }
        catch (Exception ex)
        {
            Zglos("zapis", ex);
        }
    }

    public static async Task<(string? Email, string? Password)> LoadAsync()
    {
        try
        {
            // Each value is read under its own key, so one can be null while the other is set.
            return (await SecureStorage.Default.GetAsync(EmailKey), await SecureStorage.Default.GetAsync(PasswordKey));
        }
        catch (Exception ex)
        {
            Zglos("odczyt", ex);
            // A broken store reads the same as no saved login, and the error is logged.
            return (null, null);
        }
    }

    /// <summary>Niedziałający magazyn nie jest zwykłym „brak hasła", więc trafia do dziennika.</summary>
    private static void Zglos(string co, Exception ex)
    {
        System.Console.WriteLine($"ObdeTro SecureStorage ({co}) nie działa: {ex}");
    }

    /// <summary>Usuwa zapisany login i hasło.</summary>
    public static void Clear()
    {
        try
        {
            SecureStorage.Default.Remove(EmailKey);
            SecureStorage.Default.Remove(PasswordKey);
        }
        catch { }
    }
}
