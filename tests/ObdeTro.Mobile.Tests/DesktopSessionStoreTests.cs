/*
 * Checks how the desktop window-and-tab session is written to a JSON file and read back, with each
 * test working in its own temporary folder. Load has to return what Save wrote, accept the older
 * single-window file shape, and fall back to one empty window when the file is missing, truncated
 * or holds unrelated JSON. Normalize is tested directly: it drops tabs that may not be restored,
 * cleans titles, discards an implausible placement and clamps window and tab counts and selected
 * indexes.
 */
using ObdeTro.Mobile.Platforms.Windows;

namespace ObdeTro.Mobile.Tests;

public class DesktopSessionStoreTests : TemporaryFolder
{
    string FilePath => Path.Combine(Folder, "desktop-tabs.json");

    [Fact]
    public void SavedWindowsAndTabsComeBack()
    {
        var store = new DesktopSessionStore(FilePath);
        store.Save(new SavedDesktopSession([
            new([new("https://portal.example/tasks", "Zadania"), new("https://portal.example/email", "Poczta")], 1,
                new SavedDesktopPlacement(10, 20, 1290, 920)),
            new([new("https://portal.example/chat", "Czat")], 0)], ActiveWindow: 1));

        // A second store instance reads the file, so nothing can come from state held by the first
        // one.
        var loaded = new DesktopSessionStore(FilePath).Load();

        Assert.Equal(2, loaded.Windows.Count);
        Assert.Equal(1, loaded.ActiveWindow);
        Assert.Equal([new SavedTab("https://portal.example/tasks", "Zadania"), new SavedTab("https://portal.example/email", "Poczta")],
            loaded.Windows[0].Tabs);
        Assert.Equal(1, loaded.Windows[0].Selected);
        Assert.Equal(new SavedDesktopPlacement(10, 20, 1290, 920), loaded.Windows[0].Placement);
    }

    [Fact]
    public void TheOldSingleWindowFileIsRead()
    {
        // Old shape with tabs at the top level; Selected 4 points past the only tab and is pulled
        // back to 0 on load.
        File.WriteAllText(FilePath, """{"Tabs":[{"Address":"https://portal.example/tasks","Title":"Zadania"}],"Selected":4}""");
        var window = Assert.Single(new DesktopSessionStore(FilePath).Load().Windows);
        Assert.Equal([new SavedTab("https://portal.example/tasks", "Zadania")], window.Tabs);
        Assert.Equal(0, window.Selected);
    }

    [Theory]
    [InlineData(null)]
    [InlineData("{")]
    [InlineData("""{"Other":1}""")]
    public void MissingOrBrokenFileStartsWithOneEmptyWindow(string? text)
    {
        if (text is not null) File.WriteAllText(FilePath, text);
        var window = Assert.Single(new DesktopSessionStore(FilePath).Load().Windows);
        Assert.Empty(window.Tabs);
    }

    [Fact]
    public void NormalizeKeepsMovableTabsAndFollowsTheSelectedOne()
    {
        // Trace: B is on another host and C is the sign-in page, so both go; the selected index 3
        // pointed at D, which becomes index 1 of the four kept tabs.
        var window = DesktopSessionStore.Normalize(new SavedDesktopWindow([
            new("https://portal.example/a", "A"),
            new("https://evil.example/b", "B"),
            new("https://portal.example/Account/Login", "C"),
            new("https://portal.example/d", "D\u0007\n"),
            new("https://portal.example/e", " "),
            new("https://portal.example/f", new string('x', 199) + "😀")], 3, new SavedDesktopPlacement(0, 0, 150, 900)));

        Assert.Equal(["https://portal.example/a", "https://portal.example/d", "https://portal.example/e", "https://portal.example/f"],
            window.Tabs.Select(tab => tab.Address));
        Assert.Equal(1, window.Selected);
        // D loses its control characters, a blank title falls back to the app name, and the emoji
        // after 199 x's is dropped whole rather than split between its two UTF-16 units.
        Assert.Equal(["A", "D", "ObdeTro", new string('x', 199)], window.Tabs.Select(tab => tab.Title));
        // A window only 150 wide is not kept, so Placement comes back null.
        Assert.Null(window.Placement);
    }

    [Fact]
    public void NormalizeLimitsWindowsAndTabs()
    {
        // Twelve windows of 40 tabs each, every one selecting tab 35, and the session pointing at
        // window 20, all past the limits.
        var tabs = Enumerable.Range(0, 40).Select(i => new SavedTab("https://portal.example/" + i, "T")).ToList();
        var session = DesktopSessionStore.Normalize(new SavedDesktopSession(
            Enumerable.Repeat(new SavedDesktopWindow(tabs, 35), 12).ToList(), ActiveWindow: 20));
        Assert.Equal(DesktopSessionStore.MaximumWindows, session.Windows.Count);
        // The active window index is clamped to the last kept window rather than reset.
        Assert.Equal(DesktopSessionStore.MaximumWindows - 1, session.ActiveWindow);
        Assert.Equal(DesktopSessionStore.MaximumTabs, session.Windows[0].Tabs.Count);
        // Tab 35 is cut away by the tab limit, so selection falls back to 0 instead of being
        // clamped like the window index.
        Assert.Equal(0, session.Windows[0].Selected);
    }
}
