using Wellavik.PDFTools.Music;

namespace Wellavik.PDFTools.MusicOcr;

/// <summary>Das Ergebnis der Notenerkennung: die erkannte Partitur samt Bericht.</summary>
public sealed record MusicRecognitionResult(Score Score, MusicRecognitionReport Report)
{
    /// <summary>Die Zahl der erkannten Notenzeilen.</summary>
    public int StaffCount { get; init; }

    /// <summary>Die Zahl der erkannten Systeme.</summary>
    public int SystemCount { get; init; }

    /// <summary>Die am Seitenende offenen Boegen je Note: ob ein Bogen nach ihr bzw. von ihr weiterlaeuft.</summary>
    public IReadOnlyDictionary<Note, (bool Nach, bool Von)> OffeneBoegen { get; init; } = new Dictionary<Note, (bool Nach, bool Von)>();
}
