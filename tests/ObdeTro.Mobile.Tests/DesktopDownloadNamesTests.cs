/*
 * Checks, in a temporary folder, how a downloaded name is cleaned, how the next free "(n)" name is
 * found, and how the Save As filter is built.
 */
using ObdeTro.Mobile.Platforms.Windows;

namespace ObdeTro.Mobile.Tests;

public class DesktopDownloadNamesTests : TemporaryFolder
{
    [Fact]
    public void DownloadGetsAFreeSafeName()
    {
        // Path parts and forbidden characters are dropped, leaving "raport.pdf".
        var name = DesktopDownloadNames.SafeFileName("..\\..\\ra:port?.pdf");
        File.WriteAllText(Path.Combine(Folder, "raport.pdf"), "");
        File.WriteAllText(Path.Combine(Folder, "raport (1).pdf"), "");
        Assert.Equal("raport.pdf", name);
        // With "raport.pdf" and "raport (1).pdf" present, the loop goes on to number 2.
        Assert.Equal(Path.Combine(Folder, "raport (2).pdf"), DesktopDownloadNames.UniquePath(Folder, name));
        Assert.Equal(Path.Combine(Folder, "inny"), DesktopDownloadNames.UniquePath(Folder, "inny"));
        // An empty name gets "plik".
        Assert.Equal("plik", DesktopDownloadNames.SafeFileName(""));
    }

    [Fact]
    public void SaveDialogOffersTheFileTypeThenAllFiles()
    {
        Assert.Equal(("Plik PDF (*.pdf)\0*.pdf\0Wszystkie pliki (*.*)\0*.*\0\0", "pdf"),
            DesktopDownloadNames.SaveDialogFilter("raport.pdf"));
        Assert.Equal(("Wszystkie pliki (*.*)\0*.*\0\0", (string?)null), DesktopDownloadNames.SaveDialogFilter("README"));
    }
}
