using AlnoTo.Layout;

namespace Wellavik.PDFTools.Music;

/// <summary>Einstellungen fuer <see cref="MusicPdf.Render"/>.</summary>
public sealed class MusicPdfOptions
{
    /// <summary>Das Seitenformat.</summary>
    public PageSize PageSize { get; init; } = PageSize.A4;

    /// <summary>Der Seitenrand ringsum in Punkt.</summary>
    public double MarginPoints { get; init; } = 36;

    /// <summary>Titel, Komponist und Texter ueber der ersten Seite setzen.</summary>
    public bool DrawTitle { get; init; } = true;

    /// <summary>Die Satzregeln.</summary>
    public EngravingRules Rules { get; init; } = new();

    /// <summary>Eine SMuFL-Notenschrift; ohne Angabe gilt die mitgelieferte, eine leere oder unlesbare laesst die Zeichen weg.</summary>
    public ReadOnlyMemory<byte>? MusicFont { get; init; }

    /// <summary>Ganz ohne Notenschrift setzen (nur Linien, Haelse und Balken).</summary>
    public bool SuppressMusicFont { get; init; }
}

/// <summary>Das Ergebnis von <see cref="MusicPdf.Render"/>: das PDF und der Bericht des Notensatzes.</summary>
public sealed record MusicPdfResult(byte[] Pdf, EngravingReport Report);
