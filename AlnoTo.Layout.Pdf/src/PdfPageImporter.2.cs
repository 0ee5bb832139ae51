using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using AlnoTo.Layout.Pdf;
using AlnoTo.Pdf.Filters;
using AlnoTo.Pdf.Objects;
using AlnoTo.Pdf.Pages;
using AlnoTo.Pdf.Structure;
using AlnoTo.Pdf.Writer;

namespace AlnoTo.Layout.Pdf;

/// <summary>Uebernimmt eine echte Seite aus einem PDF als Form-XObject.</summary>
/// <remarks>
/// Drei Dinge machen das zu mehr als einem kopierten Seitenobjekt: die tatsaechliche Sichtbarkeit
/// (<c>TrimBox</c> vor <c>CropBox</c> vor <c>MediaBox</c>), die <c>/Rotate</c>-Drehung mitsamt
/// der Abbildung des inneren Inhalts, und die Vererbung von <c>/Resources</c>, die ohne den
/// Export abgeschnitten waere. Der Seiten-Content kommt ohne jeden Filter an; der Aufrufer
/// entscheidet ueber die Kompression.
/// </remarks>
public static class PdfPageImporter
{
    /// <summary>Eine Seitenkante darueber gilt als unbrauchbarer Rahmen.</summary>
    private const double MaxBoxSide = 200000d;

    /// <summary>Obergrenze fuer die entpackten Bytes eines Content-Streams.</summary>
    private const long MaxContentBytes = 268435456;   // 256 MiB

    /// <summary>Ob ein Seitenrahmen den Baum hinauf vererbt wird.</summary>
    /// <remarks>
    /// Nur <c>MediaBox</c> und <c>CropBox</c> sind hier geerbt; <c>/Resources</c> und <c>/Rotate</c>
    /// sind es genauso, kommen aber direkt ueber <see cref="ObjectGraphCopy.FindInheritedValue"/> herein.
    /// </remarks>
    private static bool IsInheritable(string key)
    {
        return key == "MediaBox" || key == "CropBox";
    }

    /// <summary>Ermittelt die sichtbare Geometrie einer Quellseite, ohne sie zu kopieren.</summary>
    /// <remarks>
    /// Fehlt die Box, ist sie beschaedigt oder zu gross fuer einen Rahmen, ist die Seite
    /// nicht verwendbar und es wird eine <see cref="ArgumentException"/> geworfen.
    /// </remarks>
    public static PageGeometry ResolveGeometry(PdfDocument source, int pageIndex, PdfPageBox box)
    {
        PdfDictionary page = GetPage(source, pageIndex);
        (double x0, double y0, double x1, double y1)? resolved = ResolveBox(source, page, box);
        if (resolved is null)
        {
            throw new ArgumentException(
                $"Die Quellseite {pageIndex} hat keinen brauchbaren Seitenrahmen ({box}).",
                nameof(pageIndex));
        }

        (double bx0, double by0, double bx1, double by1) = resolved.Value;
        // Width and height come from the unrotated box. For a 612 x 792 box at 90 degrees the
        // visible size is 792 x 612.
        double width = bx1 - bx0;
        double height = by1 - by0;

        int rotation = ResolveRotation(source, page);

        // Bei 90 und 270 Grad tauschen Breite und Hoehe.
        double visibleWidth = rotation % 180 == 0 ? width : height;
        double visibleHeight = rotation % 180 == 0 ? height : width;

        return new PageGeometry(bx0, by0, bx1, by1, rotation, visibleWidth, visibleHeight);
    }

    /// <summary>Das Seitenverzeichnis der Quellseite an ihrer Position.</summary>
    public static PdfDictionary PageAt(PdfDocument source, int pageIndex)
    {
        return GetPage(source, pageIndex);
    }

    /// <summary>Die entpackten Inhaltsbytes einer Seite.</summary>
    public static byte[] ContentBytes(PdfDocument source, PdfDictionary page)
    {
        return ReadContent(source, page);
    }

