using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using AlnoTo.Fonts;
using AlnoTo.Text.Satz;

namespace AlnoTo.Layout.Pdf;

/// <summary>
/// Ein in ein PDF eingefuehrter Schrifttyp: entweder eine der 14 Standardschriften
/// oder ein eingebettetes TrueType-Programm.
/// </summary>
/// <remarks>
/// Beim Einbetten als Teilsatz werden nur die Glyphen uebernommen, die tatsaechlich
/// verwendet wurden (<see cref="UsedGlyphIds"/>).
/// </remarks>
public sealed class PdfFont
{
    private readonly StandardFont _standardFont;
    private readonly TrueTypeFont? _program;

    // Das neutrale Handle zu diesem PDF-Handle: wird beim ersten Zugriff genau einmal
    // gebildet (CompareExchange), damit es fuer die Herkunfts-Zuordnung nur ein Handle gibt.
    private PhysicalFont? _neutral;

    /// <summary>
    /// Abdruckseitig verwendete Glyphen des eingebetteten Programms (Glyphen-IDs).
    /// Quelle fuer die PDF-Spezialisierung am Einbettungsort: die Teilsatz-Darstellung
    /// ergibt sich aus dieser Stammwahrheit.
    /// </summary>
    public HashSet<int> UsedGlyphIds { get; } = new();

    /// <summary>
    /// Urspruengliche Schreibung je verwendetem Ligatur-Glyph (Glyphen-ID ->
    /// WortText). Nur fuer ToUnicode auswertbar.
    /// </summary>
    public Dictionary<int, string> LigatureText { get; } = new();

    /// <summary>
    /// Standard-Ligaturen ('liga'-Feature) im Ausdruck setzen. Standard ist Ein:
    /// Wer keine Ligatur verschicken will, muss sie bewusst abstellen.
    /// </summary>
    public bool UseStandardLigatures { get; set; } = true;

    /// <summary>
    /// Zusaetzliche OpenType-Features (z.B. smcp, onum, pnum, tnum, kern, frac, c2sc,
    /// sups/subs, case). Leer = nur die Ligatur-Schalter wirken.
    /// </summary>
    private string[] _openTypeFeatures = System.Array.Empty<string>();

    /// <summary>Eine Standardschrift.</summary>
    public PdfFont(StandardFont standardFont)
    {
        _standardFont = standardFont;
        _program = null;
        EmbeddedFontKey = null;
    }

    /// <summary>
    /// Ein eingebettetes TrueType-Programm
    /// </summary>
    /// <remarks>
    /// <paramref name="embedFullFont"/> ist die explizit gewaehlte Einbettungsart:
    /// Teilsatz ist der Standard, das vollstaendige Programm muss gewaehlt werden.
    /// </remarks>
    public PdfFont(TrueTypeFont program, string embeddedFontKey, bool embedFullFont = false)
    {
        // Left at its default for an embedded font, so StandardFontValue carries no meaning here.
        _standardFont = default;
        _program = program;
        EmbeddedFontKey = embeddedFontKey;
        EmbedFullFont = embedFullFont;
    }

    /// <summary>Ob diese Schriftart ein eingebettetes TrueType-Programm ist.</summary>
    public bool IsEmbedded => _program is not null;

    /// <summary>
    /// Ob das gesamte Programm eingebettet wird (explizit gewaehlt) statt nur der
    /// abgedruckten Glyphen. Gilt nur fuer eingebettete Schriftarten.
    /// </summary>
    public bool EmbedFullFont { get; }

    /// <summary>Wert der Standardschrift; ungueltig auf einer eingebetteten Schriftart.</summary>
    public StandardFont StandardFontValue => _standardFont;

    /// <summary>Das eingebettete Schriftprogramm; ungueltig auf einer Standardschrift.</summary>
    public TrueTypeFont Program => _program
        ?? throw new System.InvalidOperationException("Kein eingebettetes Font-Programm auf diesem Handle.");

    /// <summary>Eindeutiger Schluessel des eingebetteten Programms (Deduplizierung).</summary>
    public string? EmbeddedFontKey { get; }

