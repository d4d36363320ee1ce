/*
 * Boots the MAUI application: the constructor loads XAML resources, and every window request
 * returns DesktopWindows.CreateMainWindow.
 */
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using ObdeTro.Mobile.Platforms.Windows;

namespace ObdeTro.Mobile;

public partial class App : Application
{
    public App()
    {
        InitializeComponent();
    }

    protected override Window CreateWindow(IActivationState? activationState)
    {
        return DesktopWindows.CreateMainWindow();
    }
}
