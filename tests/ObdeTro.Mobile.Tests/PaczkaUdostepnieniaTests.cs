/*
 * Checks the package that carries shared content into the app: it must survive a JSON round trip,
 * treat missing lists as empty and broken JSON as null, and clean text and file names before use.
 * It also checks which content sources may be read and how a shared id becomes an in-app path.
 */
namespace ObdeTro.Mobile.Tests;

public class PaczkaUdostepnieniaTests
{
    [Fact]
    public void SharedPackageSurvivesItsJson()
    {
        var paczka = new PaczkaUdostepnienia("Temat", "Tekst",
            [new PlikUdostepnienia("/tmp/a.pdf", "a.pdf", "application/pdf", 12)], ["b.exe"]);
        var odczyt = PaczkaUdostepnienia.ZJson(paczka.DoJson())!;
        Assert.Equal(paczka.Pliki, odczyt.Pliki);
        Assert.Equal(paczka.Pominiete, odczyt.Pominiete);
        Assert.False(odczyt.Pusta);
    }

    [Fact]
    public void MissingListsAreEmptyAndBrokenJsonIsNothing()
    {
        var odczyt = PaczkaUdostepnienia.ZJson("""{"Temat":" "}""")!;
        Assert.Empty(odczyt.Pliki);
        Assert.True(odczyt.Pusta);
        // NoweZadanie gives a package that counts as non-empty even without files.
        Assert.False(PaczkaUdostepnienia.NoweZadanie().Pusta);
        Assert.Null(PaczkaUdostepnienia.ZJson("{"));
    }

    [Fact]
    public void TextAndNamesAreCut()
    {
        // NUL characters are removed before the cut to 3, so a\0bc\0d becomes abc; empty input
        // gives null.
        Assert.Equal("abc", PaczkaUdostepnienia.Przytnij("a\0bc\0d", 3));
        Assert.Null(PaczkaUdostepnienia.Przytnij(""));
        // Directory parts from either separator and the characters < and > are stripped; a name of
        // only dots and spaces becomes plik.
        Assert.Equal("raport.pdf", PaczkaUdostepnienia.CzystaNazwa("C:\\Users\\x/ra<po>rt.pdf"));
        Assert.Equal("plik", PaczkaUdostepnienia.CzystaNazwa(" .. "));
        var dluga = PaczkaUdostepnienia.CzystaNazwa(new string('a', 130) + ".pdf");
        // 130 a's plus .pdf is cut to 120 characters while keeping the extension at the end.
        Assert.Equal(120, dluga.Length);
        Assert.EndsWith("a.pdf", dluga);
    }

    [Fact]
    public void OnlyForeignContentIsReadAndOnlyRealIdsOpen()
    {
        // Only content URIs whose authority is outside the app's own prefix may be read; file URIs
        // never.
        Assert.True(PaczkaUdostepnienia.WolnoCzytac("content", "com.other.files", "pl.welviro"));
        Assert.False(PaczkaUdostepnienia.WolnoCzytac("content", "pl.welviro.obdetro.files", "pl.welviro"));
        Assert.False(PaczkaUdostepnienia.WolnoCzytac("file", "x", "pl.welviro"));
        // Braces and upper case normalise to a lower-case GUID in the path; the empty GUID gives
        // null.
        Assert.Equal("/tasks/share/6f1c2a51-0d5e-4a4e-9d0a-5b2f3c4d5e6f",
            PaczkaUdostepnienia.SciezkaEkranu("{6F1C2A51-0D5E-4A4E-9D0A-5B2F3C4D5E6F}"));
        Assert.Null(PaczkaUdostepnienia.SciezkaEkranu(Guid.Empty.ToString()));
    }
}
