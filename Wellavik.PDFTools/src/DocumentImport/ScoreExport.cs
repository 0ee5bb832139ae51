/*
 * Lays a Score out as a paginated LayoutDocument. The content area is the page size minus the
 * margin on every side. A frame for block 0 is built first and asked how many pages the score
 * needs. Each page then gets a fixed-size MusicFrame for its own block, placed at the margin
 * offset. Export hands the finished document to DocumentExporter.
 */
using AlnoTo.Layout;
using Wellavik.PDFTools.Layout;
using Wellavik.PDFTools.Music;

namespace Wellavik.PDFTools.DocumentImport;

/// <summary>
/// Setzt eine Partitur in ein paginiertes LayoutDocument um; jede Seite erhält
/// einen Musikrahmen für ihren Seitenblock.
/// </summary>
public static class ScoreExport
{
    /// <summary>Erzeugt ein paginiertes LayoutDocument.</summary>
    public static LayoutDocument ToDocument(Score score, MusicPdfOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(score);
        var o = options ?? new MusicPdfOptions();
        // Clamped to at least 1 point, so margins larger than the page still give a positive frame
        // size.
        var width = Math.Max(1, o.PageSize.WidthPoints - 2 * o.MarginPoints);
        var height = Math.Max(1, o.PageSize.HeightPoints - 2 * o.MarginPoints);
        var document = new LayoutDocument { Title = score.Title };
        // Document-level score settings are copied from the options, and the title is explicitly
        // not drawn.
        document.MusicScore = new MusicScoreInfo(score)
        {
            PageWidthPoints = o.PageSize.WidthPoints,
            PageHeightPoints = o.PageSize.HeightPoints,
            MarginPoints = o.MarginPoints,
            StaffSpacePoints = o.Rules.StaffSpacePoints,
            DrawTitle = false,
            DrawPartNames = o.Rules.DrawPartNames,
            Groups = o.Rules.Groups,
            MeasureNumbers = o.Rules.MeasureNumbers,
            MeasureNumberInterval = o.Rules.MeasureNumberInterval
        };
        // Block 0 is built up front so it can count pages and is then reused as the first page's
        // frame.
        var first = Rahmen(score, o, width, height, 0);
        // At least one page is produced even when the count comes back as 0.
        var pages = Math.Max(1, first.CountPages(width, height));
        for (var block = 0; block < pages; block++)
        {
            var page = document.AddPage(o.PageSize);
            // Pages after the first each get a new frame whose PageIndex selects that block.
            var frame = block == 0 ? first : Rahmen(score, o, width, height, block);
            frame.X = o.MarginPoints;
            frame.Y = o.MarginPoints;
            page.Add(frame);
        }
        return document;
    }

    /// <summary>Exportiert die Partitur; Endung oder Dateiname bestimmen das Format.</summary>
    public static byte[] Export(Score score, string extensionOrFileName, MusicPdfOptions? options = null, DocumentExportOptions? exportOptions = null)
        => DocumentExporter.Export(ToDocument(score, options), extensionOrFileName, exportOptions);

    // Renderrahmen für einen Seitenblock der Partitur, der den Inhaltsbereich füllt.
    private static MusicFrame Rahmen(Score score, MusicPdfOptions o, double breite, double hoehe, int block)
        => new(score)
        {
            Rules = o.Rules,
            MusicFont = o.MusicFont,
            SuppressMusicFont = o.SuppressMusicFont,
            PageIndex = block,
            UseDocumentScore = true,
            FrameSize = new Size(breite, hoehe),
            Sizing = SizingMode.Fixed
        };
}
