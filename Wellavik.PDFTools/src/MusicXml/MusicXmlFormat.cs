/*
 * Translates between the music model's enum values and the text tokens used in MusicXML elements
 * and attributes, in both directions, with no shared state. Most parsers follow the Try pattern: a
 * known, case-sensitive token sets the out value and returns true, while anything else, null
 * included, returns false with a fixed placeholder that callers must not use. The accidental and
 * syllabic parsers never fail and fall back to a default value instead. Writers give one token per
 * value, and several input spellings collapse to one value, so a parse-then-write round trip can
 * change the text.
 */
using Wellavik.PDFTools.Music;

namespace Wellavik.PDFTools.MusicXml;

internal static class MusicXmlFormat
{
    /// <summary>
    /// In MusicXML, divisions is the number of duration units in one quarter note; this public
    /// constant fixes that unit for output.
    /// </summary>
    public const int WriterDivisions = 3360;

    /// <summary>
    /// Matching is exact, so "Quarter" or an unlisted type such as "64th" returns false with
    /// Quarter as a placeholder.
    /// </summary>
    public static bool TryParseDurationValue(string type, out DurationValue value)
    {
        switch (type)
        {
            case "whole":
                value = DurationValue.Whole;
                return true;
            case "half":
                value = DurationValue.Half;
                return true;
            case "quarter":
                value = DurationValue.Quarter;
                return true;
            case "eighth":
                value = DurationValue.Eighth;
                return true;
            case "16th":
                value = DurationValue.Sixteenth;
                return true;
            case "32nd":
                value = DurationValue.ThirtySecond;
                return true;
            default:
                value = DurationValue.Quarter;
                return false;
        }
    }

    /// <summary>
    /// Any value outside the first five arms is written as "32nd" rather than reported.
    /// </summary>
    public static string NameOf(DurationValue value)
    {
        return value switch
        {
            DurationValue.Whole => "whole",
            DurationValue.Half => "half",
            DurationValue.Quarter => "quarter",
            DurationValue.Eighth => "eighth",
            DurationValue.Sixteenth => "16th",
            _ => "32nd",
        };
    }

    /// <summary>
    /// Only the seven uppercase letters are accepted; "c" returns false with C as a placeholder.
    /// </summary>
    public static bool TryParseStep(string step, out Step value)
    {
        switch (step)
        {
            case "C":
                value = Step.C;
                return true;
            case "D":
                value = Step.D;
                return true;
            case "E":
                value = Step.E;
                return true;
            case "F":
                value = Step.F;
                return true;
            case "G":
                value = Step.G;
                return true;
            case "A":
                value = Step.A;
                return true;
            case "B":
                value = Step.B;
                return true;
            default:
                value = Step.C;
                return false;
        }
    }

    /// <summary>
    /// Every value other than the first six falls to "B".
    /// </summary>
    public static string NameOf(Step step)
    {
        return step switch
        {
            Step.C => "C",
            Step.D => "D",
            Step.E => "E",
            Step.F => "F",
            Step.G => "G",
            Step.A => "A",
            _ => "B",
        };
    }

    /// <summary>
    /// Unknown or null text yields None rather than a failure, so a misspelt accidental is silently
    /// dropped. Several spellings collapse to one value, for example "sharp-up" and
    /// "double-sharp-down" both become ThreeQuarterSharp.
    /// </summary>
    public static Accidental ParseAccidental(string text)
    {
        switch (text)
        {
            case "sharp":
                return Accidental.Sharp;
            case "flat":
                return Accidental.Flat;
            case "natural":
                return Accidental.Natural;
            case "double-sharp":
            case "sharp-sharp":
                return Accidental.DoubleSharp;
            case "double-flat":
            case "flat-flat":
                return Accidental.DoubleFlat;
            case "quarter-sharp":
            case "natural-up":
                return Accidental.QuarterSharp;
            case "quarter-flat":
            case "natural-down":
                return Accidental.QuarterFlat;
            case "three-quarters-sharp":
            case "sharp-up":
            case "double-sharp-down":
                return Accidental.ThreeQuarterSharp;
            case "flat-down":
            case "flat-flat-up":
            case "three-quarters-flat":
                return Accidental.ThreeQuarterFlat;
            default:
                return Accidental.None;
        }
    }

