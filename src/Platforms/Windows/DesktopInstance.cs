using System.Security.Cryptography;
using System.Text;
using Microsoft.UI.Dispatching;
using Microsoft.Windows.AppLifecycle;
using Windows.ApplicationModel.Activation;

namespace ObdeTro.Mobile.Platforms.Windows;

/// <summary>
/// One running instance per profile: a later start hands its command line to it and exits.
/// </summary>
internal static class DesktopInstance
{
    /// <summary>The obdetro:// link in this process's own command line, if any.</summary>
    internal static string? StartupLink { get; } = DeepLink.FindProtocolLink(Environment.CommandLine);

    /// <summary>The command line of each later start, raised on the UI thread.</summary>
    internal static event Action<string?>? Redirected;

    internal static bool RedirectToRunningInstance()
    {
        var profile = SHA256.HashData(Encoding.UTF8.GetBytes(DesktopUpdater.ProfileFolder().ToUpperInvariant()));
        var instance = AppInstance.FindOrRegisterForKey("ObdeTro-" + Convert.ToHexString(profile));
        if (instance.IsCurrent)
        {
            var dispatcher = DispatcherQueue.GetForCurrentThread();
            instance.Activated += (_, args) => dispatcher.TryEnqueue(() =>
                Redirected?.Invoke((args.Data as ILaunchActivatedEventArgs)?.Arguments));
            return false;
        }
        // The redirect is awaited off this UI thread so that it cannot block on it.
        Task.Run(() => instance.RedirectActivationToAsync(AppInstance.GetCurrent().GetActivatedEventArgs()).AsTask()).Wait();
        return true;
    }
}
