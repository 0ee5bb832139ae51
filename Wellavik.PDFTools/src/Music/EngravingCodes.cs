/*
 * Holds fixed string codes for music engraving hints, each value prefixed MUSIK_. Because they are
 * public constants, their values are compiled into calling assemblies, so changing a string
 * requires rebuilding those callers.
 */
namespace Wellavik.PDFTools.Music;

/// <summary>
/// Vorbelegte Hinweis-Codes des Musiknotensatzes.
/// </summary>
public static class EngravingCodes
{
    public const string NoMusicFont = "MUSIK_NOTENSCHRIFT_FEHLT";
    public const string GlyphMissing = "MUSIK_ZEICHEN_FEHLT";
    /// <summary>
    /// Its value differs from MidiNotationCodes.SecondVoiceDropped only by the MUSIK_ prefix
    /// instead of MIDI_.
    /// </summary>
    public const string MultipleVoices = "MUSIK_MEHRERE_STIMMEN";
    public const string TieNotDrawn = "MUSIK_HALTEBOGEN_FEHLT";
    /// <summary>
    /// This value equals PlaybackCodes.TieUnresolved, so the string alone does not tell whether
    /// engraving or playback produced it.
    /// </summary>
    public const string TieUnresolved = "MUSIK_HALTEBOGEN_OFFEN";
    public const string RangeExceeded = "MUSIK_TONUMFANG_UEBERSCHRITTEN";
    public const string TupletBracketMissing = "MUSIK_TRIOLENKLAMMER_FEHLT";
    public const string GraceSimplified = "MUSIK_VORSCHLAGSNOTE_VEREINFACHT";
    public const string NoLineBreaking = "MUSIK_UMBRUCH_FEHLT";
    public const string NoBrace = "MUSIK_AKKOLADE_FEHLT";
    public const string SimpleBeamGrouping = "MUSIK_BALKENGRUPPE_EINFACH";
    public const string MeasureLengthMismatch = "MUSIK_TAKTLAENGE_ABWEICHEND";
    public const string TextNotRepresentable = "MUSIK_TEXT_NICHT_DARSTELLBAR";
    public const string SlurUnresolved = "MUSIK_BINDEBOGEN_OFFEN";
    /// <summary>
    /// PlaybackCodes has a member of the same name with a different value, MUSIK_GABEL_OHNE_ZIEL.
    /// </summary>
    public const string WedgeUnresolved = "MUSIK_GABEL_OFFEN";
    public const string OttavaUnresolved = "MUSIK_OKTAVIERUNG_OFFEN";
    public const string PedalUnresolved = "MUSIK_PEDAL_OFFEN";
    public const string TextSpacingIgnored = "MUSIK_TEXTBREITE_UNBEACHTET";
    public const string FixedAnnotationRows = "MUSIK_BEISCHRIFT_FESTE_ZEILE";
    public const string RepeatOrderNotDerived = "MUSIK_WIEDERHOLUNG_NUR_GEDRUCKT";
    public const string VoltaUnresolved = "MUSIK_VOLTE_OFFEN";
    public const string SlideUnresolved = "MUSIK_GLISSANDO_OFFEN";
    public const string TremoloUnresolved = "MUSIK_TREMOLO_OFFEN";
    public const string SlideStraight = "MUSIK_GLISSANDO_GERADE";
    /// <summary>
    /// The four tablature codes share the MUSIK_TABULATUR_ prefix, so they can be selected by
    /// prefix.
    /// </summary>
    public const string TabPositionDerived = "MUSIK_TABULATUR_GRIFF_ABGELEITET";
    public const string TabPositionUnreachable = "MUSIK_TABULATUR_GRIFF_UNERREICHBAR";
    public const string TabTuningMissing = "MUSIK_TABULATUR_STIMMUNG_FEHLT";
    public const string TabWithoutKey = "MUSIK_TABULATUR_OHNE_TONART";
    public const string ChordDiagramClipped = "MUSIK_GRIFFBILD_BESCHNITTEN";
}
