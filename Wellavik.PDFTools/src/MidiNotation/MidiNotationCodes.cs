/*
 * Holds fixed string codes for the conversion of MIDI into notation; every value starts with
 * MIDI_, which keeps these apart from the MUSIK_ codes of the music classes.
 */
namespace Wellavik.PDFTools.MidiNotation;

/// <summary>
/// Vorbelegte Hinweis-Codes der MIDI-Notationsumwandlung.
/// </summary>
public static class MidiNotationCodes
{
    /// <summary>
    /// These are C# constants, so their values are compiled into any assembly that uses them, and a
    /// changed value needs those assemblies rebuilt.
    /// </summary>
    public const string NoTimeSignature = "MIDI_TAKTART_FEHLT";
    public const string NoKeySignature = "MIDI_TONART_FEHLT";
    public const string TimeSignatureChangeIgnored = "MIDI_TAKTARTWECHSEL_UEBERGANGEN";
    public const string KeySignatureChangeIgnored = "MIDI_TONARTWECHSEL_UEBERGANGEN";
    public const string DurationRounded = "MIDI_DAUER_GERUNDET";
    public const string NoTieAcrossBarline = "MIDI_TAKTUEBERGANG_OHNE_HALTEBOGEN";
    public const string SecondVoiceDropped = "MIDI_MEHRERE_STIMMEN";
    public const string TempoDropped = "MIDI_TEMPO_VERWORFEN";
    public const string VelocityDropped = "MIDI_ANSCHLAG_VERWORFEN";
    public const string ControllersDropped = "MIDI_REGLER_VERWORFEN";
    public const string UnclosedNote = "MIDI_TON_NICHT_GESCHLOSSEN";
    public const string DrumChannel = "MIDI_SCHLAGZEUGKANAL";
    public const string NoNotes = "MIDI_KEINE_NOTEN";
    public const string NoTuplets = "MIDI_NTOLE_FEHLT";
    public const string MeasureCapReached = "MIDI_TAKTDECKEL_ERREICHT";
}
