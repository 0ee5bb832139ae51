/*
 * Tests the Hunspell-style spell checker: dictionaries load from aff and dic bytes or text, and
 * words are checked through stems, affix rules, compound flags and case rules. The same instance
 * also handles own and ignored words, running text and suggestions. Most tests build a small
 * dictionary through AusText so that each rule can be checked on its own; the last test needs the
 * German dictionary files on disk.
 */
using System.Text;
using AlnoTo.Rechtschreibung;

namespace AlnoTo.Rechtschreibung.Tests;

public class WoerterbuchTests
{
    // A small English dictionary in Hunspell form, written by the tests themselves.
    private const string Aff = """
        SET UTF-8
        TRY esianrtolcdugmphbyfvkwzxjq
        FORBIDDENWORD !
        KEEPCASE K
        NOSUGGEST N
        REP 1
        REP ph f
        SFX S Y 2
        SFX S y ies [^aeiou]y
        SFX S 0 s [aeiou]y
        SFX G Y 1
        SFX G 0 ing .
        PFX U Y 1
        PFX U 0 un .
        PFX R N 1
        PFX R 0 re .
        """;

    private const string Dic = """
        9
        fly/S
        play/SR
        do/GUR
        house
        NASA/K
        foo/K
        walked
        walkd/!
        damn/N
        """;

    /// <summary>
    /// Builds a new instance on every call, since OwnAndIgnoredWordsCountAsCorrect changes the word
    /// list of the one it gets.
    /// </summary>
    private static Woerterbuch Englisch() => Woerterbuch.AusText(Aff, Dic, "en");

    [Fact]
    public void LiesReadsLatin1AndUtf8DictionariesByTheirSetLine()
    {
        // The ü bytes here are Latin-1, so the SET line has to choose the decoding before any word
        // can match.
        Woerterbuch latin1 = Woerterbuch.Lies(Encoding.Latin1.GetBytes("SET ISO8859-1\nSFX E Y 1\nSFX E 0 en .\n"),
            Encoding.Latin1.GetBytes("2\nTür/E\nGrüße\n"), "de");
        Woerterbuch utf8 = Woerterbuch.Lies(Encoding.UTF8.GetBytes("SET UTF-8\n"), Encoding.UTF8.GetBytes("1\nTür\n"));

        Assert.Equal(("de", 2), (latin1.Sprache, latin1.Staemme));
        Assert.True(latin1.Pruefe("Türen"));
        Assert.True(latin1.Pruefe("Grüße"));
        Assert.True(utf8.Pruefe("Tür"));
        Assert.False(utf8.Pruefe("Tuer"));
        // A null aff array throws, whereas AusText with null strings yields an empty dictionary.
        Assert.Throws<ArgumentNullException>(() => Woerterbuch.Lies(null!, []));
    }

    [Theory]
    [InlineData("ISO8859-15", 28605, "œuvre")]
    [InlineData("KOI8-R", 20866, "привет")]
    [InlineData("microsoft-cp1251", 1251, "привіт")]
    public void LiesReadsDictionariesInTheCodePageOfTheirSetLine(string set, int codePage, string wort)
    {
        // GetEncoding is called on the provider itself, which produces the test bytes without
        // registering the provider for the process.
        Encoding kodierung = CodePagesEncodingProvider.Instance.GetEncoding(codePage)!;
        Woerterbuch w = Woerterbuch.Lies(kodierung.GetBytes($"SET {set}\n"), kodierung.GetBytes($"1\n{wort}\n"));

        Assert.True(w.Pruefe(wort));
    }

    [Fact]
    public void AusTextChecksWordsThroughStemsAndAffixes()
    {
        Woerterbuch w = Englisch();

        Assert.Equal(9, w.Staemme);
        Assert.True(w.Pruefe("house"));
        Assert.True(w.Pruefe("flies"));
        // house carries no flags, so the S suffix rule never applies to it.
        Assert.False(w.Pruefe("houses"));
        Assert.Equal(0, Woerterbuch.AusText(null!, null!).Staemme);
    }

