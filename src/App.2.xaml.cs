/*
 * Builds the single desktop window, 1280 by 900 with an 800 by 600 minimum, around one DesktopPage
 * that receives the window once it has been created.
 */
using ObdeTro.Mobile.Platforms.Windows;

namespace ObdeTro.Mobile;

public partial class App : Application
{
    public App()
    {
        InitializeComponent();
    }

    // Stałe okno desktopowe z jedną stroną
    protected override Window CreateWindow(IActivationState? activationState)
    {
        var page = new DesktopPage();
        var window = new Window(page)
        {
            Title = "ObdeTro",
            Width = 1280,
            Height = 900,
            MinimumWidth = 800,
            MinimumHeight = 600
        };
        // The handler hands the page its window only when the Created event fires.
        window.Created += (_, _) => page.AttachWindow(window);
        return window;
    }
}
