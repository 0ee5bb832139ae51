/*
 * Maps SMuFL glyph names to Private Use Area codepoints and turns model values (durations,
 * noteheads, accidentals, articulations, techniques, ornaments, clefs) into those names. Each
 * public constant is a glyph name, and the private Table pairs names with codepoints, exposed
 * through Codepoints and TryCodepoint. The For methods return names rather than codepoints, so a
 * caller resolves in two steps: pick a name from a model value, then look it up in Table.
 * TimeSignatureDigit and TupletDigit build digit names. Table calls them as well while it is
 * initialised, so the strings used at lookup and at registration come from the same code.
 */
using System.Globalization;

namespace Wellavik.PDFTools.Music;

/// <summary>
/// SMuFL glyph names and their Unicode home (Private-Use-Area slots), matching the shipped subset
/// of the Bravura font. Names follow the SMuFL
/// <see href="https://www.w3.org/2021/03/smufl14/">metadata</see>.
/// </summary>
public static class SmuflGlyphs
{
    // --- Clefs. -----------------------------------------------------------------------------
    public const string GClef = "gClef";
    /// <summary>
    /// ClefFor returns FClef only for ClefKind.Bass, and CClef for every clef kind other than
    /// Treble and Bass.
    /// </summary>
    public const string FClef = "fClef";
    public const string CClef = "cClef";

    // --- Noteheads. -------------------------------------------------------------------------
    public const string NoteheadWhole = "noteheadWhole";
    /// <summary>
    /// NoteheadFor chooses among each shape's three names by duration: the whole name, the half
    /// name, and the third name of the trio for every other duration.
    /// </summary>
    public const string NoteheadHalf = "noteheadHalf";
    public const string NoteheadBlack = "noteheadBlack";
    public const string NoteheadXWhole = "noteheadXWhole";
    public const string NoteheadXHalf = "noteheadXHalf";
    public const string NoteheadXBlack = "noteheadXBlack";
    public const string NoteheadDiamondWhole = "noteheadDiamondWhole";
    public const string NoteheadDiamondHalf = "noteheadDiamondHalf";
    public const string NoteheadDiamondBlack = "noteheadDiamondBlack";
    /// <summary>
    /// For Slash the third name is NoteheadSlashHorizontalEnds, which TryNotehead reports as
    /// filled, while the two White names report unfilled.
    /// </summary>
    public const string NoteheadSlashWhiteWhole = "noteheadSlashWhiteWhole";
    public const string NoteheadSlashWhiteHalf = "noteheadSlashWhiteHalf";
    public const string NoteheadSlashHorizontalEnds = "noteheadSlashHorizontalEnds";

    // --- Accidentals. -----------------------------------------------------------------------
    public const string AccidentalSharp = "accidentalSharp";
    public const string AccidentalFlat = "accidentalFlat";
    public const string AccidentalNatural = "accidentalNatural";
    public const string AccidentalDoubleSharp = "accidentalDoubleSharp";
    public const string AccidentalDoubleFlat = "accidentalDoubleFlat";
    /// <summary>
    /// AccidentalFor maps the quarter-tone sharp and flat and the three-quarter sharp to Stein
    /// names, but the three-quarter flat to the Zimmermann name below.
    /// </summary>
    public const string AccidentalQuarterToneSharpStein = "accidentalQuarterToneSharpStein";
    public const string AccidentalQuarterToneFlatStein = "accidentalQuarterToneFlatStein";
    public const string AccidentalThreeQuarterTonesSharpStein = "accidentalThreeQuarterTonesSharpStein";
    public const string AccidentalThreeQuarterTonesFlatZimmermann = "accidentalThreeQuarterTonesFlatZimmermann";

    // --- Rests. -----------------------------------------------------------------------------
    public const string RestWhole = "restWhole";
    /// <summary>
    /// RestFor returns Rest8th for Eighth and Rest16th for Sixteenth; every DurationValue not
    /// matched there, including any shorter than a sixteenth, falls through to Rest32nd.
    /// </summary>
    public const string RestHalf = "restHalf";
    public const string RestQuarter = "restQuarter";
    public const string Rest8th = "rest8th";
    public const string Rest16th = "rest16th";
    public const string Rest32nd = "rest32nd";

