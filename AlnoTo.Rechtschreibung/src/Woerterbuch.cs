using System.Text;

namespace AlnoTo.Rechtschreibung;

/// <summary>
/// Ein Hunspell-Modell: .dic und .aff, gelesen.
/// Erkennt Endungen, Vorsilben, Zusammensetzungen
/// - und das tut ein einfacher Nachschlagbaum nicht.
/// </summary>
public sealed class Woerterbuch
{
    private enum FlagArt : byte { Zeichen, Lang, Zahl }

    /// <summary>
    /// Weg is the text stripped from the stem, Dazu the text added to it. Kreuz allows combining
    /// with an affix of the other side.
    /// </summary>
    private sealed record Affix(bool Vorne, string Flag, bool Kreuz,
        string Weg, string Dazu, string[] DazuFlags, Bedingung Bedingung);

    /// <summary>
    /// Die Bedingung einer Vor- oder Endung aus der .aff: das Muster,
    /// dem der Stamm genügen muss.
    /// </summary>
    private sealed class Bedingung
    {
        private readonly bool _alles;
        private readonly List<(bool neg, string zeichen)> _teile = [];

        /// <summary>
        /// Each character or bracket set tests one position of the stem, and '.' matches anything.
        /// "[^aeiou]y" has two parts: the stem must end in "y" after a non-vowel. An unclosed '['
        /// ends the pattern with the parts read so far.
        /// </summary>
        public Bedingung(string muster)
        {
            _alles = muster == ".";
            for (int i = 0; i < muster.Length; i++)
            {
                if (muster[i] == '[')
                {
                    int ende = muster.IndexOf(']', i);
                    if (ende < 0) break;
                    string satz = muster[(i + 1)..ende];
                    bool neg = satz.StartsWith('^');
                    _teile.Add((neg, neg ? satz[1..] : satz));
                    i = ende;
                }
                else _teile.Add((false, muster[i] == '.' ? "" : muster[i].ToString()));
            }
        }

        public bool PasstHinten(string wort) =>
            _alles || Passt(wort, wort.Length - _teile.Count);
        public bool PasstVorne(string wort) => _alles || Passt(wort, 0);

        private bool Passt(string wort, int ab)
        {
            // A stem shorter than the pattern never fits.
            if (ab < 0 || ab + _teile.Count > wort.Length) return false;
            for (int i = 0; i < _teile.Count; i++)
            {
                var (neg, zeichen) = _teile[i];
                // A negated set fails on a contained character, a plain set on a missing one.
                if (zeichen.Length > 0 && zeichen.Contains(wort[ab + i]) == neg)
                    return false;
            }
            return true;
        }
    }

    private FlagArt _flagArt;
    private readonly Dictionary<string, List<HashSet<string>>> _staemme =
        new(StringComparer.Ordinal);
    private readonly List<Affix> _vorne = [], _hinten = [];
    private readonly HashSet<string> _eigene = new(StringComparer.Ordinal);
    private readonly HashSet<string> _ignoriert = new(StringComparer.Ordinal);
    private string? _verboten, _nichtVorschlagen, _grossKlein, _zusammen,
        _zAnfang, _zMitte, _zEnde, _nurZusammen;
    private int _zMin = 3;
    private readonly List<(string, string)> _rep = [];
    private string _versuche = "", _wortzeichen = "";
    private string[] _tasten = ["qwertzuiop", "asdfghjkl", "yxcvbnm"];

    /// <summary>
    /// Die Anzahl der gelesenen Stämme - für die Anzeige,
    /// ob fünfzigtausend oder zweihundert gelesen worden sind.
    /// </summary>
    public int Staemme => _staemme.Count;
    /// <summary>
    /// Zu welcher Sprache es gehört.
    /// </summary>
    public string Sprache { get; set; } = "";
    public const int MaxVorschlaege = 10;
    public const int MaxWortlaenge = 100;