    /// <summary>Die eigenen oder geerbten Ressourcen einer Seite.</summary>
    public static PdfObject? InheritedResources(PdfDocument source, PdfDictionary page)
    {
        // The tree is searched only when the page has no Resources key at all, so the page's own
        // entry always wins.
        if (!page.ContainsKey("Resources"))
        {
            return ObjectGraphCopy.FindInheritedValue(source, page, "Resources");
        }

        return page["Resources"];
    }

    /// <summary>Holt eine Seite aus einer Quelle und gibt ein Verzeichnis darueber zurueck.</summary>
    /// <remarks>
    /// Ein unlesbarer Seitenbaum oder eine unlesbare Seite wird als
    /// <see cref="ArgumentException"/> gemeldet.
    /// </remarks>
    private static PdfDictionary GetPage(PdfDocument source, int pageIndex)
    {
        IReadOnlyList<PdfObjectId> pages;
        try
        {
            pages = PageEditing.EnumeratePages(source.Resolver, source.Catalog);
        }
        catch (Exception exception) when (ObjectGraphCopy.IsRecoverable(exception))
        {
            throw new ArgumentException("Der Seitenbaum der Quelle ist unlesbar.", nameof(source), exception);
        }

        // Indexes are zero-based, so a three-page source accepts 0 to 2.
        if (pageIndex < 0 || pageIndex >= pages.Count)
        {
            throw new ArgumentOutOfRangeException(
                nameof(pageIndex), pageIndex, $"Die Quelle hat {pages.Count} Seite(n).");
        }

        PdfObject page;
        // An ArgumentException from the resolver passes through unwrapped. Other recoverable
        // failures become an ArgumentException that names the page.
        try
        {
            page = source.Resolver.GetObject(pages[pageIndex]);
        }
        catch (Exception exception) when (exception is not ArgumentException
            && ObjectGraphCopy.IsRecoverable(exception))
        {
            throw new ArgumentException($"Die Quellseite {pageIndex} ist unlesbar.", nameof(pageIndex), exception);
        }

        return page as PdfDictionary
            ?? throw new ArgumentException($"Die Quellseite {pageIndex} ist kein Dictionary.", nameof(pageIndex));
    }

    /// <summary>
    /// Die gewaehlte Box der Seite, mit Rueckfall auf <c>CropBox</c> und <c>MediaBox</c> und mit Vererbung.
    /// </summary>
    /// <remarks>
    /// Enthaelt eine genannte Box kein brauchbares Rechteck, gilt die naechste in der Reihenfolge.
    /// </remarks>
    private static (double x0, double y0, double x1, double y1)? ResolveBox(
        PdfDocument source,
        PdfDictionary page,
        PdfPageBox box)
    {
        // Only MediaBox and CropBox are looked up in ancestors. TrimBox, BleedBox and ArtBox count
        // only when the page itself carries them.
        IReadOnlyList<string> order = box switch
        {
            PdfPageBox.Trim => ["TrimBox", "CropBox", "MediaBox"],
            PdfPageBox.Bleed => ["BleedBox", "CropBox", "MediaBox"],
            PdfPageBox.Art => ["ArtBox", "CropBox", "MediaBox"],
            PdfPageBox.Crop => ["CropBox", "MediaBox"],
            _ => ["MediaBox"],
        };

        foreach (string key in order)
        {
            PdfObject? value = page.ContainsKey(key)
                ? page[key]
                // Ohne Vererbung gaelten alle geerbten Boxen faelschlich als nicht vorhanden.
                : IsInheritable(key)
                    ? ObjectGraphCopy.FindInheritedValue(source, page, key)
                    : null;

            (double x0, double y0, double x1, double y1)? rect = ToRect(source, value);
            if (rect is { } found)
            {
                return found;
            }
        }

        return null;
    }

