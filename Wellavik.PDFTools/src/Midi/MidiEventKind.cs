/*
 * Classifies MIDI events as channel messages, meta or system-exclusive, and lists Standard MIDI
 * File meta-event type bytes.
 */
namespace Wellavik.PDFTools.Midi;

public enum MidiEventKind
{
    NoteOff,
    NoteOn,
    PolyphonicKeyPressure,
    ControlChange,
    ProgramChange,
    ChannelPressure,
    PitchBend,
    Meta,
    SysEx,
}

/// <summary>
/// Bekannte Meta-Event-Typen einer Standard-MIDI-Datei.
/// </summary>
public static class MidiMetaType
{
    public const byte Text = 0x01;
    public const byte Copyright = 0x02;
    public const byte TrackName = 0x03;
    public const byte InstrumentName = 0x04;
    public const byte Lyric = 0x05;
    public const byte Marker = 0x06;
    public const byte ChannelPrefix = 0x20;
    /// <summary>
    /// Each track chunk of a Standard MIDI File ends with this meta event.
    /// </summary>
    public const byte EndOfTrack = 0x2F;
    /// <summary>
    /// Its data is three bytes: microseconds per quarter note.
    /// </summary>
    public const byte Tempo = 0x51;
    public const byte SmpteOffset = 0x54;
    public const byte TimeSignature = 0x58;
    public const byte KeySignature = 0x59;
    public const byte SequencerSpecific = 0x7F;
}
