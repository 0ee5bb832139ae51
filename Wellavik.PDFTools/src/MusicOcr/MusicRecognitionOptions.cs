using Wellavik.PDFTools.Music;

namespace Wellavik.PDFTools.MusicOcr;

/// <summary>Einstellungen der Notenerkennung.</summary>
public sealed record MusicRecognitionOptions
{
    /// <summary>Ab dieser Tintendichte (0..255) gilt ein Bildpunkt als Tinte.</summary>
    public int InkThreshold { get; init; } = 128;

    /// <summary>Ab diesem Abstand zwischen staerkstem und schwaechstem Farbkanal gilt Tinte als farbig.</summary>
    public int ColourThreshold { get; init; } = 60;

    /// <summary>Ein schief liegendes Blatt vor der Suche gerade richten.</summary>
    public bool Deskew { get; init; } = true;

    /// <summary>Ein quer liegendes Blatt drehen, wenn aufrecht keine Notenzeile zu finden ist.</summary>
    public bool AutoOrient { get; init; } = true;

    /// <summary>Der Schluessel, der gilt, wo keiner gelesen wurde.</summary>
    public Clef AssumedClef { get; init; } = Clef.Treble;

    /// <summary>Der Name der erkannten Stimmen.</summary>
    public string PartName { get; init; } = "Stimme";

    /// <summary>Die laengere Seite einer PDF-Seite in Bildpunkten, wenn sie gerastert wird.</summary>
    public int PdfPageLongEdgePixels { get; init; } = 2200;

    /// <summary>Farbige Zeichen (Anmerkungen) beim Lesen aussondern.</summary>
    public bool IgnoreColouredInk { get; init; }

    /// <summary>Gebilde in Textbaendern ausserhalb der Notenzeile (Liedtext, Akkordsymbole) aussondern.</summary>
    public bool IgnoreTextBands { get; init; } = true;
}