    /// <summary>
    /// Aus einer .aff und einer .dic - die von Hunspell, genau
    /// so, wie sie von LibreOffice/Mozilla geliefert werden. Die
    /// Kodierung steht in der .aff (SET), nicht im Wörterbuch.
    /// </summary>
    public static Woerterbuch Lies(byte[] aff, byte[] dic,
        string sprache = "")
    {
        ArgumentNullException.ThrowIfNull(aff);
        ArgumentNullException.ThrowIfNull(dic);
        var w = new Woerterbuch { Sprache = sprache };
        // The encoding comes from the .aff and is applied to both files.
        var kod = Kodierung(aff);
        w.LiesAff(kod.GetString(aff));
        w.LiesDic(kod.GetString(dic));
        return w;
    }
    public static Woerterbuch AusText(string aff, string dic,
        string sprache = "")
    {
        var w = new Woerterbuch { Sprache = sprache };
        // null is read as empty text.
        w.LiesAff(aff ?? "");
        w.LiesDic(dic ?? "");
        return w;
    }
    /// <summary>
    /// Aus dem SET der .aff - ohne, UTF-8 ohne Signatur. Lesen in
    /// Latin-1, weil dort die Umlaute einbytig sind.
    /// </summary>
    private static Encoding Kodierung(byte[] aff)
    {
        // Latin-1 maps every byte to one character, so the ASCII keyword SET is found whatever the
        // real encoding. Only the first 4096 bytes are searched.
        string anfang = Encoding.Latin1.GetString(aff, 0,
            Math.Min(aff.Length, 4096));
        foreach (string zeile in anfang.Split('\n'))
        {
            string z = zeile.Trim();
            if (!z.StartsWith("SET ", StringComparison.Ordinal)) continue;
            string name = z[4..].Trim().ToUpperInvariant();
            // Any other SET name is looked up as a code page, falling back to Latin-1; a file
            // without SET is read as UTF-8.
            return name is "UTF-8" or "UTF8"
                ? new UTF8Encoding(false)
                : CodePagesEncodingProvider.Instance.GetEncoding(
                    name.Replace("MICROSOFT-CP", "WINDOWS-", StringComparison.Ordinal)
                        .Replace("ISO8859-", "ISO-8859-", StringComparison.Ordinal)
                        .Replace("TIS620-2533", "TIS-620", StringComparison.Ordinal)
                        .Replace("ISCII-DEVANAGARI", "X-ISCII-DE", StringComparison.Ordinal))
                    ?? Encoding.Latin1;
        }
        return new UTF8Encoding(false);
    }

    /// <summary>
    /// Ein eigenes Wort - wird behalten, bis es gelöscht wird,
    /// geprüft wird es danach wie jedes andere.
    /// </summary>
    public void Hinzufuegen(string wort)
    {
        // Stand changes only when the set does, so adding a known word again leaves it unchanged.
        if (!string.IsNullOrWhiteSpace(wort) && _eigene.Add(wort.Trim()))
            Stand++;
    }
    public bool Entfernen(string wort)
    {
        // null is treated as an empty word and returns false.
        if (!_eigene.Remove(wort?.Trim() ?? "")) return false;
        Stand++;
        return true;
    }
    /// <summary>
    /// Wird bei jeder Änderung an den eigenen oder ignorierten
    /// Wörtern gezählt.
    /// </summary>
    public int Stand { get; private set; }
    /// <summary>
    /// Die eigenen Wörter - die Liste, in der sie bei Bedarf
    /// einzeln gelöscht werden.
    /// </summary>
    public IReadOnlyCollection<string> EigeneWoerter => _eigene;
    /// <summary>
    /// Für die eine Sitzung, nicht gemerkt.
    /// </summary>
    public void Ignorieren(string wort)
    {
        if (!string.IsNullOrWhiteSpace(wort) && _ignoriert.Add(wort.Trim()))
            Stand++;
    }

