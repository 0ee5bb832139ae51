using Wellavik.PDFTools.Music;
using Wellavik.PDFTools.Ocr;

namespace Wellavik.PDFTools.MusicOcr;

/// <summary>Eine gefundene fuenflinige Notenzeile: die Mitten ihrer Linien von oben nach unten und ihre waagrechte
/// Ausdehnung.</summary>
public sealed record DetectedStaff(IReadOnlyList<double> LineY, int Left, int Right, int LineThickness)
{
    public double TopLineY => LineY[0];

    public double BottomLineY => LineY[^1];

    /// <summary>Der mittlere Abstand zweier benachbarter Linien.</summary>
    public double StaffSpace => LineY.Count > 1 ? (BottomLineY - TopLineY) / (LineY.Count - 1) : 0;

    /// <summary>Die Stufe der Hoehe <paramref name="y"/> ueber der untersten Linie; eine Stufe ist ein halber
    /// Linienabstand, die unterste Linie ist 0, die oberste 8.</summary>
    public double StepsAboveBottomLine(double y) => (BottomLineY - y) / (StaffSpace / 2);
}

/// <summary>Ein zusammenhaengendes Gebilde in der Naehe einer Notenzeile, seine Groesse in Linienabstaenden und sein
/// Tintenanteil.</summary>
internal sealed record MusicSymbolCandidate(OcrBox Box, double WidthInSpaces, double HeightInSpaces, double InkRatio)
{
    public double CentreX => Box.X + (Box.Width - 1) / 2.0;

    public double CentreY => Box.Y + (Box.Height - 1) / 2.0;
}

/// <summary>Ein gelesener Bogen: Anfang und Ende mit ihrer Hoehe und die Stuecke, aus denen er besteht.</summary>
internal sealed record ReadArc(int LinksX, double LinksY, int RechtsX, double RechtsY,
    IReadOnlyList<MusicSymbolCandidate> Teile);

/// <summary>Ein Vorzeichen vor einem Kopf: Art, Stufe, Rahmen, rechte Kante seiner Striche und die Striche selbst.
/// <see cref="Accidental.None"/> steht fuer ein Zeichen, das sich nicht lesen liess.</summary>
internal sealed record ReadAccidental(Accidental Kind, double Step, int Left, int Right, int Top, int Bottom,
    int StrokeRight, IReadOnlyList<VerticalStroke> Strokes)
{
    /// <summary>Liegt die Mitte von <paramref name="box"/> im Rahmen des Zeichens.</summary>
    public bool Contains(OcrBox box)
    {
        var x = box.X + (box.Width - 1) / 2.0;
        var y = box.Y + (box.Height - 1) / 2.0;
        return x >= Left && x <= Right && y >= Top && y <= Bottom;
    }
}

/// <summary>Der Kopf einer Notenzeile: Schluessel, Vorzeichnung, Taktart und wo der Inhalt beginnt.</summary>
internal sealed record ReadStaffHeader(Clef? Clef, KeySignature? Key, TimeSignature? Time, double ContentStartX,
    ReadTimeSignature? Taktangabe);
