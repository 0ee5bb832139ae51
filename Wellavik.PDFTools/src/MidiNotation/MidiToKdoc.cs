using AlnoTo.Layout.Kdoc;
using Wellavik.PDFTools.DocumentImport;
using Wellavik.PDFTools.Midi;

namespace Wellavik.PDFTools.MidiNotation;

/// <summary>Das .kdoc einer MIDI-Datei samt Bericht der Umwandlung.</summary>
public sealed record MidiKdocResult(KdocDocument Kdoc, MidiNotationReport Report);

/// <summary>Liest eine MIDI-Datei, wandelt sie in eine Partitur und setzt diese in ein .kdoc.</summary>
public static class MidiToKdoc
{
    /// <summary>
    /// Codes, die die Eigenart des Formats beschreiben (MIDI traegt kein Tempo als Notenwert, keine
    /// N-tolen, keine Tonart) und keine Luecke der Umwandlung sind.
    /// </summary>
    public static readonly IReadOnlySet<string> HinweisCodes = new HashSet<string>(StringComparer.Ordinal)
    {
        MidiNotationCodes.NoTimeSignature,
        MidiNotationCodes.NoKeySignature,
        MidiNotationCodes.TempoDropped,
        MidiNotationCodes.VelocityDropped,
        MidiNotationCodes.ControllersDropped,
        MidiNotationCodes.NoNotes,
        MidiNotationCodes.NoTuplets,
    };

    public static MidiKdocResult Convert(byte[] bytes, MidiNotationOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(bytes);
        MidiScoreResult result = MidiScoreConverter.Convert(MidiFileReader.Read(bytes), options);
        return new(new KdocDocument(ScoreExport.ToDocument(result.Score)), result.Report);
    }
}
