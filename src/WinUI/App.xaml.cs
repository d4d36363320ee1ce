using ObdeTro.Mobile.Platforms.Windows;
using Microsoft.Maui;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;

namespace ObdeTro.Mobile.WinUI;

/// <summary>
/// Provides application-specific behavior to supplement the default Application class.
/// </summary>
public partial class App : MauiWinUIApplication
{
    /// <summary>
    /// Optional test mode for automated garbage-collection proof.
    /// </summary>
    private static readonly bool ProbaSprzataniaPamieci;

    /// <summary>
    /// Initializes the singleton application object.  This is the first line of authored code
    /// executed, and as such is the logical equivalent of main() or WinMain().
    /// </summary>
    public App()
    {
        // Jedna instancja na profil: druga prosi działającą o okno i kończy się tu,
        // zanim cokolwiek w niej zostanie utworzone
        if (DesktopInstance.RedirectToRunningInstance()) { Environment.Exit(0); return; }
        // The update is applied only on a plain launch, not when the app was started through a
        // link.
        if (DesktopInstance.StartupLink is null && DesktopUpdater.TryApplyAtStartup(Environment.GetCommandLineArgs()))
        {
            // A pending update is applied before any server content exists in this process.
            Environment.Exit(0);
            return;
        }
        this.InitializeComponent();

        // Nieobsłużone wyjątki trafiają do dziennika awarii w profilu.
        this.UnhandledException += (_, args) =>
        {
            try
            {
                // A test profile path overrides the default per-user profile folder, so tests can
                // keep their logs apart.
                var configuredProfile = Environment.GetEnvironmentVariable("OBDETRO_DESKTOP_TEST_PROFILE");
                var profileRoot = string.IsNullOrWhiteSpace(configuredProfile)
                    ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                        "WelviRo", "ObdeTro")
                    : Path.GetFullPath(configuredProfile);
                var log = Path.Combine(profileRoot, "desktop-crash.log");
                Directory.CreateDirectory(profileRoot);
                var info = new FileInfo(log);
                // Once the log passes 256 KiB it is deleted and started afresh instead of growing
                // without bound.
                if (info is { Exists: true, Length: > 256 * 1024 }) File.Delete(log);
                // The exception can be null, in which case only the timestamp is written.
                File.AppendAllText(log, DateTimeOffset.Now.ToString("O") + Environment.NewLine +
                    args.Exception?.ToString() + Environment.NewLine + Environment.NewLine);
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        };

        if (ProbaSprzataniaPamieci)
            StartProbySprzatania();
    }

    private static void StartProbySprzatania()
    {
        new Thread(() =>
        {
            // Collects every 200 ms for the life of the process; being a background thread, it
            // never holds up exit.
            while (true)
            {
                Thread.Sleep(200);
                GC.Collect();
                GC.WaitForPendingFinalizers();
            }
        })
        {
            IsBackground = true,
            Name = "ObdeTro próba sprzątania"
        }.Start();
    }
    protected override MauiApp CreateMauiApp() => MauiProgram.CreateMauiApp();
}
