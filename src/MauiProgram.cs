/*
 * Builds the MAUI app host. It calls DesktopPage.InitializeProfile before the builder exists, then
 * registers App, two OpenSans fonts and the DesktopTabHost handler. It also adds two named
 * HttpClients, for update checks and for downloads, and both have automatic redirects turned off.
 */
using ObdeTro.Mobile.Platforms.Windows;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace ObdeTro.Mobile;

public static class MauiProgram
{
    public static MauiApp CreateMauiApp()
    {
        DesktopPage.InitializeProfile();

        var builder = MauiApp.CreateBuilder();
        builder
            .UseMauiApp<App>()
            .ConfigureFonts(fonts =>
            {
                fonts.AddFont("OpenSans-Regular.ttf", "OpenSansRegular");
                fonts.AddFont("OpenSans-Semibold.ttf", "OpenSansSemibold");
            });

        builder.ConfigureMauiHandlers(handlers =>
        {
            handlers.AddHandler<DesktopTabHost, DesktopTabHostHandler>();
        });

        // Klienci aktualizacji nie podążają sami za przekierowaniami.
        builder.Services.AddHttpClient("DesktopUpdates", client => client.Timeout = TimeSpan.FromSeconds(15))
            .ConfigurePrimaryHttpMessageHandler(() => new HttpClientHandler { AllowAutoRedirect = false });
        // Infinite timeout: unlike the 15-second check client, HttpClient's own timer never cuts
        // off a download request.
        builder.Services.AddHttpClient("DesktopUpdateDownloads", client => client.Timeout = Timeout.InfiniteTimeSpan)
            .ConfigurePrimaryHttpMessageHandler(() => new HttpClientHandler { AllowAutoRedirect = false });

        return builder.Build();
    }
}