    [Theory]
    [InlineData("flies", true)]        // strip y, add ies after a consonant
    [InlineData("flys", false)]        // condition [aeiou]y does not hold for "fly"
    [InlineData("plays", true)]
    [InlineData("plaies", false)]
    [InlineData("undo", true)]         // prefix
    [InlineData("undoing", true)]      // prefix and suffix, both allow cross products
    [InlineData("redo", true)]
    [InlineData("redoing", false)]     // PFX R does not combine
    [InlineData("unhouse", false)]     // house lacks flag U
    [InlineData("walkd", false)]       // FORBIDDENWORD
    [InlineData("Walked", true)]       // capitalised form of a lower-case word
    [InlineData("WALKED", true)]
    [InlineData("wALKED", false)]
    [InlineData("NASA", true)]
    [InlineData("Foo", false)]         // KEEPCASE
    [InlineData("2.31", true)]         // numbers pass
    [InlineData("12'345.678", true)]
    public void AffixConditionsCrossProductsAndCaseRules(string wort, bool richtig)
    {
        Assert.Equal(richtig, Englisch().Pruefe(wort));
    }

    [Fact]
    public void CompoundsFollowPositionFlagsMinimumAndAffixFlags()
    {
        // Haus gets the compound-begin flag x only through the suffix j (its continuation flags),
        // as in Debian's de_DE dictionary; tür is an end part that stands only inside compounds.
        Woerterbuch w = Woerterbuch.AusText("""
            COMPOUNDBEGIN x
            COMPOUNDMIDDLE y
            COMPOUNDEND z
            ONLYINCOMPOUND o
            COMPOUNDMIN 3
            SFX j Y 1
            SFX j 0 0/xoc .
            """, "5\nHaus/j\ntür/zo\nSchlüssel\nschlüssel/yzo\nTür\n");

        // Haus gains x only through its j suffix, tür carries the end flag z, and both parts meet
        // COMPOUNDMIN 3.
        Assert.True(w.Pruefe("Haustür"));
        Assert.True(w.Pruefe("Hausschlüsseltür"));  // schlüssel carries the middle flag
        Assert.False(w.Pruefe("Haustürschlüssel")); // tür does not
        Assert.True(w.Pruefe("Hausschlüssel"));
        Assert.False(w.Pruefe("tür"));             // ONLYINCOMPOUND
        Assert.False(w.Pruefe("Türhaus"));         // Haus carries no end flag
        Assert.False(w.Pruefe("Haushaus"));

        // With COMPOUNDFLAG C a part may stand first, in the middle or last, limited only by
        // COMPOUNDMIN 4.
        Woerterbuch flag = Woerterbuch.AusText("COMPOUNDFLAG C\nCOMPOUNDMIN 4\n", "3\nfoot/C\nball/C\nab/C\n");
        Assert.True(flag.Pruefe("football"));
        Assert.True(flag.Pruefe("footballfoot"));
        Assert.False(flag.Pruefe("abfoot"));        // "ab" is shorter than COMPOUNDMIN
    }

    [Fact]
    public void LongAndNumericFlagsAreSplitByTheirFlagType()
    {
        // Under FLAG long, "BbAa" is read as the two flags Bb and Aa.
        Woerterbuch lang = Woerterbuch.AusText("FLAG long\nSFX Aa Y 1\nSFX Aa 0 s .\n", "1\ncat/BbAa\n");
        // Under FLAG num, "1,12" is the flags 1 and 12, while "1,2" below lacks 12 and so gets no
        // s.
        Woerterbuch zahl = Woerterbuch.AusText("FLAG num\nSFX 12 Y 1\nSFX 12 0 s .\n", "1\ndog/1,12\n");

        Assert.True(lang.Pruefe("cats"));
        Assert.True(zahl.Pruefe("dogs"));
        Assert.False(Woerterbuch.AusText("FLAG num\nSFX 12 Y 1\nSFX 12 0 s .\n", "1\ndog/1,2\n").Pruefe("dogs"));
    }

    [Fact]
    public void MalformedAffixLinesAreSkipped()
    {
        // SFX A has a non-numeric count, and the "SFX C" rule line sits under the B header.
        Woerterbuch w = Woerterbuch.AusText("""
            SFX A Y x
            SFX B Y 2
            SFX C 0 s .
            SFX B 0 ed [abc
            PFX
            """, "1\nwalk/AB\n");

        Assert.False(w.Pruefe("walks"));           // rule line under another flag
        Assert.True(w.Pruefe("walked"));           // unclosed '[' ends the condition
    }

    [Fact]
    public void OwnAndIgnoredWordsCountAsCorrect()
    {
        Woerterbuch w = Englisch();

        w.Hinzufuegen(" wellavik ");
        w.Hinzufuegen("wellavik");
        w.Ignorieren("Qzx");

        // Stand is 2 after the two adds and the ignore, and 3 after one successful and one failed
        // removal.
        Assert.Equal(2, w.Stand);
        Assert.True(w.Pruefe("Wellavik"));
        Assert.True(w.Pruefe("Qzx"));
        // Ignored words match only in their exact case, whereas own words also pass when
        // capitalised.
        Assert.False(w.Pruefe("qzx"));
        Assert.True(w.Entfernen("wellavik"));
        Assert.False(w.Entfernen("wellavik"));
        Assert.False(w.Pruefe("wellavik"));
        Assert.Equal(3, w.Stand);
        Assert.Empty(w.EigeneWoerter);
    }

