using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using AlnoTo.Pdf.Content;
using AlnoTo.Pdf.Extraction;
using AlnoTo.Pdf.Objects;
using AlnoTo.Pdf.Pages;
using AlnoTo.Pdf.Structure;
using AlnoTo.Pdf.Writer;

namespace AlnoTo.Pdf.Rendering.Schwaerzung;

/// <summary>
/// Das Ergebnis der Schwärzungsprüfung.
/// </summary>
/// <param name="Funde">
/// Die Befunde der Prüfung, je Seite mit verdeckt noch vorhandenem Text ein Eintrag. Ist das PDF nicht lesbar,
/// steht hier nur die Fehlermeldung.
/// </param>
/// <param name="Seitentexte">
/// Die Texte der einzelnen Seiten, in Seitenreihenfolge.
/// </param>
public sealed record class Schwaerzungsbericht(IReadOnlyList<string> Funde, IReadOnlyList<string> Seitentexte);

/// <summary>
/// Prüft, ob unter dunklen Schwärzungsflächen eines PDF noch Text im Dateiinhalt liegt.
/// </summary>
public static class Schwaerzungspruefung
{
    /// <summary>
    /// Höchster Grauwert einer Füllung, die noch als Schwärzung gilt.
    /// </summary>
    public const double HoechstensHell = 0.15;
    /// <summary>
    /// Obergrenze für die gelesenen Bytes des Inhaltsstroms einer Seite.
    /// </summary>
    private const long MaxContentBytes = 128L * 1024 * 1024;
    /// <summary>Meldung, wenn das PDF nicht gelesen werden kann.</summary>
    private const string defectLoad = "Das PDF kann nicht gelesen werden.";

    /// <summary>
    /// Prüft das übergebene <paramref name="pdf"/> auf geschwärzten Text, der noch im Dateiinhalt steht.
    /// </summary>
    /// <returns>Die Befunde und die Texte der Seiten.</returns>
    public static Schwaerzungsbericht Pruefe(ReadOnlyMemory<byte> pdf)
    {
        PdfDocument? document;
        try
        {
            var loaded = PdfDocument.Load(pdf);
            // A failed load status or a missing document gives only the load message and no page
            // texts.
            if (loaded.Status != PdfLoadStatus.Success || loaded.Document is null)
            {
                return new([defectLoad], []);
            }

            document = loaded.Document;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException and not StackOverflowException)
        {
            return new([defectLoad], []);
        }

        List<string> findings = [];
        List<string> pageTexts = [];
        var pages = PageEditing.EnumeratePages(document.Resolver, document.Catalog);
        for (var pageIndex = 0; pageIndex < pages.Count; pageIndex++)
        {
            var runs = PageTextExtractor.ExtractPage(document, pageIndex);
            // A text is added for every page, findings or not, so Seitentexte stays indexed by
            // page.
            pageTexts.Add(Seitentext(runs));

            // A count of 0 adds no finding for the page.
            var leaks = LaecheckenInSchwoerzungs(document, pages[pageIndex], runs);
            if (leaks > 0)
            {
                findings.Add(
                    string.Create(
                        CultureInfo.InvariantCulture,
                        $"Seite {pageIndex + 1}: {leaks} Zeichen sind sichtbar geschwärzt, liegen aber noch im Dateiinhalt."
                    )
                );
            }
        }

        return new(findings, pageTexts);
    }

    /// <summary>
    /// Schreibt das <paramref name="pdf"/> neu, ohne den Metadaten-Eintrag des Katalogs.
    /// </summary>
    public static byte[] OhneMetadaten(ReadOnlyMemory<byte> pdf)
    {
        // Unlike Pruefe, exceptions from Load are not caught here. Only a non-success status
        // becomes InvalidDataException.
        var loaded = PdfDocument.Load(pdf);
        var document = loaded.Status == PdfLoadStatus.Success
            ? loaded.Document
            : null;
        if (document is null)
        {
            throw new InvalidDataException(defectLoad);
        }

        PdfObjectStore store = new();
        Dictionary<int, PdfReference> remap = [];
        // The catalog reference is reserved before any entry is copied, and the catalog is stored
        // only after all entries are filled.
        var catalogRef = store.Reserve();
        var catalog = new PdfDictionary();
        foreach (var (key, value) in document.Catalog.Entries)
        {
            // Only the catalog's own Metadata entry is skipped. Every other entry is copied
            // together with whatever it references.
            if (key == "Metadata")
            {
                continue;
            }

            catalog[key] = ObjectGraphCopy.CopyValue(document, value, store, remap, 1);
        }

        store.Set(catalogRef, catalog);
        return store.Write(catalogRef, info: null);
    }