    /// <summary>
    /// None and any unlisted value give null. Round trips are not always exact: "sharp-sharp" comes
    /// back as "double-sharp", "double-flat" as "flat-flat", and "flat-down" as
    /// "three-quarters-flat".
    /// </summary>
    public static string NameOf(Accidental accidental)
    {
        return accidental switch
        {
            Accidental.Sharp => "sharp",
            Accidental.Flat => "flat",
            Accidental.Natural => "natural",
            Accidental.DoubleSharp => "double-sharp",
            Accidental.DoubleFlat => "flat-flat",
            Accidental.QuarterSharp => "quarter-sharp",
            Accidental.QuarterFlat => "quarter-flat",
            Accidental.ThreeQuarterSharp => "three-quarters-sharp",
            Accidental.ThreeQuarterFlat => "three-quarters-flat",
            _ => null,
        };
    }

    /// <summary>
    /// The line number is only read for a C sign; for G and F it is ignored, so a G clef on any
    /// line becomes Treble. Other signs fail with Treble as a placeholder.
    /// </summary>
    public static bool TryParseClef(string sign, int? line, out ClefKind kind)
    {
        switch (sign)
        {
            case "G":
                kind = ClefKind.Treble;
                return true;
            case "F":
                kind = ClefKind.Bass;
                return true;
            case "C":
                kind = line == 4 ? ClefKind.Tenor : ClefKind.Alto;
                return true;
            default:
                kind = ClefKind.Treble;
                return false;
        }
    }

    /// <summary>
    /// Alto, Tenor and any other non-treble, non-bass kind all give "C", so the sign alone cannot
    /// tell them apart and the line has to be written separately.
    /// </summary>
    public static string SignOf(ClefKind kind)
    {
        return kind switch
        {
            ClefKind.Treble => "G",
            ClefKind.Bass => "F",
            _ => "C",
        };
    }

    /// <summary>
    /// "strong-accent" is the token that maps to Marcato. Unknown names return false with Staccato
    /// as a placeholder.
    /// </summary>
    public static bool TryParseArticulation(string name, out Articulation value)
    {
        switch (name)
        {
            case "staccato":
                value = Articulation.Staccato;
                return true;
            case "staccatissimo":
                value = Articulation.Staccatissimo;
                return true;
            case "accent":
                value = Articulation.Accent;
                return true;
            case "tenuto":
                value = Articulation.Tenuto;
                return true;
            case "strong-accent":
                value = Articulation.Marcato;
                return true;
            default:
                value = Articulation.Staccato;
                return false;
        }
    }

    /// <summary>
    /// Unlisted values give null, and Marcato writes back as "strong-accent", matching the parser.
    /// </summary>
    public static string NameOf(Articulation value)
    {
        return value switch
        {
            Articulation.Staccato => "staccato",
            Articulation.Staccatissimo => "staccatissimo",
            Articulation.Accent => "accent",
            Articulation.Tenuto => "tenuto",
            Articulation.Marcato => "strong-accent",
            _ => null,
        };
    }

    /// <summary>
    /// Invisible is written as "none", and any shape without an arm here gives null.
    /// </summary>
    public static string NameOf(NoteheadShape value)
    {
        return value switch
        {
            NoteheadShape.Cross => "x",
            NoteheadShape.Diamond => "diamond",
            NoteheadShape.Slash => "slash",
            NoteheadShape.Invisible => "none",
            NoteheadShape.Cluster => "cluster",
            _ => null,
        };
    }

    /// <summary>
    /// MuteOn and MuteOff are written as "stopped" and "open", and every unlisted value is written
    /// as "harmonic".
    /// </summary>
    public static string NameOf(PlayingTechnique value)
    {
        return value switch
        {
            PlayingTechnique.UpBow => "up-bow",
            PlayingTechnique.DownBow => "down-bow",
            PlayingTechnique.MuteOn => "stopped",
            PlayingTechnique.MuteOff => "open",
            PlayingTechnique.SnapPizzicato => "snap-pizzicato",
            _ => "harmonic",
        };
    }

