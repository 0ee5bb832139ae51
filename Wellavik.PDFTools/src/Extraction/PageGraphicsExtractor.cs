/*
 * Finds every image a page draws and its bounding box in page space. ExtractPage gathers the
 * page's content bytes and resources, and Walk replays q, Q and cm to track the current
 * transformation. Walk records an element for each inline image and image XObject. A Do on a form
 * XObject recurses into the form through a FormXObjectDescender, which supplies the current
 * resources between Enter and Leave. Extract loads a whole file and maps every page through
 * ExtractPage.
 */
using System;
using System.Collections.Generic;
using AlnoTo.Pdf;
using AlnoTo.Pdf.Content;
using AlnoTo.Pdf.Extraction;
using AlnoTo.Pdf.Objects;
using AlnoTo.Pdf.Pages;
using AlnoTo.Pdf.Structure;

namespace Wellavik.PDFTools.Extraction;

/// <summary>
/// Ein gezeichnetes Bild: die Inhaltsoperation (<c>Do</c> oder <c>BI</c>), der umschliessende Rahmen im
/// Benutzerraum der Seite (X, Y unten links), der Ressourcenname (bei Inline-Bildern null) und der Pfad der
/// Form-XObjects, in denen es steht (auf der Seite selbst null).
/// </summary>
public sealed record ImageElement(
    int OperationIndex,
    double X,
    double Y,
    double Width,
    double Height,
    string? ResourceName,
    bool Inline,
    string? XObjectPath);

/// <summary>Die Grafik einer Seite.</summary>
public sealed record PageGraphics(int PageIndex, IReadOnlyList<ImageElement> Images);

/// <summary>
/// Sammelt die Bilder einer Seite: verfolgt die Transformation (<c>q</c>, <c>Q</c>, <c>cm</c>) durch den
/// Seiteninhalt und steigt in Form-XObjects ab; jedes Bild fuellt das Einheitsquadrat seiner Transformation.
/// </summary>
public static class PageGraphicsExtractor
{
    /// <summary>
    /// These caps bound the total content and per-stream bytes read for a page. MaxDepth limits
    /// form nesting, which also stops a form that draws itself.
    /// </summary>
    private const long MaxPageContentBytes = 128L * 1024 * 1024;
    private const long MaxBytesPerStream = 64L * 1024 * 1024;
    private const int MaxDepth = 16;

    /// <summary>Die Grafik jeder Seite; eine unlesbare Datei ergibt eine leere Liste.</summary>
    public static IReadOnlyList<PageGraphics> Extract(ReadOnlyMemory<byte> pdf)
    {
        PdfLoadResult result = PdfDocument.Load(pdf);
        // Only a plain Success is accepted, so a repaired file also yields an empty list.
        if (result.Status != PdfLoadStatus.Success || result.Document is null)
        {
            return Array.Empty<PageGraphics>();
        }
        int count = PageEditing.EnumeratePages(result.Document.Resolver, result.Document.Catalog).Count;
        var pages = new List<PageGraphics>(count);
        for (int i = 0; i < count; i++)
        {
            pages.Add(ExtractPage(result.Document, i));
        }
        return pages;
    }

    /// <summary>Die Grafik der Seite <paramref name="pageIndex"/>; leer bei ungueltigem Index.</summary>
    public static PageGraphics ExtractPage(PdfDocument document, int pageIndex)
    {
        ArgumentNullException.ThrowIfNull(document);
        var images = new List<ImageElement>();
        ObjectResolver resolver = document.Resolver;
        IReadOnlyList<PdfObjectId> pageIds = PageEditing.EnumeratePages(resolver, document.Catalog);
        if (pageIndex < 0 || pageIndex >= pageIds.Count || resolver.GetObject(pageIds[pageIndex]) is not PdfDictionary page)
        {
            return new PageGraphics(pageIndex, images);
        }
        // The page's content streams are joined up to the caps before parsing, so operation
        // indices count across all streams of the page.
        byte[] content = PageEditing.CollectContentBytes(resolver, page, MaxPageContentBytes, MaxBytesPerStream);
        if (content.Length == 0)
        {
            return new PageGraphics(pageIndex, images);
        }
        PdfDictionary? resources = PageEditing.EffectiveResources(resolver, page);
        var descender = new FormXObjectDescender(resolver, resources);
        // Walking starts with the identity matrix, no form path, outerIndex -1 (so indices refer
        // to the page's own operations) and depth 0.
        Walk(resolver, descender, ContentStreamParser.Parse(content), TextMatrix.Identity, null, -1, 0, images);
        return new PageGraphics(pageIndex, images);
    }

