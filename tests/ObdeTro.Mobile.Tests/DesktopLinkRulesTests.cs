/*
 * Checks which addresses count as the portal's origin or a sign-in boundary, that CanMove in
 * DesktopSessionStore agrees with both, and where new-window requests go.
 */
using ObdeTro.Mobile.Platforms.Windows;

namespace ObdeTro.Mobile.Tests;

public class DesktopLinkRulesTests
{
    [Theory]
    [InlineData("https://portal.example/tasks", true, false)]
    [InlineData("https://PORTAL.example:443/x", true, false)]
    [InlineData("https://portal.example/Account/Login", true, true)]
    [InlineData("https://portal.example/signin?x=1", true, true)]
    [InlineData("http://portal.example/tasks", false, false)]
    [InlineData("https://portal.example:8443/tasks", false, false)]
    [InlineData("https://evil.example/tasks", false, false)]
    [InlineData("not an address", false, false)]
    public void TabsStayOnThePortalOutsideItsSignInPages(string address, bool trusted, bool boundary)
    {
        Assert.Equal(trusted, DesktopLinkRules.IsTrustedOrigin(address));
        Assert.Equal(boundary, DesktopLinkRules.IsAuthenticationBoundary(address));
        Assert.Equal(trusted && !boundary, DesktopSessionStore.CanMove(address));
    }

    [Theory]
    [InlineData("https://evil.example/x", false, "Browser")]
    [InlineData("mailto:a@b.pl", true, "Browser")]
    [InlineData("https://portal.example/tasks/1", false, "Tab")]
    [InlineData("https://portal.example/tasks/1", true, "Window")]
    [InlineData("about:blank", true, null)]
    public void NewWindowRequestsGoToTheBrowserATabOrAWindow(string address, bool asksForSize, string? target) =>
        Assert.Equal(target, DesktopLinkRules.NewWindowTarget(address, asksForSize)?.ToString());
}