    /// <summary>
    /// Unknown names return false with Trill as a placeholder.
    /// </summary>
    public static bool TryParseOrnament(string name, out Ornament value)
    {
        switch (name)
        {
            case "trill-mark":
                value = Ornament.Trill;
                return true;
            case "mordent":
                value = Ornament.Mordent;
                return true;
            case "inverted-mordent":
                value = Ornament.InvertedMordent;
                return true;
            case "turn":
                value = Ornament.Turn;
                return true;
            default:
                value = Ornament.Trill;
                return false;
        }
    }

    /// <summary>
    /// Every value other than the first three is written as "turn".
    /// </summary>
    public static string NameOf(Ornament value)
    {
        return value switch
        {
            Ornament.Trill => "trill-mark",
            Ornament.Mordent => "mordent",
            Ornament.InvertedMordent => "inverted-mordent",
            _ => "turn",
        };
    }

    /// <summary>
    /// Unlike the other parsers, the failure placeholder here is None rather than a real level.
    /// </summary>
    public static bool TryParseDynamic(string name, out DynamicLevel value)
    {
        switch (name)
        {
            case "ppp":
                value = DynamicLevel.Ppp;
                return true;
            case "pp":
                value = DynamicLevel.Pp;
                return true;
            case "p":
                value = DynamicLevel.P;
                return true;
            case "mp":
                value = DynamicLevel.Mp;
                return true;
            case "mf":
                value = DynamicLevel.Mf;
                return true;
            case "f":
                value = DynamicLevel.F;
                return true;
            case "ff":
                value = DynamicLevel.Ff;
                return true;
            case "fff":
                value = DynamicLevel.Fff;
                return true;
            case "sf":
                value = DynamicLevel.Sf;
                return true;
            case "sfz":
                value = DynamicLevel.Sfz;
                return true;
            case "fp":
                value = DynamicLevel.Fp;
                return true;
            case "rfz":
                value = DynamicLevel.Rfz;
                return true;
            default:
                value = DynamicLevel.None;
                return false;
        }
    }

    public static string NameOf(DynamicLevel value)
    {
        // None yields null without calling DynamicText.For; every other level takes its text from
        // that method.
        return value == DynamicLevel.None ? null : DynamicText.For(value);
    }

    /// <summary>
    /// Never fails: null or any unrecognised text becomes Single, and the writer below turns the
    /// four values back into the same four tokens.
    /// </summary>
    public static SyllabicKind ParseSyllabic(string text)
    {
        return text switch
        {
            "begin" => SyllabicKind.Begin,
            "middle" => SyllabicKind.Middle,
            "end" => SyllabicKind.End,
            _ => SyllabicKind.Single,
        };
    }

    public static string NameOf(SyllabicKind value)
    {
        return value switch
        {
            SyllabicKind.Begin => "begin",
            SyllabicKind.Middle => "middle",
            SyllabicKind.End => "end",
            _ => "single",
        };
    }

    /// <summary>
    /// Turns a MusicXML harmony kind into a chord-symbol suffix. Null, empty, "major", "other" and
    /// "none" all give an empty suffix, so only the root is shown. Unlisted kinds are returned
    /// verbatim, for example "augmented-seventh" stays as is. "half-diminished" gives "m7b5".
    /// </summary>
    public static string ChordKindText(string kind)
    {
        switch (kind)
        {
            case null:
            case "major":
            case "other":
            case "none":
            case "":
                return string.Empty;
            case "minor":
                return "m";
            case "augmented":
                return "aug";
            case "diminished":
                return "dim";
            case "dominant":
                return "7";
            case "major-seventh":
                return "maj7";
            case "minor-seventh":
                return "m7";
            case "diminished-seventh":
                return "dim7";
            case "half-diminished":
                return "m7b5";
            case "major-sixth":
                return "6";
            case "minor-sixth":
                return "m6";
            case "dominant-ninth":
                return "9";
            case "major-ninth":
                return "maj9";
            case "minor-ninth":
                return "m9";
            case "suspended-second":
                return "sus2";
            case "suspended-fourth":
                return "sus4";
            case "power":
                return "5";
            default:
                return kind;
        }
    }