    // --- Flags. -----------------------------------------------------------------------------
    public const string Flag8thUp = "flag8thUp";
    /// <summary>
    /// FlagFor picks from these pairs by flag count 1, 2 or 3 and by stem direction; a count of
    /// zero, a negative count or four or more gives null.
    /// </summary>
    public const string Flag8thDown = "flag8thDown";
    public const string Flag16thUp = "flag16thUp";
    public const string Flag16thDown = "flag16thDown";
    public const string Flag32ndUp = "flag32ndUp";
    public const string Flag32ndDown = "flag32ndDown";

    /// <summary>
    /// AugmentationDot is returned by no mapping method here and resolves only by name through
    /// Table. The same holds for the pedal, breath, tuplet colon, arpeggiato, segno and coda names
    /// below.
    /// </summary>
    public const string AugmentationDot = "augmentationDot";

    // --- Articulations (above/below pairs; `Staccatissimo` is the *wedge*, distinct from Staccato). ---
    public const string ArticStaccatoAbove = "articStaccatoAbove";
    /// <summary>
    /// ArticulationFor picks the Above or Below name from its bool; any Articulation value it does
    /// not match yields a fermata name.
    /// </summary>
    public const string ArticStaccatoBelow = "articStaccatoBelow";
    public const string ArticStaccatissimoAbove = "articStaccatissimoAbove";
    public const string ArticStaccatissimoBelow = "articStaccatissimoBelow";
    public const string ArticAccentAbove = "articAccentAbove";
    public const string ArticAccentBelow = "articAccentBelow";
    public const string ArticTenutoAbove = "articTenutoAbove";
    public const string ArticTenutoBelow = "articTenutoBelow";
    public const string ArticMarcatoAbove = "articMarcatoAbove";
    public const string ArticMarcatoBelow = "articMarcatoBelow";
    public const string FermataAbove = "fermataAbove";
    public const string FermataBelow = "fermataBelow";

    // --- Ornaments. -------------------------------------------------------------------------
    public const string OrnamentTrill = "ornamentTrill";
    /// <summary>
    /// OrnamentFor maps Ornament.InvertedMordent to OrnamentShortTrill and every ornament it does
    /// not match to OrnamentTrill.
    /// </summary>
    public const string OrnamentMordent = "ornamentMordent";
    public const string OrnamentShortTrill = "ornamentShortTrill";
    public const string OrnamentTurn = "ornamentTurn";

    public const string KeyboardPedalPed = "keyboardPedalPed";
    public const string KeyboardPedalUp = "keyboardPedalUp";
    public const string BreathMarkComma = "breathMarkComma";

    // --- Digits / operators used for time signatures and tuplet labels. ---------------------
    public const string TupletColon = "tupletColon";

    public const string Arpeggiato = "arpeggiato";
    public const string ArpeggiatoUp = "arpeggiatoUp";
    public const string ArpeggiatoDown = "arpeggiatoDown";

    // --- Playing technique marks. -----------------------------------------------------------
    public const string StringsHarmonic = "stringsHarmonic";
    /// <summary>
    /// TechniqueFor returns the bow, snap pizzicato and harmonic names whatever the family is; any
    /// technique it does not list gets StringsHarmonic.
    /// </summary>
    public const string StringsUpBow = "stringsUpBow";
    public const string StringsDownBow = "stringsDownBow";
    public const string StringsMuteOn = "stringsMuteOn";
    public const string StringsMuteOff = "stringsMuteOff";
    /// <summary>
    /// The brass mute names are chosen only when family is InstrumentFamily.Brass; every other
    /// family gets the strings mute names for MuteOn and MuteOff.
    /// </summary>
    public const string BrassMuteClosed = "brassMuteClosed";
    public const string BrassMuteOpen = "brassMuteOpen";
    public const string PluckedSnapPizzicatoAbove = "pluckedSnapPizzicatoAbove";

    public const string Segno = "segno";
    public const string Coda = "coda";

    /// <summary>Codepoints the renderer actually emits, keyed by SMuFL glyph name.</summary>
    public static IReadOnlyDictionary<string, int> Codepoints => Table;

    /// <summary>Resolves a glyph name to its codepoint. `false` for an unknown name.</summary>
    public static bool TryCodepoint(string name, out int codepoint)
    {
        // Dictionary.TryGetValue throws ArgumentNullException for a null key, so a null name is
        // answered here with false instead.
        if (name is null)
        {
            // Zero only fills the out parameter; the returned bool is what tells a caller whether
            // the name was found.
            codepoint = 0;
            return false;
        }
        // The ordinal comparer makes lookup case-sensitive: "gClef" resolves, but "GClef" and
        // "gclef" do not.
        return Table.TryGetValue(name, out codepoint);
    }

