namespace Wellavik.PDFTools.Music;

/// <summary>Eine Stelle der Zuordnung.</summary>
public sealed record PercussionMapping(
    string Id,
    string Name,
    Pitch DisplayPitch,
    int MidiNote = 0,
    NoteheadShape Notehead = NoteheadShape.Normal);