    /// <summary>
    /// Zählt die sichtbaren Zeichen einer Seite, die zu mehr als der Hälfte unter einer später gezeichneten
    /// dunklen Füllung liegen.
    /// </summary>
    private static int LaecheckenInSchwoerzungs(PdfDocument document, PdfObjectId pageId, IReadOnlyList<TextRun> runs)
    {
        // Without text runs, or if the page object is not a dictionary, nothing can be hidden, so
        // the result is 0.
        if (runs.Count == 0 || document.Resolver.GetObject(pageId) is not PdfDictionary page)
        {
            return 0;
        }

        GraphicsContent content;
        try
        {
            content = GraphicsContentWalker.Walk(
                ContentStreamParser.Parse(PageEditing.CollectContentBytes(document.Resolver, page, MaxContentBytes, MaxContentBytes))
            );
        }
        catch (Exception ex) when (ex is not OutOfMemoryException and not StackOverflowException)
        {
            // Ein nicht lesbarer Inhaltsstrom ergibt keinen Befund.
            return 0;
        }

        // Only paint modes that fill count as covers. Fills without a FillGray value, or lighter
        // than HoechstensHell, never count.
        var darkRects = content.Paths
            .Where(static path => path.Paint is PathPaint.Fill or PathPaint.FillStroke or PathPaint.EoFill or PathPaint.EoFillStroke
                && path.FillGray is { } gray && gray <= HoechstensHell)
            .Select(static path => (Kasten: Hulle(path), Operation: path.OperationIndex))
            .ToList();
        var tippleacken = 0;
        foreach (var run in runs)
        {
            // A non-positive effective size falls back to the nominal font size.
            var font = run.EffectiveFontSize > 0 ? run.EffectiveFontSize : run.FontSize;
            // The box spans 0.2 of the font size below the baseline and 0.8 above it. For example,
            // size 10 at Y 100 gives 98 to 108.
            var rect = (
                Links: run.X,
                Unten: run.Y - 0.2 * font,
                Rechts: run.X + run.AdvanceWidth,
                Oben: run.Y + 0.8 * font);
            var area = (rect.Rechts - rect.Links) * (rect.Oben - rect.Unten);
            // Runs with no advance width have no area and are skipped.
            if (area <= 0d)
            {
                continue;
            }

            // The cover must be painted after the text (higher operation index) and overlap more
            // than half the box. For example, a 50×10 box needs more than 250 square points
            // covered.
            var underPath = darkRects.Any(
                mask => mask.Operation > run.OperationIndex
                    && UeberlappungsFlaecheinKacheln(rect, mask.Kasten) > area / 2d
            );
            if (underPath)
            {
                // Only non-whitespace characters are counted.
                tippleacken += run.Text.Count(static character => !char.IsWhiteSpace(character));
            }
        }

        return tippleacken;
    }

    /// <summary>
    /// Achsenparallele Hülle aller Punkte des Pfads; ohne Punkte (0, 0, 0, 0).
    /// </summary>
    private static (double X0, double Y0, double X1, double Y1) Hulle(VectorPath path)
    {
        var points = path.Subpaths.SelectMany(static subpath => subpath).ToList();
        // A pathless (0, 0, 0, 0) box has zero overlap area, so it can never exceed half of a
        // positive run area.
        return points.Count == 0
            ? (0d, 0d, 0d, 0d)
            : (
                points.Min(static point => point.X),
                points.Min(static point => point.Y),
                points.Max(static point => point.X),
                points.Max(static point => point.Y));
    }

    /// <summary>
    /// Fläche der Überlappung zweier achsenparalleler Rechtecke; 0, wenn sie sich nicht überlappen.
    /// </summary>
    private static double UeberlappungsFlaecheinKacheln(
        (double X0, double Y0, double X1, double Y1) first,
        (double X0, double Y0, double X1, double Y1) second
    )
    {
        // Each side is clamped at 0, so disjoint rectangles give 0 rather than a product of two
        // negative extents.
        double breite = Math.Max(0d, Math.Min(first.X1, second.X1) - Math.Max(first.X0, second.X0)),
            hoehe = Math.Max(0d, Math.Min(first.Y1, second.Y1) - Math.Max(first.Y0, second.Y0));
        return breite * hoehe;
    }

    /// <summary>
    /// Setzt den Text einer Seite von oben nach unten und von links nach rechts zusammen; weicht die Grundlinie
    /// um mehr als 2 Punkte ab, beginnt eine neue Zeile, sonst trennt ein Leerzeichen.
    /// </summary>
    private static string Seitentext(IReadOnlyList<TextRun> runs)
    {
        StringBuilder builder = new();
        double? zeile = null;
        // PDF y grows upward, so descending Y puts the top line first. Rounding only orders the
        // runs; the 2-point tolerance below decides the line breaks.
        foreach (var run in runs.OrderByDescending(static r => Math.Round(r.Y)).ThenBy(static r => r.X))
        {
            // The comparison is against the previous run's baseline. The first run gets no
            // separator.
            if (zeile is { } y && Math.Abs(y - run.Y) > 2d)
            {
                builder.Append('\n');
            }
            else if (builder.Length > 0)
            {
                builder.Append(' ');
            }

            builder.Append(run.Text);
            zeile = run.Y;
        }

        return builder.ToString();
    }
}
