using Wellavik.PDFTools.Midi;
using Wellavik.PDFTools.Music;

namespace Wellavik.PDFTools.MidiNotation;

/// <summary>MIDI → Notenblatt-PDF: liest die MIDI-Datei, wandelt sie in eine Partitur und setzt diese.</summary>
public static class MidiToPdf
{
    public static MusicPdfResult Convert(byte[] bytes, MidiNotationOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(bytes);
        MidiScoreResult result = MidiScoreConverter.Convert(MidiFileReader.Read(bytes), options);
        return MusicPdf.Render(result.Score);
    }
}
