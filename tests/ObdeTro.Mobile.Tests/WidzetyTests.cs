/*
 * Tests the home-screen widget data: parsing the server's JSON, caching it with a timestamp, and
 * deriving each tile's state, messages, refresh timing, deadline texts and click targets. A tile's
 * state follows a fixed order of checks: no cache or signed out first, then loading with nothing
 * cached, then support mode, then whether the section was sent and whether it has items.
 * Time-dependent helpers take the current time and a time zone as arguments, so the tests fix
 * both.
 */
namespace ObdeTro.Mobile.Tests;

public class WidzetyTests
{
    const string Odpowiedz = """
        {"wersja":1,"firma":"f1","firmaNazwa":null,"wsparcie":false,"zadania":null,
         "zgloszenia":{"moje":0,"bezOpiekuna":0,"pozycje":null},
         "poczta":{"nieprzeczytane":2,"pozycje":[{"id":"6f1c2a51-0d5e-4a4e-9d0a-5b2f3c4d5e6f","temat":"T","nadawca":"N"}]},
         "powiadomienia":3}
        """;

    [Fact]
    public void AnswerWithAMailSectionFillsTheTiles()
    {
        // Only version 1 with a non-blank company is accepted; a null company name becomes an
        // empty string.
        var dane = Widzety.ZOdpowiedzi(Odpowiedz)!;
        // Round trip through the cache JSON, so the states come from what a widget would actually
        // load.
        var pamiec = Widzety.ZJson(Widzety.DoJson(new PamiecWidzetow(dane, DateTimeOffset.UnixEpoch)));
        Assert.Equal("", dane.FirmaNazwa);
        Assert.Equal(StanWidzetu.Dane, Widzety.Stan(pamiec, Sekcja.Poczta));
        // zadania is null in the answer and reads as no access, while tickets with zero counts and
        // no items read as empty.
        Assert.Equal(StanWidzetu.BrakDostepu, Widzety.Stan(pamiec, Sekcja.Zadania));
        Assert.Equal(StanWidzetu.Pusto, Widzety.Stan(pamiec, Sekcja.Zgloszenia));
        var list = pamiec!.Dane.Poczta.Pozycje.Single();
        Assert.True(Widzety.CelDozwolony(Widzety.SciezkaListu(list.Id)));
    }

    [Theory]
    [InlineData("""{"wersja":2,"firma":"f1"}""")]
    [InlineData("""{"wersja":1,"firma":" "}""")]
    [InlineData("{")]
    [InlineData("")]
    public void UnknownVersionOrCompanyOrBrokenJsonIsNoData(string json) => Assert.Null(Widzety.ZOdpowiedzi(json));

    [Fact]
    public void StateFollowsLoginLoadingSupportThenSection()
    {
        // Renaming the mail items key leaves the mail section without items, so it reads as empty.
        var dane = Widzety.ZOdpowiedzi(Odpowiedz.Replace("\"pozycje\":[{", "\"x\":[{"))!;
        Assert.Equal(StanWidzetu.ZalogujSie, Widzety.Stan(null, Sekcja.Poczta));
        Assert.Equal(StanWidzetu.ZalogujSie, Widzety.Stan(new PamiecWidzetow(dane, null, Niezalogowany: true), Sekcja.Poczta));
        // Loading with nothing cached shows the loading tile; with data already cached the next
        // case shows that data's state instead.
        Assert.Equal(StanWidzetu.Wczytywanie, Widzety.Stan(new PamiecWidzetow(null!, null, Wczytywanie: true), Sekcja.Poczta));
        Assert.Equal(StanWidzetu.Pusto, Widzety.Stan(new PamiecWidzetow(dane, null, Wczytywanie: true), Sekcja.Poczta));
        // Support mode takes precedence over the section's own state.
        Assert.Equal(StanWidzetu.Wsparcie, Widzety.Stan(new PamiecWidzetow(dane with { Wsparcie = true }, null), Sekcja.Poczta));
        Assert.Equal("Wszystko przeczytane", Widzety.Komunikat(StanWidzetu.Pusto, Sekcja.Poczta));
        Assert.True(Widzety.InnaFirma(new PamiecWidzetow(dane, null), "f2"));
        // Company ids compare case-insensitively, so F1 matches f1.
        Assert.False(Widzety.InnaFirma(new PamiecWidzetow(dane, null), "F1"));
    }