    /// <summary>Die Eckpunkte eines Rahmens als normalisiertes Rechteck.</summary>
    private static (double x0, double y0, double x1, double y1)? ToRect(PdfDocument source, PdfObject? value)
    {
        if (source.Resolver.Resolve(value) is not PdfArray coordinates || coordinates.Count < 4)
        {
            return null;
        }

        // NaN und Unendlich machen den Rahmen unbrauchbar.
        double[] raw = new double[4];
        for (int index = 0; index < 4; index++)
        {
            raw[index] = PageEditing.Number(source.Resolver.Resolve(coordinates[index]));
            if (!double.IsFinite(raw[index]))
            {
                return null;
            }
        }

        // Min and max put reversed corners in order, so [612 792 0 0] yields (0, 0, 612, 792).
        // Entries after the fourth are ignored.
        double x0 = Math.Min(raw[0], raw[2]);
        double y0 = Math.Min(raw[1], raw[3]);
        double x1 = Math.Max(raw[0], raw[2]);
        double y1 = Math.Max(raw[1], raw[3]);

        // Ein leerer oder uebergrosser Rahmen sagt nichts ueber den Inhalt.
        double width = x1 - x0;
        double height = y1 - y0;
        // A box of zero width, such as [0 0 0 792], returns null, and ResolveBox then tries the
        // next key in its order.
        if (width <= 0d || height <= 0d || width > MaxBoxSide || height > MaxBoxSide)
        {
            return null;
        }

        return (x0, y0, x1, y1);
    }

    /// <summary>
    /// Die wirksame Drehung, normalisiert auf 0/90/180/270.
    /// </summary>
    /// <remarks>
    /// Der Drehwinkel ist vererbbar und kommt auch als Gleitkommazahl vor; ein Wert, der kein
    /// Vielfaches von 90 ist, gilt als 0.
    /// </remarks>
    private static int ResolveRotation(PdfDocument source, PdfDictionary page)
    {
        PdfObject? rotate = page.ContainsKey("Rotate")
            ? page["Rotate"]
            : ObjectGraphCopy.FindInheritedValue(source, page, "Rotate");

        double degrees = PageEditing.Number(source.Resolver.Resolve(rotate));
        if (!double.IsFinite(degrees))
        {
            return 0;
        }

        // Rounding happens first, so 89.6 counts as 90, while 45 is not a multiple of 90 and falls
        // back to 0.
        int normalized = (int)Math.Round(degrees);
        // The double modulo maps negative and oversized angles into 0 to 359, so -90 becomes 270
        // and 450 becomes 90.
        normalized = ((normalized % 360) + 360) % 360;
        return normalized % 90 == 0 ? normalized : 0;
    }

    /// <summary>
    /// Die Form-Matrix, die den Rahmen der Seite gemaess ihrer Drehung in den Ursprung legt.
    /// </summary>
    public static double[] BuildMatrix(PageGeometry geometry)
    {
        // Adding 0d turns a negative zero into positive zero, so a box at the origin writes 0
        // rather than -0 into the matrix. The negated terms below do the same.
        double x0 = geometry.BoxX0 + 0d;
        double y0 = geometry.BoxY0 + 0d;
        double x1 = geometry.BoxX1 + 0d;
        double y1 = geometry.BoxY1 + 0d;

        // Each matrix moves the box corner that ends up lower left to the origin, so the form
        // spans 0 to VisibleWidth by 0 to VisibleHeight. At 90 degrees, x' = y - y0 and y' = x1 -
        // x, so a 612 x 792 box becomes 792 wide and 612 high.
        return geometry.Rotation switch
        {
            90 => [0, -1, 1, 0, -y0 + 0d, x1],
            180 => [-1, 0, 0, -1, x1, y1],
            270 => [0, 1, -1, 0, y1, -x0 + 0d],
            _ => [1, 0, 0, 1, -x0 + 0d, -y0 + 0d],
        };
    }

