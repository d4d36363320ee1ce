using Microsoft.Maui.Storage;

namespace ObdeTro.Mobile;

 /// <summary>
 ///   Przechowuje login i hasło z formularza logowania w bezpiecznej pamięci
 ///   urządzenia. Dane zapisują się TYLKO, gdy aplikacja właśnie wyświetla
 ///   stronę logowania.
 /// </summary>
 internal static class ObdetroCredentials
 {
     private const string EmailKey = "abc_login_email";
     private const string PasswordKey = "abc_login_pw";

     /// <summary>Czy aplikacja właśnie pokazuje stronę logowania (można zapisać hasło).</summary>
     private static volatile bool _armed;

     /// <summary>Włącza/wyłącza zapis hasła w zależności od aktualnej strony.</summary>
     public static void Arm(bool onLoginPage) => _armed = onLoginPage;

     /// <summary>Zapisuje dane WYŁĄCZNIE gdy uzbrojony przez ekran logowania.</summary>
     public static void Save(string? email, string? password)
     {
         // Nothing is stored unless Arm(true) was called for the login page. A blank email or an
         // empty password is ignored, so a stored pair is never replaced by empty values.
         if (!_armed || string.IsNullOrWhiteSpace(email) || string.IsNullOrEmpty(password)) return;
         try
         {
             SecureStorage.Default.SetAsync(EmailKey, email);
             SecureStorage.Default.SetAsync(PasswordKey, password);
         }
         catch { /* magazyn niedostępny — pomiń cicho */ }
     }

     /// <summary>Zapisane dane (email, hasło) albo (null,null) gdy brak.</summary>
     public static async Task<(string? Email, string? Password)> LoadAsync()
     {
         try
         {
             // If either read throws, the caller gets (null, null) and never half a pair.
             var email = await SecureStorage.Default.GetAsync(EmailKey);
             var pw = await SecureStorage.Default.GetAsync(PasswordKey);
             return (email, pw);
         }
         catch { return (null, null); }
     }

     public static void Clear()
     {
         try
         {
             // Removal errors are swallowed, so Clear never throws.
             SecureStorage.Default.Remove(EmailKey);
             SecureStorage.Default.Remove(PasswordKey);
         }
         catch { }
     }
}
