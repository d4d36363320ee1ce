namespace ObdeTro.Mobile.Tests;

public class DeepLinkTests
{
    [Fact]
    public void ProtocolLinkOpensItsAddressOnTheServer()
    {
        // The adres value is percent-decoded and joined to the server origin, so
        // "%2Ftasks%2F12%3Fa%3D1" becomes "/tasks/12?a=1".
        Assert.True(DeepLink.TryFromProtocolLink("obdetro://otworz?adres=%2Ftasks%2F12%3Fa%3D1", false, out var url));
        Assert.Equal("https://portal.example/tasks/12?a=1", url);
        // The scheme matches case-insensitively, and a slash after "otworz" is still accepted.
        Assert.True(DeepLink.TryFromProtocolLink("OBDETRO://otworz/?adres=%2Femail", false, out url));
        Assert.Equal("https://portal.example/email", url);
        // Passing true accepts the obdetro-test scheme; the same link with false is among the
        // rejected cases below.
        Assert.True(DeepLink.TryFromProtocolLink("obdetro-test://otworz?adres=%2Femail", true, out _));
    }

    /// <summary>
    /// The rejected cases are an account route, a double-encoded dot-dot path, a protocol-relative
    /// address to another host, an extra query parameter, an empty address, the test scheme without
    /// the flag, and a plain https link.
    /// </summary>
    [Theory]
    [InlineData("obdetro://otworz?adres=%2FAccount%2FManage")]
    [InlineData("obdetro://otworz?adres=%2Ftasks%2F%252e%252e%2Fapi")]
    [InlineData("obdetro://otworz?adres=%2F%2Fevil.example")]
    [InlineData("obdetro://otworz?adres=/tasks&x=1")]
    [InlineData("obdetro://otworz?adres=")]
    [InlineData("obdetro-test://otworz?adres=%2Ftasks")]
    [InlineData("https://portal.example/tasks")]
    public void ProtocolLinkRejectsBlockedForeignAndMalformedAddresses(string link) =>
        Assert.False(DeepLink.TryFromProtocolLink(link, false, out _));

    [Fact]
    public void ProtocolLinkIsFoundInACommandLine()
    {
        // The link is taken out of its quoted argument, without the quotes, while the other
        // arguments are ignored.
        Assert.Equal("obdetro://otworz?adres=%2Ftasks",
            DeepLink.FindProtocolLink("\"C:\\ObdeTro\\ObdeTro.exe\" \"obdetro://otworz?adres=%2Ftasks\" --x"));
        Assert.Null(DeepLink.FindProtocolLink("ObdeTro.exe --autostart"));
    }

    /// <summary>
    /// Only exact known routes pass, keeping their query and fragment; a trailing slash, other
    /// letter case, encoded dot-dot, http or a lookalike host all fail.
    /// </summary>
    [Theory]
    [InlineData("https://portal.example/tasks/12?x=1#y", "/tasks/12?x=1#y")]
    [InlineData("https://portal.example/calendar", "/calendar")]
    [InlineData("https://portal.example/tasks/", null)]
    [InlineData("https://portal.example/Tasks", null)]
    [InlineData("https://portal.example/tasks/%2e%2e/Account", null)]
    [InlineData("http://portal.example/tasks", null)]
    [InlineData("https://portal.example.evil/tasks", null)]
    public void AppLinkOpensOnlyKnownRoutes(string link, string? path)
    {
        Assert.Equal(path is not null, DeepLink.TryFromAppLink(link, out var local));
        Assert.Equal(path, local);
    }

    /// <summary>
    /// Pasted text is trimmed and a bare path joins the server origin, while a host-only address
    /// gets its "/" path; protocol-relative, backslash dot-dot, foreign or blank text fails.
    /// </summary>
    [Theory]
    [InlineData("  /email/thread/1 ", "https://portal.example/email/thread/1")]
    [InlineData("https://PORTAL.example?x=1", "https://portal.example/?x=1")]
    [InlineData("//evil.example/x", null)]
    [InlineData("/tasks\\..\\x", null)]
    [InlineData("https://evil.example/email", null)]
    [InlineData(" ", null)]
    public void PastedLinkBecomesAServerAddress(string text, string? expected)
    {
        Assert.Equal(expected is not null, DeepLink.TryFromPastedLink(text, out var url));
        Assert.Equal(expected, url);
    }

    [Fact]
    public void NotificationOpensItsLocalUrlElseItsConversation()
    {
        // DeepLink keeps the pending URL in static state, so anything left by an earlier test is
        // cleared first.
        DeepLink.TakePendingUrl();
        DeepLink.RequestFromNotification("/tasks/1", "c1", restored: true);
        Assert.Null(DeepLink.TakePendingUrl());
        DeepLink.RequestFromNotification("/tasks/1", "c1", restored: false);
        // A pending URL is handed out once; the next take gives null.
        Assert.Equal("/tasks/1", DeepLink.TakePendingUrl());
        Assert.Null(DeepLink.TakePendingUrl());
        // A foreign URL is not kept, but the conversation id is still left pending.
        DeepLink.RequestFromNotification("https://evil.example/x", "c2", restored: false);
        Assert.Null(DeepLink.TakePendingUrl());
        Assert.Equal("c2", DeepLink.PendingConversationId);
    }

    [Fact]
    public void NavigateScriptEncodesServerAddressesAndRefusesOthers()
    {
        var script = DeepLink.NavigateScript("https://portal.example/tasks/1?q=\"x\"");
        Assert.NotNull(script);
        Assert.Contains("var p=\"/tasks/1?q=\\u0022x\\u0022\"", script);
        Assert.Contains("location.origin===\"https://portal.example\"", script);
        Assert.DoesNotContain("\"x\"", script);
        Assert.Null(DeepLink.NavigateScript("https://evil.example/tasks"));
        Assert.Null(DeepLink.NavigateScript("https://portal.example//evil.example"));
    }
}