    [Fact]
    public void RefreshIsDueWhenNeverDoneOverdueOrInTheFuture()
    {
        var teraz = DateTimeOffset.UnixEpoch.AddDays(1);
        // With the manual interval, never refreshed is due, 5 seconds ago is not, 10 seconds ago
        // is, and a time in the future is due as well.
        Assert.True(Widzety.PoraOdswiezyc(null, teraz, Widzety.OdstepRecznie));
        Assert.False(Widzety.PoraOdswiezyc(teraz.AddSeconds(-5), teraz, Widzety.OdstepRecznie));
        Assert.True(Widzety.PoraOdswiezyc(teraz.AddSeconds(-10), teraz, Widzety.OdstepRecznie));
        Assert.True(Widzety.PoraOdswiezyc(teraz.AddSeconds(5), teraz, Widzety.OdstepRecznie));
        // Without counters the interval falls back to the manual one.
        Assert.Equal(Widzety.OdstepRecznie, Widzety.OdstepPoLicznikach(null));
    }

    [Fact]
    public void DeadlinesAtUtcMidnightAreWholeDays()
    {
        // A fixed UTC+1 zone without daylight saving, so each expected text follows from a
        // one-hour shift.
        var strefa = TimeZoneInfo.CreateCustomTimeZone("PL", TimeSpan.FromHours(1), "PL", "PL");
        var teraz = new DateTimeOffset(2026, 12, 14, 12, 0, 0, TimeSpan.Zero);
        // A deadline at UTC midnight is a whole day and is not shifted by the zone: the 14th is
        // today and the 13th is already overdue.
        Assert.Equal(("dziś", false), Widzety.Termin(new DateTimeOffset(2026, 12, 14, 0, 0, 0, TimeSpan.Zero), teraz, strefa));
        Assert.Equal(("po terminie", true), Widzety.Termin(new DateTimeOffset(2026, 12, 13, 0, 0, 0, TimeSpan.Zero), teraz, strefa));
        // Other times are shown locally, so 9:30 UTC on the next day reads as jutro, 10:30.
        Assert.Equal(("jutro, 10:30", false), Widzety.Termin(new DateTimeOffset(2026, 12, 15, 9, 30, 0, TimeSpan.Zero), teraz, strefa));
        // One minute past is already overdue.
        Assert.Equal(("po terminie", true), Widzety.Termin(teraz.AddMinutes(-1), teraz, strefa));
        // 12:00 UTC is written as 13:00 in the test zone.
        Assert.Equal("Zaktualizowano 14.12, 13:00", Widzety.Zaktualizowano(teraz, teraz.AddDays(1), strefa));
    }

    /// <summary>
    /// A target is either a list path with its exact query or one item with a non-empty GUID and
    /// nothing after it; mine=2, a trailing segment and a path starting with // are refused.
    /// </summary>
    [Theory]
    [InlineData("/inbox?mine=1", true)]
    [InlineData("/tasks/6f1c2a51-0d5e-4a4e-9d0a-5b2f3c4d5e6f", true)]
    [InlineData("/tasks/00000000-0000-0000-0000-000000000000", false)]
    [InlineData("/tasks/6f1c2a51-0d5e-4a4e-9d0a-5b2f3c4d5e6f/x", false)]
    [InlineData("/inbox?mine=2", false)]
    [InlineData("//evil.example/tasks", false)]
    public void ClickTargetsAreListsOrRealItems(string sciezka, bool dozwolony) =>
        Assert.Equal(dozwolony, Widzety.CelDozwolony(sciezka));

    [Fact]
    public void CountsAndNumbersAreShortened()
    {
        // Negatives show as 0 and anything above 99 as 99+; a missing ticket number is an empty
        // string.
        Assert.Equal("0", Widzety.Liczba(-3));
        Assert.Equal("99+", Widzety.Liczba(100));
        Assert.Equal("", Widzety.NumerZgloszenia(null));
    }
}
