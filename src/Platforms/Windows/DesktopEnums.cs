/*
 * Enumerations for the desktop new-window target, relaunch mode, startup-update decision and
 * update outcome, numbered from zero in declaration order.
 */
namespace ObdeTro.Mobile.Platforms.Windows;

internal enum DesktopNewWindowTarget
{
    Tab,
    Browser,
    Window
}

internal enum DesktopRelaunch
{
    None,
    Window,
    Tray
}

internal enum DesktopStartupDecision
{
    Nothing,
    Installed,
    Disabled,
    Wait,
    Abandon,
    Apply
}

internal enum DesktopUpdateOutcome
{
    UpToDate,
    Manual,
    Ready,
    Failed,
    Busy
}