    /// <summary>
    /// This is nearly the reverse of ChordKindText, and it also accepts "min" for minor. The round
    /// trip is not exact: "none" becomes "" and then "major", and a kind passed through verbatim
    /// comes back as "other", the value that unknown or null text receives.
    /// </summary>
    public static string ChordKindOf(string text)
    {
        switch (text)
        {
            case "":
                return "major";
            case "min":
            case "m":
                return "minor";
            case "aug":
                return "augmented";
            case "dim":
                return "diminished";
            case "7":
                return "dominant";
            case "maj7":
                return "major-seventh";
            case "m7":
                return "minor-seventh";
            case "dim7":
                return "diminished-seventh";
            case "m7b5":
                return "half-diminished";
            case "6":
                return "major-sixth";
            case "m6":
                return "minor-sixth";
            case "9":
                return "dominant-ninth";
            case "maj9":
                return "major-ninth";
            case "m9":
                return "minor-ninth";
            case "sus2":
                return "suspended-second";
            case "sus4":
                return "suspended-fourth";
            case "5":
                return "power";
            default:
                return "other";
        }
    }

    public static bool TryDurationFromQuarters(double quarters, out NoteDuration duration)
    {
        // Both the result and the failure cases come straight from NoteDuration.TryFromQuarters.
        return NoteDuration.TryFromQuarters(quarters, out duration);
    }

    /// <summary>
    /// Final and RepeatEnd share "light-heavy", and Regular or any unlisted style gives null.
    /// </summary>
    public static string BarStyleOf(BarlineStyle style)
    {
        return style switch
        {
            BarlineStyle.None => "none",
            BarlineStyle.Double => "light-light",
            BarlineStyle.Final or BarlineStyle.RepeatEnd => "light-heavy",
            BarlineStyle.Heavy => "heavy",
            BarlineStyle.Dashed => "dashed",
            BarlineStyle.Dotted => "dotted",
            BarlineStyle.RepeatStart => "heavy-light",
            _ => null,
        };
    }

    /// <summary>
    /// "heavy-heavy" and "heavy" both parse to Heavy, which writes back as "heavy". "light-heavy"
    /// always parses to Final, so RepeatEnd cannot be recovered from the bar style alone.
    /// </summary>
    public static bool TryParseBarStyle(string barStyle, out BarlineStyle style)
    {
        switch (barStyle)
        {
            case "regular":
                style = BarlineStyle.Regular;
                return true;
            case "none":
                style = BarlineStyle.None;
                return true;
            case "light-light":
                style = BarlineStyle.Double;
                return true;
            case "light-heavy":
                style = BarlineStyle.Final;
                return true;
            case "heavy-light":
                style = BarlineStyle.RepeatStart;
                return true;
            case "heavy-heavy":
            case "heavy":
                style = BarlineStyle.Heavy;
                return true;
            case "dashed":
                style = BarlineStyle.Dashed;
                return true;
            case "dotted":
                style = BarlineStyle.Dotted;
                return true;
            // Tick and short barlines count as recognised styles and return true, but they become
            // Regular and are written back without their own token.
            case "tick":
            case "short":
                style = BarlineStyle.Regular;
                return true;
            default:
                style = BarlineStyle.Regular;
                return false;
        }
    }

    /// <summary>
    /// Returns ready-made attribute text of the form name="value" rather than an element. The three
    /// da capo marks share one attribute, and so do the three dal segno marks, so the al Fine or al
    /// Coda ending is not carried here. Unlisted marks give an empty string, which adds no
    /// attribute.
    /// </summary>
    public static string SoundAttributeOf(JumpMark mark)
    {
        return mark switch
        {
            JumpMark.Segno => "segno=\"segno\"",
            JumpMark.Coda => "coda=\"coda\"",
            JumpMark.ToCoda => "tocoda=\"coda\"",
            JumpMark.Fine => "fine=\"yes\"",
            JumpMark.DaCapo or JumpMark.DaCapoAlFine or JumpMark.DaCapoAlCoda => "dacapo=\"yes\"",
            JumpMark.DalSegno or JumpMark.DalSegnoAlFine or JumpMark.DalSegnoAlCoda => "dalsegno=\"segno\"",
            _ => string.Empty,
        };
    }
}