    /// <summary>Baut aus einer Quellseite ein Form-XObject fuer die Zielanlage.</summary>
    /// <remarks>
    /// Der Seiteninhalt wird in <c>q</c>/<c>Q</c> geklammert, die Ressourcen und eine vorhandene
    /// Transparenzgruppe werden in das Ziel kopiert.
    /// </remarks>
    public static PdfStream BuildFormXObject(
        PdfDocument source,
        int pageIndex,
        PageGeometry geometry,
        PdfObjectStore target,
        Dictionary<int, PdfReference> map,
        bool compress)
    {
        PdfDictionary page = GetPage(source, pageIndex);

        // BBox stays in source page coordinates, and the Matrix then moves and rotates that box
        // into the origin.
        PdfDictionary formDictionary = new()
        {
            ["Type"] = new PdfName("XObject"),
            ["Subtype"] = new PdfName("Form"),
            ["FormType"] = new PdfInteger(1),
            ["BBox"] = new PdfArray
            {
                new PdfReal(geometry.BoxX0),
                new PdfReal(geometry.BoxY0),
                new PdfReal(geometry.BoxX1),
                new PdfReal(geometry.BoxY1),
            },
            ["Matrix"] = new PdfArray(BuildMatrix(geometry).Select(static value => (PdfObject)new PdfReal(value))),
            ["Resources"] = CopyResources(source, page, target, map),
        };

        // Eine Transparenzgruppe der Quellseite gilt auch fuer die Form.
        if (page.ContainsKey("Group"))
        {
            formDictionary["Group"] = ObjectGraphCopy.CopyValue(source, page["Group"], target, map, depth: 0);
        }

        byte[] content = ReadContent(source, page);

        // The content is already decoded and wrapped in q/Q. Only the compress flag decides
        // whether a Flate filter is added.
        return compress
            ? FlateEncoder.CompressStream(formDictionary, content)
            : new PdfStream(formDictionary, content);
    }

    /// <summary>Die effektiven <c>/Resources</c> der Seite, ueber den Baum geerbt.</summary>
    private static PdfObject CopyResources(
        PdfDocument source,
        PdfDictionary page,
        PdfObjectStore target,
        Dictionary<int, PdfReference> map)
    {
        PdfObject? resources = InheritedResources(source, page);

        // Without any resources an empty dictionary is used, so the form always carries a
        // Resources entry.
        return resources is null
            ? new PdfDictionary()
            : ObjectGraphCopy.CopyValue(source, resources, target, map, depth: 0);
    }

    /// <summary>Die Inhaltsbytes der Seite, Filter aufgemacht.</summary>
    /// <remarks>
    /// Ein einzelner kaputter Teilstrom eines mehrteiligen Inhalts verwirft nur sich.
    /// </remarks>
    private static byte[] ReadContent(PdfDocument source, PdfDictionary page)
    {
        List<byte[]> parts = [];
        PdfObject? contents = source.Resolver.Resolve(page["Contents"]);

        void Collect(PdfStream stream)
        {
            try
            {
                // The limit applies to each stream on its own, so the joined content of a
                // multi-part page can exceed it.
                parts.Add(PdfStreamDecoder.Decode(
                    stream,
                    source.Resolver.Resolve,
                    source.Resolver.Options.Filters,
                    MaxContentBytes));
            }
            catch (Exception exception) when (ObjectGraphCopy.IsRecoverable(exception))
            {
                // Ein unlesbarer Teilstrom wird ausgelassen; der Rest der Seite bleibt erhalten.
            }
        }

        switch (contents)
        {
            case PdfStream stream:
                Collect(stream);
                break;
            case PdfArray array:
                // Array entries that do not resolve to a stream are skipped without an error.
                foreach (PdfObject element in array)
                {
                    if (source.Resolver.Resolve(element) is PdfStream part)
                    {
                        Collect(part);
                    }
                }

                break;
        }

        using MemoryStream joined = new();
        // The q/Q pair keeps graphics-state changes made by the page from leaking into the
        // surrounding layout. A page with no readable part still yields "q\nQ\n".
        joined.Write("q\n"u8);
        foreach (byte[] part in parts)
        {
            joined.Write(part);
            // The newline separates the parts, so the last operator of one part cannot run into
            // the first token of the next.
            joined.Write("\n"u8);
        }

        joined.Write("Q\n"u8);
        return joined.ToArray();
    }

    /// <summary>
    /// Wiederverwendungsschluessel: gleiche Quellbytes, Seite und Box geben denselben Schluessel.
    /// </summary>
    public static string DeduplicationKey(byte[] bytes, int pageIndex, PdfPageBox box)
    {
        // The whole file is hashed, so any changed byte gives a new key. A key looks like
        // sixty-four uppercase hex digits followed by "#0#Trim".
        string digest = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes));
        return $"{digest}#{pageIndex}#{box}";
    }
}
