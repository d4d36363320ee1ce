/*
 * Collects small rule checks used across the app: which shortcuts appear for given rights, when
 * the bottom bar hides, which native errors mean offline, when links leave for the system browser,
 * where the bridge is allowed, how the system browser version is judged and how server addresses
 * are recognised. Each rule is a static function fed direct inputs. The last test arms the
 * credential store with true and expects a login saved after that to read back as nothing.
 */
namespace ObdeTro.Mobile.Tests;

/// <summary>Małe reguły: skróty, dolny pasek, brak sieci, linki obce, wersja przeglądarki, adresy.</summary>
public class ZasadyTests
{
    [Fact]
    public void ShortcutsFollowTheRights()
    {
        // With the first right false only tickets and mail remain; with both rights unknown all
        // four shortcuts show.
        Assert.Equal([SkrotyAplikacji.Zgloszenia, SkrotyAplikacji.Poczta],
            SkrotyAplikacji.Widoczne(false, null).Select(s => s.Klucz));
        Assert.Equal(4, SkrotyAplikacji.Widoczne(null, null).Count);
        Assert.Equal("/email", SkrotyAplikacji.Sciezka(SkrotyAplikacji.Poczta));
        // The add-task shortcut has no path, unlike the list shortcuts.
        Assert.Null(SkrotyAplikacji.Sciezka(SkrotyAplikacji.DodajZadanie));
    }

    /// <summary>
    /// Only the sign-in page hides the bar; other Account pages keep it, and a null address keeps
    /// it visible.
    /// </summary>
    [Theory]
    [InlineData("https://portal.example/Account/Login", false)]
    [InlineData("https://portal.example/account/accessdenied", true)]
    [InlineData("https://portal.example/Account/Manage/Email", true)]
    [InlineData("https://portal.example/tasks", true)]
    [InlineData(null, true)]
    public void BottomBarHidesOnSignInPages(string? url, bool widoczny) => Assert.Equal(widoczny, PasekDolny.Widoczny(url));

    [Fact]
    public void OnlyNetworkCodesOfTheNetworkDomainMeanOffline()
    {
        // The domain must match exactly, case included, and only some codes in it count: -1009
        // does, -1011 does not.
        Assert.True(BrakPolaczenia.BladSieci("NSURLErrorDomain", -1009));
        Assert.False(BrakPolaczenia.BladSieci("nsurlerrordomain", -1009));
        Assert.False(BrakPolaczenia.BladSieci("NSURLErrorDomain", -1011));
    }

    [Fact]
    public void ForeignLinksLeaveForTheSystemFromPortalPagesOnly()
    {
        // mailto is external, the server host in any letter case is not, and javascript: is never
        // treated as external.
        Assert.True(LinkiObce.IsExternal("mailto:a@b.pl"));
        Assert.False(LinkiObce.IsExternal("https://PORTAL.example/x"));
        Assert.False(LinkiObce.IsExternal("javascript:alert(1)"));
        // Leaving needs the second argument true, the third false and the current page on the
        // server; changing any one of them keeps the link inside.
        Assert.True(LinkiObce.WyjscDoPrzegladarki("https://evil.example", true, false, "https://portal.example/tasks"));
        Assert.False(LinkiObce.WyjscDoPrzegladarki("https://evil.example", true, true, "https://portal.example/tasks"));
        Assert.False(LinkiObce.WyjscDoPrzegladarki("https://evil.example", false, false, "https://portal.example/tasks"));
        Assert.False(LinkiObce.WyjscDoPrzegladarki("https://evil.example", true, false, "https://other.example"));
    }

    /// <summary>
    /// Only https on the server host, in any case, with the default port or 443 passes; 8443, http
    /// or an empty host fail.
    /// </summary>
    [Theory]
    [InlineData("https", "PORTAL.example", -1, true)]
    [InlineData("https", "portal.example", 443, true)]
    [InlineData("https", "portal.example", 8443, false)]
    [InlineData("http", "portal.example", -1, false)]
    [InlineData("https", "", -1, false)]
    public void BridgeIsAllowedOnTheExactOrigin(string schemat, string host, int port, bool dozwolony) =>
        Assert.Equal(dozwolony, LinkiObce.MostDozwolony(true, schemat, host, port));

    [Fact]
    public void SystemBrowserBelowVersion90IsTooOld()
    {
        // Spaces are trimmed and the number before the first dot is taken, so the leading 148 is
        // read; text without a number gives null.
        Assert.Equal(148, PrzegladarkaSystemowa.Glowna(" 148 .0.7778.200"));
        Assert.Null(PrzegladarkaSystemowa.Glowna("abc"));
        Assert.True(PrzegladarkaSystemowa.ZaStara("89.0"));
        Assert.False(PrzegladarkaSystemowa.ZaStara("90.1"));
        // An unknown version is not treated as too old, so no warning is shown for it.
        Assert.False(PrzegladarkaSystemowa.ZaStara(null));
        Assert.Contains("Android System WebView", PrzegladarkaSystemowa.Komunikat(null));
    }

    [Fact]
    public void ServerAddressesAreHttpOnTheServerHost()
    {
        // Scheme and host compare case-insensitively; a host that merely starts with the server's
        // name does not match.
        Assert.True(AppConfig.IsServerUrl("HTTPS://Portal.Example/x"));
        Assert.False(AppConfig.IsServerUrl("ftp://portal.example/x"));
        Assert.False(AppConfig.IsServerUrl("https://portal.example.evil/x"));
        Assert.Equal("https://portal.example", AppConfig.ServerOrigin);
        Assert.Equal("https://portal.example/email", AppConfig.StartUrl);
    }

    [Fact]
    public async Task StoredLoginReadsAsNoneWhenTheStoreDoesNotWork()
    {
        // Arm(true) sets up the store so that saving does not persist and loading yields a pair of
        // nulls; Clear afterwards tidies up for other tests.
        ObdetroCredentials.Arm(true);
        ObdetroCredentials.Save("a@b.pl", "haslo");
        Assert.Equal((null, null), await ObdetroCredentials.LoadAsync());
        ObdetroCredentials.Clear();
    }
}