    /// <summary>
    /// Das neutrale Handle mit denselben Masseigenschaften wie dieses. Es wird beim ersten
    /// Zugriff einmalig gebildet und im Herkunftsregister diesem PDF-Handle zugeordnet.
    /// </summary>
    public PhysicalFont Neutral
    {
        get
        {
            // Fast path: once a handle is stored it is returned unchanged, so every caller sees
            // the same instance.
            var vorhanden = _neutral;
            if (vorhanden is not null)
                return vorhanden;

            // Built before the exchange, so racing threads may each build one; only the stored
            // instance survives.
            var erzeugt = IsEmbedded
                ? PhysicalFont.Embedded(_program!, EmbedFullFont)
                : PhysicalFont.Standard(_standardFont);
            var unterlegen = System.Threading.Interlocked.CompareExchange(ref _neutral, erzeugt, null);
            // Lost the race: the other thread's instance is returned, and this one is discarded
            // without an origin entry.
            if (unterlegen is not null)
                return unterlegen;

            // Herkunft nur fuer das tatsaechlich gesetzte Handle registrieren
            Herkunft.AddOrUpdate(erzeugt, this);
            return erzeugt;
        }
    }

    /// <summary>
    /// Liefert das <see cref="Neutral"/>-Handle zu diesem PDF-Handle.
    /// </summary>
    public static implicit operator PhysicalFont(PdfFont font)
    {
        // A null PdfFont throws instead of converting to a null PhysicalFont.
        System.ArgumentNullException.ThrowIfNull(font);
        return font.Neutral;
    }

    /// <summary>
    /// Das PDF-Handle, zu dem das neutrale Handle gehoert — oder <c>null</c> fuer jedes
    /// nicht eingetragene Handle.
    /// </summary>
    public static PdfFont? HerkunftVon(PhysicalFont schrift) =>
        Herkunft.TryGetValue(schrift, out PdfFont? handle) ? handle : null;

    /// <summary>
    /// Stammwahrheit des Herkunftsregisters: jedes ueber <see cref="Neutral"/> erzeugte
    /// Handle gehoert bis zum Verlassen des Speichers zu genau seinem PDF-Handle. Schwach
    /// gehalten: kein Schriftartenleck.
    /// </summary>
    private static readonly ConditionalWeakTable<PhysicalFont, PdfFont> Herkunft = new();

    /// <summary>Breite eines UTF-16-Textes bei Schrift und Groesse (Punkt).</summary>
    public double Measure(string text, double size) =>
        IsEmbedded ? _program!.MeasureText(text, size) : Standard14Fonts.Measure(_standardFont, text, size);

    /// <summary>Verwendete Glyphen sammeln, ohne ein Dokument einzubetten (z.B. zur Bestandspruefung).</summary>
    public void RecordCodepointUsage(string text)
    {
        // Only for embedded fonts: a standard font has no program, so this dereference fails.
        foreach (var gid in _program!.GlyphIdsForText(text))
        {
            UsedGlyphIds.Add(gid);
        }
    }

    /// <summary>
    /// Glyphen-IDs bereits geloester Ersetzungsergebnisse sammeln.
    /// </summary>
    public void RecordGlyphUsage(IEnumerable<int> glyphIds)
    {
        foreach (var gid in glyphIds)
        {
            UsedGlyphIds.Add(gid);
        }
    }

    /// <summary>
    /// Diskretionaere Ligaturen ('dlig'-Feature) im Ausdruck setzen. Standard ist Aus.
    /// </summary>
    public bool UseDiscretionaryLigatures { get; set; }

    /// <summary>
    /// Zusaetzliche OpenType-Feature-Tags. Leere Eintraege entfallen; Tags werden getrimmt
    /// und nur einmal (ordinal) uebernommen.
    /// </summary>
    public IReadOnlyCollection<string> OpenTypeFeatures
    {
        get => _openTypeFeatures;
        set => _openTypeFeatures = Normalize(value);
    }

    private static string[] Normalize(IReadOnlyCollection<string>? tags)
    {
        // Null and empty input share the empty array. Example: ["smcp", " smcp ", "", "Kern",
        // "kern"] becomes ["smcp", "Kern", "kern"]; matching is case-sensitive and the first
        // spelling wins.
        if (tags is null || tags.Count == 0)
            return System.Array.Empty<string>();

        var gesehen = new HashSet<string>(System.StringComparer.Ordinal);
        var ergebnis = new List<string>(tags.Count);
        foreach (var tag in tags)
        {
            if (string.IsNullOrWhiteSpace(tag))
                continue;
            var bereinigt = tag.Trim();
            if (gesehen.Add(bereinigt))
                ergebnis.Add(bereinigt);
        }
        return ergebnis.ToArray();
    }

    // Ligatur-Schalter zuerst, danach die weiteren Features ohne Doppelte
    private string[] EffectiveFeatureTags()
    {
        // Room for the two ligature tags. Example: standard ligatures on, discretionary off, extra
        // ["liga", "smcp"] yields ["liga", "smcp"].
        var tags = new List<string>(_openTypeFeatures.Length + 2);
        if (UseStandardLigatures)
            tags.Add("liga");
        if (UseDiscretionaryLigatures)
            tags.Add("dlig");
        foreach (var tag in _openTypeFeatures)
        {
            if (!tags.Contains(tag))
                tags.Add(tag);
        }
        return tags.ToArray();
    }