    /// <summary>Geht die Operationen durch. In einer Form zaehlt als Operation die <c>Do</c>-Operation der Seite
    /// (<paramref name="outerIndex"/>), die in die Form fuehrt.</summary>
    private static void Walk(ObjectResolver resolver, FormXObjectDescender descender, IReadOnlyList<ContentOperation> operations,
        TextMatrix ctm, string? path, int outerIndex, int depth, List<ImageElement> images)
    {
        // Each Walk call has its own save stack, so a q inside a form is never restored by a Q
        // outside it.
        var stack = new Stack<TextMatrix>();
        for (int i = 0; i < operations.Count; i++)
        {
            ContentOperation op = operations[i];
            // Inside a form, every image reports the index of the page-level Do that led there, so
            // the index always points into the page's operation list.
            int index = outerIndex >= 0 ? outerIndex : i;
            switch (op.Operator)
            {
                case "q":
                    stack.Push(ctm);
                    break;
                case "Q":
                    // An unmatched Q is ignored instead of failing.
                    if (stack.Count > 0)
                    {
                        ctm = stack.Pop();
                    }
                    break;
                // A cm with six numeric operands is combined as cm × CTM. For example, 1 0 0 1 100
                // 200 shifts all later images by (100, 200); non-numeric operands leave the matrix
                // unchanged.
                case "cm" when op.Operands.Count == 6 && Numbers(op.Operands) is { } m:
                    ctm = new TextMatrix(m[0], m[1], m[2], m[3], m[4], m[5]).Multiply(ctm);
                    break;
                case "BI":
                    // Inline images have no resource name, and their data is not inspected here.
                    images.Add(Element(ctm, index, null, true, path));
                    break;
                case "Do" when op.Operands.Count == 1 && op.Operands[0] is PdfName name:
                    // Inside a form, image XObjects are looked up in the form's resources, not the
                    // page's.
                    if (IsImage(resolver, descender.CurrentResources, name.Value))
                    {
                        images.Add(Element(ctm, index, name.Value, false, path));
                    }
                    else if (depth < MaxDepth && descender.Enter(name.Value) is { } form)
                    {
                        // The form's /Matrix is applied before the current matrix. Leave is called
                        // only after a successful Enter, which keeps the descender's nesting
                        // balanced.
                        Walk(resolver, descender, form.Operations, form.Matrix.Multiply(ctm), form.Path, index, depth + 1, images);
                        descender.Leave();
                    }
                    break;
            }
        }
    }

    /// <summary>
    /// Returns true only if the name resolves to a stream whose Subtype is Image; any missing link
    /// along the way means it is not an image.
    /// </summary>
    private static bool IsImage(ObjectResolver resolver, PdfDictionary? resources, string name)
        => resources is not null
           && resolver.Resolve(resources["XObject"]) is PdfDictionary xobjects
           && resolver.Resolve(xobjects[name]) is PdfStream stream
           && resolver.Resolve(stream.Dictionary["Subtype"]) is PdfName { Value: "Image" };

    /// <summary>Der Rahmen des Einheitsquadrats unter <paramref name="ctm"/>.</summary>
    private static ImageElement Element(TextMatrix ctm, int index, string? resourceName, bool inline, string? path)
    {
        // Transforms the four corners of the unit square and takes their min and max, which also
        // covers rotated or skewed images. For example, the matrix 200 0 0 100 50 60 yields X 50,
        // Y 60, Width 200 and Height 100.
        var (x0, y0) = ctm.Apply(0, 0);
        var (x1, y1) = ctm.Apply(1, 0);
        var (x2, y2) = ctm.Apply(0, 1);
        var (x3, y3) = ctm.Apply(1, 1);
        double left = Math.Min(Math.Min(x0, x1), Math.Min(x2, x3));
        double bottom = Math.Min(Math.Min(y0, y1), Math.Min(y2, y3));
        double right = Math.Max(Math.Max(x0, x1), Math.Max(x2, x3));
        double top = Math.Max(Math.Max(y0, y1), Math.Max(y2, y3));
        return new ImageElement(index, left, bottom, right - left, top - bottom, resourceName, inline, path);
    }

    /// <summary>
    /// Converts the operands to doubles, or returns null if any operand is neither an integer nor a
    /// real, so the cm case does not match.
    /// </summary>
    private static double[]? Numbers(IReadOnlyList<PdfObject> operands)
    {
        var values = new double[operands.Count];
        for (int i = 0; i < values.Length; i++)
        {
            switch (operands[i])
            {
                case PdfInteger n: values[i] = n.Value; break;
                case PdfReal r: values[i] = r.Value; break;
                default: return null;
            }
        }
        return values;
    }
}
