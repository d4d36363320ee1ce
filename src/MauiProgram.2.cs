using ObdeTro.Mobile.Platforms.Windows;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ObdeTro.Mobile;

public static class MauiProgram
{
	public static MauiApp CreateMauiApp()
	{
		// Desktop: profil WebView2 przed jakimkolwiek uzyciem (MauiWinUIApplication).
		DesktopPage.InitializeProfile();
		// The WebView2 profile is initialised above before the builder exists, so it precedes any
		// use of the web view.
		var builder = MauiApp.CreateBuilder();
		builder
			.UseMauiApp<App>()
			.ConfigureFonts(fonts =>
			{
				// The second argument is the alias pages use to refer to the font.
				fonts.AddFont("OpenSans-Regular.ttf", "OpenSansRegular");
				fonts.AddFont("OpenSans-Semibold.ttf", "OpenSansSemibold");
			});
		// Desktop: handler hosta zakladek (DesktopTabHost).
		builder.ConfigureMauiHandlers(handlers => handlers.AddHandler<DesktopTabHost, DesktopTabHostHandler>());

		// Desktop: dwa klienty aktualizacji, oba bez automatycznych przekierowan:
		// sprawdzanie z limitem 15 s i pobieranie bez stalego terminu.
		builder.Services
			.AddHttpClient("DesktopUpdates", client => client.Timeout = TimeSpan.FromSeconds(15))
			.ConfigurePrimaryHttpMessageHandler(() => new HttpClientHandler { AllowAutoRedirect = false });
		// Downloads use an infinite timeout so large files are not cut off; neither client follows
		// redirects automatically, so any redirect comes back as a response.
		builder.Services
			.AddHttpClient("DesktopUpdateDownloads", client => client.Timeout = Timeout.InfiniteTimeSpan)
			.ConfigurePrimaryHttpMessageHandler(() => new HttpClientHandler { AllowAutoRedirect = false });

		return builder.Build();
	}
}