    /// <summary>
    /// Wahr, wenn das Wort geht. Zuerst die ignorierten und eigenen
    /// Wörter und Zahlen, dann das Wörterbuch.
    /// </summary>
    public bool Pruefe(string wort)
    {
        // Empty and overlong words count as correct, so they are never analysed or reported.
        if (string.IsNullOrEmpty(wort) || wort.Length > MaxWortlaenge)
            return true;
        // An own word in lower case also accepts its capitalised and all-caps spellings, but not
        // the other way round. Ignored words match only exactly.
        if (_ignoriert.Contains(wort) || _eigene.Contains(wort)
            || _eigene.Contains(wort.ToLowerInvariant()))
            return true;
        // Example: "2.31" and "12'345.678" pass without a dictionary lookup.
        if (wort.All(c => char.IsDigit(c) || c is '-' or '.' or ','
            or '\'')) return true;   // Zahlen, 2.31, 12'345.678

        // Each form is tried as a simple word first. Compounds are tried only when the .aff
        // defines COMPOUNDFLAG or COMPOUNDBEGIN.
        foreach (var (form, angepasst) in Formen(wort))
        {
            if (Einfach(form, angepasst, true)) return true;
            if (_zusammen is not null || _zAnfang is not null)
                if (Zusammengesetzt(form, 0)) return true;
        }
        return false;
    }

    /// <summary>
    /// Die Formen, in denen das Wort nachgeschlagen wird: wie
    /// geschrieben, mit kleinem Anfangsbuchstaben und, wenn es ganz
    /// groß geschrieben ist, ganz klein und mit großem Anfang.
    /// </summary>
    private static IEnumerable<(string Form, bool Angepasst)> Formen(string wort)
    {
        // "HAUS" yields "HAUS", "hAUS", "haus", "Haus", and every form but the first is marked as
        // adjusted. wort is non-empty here because Pruefe returns early on empty input.
        yield return (wort, false);
        bool gross = char.IsUpper(wort[0]);
        bool alleGross = wort.Any(char.IsLetter) && wort.Where(char.IsLetter)
            .All(char.IsUpper);
        if (gross)
        {
            char klein = char.ToLowerInvariant(wort[0]);
            yield return (klein + wort[1..], true);
        }
        if (alleGross && wort.Length > 1)
        {
            string klein = wort.ToLowerInvariant();
            yield return (klein, true);
            char gr = char.ToUpperInvariant(klein[0]);
            yield return (gr + klein[1..], true);
        }
    }

    /// <param name="brauchtFlag">das Flag, das der Stamm tragen
    /// muss, etwa für seine Stelle in einer Zusammensetzung</param>
    private bool Einfach(string wort, bool angepasst,
        bool ausserhalbZusammensetzung, string? brauchtFlag = null)
    {
        if (_staemme.TryGetValue(wort, out var flagsListe))
        {
            // One forbidden homonym forbids the word outright, and the affix analysis below is
            // skipped for it.
            if (_verboten is not null &&
                flagsListe.Any(f => f.Contains(_verboten))) return false;
            if (flagsListe.Any(f => Zulaessig(f, angepasst,
                ausserhalbZusammensetzung, brauchtFlag)))
                return true;
        }
        // The word must be longer than the ending, so at least one of its own characters stays in
        // the stem.
        foreach (var s in _hinten)
        {
            if (!wort.EndsWith(s.Dazu, StringComparison.Ordinal) ||
                wort.Length <= s.Dazu.Length) continue;
            // The ending is replaced by the strip text to rebuild the stem: with Weg "y" and Dazu
            // "ies", "flies" gives "fly". The condition is tested on that stem, not on the word.
            string stamm = wort[..^s.Dazu.Length] + s.Weg;
            if (!s.Bedingung.PasstHinten(stamm)) continue;
            if (_staemme.TryGetValue(stamm, out var flags) &&
                flags.Any(f => f.Contains(s.Flag) &&
                    Zulaessig([.. f, .. s.DazuFlags], angepasst, ausserhalbZusammensetzung, brauchtFlag)))
                return true;
            // Vor- und Endung zugleich - beide müssen sich
            // kreuzen dürfen.
            if (s.Kreuz) foreach (var p in _vorne)
            {
                if (!p.Kreuz || !stamm.StartsWith(p.Dazu,
                    StringComparison.Ordinal) ||
                    stamm.Length <= p.Dazu.Length) continue;
                string innen = p.Weg + stamm[p.Dazu.Length..];
                if (p.Bedingung.PasstVorne(innen) &&
                    _staemme.TryGetValue(innen, out var flags2) &&
                    flags2.Any(f => f.Contains(s.Flag) && f.Contains(p.Flag) &&
                        Zulaessig([.. f, .. s.DazuFlags, .. p.DazuFlags], angepasst, ausserhalbZusammensetzung, brauchtFlag)))
                    return true;
            }
        }
        foreach (var p in _vorne)
        {
            if (!wort.StartsWith(p.Dazu, StringComparison.Ordinal) ||
                wort.Length <= p.Dazu.Length) continue;
            string stamm = p.Weg + wort[p.Dazu.Length..];
            if (p.Bedingung.PasstVorne(stamm) &&
                _staemme.TryGetValue(stamm, out var flags) &&
                flags.Any(f => f.Contains(p.Flag) &&
                    Zulaessig([.. f, .. p.DazuFlags], angepasst, ausserhalbZusammensetzung, brauchtFlag)))
                return true;
        }
        return false;
    }