    [Fact]
    public void PruefeTextReportsWrongWordsWithTheirPlace()
    {
        // Expected spans: "flys" at 10, "don't" at 16 with its inner apostrophe, "z.B" at 26
        // without its final period, "housse-fly" at 36 with length 10; 2.31 is a number and is not
        // reported.
        const string text = "The house flys, don't it? z.B. 2.31 housse-fly";

        IReadOnlyList<Rechtschreibfehler> fehler = Englisch().PruefeText(text);

        Assert.Equal(
            [new(0, 3, "The"), new(10, 4, "flys"), new(16, 5, "don't"), new(22, 2, "it"), new(26, 3, "z.B"), new(36, 10, "housse-fly")],
            fehler);
        // The second argument caps the number of reported errors at 2.
        Assert.Equal(2, Englisch().PruefeText(text, 2).Count);
        Assert.Empty(Englisch().PruefeText(""));
    }

    [Fact]
    public void PruefeTextChecksAWordThatAPeriodFollowsWithItsPeriod()
    {
        // With '.' in WORDCHARS, "Nr." and "usw." are checked with their period, but the bare "Nr"
        // and "usw" at the end are not in the dictionary.
        Woerterbuch w = Woerterbuch.AusText("WORDCHARS .\n", "2\nusw.\nNr.\n");

        Assert.Equal(["Nr", "usw"], w.PruefeText("Nr. 5, usw. Nr usw").Select(f => f.Wort));
    }

    [Fact]
    public void WoerterSplitsTextByWordCharactersAndInnerMarks()
    {
        Woerterbuch w = Woerterbuch.AusText("WORDCHARS _\n", "");

        // A single inner mark joins a word (don't, z.B, snake_x), a double hyphen splits a--b into
        // a and b, and a trailing period stays outside the span.
        Assert.Equal([(0, 5), (6, 3), (11, 1), (14, 1), (16, 7)], w.Woerter("don't z.B. a--b snake_x."));
        // Even with '.' and '-' as word characters, the final period of Welt. is left out, and a
        // lone hyphen yields no word.
        Assert.Equal([(0, 4), (6, 3)], Woerterbuch.AusText("WORDCHARS .-\n", "").Woerter("Welt. z.B. -"));
    }

    [Fact]
    public void VorschlaegeUseRepSwapsTryCharactersAndNosuggest()
    {
        Woerterbuch w = Englisch();

        Assert.Contains("fly", w.Vorschlaege("phly"));         // REP ph f
        Assert.Contains("house", w.Vorschlaege("huose"));      // swapped letters
        Assert.Contains("House", w.Vorschlaege("Housse"));     // case of the word kept
        Assert.Contains("do", w.Vorschlaege("dp"));            // keyboard neighbour
        Assert.Contains("house fly", w.Vorschlaege("housefly"));
        Assert.DoesNotContain("damn", w.Vorschlaege("damm"));  // NOSUGGEST
        Assert.DoesNotContain("walkd", w.Vorschlaege("walkdd")); // forbidden
        Assert.Empty(w.Vorschlaege(""));
        // Words longer than MaxWortlaenge get no suggestions and count as correct in Pruefe.
        Assert.Empty(w.Vorschlaege(new string('a', Woerterbuch.MaxWortlaenge + 1)));
        Assert.True(w.Pruefe(new string('q', Woerterbuch.MaxWortlaenge + 1)));
    }

    // Needs Debian's hunspell-de-de.
    [Fact]
    public void DebianGermanDictionaryChecksCompoundsAndSuggests()
    {
        // File.ReadAllBytes throws if the files are missing, so this test fails on machines
        // without them.
        Woerterbuch de = Woerterbuch.Lies(File.ReadAllBytes("/usr/share/hunspell/de_DE.aff"),
            File.ReadAllBytes("/usr/share/hunspell/de_DE.dic"), "de_DE");

        Assert.True(de.Pruefe("Häuser"));
        Assert.True(de.Pruefe("Haustürschlüssel"));
        Assert.False(de.Pruefe("Hausür"));
        Assert.Equal(["Fehlr"], de.PruefeText("Ein Fehlr im Haus").Select(f => f.Wort));
        Assert.Contains("Katze", de.Vorschlaege("Kazte"));
    }
}