    /// <summary>Ob zusaetzliche OpenType-Features ueber die GSUB-Tabelle wirken.</summary>
    public bool HasGsubFeatures =>
        IsEmbedded && _openTypeFeatures.Length != 0 && GsubFunktionen.HasGsub(_program!);

    /// <summary>Ob beim Ausdruck Glyphen ersetzt werden (Ligaturen oder weitere Features).</summary>
    public bool AppliesGsub => HasLigatures || HasGsubFeatures;

    /// <summary>Ob eingeschaltete Ligaturen im eingebetteten Programm vorhanden sind.</summary>
    public bool HasLigatures =>
        IsEmbedded
        && ((UseStandardLigatures && _program!.HasLigatures)
            || (UseDiscretionaryLigatures && _program!.HasDiscretionaryLigatures));

    /// <summary>
    /// Glyphen-IDs eines Textes nach Anwendung der eingeschalteten Ersetzungen.
    /// </summary>
    public IReadOnlyList<int> LigatedGlyphIds(string text)
    {
        var nominal = NominalGlyphIds(text);
        // Extra features take precedence and carry the ligature switches in their tag list; the
        // ligature-only path runs only without them.
        if (HasGsubFeatures)
            return GsubFunktionen.ApplyGsubFeatures(_program!, nominal, EffectiveFeatureTags());
        if (!HasLigatures)
            return nominal;

        // Each run maps one output glyph to a span of input codepoints; only the glyph is kept.
        var laeufe = _program!.ApplyLigatures(nominal, UseDiscretionaryLigatures);
        var ergebnis = new List<int>(laeufe.Count);
        foreach (var lauf in laeufe)
        {
            ergebnis.Add(lauf.Glyph);
        }
        return ergebnis;
    }

    /// <summary>
    /// Ersetzte Glyphen eines Textes sammeln und deren urspruengliche Schreibung fuer
    /// ToUnicode festhalten.
    /// </summary>
    public void RecordLigatureUsage(string text)
    {
        // Branches in the same order as LigatedGlyphIds, so the glyphs recorded are the ones
        // printed.
        if (HasGsubFeatures)
        {
            var nominal = NominalGlyphIds(text);
            var zeichen = Codepoints(text);
            var ersetzt = GsubFunktionen.ApplyGsubFeatures(_program!, nominal, EffectiveFeatureTags());
            foreach (var gid in ersetzt)
            {
                UsedGlyphIds.Add(gid);
            }
            // Nur bei gleicher Laenge ist die Zuordnung zum Ursprungszeichen eindeutig
            if (ersetzt.Count == nominal.Count)
            {
                for (int i = 0; i < ersetzt.Count && i < zeichen.Length; i++)
                {
                    // A changed glyph maps to its single source codepoint; when the counts differ,
                    // this text adds no ToUnicode entries at all. A later text with the same glyph
                    // overwrites the entry.
                    if (ersetzt[i] != nominal[i])
                        LigatureText[ersetzt[i]] = char.ConvertFromUtf32(zeichen[i]);
                }
            }
            return;
        }
        if (!HasLigatures)
            return;

        var glyphen = NominalGlyphIds(text);
        var codepoints = Codepoints(text);
        foreach (var lauf in _program!.ApplyLigatures(glyphen, UseDiscretionaryLigatures))
        {
            UsedGlyphIds.Add(lauf.Glyph);
            // Single-codepoint runs need no entry. Indices count codepoints: for "office" an ffi
            // run with FirstIndex 1 and Length 3 records "ffi".
            if (lauf.Length > 1)
            {
                var schreibung = new StringBuilder();
                for (int i = 0; i < lauf.Length && lauf.FirstIndex + i < codepoints.Length; i++)
                {
                    schreibung.Append(char.ConvertFromUtf32(codepoints[lauf.FirstIndex + i]));
                }
                LigatureText[lauf.Glyph] = schreibung.ToString();
            }
        }
    }

    private List<int> NominalGlyphIds(string text)
    {
        var glyphen = new List<int>();
        // Runes keep a surrogate pair as one glyph, so index i here matches index i in Codepoints;
        // an ill-formed surrogate comes through as U+FFFD.
        foreach (Rune rune in text.EnumerateRunes())
        {
            glyphen.Add(_program!.GidForCodepoint(rune.Value));
        }
        return glyphen;
    }

    private static int[] Codepoints(string text) =>
        text.EnumerateRunes().Select(r => r.Value).ToArray();

}