    private bool Zulaessig(HashSet<string> flags, bool angepasst,
        bool ausserhalbZusammensetzung, string? brauchtFlag = null)
    {
        if (_verboten is not null && flags.Contains(_verboten)) return false;
        // ONLYINCOMPOUND: solche Stämme gehen nur innerhalb einer
        // Zusammensetzung.
        if (ausserhalbZusammensetzung && _nurZusammen is not null &&
            flags.Contains(_nurZusammen)) return false;
        // KEEPCASE stems match only in the case written in the .dic, never through a case-changed
        // form.
        if (angepasst && _grossKlein is not null &&
            flags.Contains(_grossKlein)) return false;
        // COMPOUNDFLAG stands in for any position flag.
        return brauchtFlag is null || flags.Contains(brauchtFlag) ||
            (_zusammen is not null && flags.Contains(_zusammen));
    }

    /// <summary>
    /// Aus zwei und mehr Stämmen - genau die, die einen
    /// Zusatzflag zum Verbinden tragen.
    /// </summary>
    private bool Zusammengesetzt(string wort, int tiefe)
    {
        // Each part has at least _zMin characters, so a word shorter than twice that cannot split.
        // The depth cap allows at most seven splits (eight parts) and bounds the recursion on long
        // words.
        if (tiefe > 6 || wort.Length < 2 * _zMin) return false;
        for (int i = _zMin; i <= wort.Length - _zMin; i++)
        {
            string vorne = wort[..i], rest = wort[i..];
            bool anfang = tiefe == 0;
            // The first part must carry COMPOUNDBEGIN and every later leading part COMPOUNDMIDDLE.
            // COMPOUNDFLAG passes in any position.
            if (!TeilGeht(vorne, anfang ? _zAnfang : _zMitte)) continue;
            char k1 = char.ToLowerInvariant(rest[0]), g1 = char.ToUpperInvariant(rest[0]);
            // Inner parts of a German compound change case, so the rest is tried as written, with
            // a lower-case and with an upper-case first letter: "Haustür" is found as "Haus" +
            // "Tür".
            foreach (var r in new[] { rest,
                k1 + rest[1..], g1 + rest[1..] }.Distinct())
            {
                if (TeilGeht(r, _zEnde)) return true;
                if (Zusammengesetzt(r, tiefe + 1)) return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Geht der Stamm mit dem Flag durch? _zEnde/_zMitte gelten
    /// für den gerade verbundenen Teil.
    /// </summary>
    private bool TeilGeht(string t, string? platzFlag) =>
        new[] { t, char.ToUpperInvariant(t[0]) + t[1..], char.ToLowerInvariant(t[0]) + t[1..] }
            .Distinct().Any(f => platzFlag is not null && Einfach(f, false, false, platzFlag) ||
                _zusammen is not null && Einfach(f, false, false, _zusammen));

    /// <summary>
    /// Der ganze Text durchsucht und die falsch geschriebenen
    /// Wörter gesammelt - höchstens maxFehler.
    /// </summary>
    public IReadOnlyList<Rechtschreibfehler> PruefeText(string text,
        int maxFehler = 10000)
    {
        var ergebnis = new List<Rechtschreibfehler>();
        if (string.IsNullOrEmpty(text)) return ergebnis;
        foreach (var (anfang, laenge) in Woerter(text))
        {
            string wort = text.Substring(anfang, laenge);
            // Tokens without any letter, such as numbers, are never reported. A word that a '.'
            // follows is also right with its '.' ("usw." in the dictionary).
            if (wort.Any(char.IsLetter) && !Pruefe(wort) &&
                !(anfang + laenge < text.Length && text[anfang + laenge] == '.' && Pruefe(wort + ".")))
                ergebnis.Add(new Rechtschreibfehler(anfang, laenge, wort));
            if (ergebnis.Count >= maxFehler) break;
        }
        return ergebnis;
    }

    /// <summary>
    /// Die Wörter aus dem Text: Wortzeichen, dazu Apostroph,
    /// Bindestrich und Punkt zwischen zwei Buchstaben oder Ziffern.
    /// </summary>
    public IEnumerable<(int Anfang, int Laenge)> Woerter(string text)
    {
        int i = 0, n = text?.Length ?? 0;
        while (i < n)
        {
            while (i < n && (!Wortzeichen(text![i]) || text[i] is '\'' or '-' or '.' or '’')) i++;
            int anfang = i;
            // Apostrophe, hyphen, period and typographic apostrophe stay in a word only between
            // two letters or digits, even where WORDCHARS lists them. So "don't" is one word,
            // "z.B." yields "z.B" (which PruefeText also checks as "z.B."), and "a--b" gives two words.
            while (i < n && (Wortzeichen(text![i]) && text[i] is not ('\'' or '-' or '.' or '’') ||
                (text[i] is '\'' or '-' or '.' or '’' &&
                 i + 1 < n && char.IsLetterOrDigit(text[i + 1]) &&
                 i > anfang && char.IsLetterOrDigit(text[i - 1]))))
                i++;
            if (i > anfang) yield return (anfang, i - anfang);
        }
    }

    /// <summary>
    /// Combining marks keep a letter written as base plus accent inside one word. WORDCHARS from
    /// the .aff adds further characters.
    /// </summary>
    private bool Wortzeichen(char c) =>
        char.IsLetterOrDigit(c)
        || char.GetUnicodeCategory(c) is System.Globalization.UnicodeCategory.NonSpacingMark
            or System.Globalization.UnicodeCategory.SpacingCombiningMark   // kombinierende Zeichen
        || _wortzeichen.Contains(c);

    /// <summary>
    /// Nach dem Verfahren von Hunspell: was mit einer Änderung zu
    /// einem bekannten Wort passt, das am ähnlichsten lautet. Die
    /// Ähnlichkeit nach Zeichenpaaren - was zusammenpasst, liegt
    /// am nächsten.
    /// </summary>
    public IReadOnlyList<string> Vorschlaege(string wort)
    {
        if (string.IsNullOrEmpty(wort) || wort.Length > MaxWortlaenge)
            return [];
        var kandidaten = new HashSet<string>(StringComparer.Ordinal);
        void Nimm(string k)
        {
            // Every candidate must itself pass Pruefe. Once 2000 candidates are held, Pruefe is no
            // longer called.
            if (k.Length > 0 && !string.Equals(k, wort, StringComparison.Ordinal)
                && kandidaten.Count < 2000 && Pruefe(k)
                && !NichtVorschlagen(k)) kandidaten.Add(k);
        }
        // Ersetzungen aus der Datei (REP), zuerst
        foreach (var (von, nach) in _rep)
        {
            int stelle = wort.IndexOf(von, StringComparison.Ordinal);
            while (stelle >= 0)
            {
                Nimm(wort[..stelle] + nach + wort[(stelle + von.Length)..]);
                stelle = wort.IndexOf(von, stelle + 1, StringComparison.Ordinal);
            }
        }
        string versuche = _versuche.Length > 0 ? _versuche
            : "esianrtolcdugmphbyfvkwzxjqäöüß";
        // Each position tries a deletion, a swap with the next character, the keyboard neighbours,
        // and a replacement and an insertion for every TRY character. For 8 letters and 30 TRY
        // characters that is more than 8 × 60 calls to Pruefe.
        for (int i = 0; i < wort.Length; i++)
        {
            Nimm(wort.Remove(i, 1));                                   // ausgelassen
            if (i + 1 < wort.Length)
                Nimm(wort[..i] + wort[i + 1] + wort[i] + wort[(i + 2)..]); // vertauscht
            foreach (char alt in Nachbarn(wort[i]))                    // falsche Taste
                Nimm(wort[..i] + alt + wort[(i + 1)..]);
            foreach (char v in versuche)                               // im Wort vertippt
            {
                Nimm(wort[..i] + v + wort[(i + 1)..]);
                Nimm(wort.Insert(i, v.ToString()));
            }
        }
        foreach (char v in versuche)                                   // vergessen
            Nimm(wort + v);
        // Both halves must be correct and at least two characters long. Split pairs bypass the
        // 2000 cap and NOSUGGEST.
        for (int i = 1; i < wort.Length; i++)                          // zusammengeschrieben
            if (Pruefe(wort[..i]) && Pruefe(wort[i..]) &&
                wort[..i].Length > 1 && wort[i..].Length > 1)
                kandidaten.Add(wort[..i] + " " + wort[i..]);
        // die Großschreibung des Wortes, aus dem gesucht wird -
        // sonst stehen die Vorschläge alle klein da
        bool gross = char.IsUpper(wort[0]);
        var ergebnis = new List<string>();
        // Capitalising can merge "haus" and "Haus", hence Distinct afterwards. Ties in similarity
        // fall back to ordinal order, so the list is stable.
        ergebnis.AddRange(kandidaten.Select(k =>
                gross && char.IsLower(k[0]) ? char.ToUpperInvariant(k[0]) + k[1..] : k)
            .Distinct(StringComparer.Ordinal)
            .OrderByDescending(k => Aehnlichkeit(wort, k))
            .ThenBy(k => k, StringComparer.Ordinal)
            .Take(MaxVorschlaege));
        return ergebnis.AsReadOnly();
    }

    /// <summary>
    /// Only words listed directly in the .dic are held back, and only when every homonym entry
    /// carries NOSUGGEST.
    /// </summary>
    private bool NichtVorschlagen(string wort) =>
        _nichtVorschlagen is not null && _staemme.TryGetValue(wort, out var flags) &&
        flags.All(f => f.Contains(_nichtVorschlagen));

    /// <summary>
    /// Beim Tippen benachbarte Tasten.
    /// </summary>
    private IEnumerable<char> Nachbarn(char c)
    {
        foreach (var reihe in _tasten)
        {
            // The lookup ignores case, but neighbours come back lower-case. Only the same row
            // counts, and a character found in several rows yields neighbours from each.
            int stelle = reihe.IndexOf(char.ToLowerInvariant(c));
            if (stelle < 0) continue;
            if (stelle > 0) yield return reihe[stelle - 1];
            if (stelle + 1 < reihe.Length) yield return reihe[stelle + 1];
        }
    }

    /// <summary>
    /// Die Ähnlichkeit zweier Wörter nach gemeinsamen Zeichenpaaren,
    /// gleicher Länge und gleichem Anfang.
    /// </summary>
    private static double Aehnlichkeit(string a, string b)
    {
        a = a.ToLowerInvariant(); b = b.ToLowerInvariant();
        var paare = new HashSet<string>();
        for (int i = 0; i + 1 < a.Length; i++) paare.Add(a.Substring(i, 2));
        int gleich = 0;
        for (int i = 0; i + 1 < b.Length; i++)
            if (paare.Contains(b.Substring(i, 2))) gleich++;
        // Dice coefficient over character pairs. Example: "haus" and "hasu" share only "ha", so
        // 2·1/6 ≈ 0.33; adding 0.2 and 0.3 gives ≈ 0.83.
        double wert = 2.0 * gleich / Math.Max(1, a.Length + b.Length - 2);
        if (a.Length == b.Length) wert += 0.2;     // gleich lang
        if (a.Length > 0 && b.Length > 0 && a[0] == b[0]) wert += 0.3;  // gleicher Anfang
        if (b.Contains(' ')) wert -= 0.4;          // trennen ist das letzte Mittel
        return wert;
    }

    /// <summary>
    /// Die .aff: Einstellungen je Zeile, dazu die PFX/SFX-Blöcke
    /// mit ihren Regeln - gelesen wie bei Hunspell.
    /// </summary>
    private void LiesAff(string text)
    {
        var zeilen = text.Replace("\r\n", "\n").Split('\n');
        for (int n = 0; n < zeilen.Length; n++)
        {
            string zeile = zeilen[n].Trim();
            if (zeile.Length == 0 || zeile[0] == '#') continue;
            var teile = zeile.Split([' ', '\t'], StringSplitOptions.RemoveEmptyEntries);
            switch (teile[0])
            {
                case "FLAG":
                    // FLAG must come before the affix blocks, since their continuation flags are
                    // split by the current flag type. The .dic is read afterwards with the final
                    // type.
                    _flagArt = teile.Length > 1 ? teile[1] switch
                    {
                        "long" => FlagArt.Lang, "num" => FlagArt.Zahl,
                        _ => FlagArt.Zeichen
                    } : FlagArt.Zeichen;
                    break;
                case "TRY": _versuche = teile.Length > 1 ? teile[1] : ""; break;
                case "WORDCHARS": _wortzeichen = teile.Length > 1 ? teile[1] : ""; break;
                case "KEY": _tasten = (teile.Length > 1 ? teile[1] : "")
                    .Split('|', StringSplitOptions.RemoveEmptyEntries); break;
                case "FORBIDDENWORD": _verboten = teile.Length > 1 ? teile[1] : ""; break;
                case "NOSUGGEST": _nichtVorschlagen = teile.Length > 1 ? teile[1] : ""; break;
                case "KEEPCASE": _grossKlein = teile.Length > 1 ? teile[1] : ""; break;
                case "COMPOUNDFLAG": _zusammen = teile.Length > 1 ? teile[1] : ""; break;
                case "COMPOUNDBEGIN": _zAnfang = teile.Length > 1 ? teile[1] : ""; break;
                case "COMPOUNDMIDDLE": _zMitte = teile.Length > 1 ? teile[1] : ""; break;
                case "COMPOUNDEND": _zEnde = teile.Length > 1 ? teile[1] : ""; break;
                case "ONLYINCOMPOUND": _nurZusammen = teile.Length > 1 ? teile[1] : ""; break;
                case "COMPOUNDMIN":
                    if (teile.Length > 1 && int.TryParse(teile[1],
                        System.Globalization.NumberStyles.None,
                        System.Globalization.CultureInfo.InvariantCulture, out int mm))
                        _zMin = Math.Max(1, mm); break;
                case "REP":
                    if (teile.Length >= 3) _rep.Add(
                        (teile[1].Replace('_', ' '), teile[2].Replace('_', ' ')));
                    break;
                case "PFX":
                case "SFX":
                    if (teile.Length < 4 || !int.TryParse(teile[3],
                        System.Globalization.NumberStyles.None,
                        System.Globalization.CultureInfo.InvariantCulture,
                        out int anzahl)) break;
                    // Header "SFX A Y 3": flag A, cross products allowed, three rule lines follow.
                    // Those lines are consumed even when one does not match the header, and
                    // reading stops at the end of the file.
                    bool vorne = teile[0] == "PFX", kreuz = teile[2] == "Y";
                    string flag = teile[1];
                    for (int k = 0; k < anzahl && n + 1 < zeilen.Length; k++)
                    {
                        var w = zeilen[++n].Trim().Split(
                            [' ', '\t'], StringSplitOptions.RemoveEmptyEntries);
                        if (w.Length < 4 || w[0] != teile[0] || w[1] != flag) continue;
                        // "0" stands for an empty strip or add text.
                        string weg = w[2] == "0" ? "" : w[2];
                        string dazu = w[3], dazuFlags = "";
                        int schraeg = dazu.IndexOf('/');
                        if (schraeg >= 0)
                        {
                            dazuFlags = dazu[(schraeg + 1)..];
                            dazu = dazu[..schraeg];
                        }
                        if (dazu == "0") dazu = "";
                        // Without a condition, any stem fits.
                        var bedingung = new Bedingung(w.Length > 4 ? w[4] : ".");
                        var affix = new Affix(vorne, flag, kreuz, weg, dazu,
                            Flags(dazuFlags), bedingung);
                        (vorne ? _vorne : _hinten).Add(affix);
                    }
                    break;
            }
        }
    }

    /// <summary>
    /// Zeile 1: die Anzahl, übersprungen, wenn sie nur aus Ziffern
    /// besteht. Dahinter je Zeile Wort/Flags; \/ steht für einen
    /// Schrägstrich im Wort.
    /// </summary>
    private void LiesDic(string text)
    {
        var zeilen = text.Replace("\r\n", "\n").Split('\n');
        for (int n = 0; n < zeilen.Length; n++)
        {
            string zeile = zeilen[n].TrimEnd();
            if (zeile.Length == 0) continue;
            // Only the first line can be the count, and only if it is all digits.
            if (n == 0 && zeile.All(char.IsDigit)) continue;
            int tab = zeile.IndexOf('\t');
            if (tab >= 0) zeile = zeile[..tab];
            zeile = zeile.Trim();
            int schraeg = -1;
            for (int i = 0; i < zeile.Length; i++)
            {
                // A backslash escapes the next character, so "\/" does not end the word.
                if (zeile[i] == '\\' && i + 1 < zeile.Length) i++;
                else if (zeile[i] == '/') { schraeg = i; break; }
            }
            var wort = (schraeg >= 0 ? zeile[..schraeg] : zeile)
                .Replace("\\/", "/", StringComparison.Ordinal);
            // Morphemfelder dahinter (st: am, po: x) entfallen
            int leer = wort.IndexOf(' ');
            // Fields after a space are dropped only for words without flags. With flags, only the
            // first token after the slash is read.
            if (leer > 0 && schraeg < 0) wort = wort[..leer];
            if (wort.Length == 0) continue;
            var flags = new HashSet<string>(Flags(schraeg >= 0
                ? zeile[(schraeg + 1)..].Split(' ')[0] : ""), StringComparer.Ordinal);
            // Homonyms keep separate flag sets, one per line, so each entry is judged on its own.
            if (!_staemme.TryGetValue(wort, out var liste))
                _staemme[wort] = liste = [];
            liste.Add(flags);
        }
    }

    private string[] Flags(string text)
    {
        if (string.IsNullOrEmpty(text)) return [];
        return _flagArt switch
        {
            FlagArt.Lang => Enumerable.Range(0, text.Length / 2)
                .Select(i => text.Substring(2 * i, 2)).ToArray(),
            FlagArt.Zahl => text.Split(',',
                StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries),
            _ => text.EnumerateRunes().Select(r => r.ToString()).ToArray()
        };
    }
}
