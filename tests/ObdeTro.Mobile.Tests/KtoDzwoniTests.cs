/*
 * Tests the caller-lookup logic: parsing the server's JSON card for a phone number, choosing how
 * to show it, and building the title, summary and link shown to the user. A null client list comes
 * back empty, and an unrecognised answer or an empty company list shows nothing. An outside
 * address gives no link at all. Phone numbers are checked before use, and only a masked tail of
 * one is shown.
 */
namespace ObdeTro.Mobile.Tests;

public class KtoDzwoniTests
{
    const string Odpowiedz = """
        {"rozpoznany":true,"numer":"123456789","kierunek":"przychodzace","adres":"/conversation/1",
         "firmy":[{"nazwa":"Firma","klienci":null,"otwarteZgloszenia":22,"zgloszenia":null,
                   "zamowienia":[{"numer":"Z1","kwota":"10 zł","status":"","data":"1.01"}]}]}
        """;

    [Fact]
    public void RecognisedCallShowsItsCard()
    {
        var karta = KtoDzwoni.Karta(Odpowiedz)!;
        // With overlay consent the card goes to an overlay, without it to a notification.
        Assert.Equal(KtoDzwoni.Pokaz.Nakladka, KtoDzwoni.CoPokazac(karta, zgodaNakladki: true));
        Assert.Equal(KtoDzwoni.Pokaz.Powiadomienie, KtoDzwoni.CoPokazac(karta, zgodaNakladki: false));
        Assert.Equal("Kupujący z zamówienia", KtoDzwoni.Tytul(karta));
        // Fields join with a middle dot, and the order's empty status is left out.
        Assert.Equal("Firma · 22 otwarte zgłoszenia · zam. 10 zł 1.01", KtoDzwoni.Skrot(karta));
        Assert.Equal("/conversation/1", KtoDzwoni.AdresOtwarcia(karta));
        Assert.Empty(karta.Firmy[0].Klienci);
    }

    /// <summary>
    /// Polish plural: 1 is singular, and 22 takes the form otwarte zgłoszenia while 12 and 25 take
    /// otwartych zgłoszeń, so the ending depends on more than the last digit.
    /// </summary>
    [Theory]
    [InlineData(1, "1 otwarte zgłoszenie")]
    [InlineData(12, "12 otwartych zgłoszeń")]
    [InlineData(25, "25 otwartych zgłoszeń")]
    public void OpenTicketsTakeThePolishPlural(int otwarte, string opis)
    {
        var karta = KtoDzwoni.Karta(Odpowiedz)!;
        karta = karta with { Firmy = [karta.Firmy[0] with { OtwarteZgloszenia = otwarte, Zamowienia = [] }] };
        Assert.Equal("Firma · " + opis, KtoDzwoni.Skrot(karta));
    }

    [Fact]
    public void NothingIsShownForAnUnknownOrBrokenAnswer()
    {
        Assert.Null(KtoDzwoni.Karta("{"));
        Assert.Equal(KtoDzwoni.Pokaz.Nic, KtoDzwoni.CoPokazac(null, true));
        Assert.Equal(KtoDzwoni.Pokaz.Nic, KtoDzwoni.CoPokazac(KtoDzwoni.Karta("""{"rozpoznany":true,"firmy":[]}"""), true));
        Assert.Equal(KtoDzwoni.Pokaz.Nic, KtoDzwoni.CoPokazac(KtoDzwoni.Karta(Odpowiedz)! with { Rozpoznany = false }, true));
        // Only a relative path opens; a full URL to another host gives null.
        Assert.Null(KtoDzwoni.AdresOtwarcia(KtoDzwoni.Karta(Odpowiedz)! with { Adres = "https://evil.example" }));
    }

    /// <summary>
    /// The scheme compares case-insensitively and outer spaces are trimmed while inner spaces,
    /// brackets, hyphens and the plus stay; eight digits, a letter or the sms scheme give null.
    /// </summary>
    [Theory]
    [InlineData("tel", " +48 (12) 345-67-89 ", "+48 (12) 345-67-89")]
    [InlineData("TEL", "123456789", "123456789")]
    [InlineData("tel", "12345678", null)]
    [InlineData("tel", "123456789a", null)]
    [InlineData("sms", "123456789", null)]
    public void NumberIsAPlainTelNumberOfNineDigits(string schemat, string czesc, string? numer) =>
        Assert.Equal(numer, KtoDzwoni.Numer(schemat, czesc));

    [Fact]
    public void EventAndMaskKeepTheNumberSafe()
    {
        // Only the last three digits stay; a number that short shows just the ellipsis.
        Assert.Equal("…789", KtoDzwoni.Maska("+48 123 456 789"));
        Assert.Equal("…", KtoDzwoni.Maska("123"));
        Assert.False(KtoDzwoni.WolnoWyslac(true, false, "123456789"));
        // True here gives the direction wychodzace, and without a duration the czasSekund key is
        // left out entirely.
        var json = KtoDzwoni.Zdarzenie("123456789", true, "koniec", Guid.Empty, odebrane: true);
        Assert.Contains("\"kierunek\":\"wychodzace\"", json);
        Assert.Contains("\"odebrane\":true", json);
        Assert.DoesNotContain("czasSekund", json);
    }
}