    /// <summary>`timeSig0` … `timeSig9`, the digit glyphs used to draw a time signature.</summary>
    public static string TimeSignatureDigit(int digit)
    {
        // Only 0 to 9 is accepted. -1 or 10 throws ArgumentOutOfRangeException rather than
        // building a name such as "timeSig10", which has no Table entry.
        ArgumentOutOfRangeException.ThrowIfLessThan(digit, 0);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(digit, 9);
        // Invariant culture keeps the text independent of the thread's culture; digit 4 gives
        // "timeSig4", the same string Table registered when it called this method.
        return "timeSig" + digit.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>`tuplet0` … `tuplet9`, the digit glyphs used to draw a tuplet's ratio label.</summary>
    public static string TupletDigit(int digit)
    {
        // The range matches TimeSignatureDigit, so a number such as 12 has to be drawn as
        // TupletDigit(1) followed by TupletDigit(2).
        ArgumentOutOfRangeException.ThrowIfLessThan(digit, 0);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(digit, 9);
        // Digit 3 gives "tuplet3", which matches its Table key because Table is filled by calling
        // this method.
        return "tuplet" + digit.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// The notehead glyph drawn for a duration, or for <see cref="NoteheadShape.Cross"/> /
    /// <see cref="NoteheadShape.Diamond"/> / <see cref="NoteheadShape.Slash"/> the explicit-shape
    /// variant. <see cref="NoteheadShape.Cluster"/> and <see cref="NoteheadShape.Invisible"/> have
    /// no glyph of their own and return <c>null</c>.
    /// </summary>
    public static string? NoteheadFor(NoteDuration duration, NoteheadShape shape = NoteheadShape.Normal)
    {
        // Only Whole and Half are told apart; every other DurationValue takes the third, filled
        // variant of the chosen shape.
        var whole = duration.Value == DurationValue.Whole;
        var half = duration.Value == DurationValue.Half;
        // Normal and any shape not named in an arm reach the default arm. Half with Diamond gives
        // NoteheadDiamondHalf, Quarter with Slash gives NoteheadSlashHorizontalEnds, and Cluster
        // gives null whatever the duration.
        return shape switch
        {
            NoteheadShape.Cross => whole ? NoteheadXWhole : half ? NoteheadXHalf : NoteheadXBlack,
            NoteheadShape.Diamond => whole ? NoteheadDiamondWhole : half ? NoteheadDiamondHalf : NoteheadDiamondBlack,
            NoteheadShape.Slash => whole ? NoteheadSlashWhiteWhole : half ? NoteheadSlashWhiteHalf : NoteheadSlashHorizontalEnds,
            NoteheadShape.Invisible or NoteheadShape.Cluster => null,
            _ => whole ? NoteheadWhole : half ? NoteheadHalf : NoteheadBlack
        };
    }

    /// <summary>
    /// Reverse map from a notehead glyph name to its shape and whether it is filled.
    /// `false` for a name that is not a known notehead.
    /// </summary>
    public static bool TryNotehead(string name, out NoteheadShape shape, out bool filled)
    {
        (shape, filled) = name switch
        {
            NoteheadBlack => (NoteheadShape.Normal, true),
            NoteheadWhole or NoteheadHalf => (NoteheadShape.Normal, false),
            NoteheadXBlack => (NoteheadShape.Cross, true),
            NoteheadXWhole or NoteheadXHalf => (NoteheadShape.Cross, false),
            NoteheadDiamondBlack => (NoteheadShape.Diamond, true),
            NoteheadDiamondWhole or NoteheadDiamondHalf => (NoteheadShape.Diamond, false),
            NoteheadSlashHorizontalEnds => (NoteheadShape.Slash, true),
            NoteheadSlashWhiteHalf or NoteheadSlashWhiteWhole => (NoteheadShape.Slash, false),
            _ => ((NoteheadShape)(-1), false)
        };
        // Every known name maps to a named NoteheadShape member, while the fallback arm stores -1.
        // So IsDefined returns true for a match and false for the fallback, provided -1 is not a
        // member of NoteheadShape. A null name also reaches the fallback, since a string switch
        // sends null to its default arm. Whole and half names both report unfilled, so the result
        // cannot tell those two apart.
        return Enum.IsDefined(shape);
    }

    /// <summary>The rest glyph for a duration.</summary>
    public static string RestFor(NoteDuration duration) =>
        duration.Value switch
        {
            DurationValue.Whole => RestWhole,
            DurationValue.Half => RestHalf,
            DurationValue.Quarter => RestQuarter,
            DurationValue.Eighth => Rest8th,
            DurationValue.Sixteenth => Rest16th,
            _ => Rest32nd
        };

    /// <summary>
    /// The accidental glyph for a model accidental; <c>null</c> for values that have no glyph.
    /// </summary>
    public static string? AccidentalFor(Accidental accidental) =>
        accidental switch
        {
            Accidental.Natural => AccidentalNatural,
            Accidental.Sharp => AccidentalSharp,
            Accidental.Flat => AccidentalFlat,
            Accidental.DoubleSharp => AccidentalDoubleSharp,
            Accidental.DoubleFlat => AccidentalDoubleFlat,
            Accidental.QuarterSharp => AccidentalQuarterToneSharpStein,
            Accidental.QuarterFlat => AccidentalQuarterToneFlatStein,
            Accidental.ThreeQuarterSharp => AccidentalThreeQuarterTonesSharpStein,
            Accidental.ThreeQuarterFlat => AccidentalThreeQuarterTonesFlatZimmermann,
            _ => null
        };

    /// <summary>The flag glyph for a stem carrying <paramref name="flagCount"/> flags (1–3).</summary>
    public static string? FlagFor(int flagCount, bool stemUp) =>
        flagCount switch
        {
            1 => stemUp ? Flag8thUp : Flag8thDown,
            2 => stemUp ? Flag16thUp : Flag16thDown,
            3 => stemUp ? Flag32ndUp : Flag32ndDown,
            _ => null
        };

    /// <summary>The above/below articulation glyph, resolved against the note's stem direction.</summary>
    public static string ArticulationFor(Articulation articulation, bool above) => articulation switch
    {
        Articulation.Staccato => above ? ArticStaccatoAbove : ArticStaccatoBelow,
        Articulation.Staccatissimo => above ? ArticStaccatissimoAbove : ArticStaccatissimoBelow,
        Articulation.Accent => above ? ArticAccentAbove : ArticAccentBelow,
        Articulation.Tenuto => above ? ArticTenutoAbove : ArticTenutoBelow,
        Articulation.Marcato => above ? ArticMarcatoAbove : ArticMarcatoBelow,
        _ => above ? FermataAbove : FermataBelow
    };

    /// <summary>
    /// The playing-technique glyph, picking the *family-appropriate* variant where the family
    /// splits the same technique (brass mutes vs. strings mutes). Any other technique resolves
    /// to the harmonic glyph.
    /// </summary>
    public static string TechniqueFor(PlayingTechnique technique, InstrumentFamily family) => technique switch
    {
        PlayingTechnique.UpBow => StringsUpBow,
        PlayingTechnique.DownBow => StringsDownBow,
        PlayingTechnique.MuteOn => family == InstrumentFamily.Brass ? BrassMuteClosed : StringsMuteOn,
        PlayingTechnique.MuteOff => family == InstrumentFamily.Brass ? BrassMuteOpen : StringsMuteOff,
        PlayingTechnique.SnapPizzicato => PluckedSnapPizzicatoAbove,
        _ => StringsHarmonic
    };

    /// <summary>The ornament glyph; anything else resolves to the trill.</summary>
    public static string OrnamentFor(Ornament ornament) => ornament switch
    {
        Ornament.Mordent => OrnamentMordent,
        Ornament.InvertedMordent => OrnamentShortTrill,
        Ornament.Turn => OrnamentTurn,
        _ => OrnamentTrill
    };

    /// <summary>The clef glyph for a model clef.</summary>
    public static string ClefFor(Clef clef) => clef.Kind switch
    {
        ClefKind.Treble => GClef,
        ClefKind.Bass => FClef,
        _ => CClef
    };

    // Glyph name → codepoint.
    private static readonly Dictionary<string, int> Table = new(StringComparer.Ordinal)
    {
        [GClef] = 0xE050,
        [FClef] = 0xE062,
        [CClef] = 0xE05C,
        [NoteheadWhole] = 0xE0A2,
        [NoteheadHalf] = 0xE0A3,
        [NoteheadBlack] = 0xE0A4,
        [NoteheadXWhole] = 0xE0A7,
        [NoteheadXHalf] = 0xE0A8,
        [NoteheadXBlack] = 0xE0A9,
        [NoteheadDiamondWhole] = 0xE0D8,
        [NoteheadDiamondHalf] = 0xE0D9,
        [NoteheadDiamondBlack] = 0xE0DB,
        [NoteheadSlashHorizontalEnds] = 0xE101,
        [NoteheadSlashWhiteWhole] = 0xE102,
        [NoteheadSlashWhiteHalf] = 0xE103,
        [AccidentalFlat] = 0xE260,
        [AccidentalNatural] = 0xE261,
        [AccidentalSharp] = 0xE262,
        [AccidentalDoubleSharp] = 0xE263,
        [AccidentalDoubleFlat] = 0xE264,
        [AccidentalQuarterToneFlatStein] = 0xE280,
        [AccidentalThreeQuarterTonesFlatZimmermann] = 0xE281,
        [AccidentalQuarterToneSharpStein] = 0xE282,
        [AccidentalThreeQuarterTonesSharpStein] = 0xE283,
        [AugmentationDot] = 0xE1E7,
        [ArticAccentAbove] = 0xE4A0,
        [ArticAccentBelow] = 0xE4A1,
        [ArticStaccatoAbove] = 0xE4A2,
        [ArticStaccatoBelow] = 0xE4A3,
        [ArticTenutoAbove] = 0xE4A4,
        [ArticTenutoBelow] = 0xE4A5,
        [ArticStaccatissimoAbove] = 0xE4A6,
        [ArticStaccatissimoBelow] = 0xE4A7,
        [ArticMarcatoAbove] = 0xE4AC,
        [ArticMarcatoBelow] = 0xE4AD,
        [FermataAbove] = 0xE4C0,
        [FermataBelow] = 0xE4C1,
        [BreathMarkComma] = 0xE4CE,
        [OrnamentTrill] = 0xE566,
        [OrnamentTurn] = 0xE567,
        [OrnamentShortTrill] = 0xE56C,
        [OrnamentMordent] = 0xE56D,
        [KeyboardPedalPed] = 0xE650,
        [KeyboardPedalUp] = 0xE655,
        [Flag8thUp] = 0xE240,
        [Flag8thDown] = 0xE241,
        [Flag16thUp] = 0xE242,
        [Flag16thDown] = 0xE243,
        [Flag32ndUp] = 0xE244,
        [Flag32ndDown] = 0xE245,
        [RestWhole] = 0xE4E3,
        [RestHalf] = 0xE4E4,
        [RestQuarter] = 0xE4E5,
        [Rest8th] = 0xE4E6,
        [Rest16th] = 0xE4E7,
        [Rest32nd] = 0xE4E8,
        [TimeSignatureDigit(0)] = 0xE080,
        [TimeSignatureDigit(1)] = 0xE081,
        [TimeSignatureDigit(2)] = 0xE082,
        [TimeSignatureDigit(3)] = 0xE083,
        [TimeSignatureDigit(4)] = 0xE084,
        [TimeSignatureDigit(5)] = 0xE085,
        [TimeSignatureDigit(6)] = 0xE086,
        [TimeSignatureDigit(7)] = 0xE087,
        [TimeSignatureDigit(8)] = 0xE088,
        [TimeSignatureDigit(9)] = 0xE089,
        [TupletDigit(0)] = 0xE880,
        [TupletDigit(1)] = 0xE881,
        [TupletDigit(2)] = 0xE882,
        [TupletDigit(3)] = 0xE883,
        [TupletDigit(4)] = 0xE884,
        [TupletDigit(5)] = 0xE885,
        [TupletDigit(6)] = 0xE886,
        [TupletDigit(7)] = 0xE887,
        [TupletDigit(8)] = 0xE888,
        [TupletDigit(9)] = 0xE889,
        [TupletColon] = 0xE88A,
        [Arpeggiato] = 0xE63C,
        [ArpeggiatoUp] = 0xE634,
        [ArpeggiatoDown] = 0xE635,
        [StringsDownBow] = 0xE610,
        [StringsUpBow] = 0xE612,
        [StringsHarmonic] = 0xE614,
        [StringsMuteOn] = 0xE616,
        [StringsMuteOff] = 0xE617,
        [BrassMuteClosed] = 0xE5E5,
        [BrassMuteOpen] = 0xE5E7,
        [PluckedSnapPizzicatoAbove] = 0xE631,
        [Segno] = 0xE047,
        [Coda] = 0xE048
    };
}
