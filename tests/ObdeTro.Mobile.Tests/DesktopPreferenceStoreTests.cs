/*
 * Checks that saved preferences load back equal and that a missing or broken file loads the
 * defaults.
 */
using ObdeTro.Mobile.Platforms.Windows;

namespace ObdeTro.Mobile.Tests;

public class DesktopPreferenceStoreTests : TemporaryFolder
{
    [Fact]
    public void SavedPreferencesAreLoadedAgain()
    {
        var next = new DesktopPreferences() with { Notifications = false, AskWhereToSave = true, LastNotifiedVersion = "2.1" };
        // autostartChanged is false, so Save leaves the Run registry entry alone.
        new DesktopPreferenceStore(Folder).Save(next, false);
        Assert.Equal(next, new DesktopPreferenceStore(Folder).Load());
    }

    [Theory]
    [InlineData(null)]
    [InlineData("{")]
    [InlineData("[1]")]
    public void MissingOrBrokenFileGivesTheDefaults(string? text)
    {
        if (text is not null) File.WriteAllText(Path.Combine(Folder, "ustawienia.json"), text);
        Assert.Equal(new DesktopPreferences(), new DesktopPreferenceStore(Folder).Load());
    }
}
