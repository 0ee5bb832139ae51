/*
 * Collects embedded font programs from a PDF by walking each page's font resources and finding
 * each font's descriptor, on the first descendant font for composite fonts. It then picks the
 * descriptor's font file stream and decodes it with a size cap. A set of stream objects compared
 * by reference skips a stream met again, so the first font to reach it supplies the BaseFont name.
 */
using AlnoTo.Pdf.Filters;
using AlnoTo.Pdf.Objects;
using AlnoTo.Pdf.Pages;
using AlnoTo.Pdf.Structure;
using Wellavik.PDFTools.Editing;

namespace Wellavik.PDFTools.Extraction;

/// <summary>
/// Eine eingebettete Schrift: der BaseFont-Name des Schriftobjekts, ihr Format ("TrueType",
/// "OpenType/CFF", "CFF", "CFF/CID", "Type1") und die entschluesselten Schriftdaten.
/// </summary>
public sealed record ExportedFont(string BaseFont, string Format, ReadOnlyMemory<byte> Data);

/// <summary>Liest die eingebetteten Schriftprogramme aller Seiten eines PDF.</summary>
public static class FontExporter
{
    /// <summary>
    /// Upper bound in bytes (64 MiB) handed to the decoder for each font program.
    /// </summary>
    private const long MaxFontBytes = 64L * 1024 * 1024;

    /// <summary>Jede eingebettete Schrift einmal, in Seiten- und Ressourcenreihenfolge; ein unlesbares PDF gibt keine.</summary>
    public static IReadOnlyList<ExportedFont> Export(ReadOnlyMemory<byte> pdf)
    {
        var result = new List<ExportedFont>();
        PdfEditor? editor = PdfEditor.TryOpen(pdf);
        if (editor is null)
        {
            return result;
        }

        ObjectResolver resolver = editor.Document.Resolver;
        // Reference equality: two distinct streams with identical bytes are both exported.
        var seen = new HashSet<PdfStream>(ReferenceEqualityComparer.Instance);
        foreach (PdfObjectId pageId in editor.PageIds)
        {
            if (editor.Get(pageId) is not PdfDictionary page
                || resolver.Resolve(PageEditing.EffectiveResources(resolver, page)?["Font"]) is not PdfDictionary fonts)
            {
                continue;
            }

            foreach (KeyValuePair<string, PdfObject> entry in fonts.Entries)
            {
                if (resolver.Resolve(entry.Value) is not PdfDictionary font
                    || resolver.Resolve(font["BaseFont"]) is not PdfName baseFont)
                {
                    continue;
                }

                // A composite font carries its descriptor on the first descendant font.
                PdfDictionary described = font;
                // Only the first entry of DescendantFonts is consulted. If it is missing or not a
                // dictionary, the descriptor is looked up on the font itself.
                if (resolver.Resolve(font["DescendantFonts"]) is PdfArray { Count: > 0 } descendants
                    && resolver.Resolve(descendants[0]) is PdfDictionary descendant)
                {
                    described = descendant;
                }

                // Fonts without a descriptor or without any embedded file are skipped, and so are
                // streams already exported.
                if (resolver.Resolve(described["FontDescriptor"]) is not PdfDictionary descriptor
                    || Program(resolver, descriptor) is not ({ } stream, { } format)
                    || !seen.Add(stream))
                {
                    continue;
                }

                byte[] data = PdfStreamDecoder.Decode(stream, resolver.Resolve, resolver.Options.Filters, MaxFontBytes);
                // A stream that decodes to no bytes adds no entry.
                if (data.Length > 0)
                {
                    result.Add(new ExportedFont(baseFont.Value, format, data));
                }
            }
        }
        return result;
    }

    /// <summary>Das Schriftprogramm eines Deskriptors und sein Format.</summary>
    private static (PdfStream? Stream, string? Format) Program(ObjectResolver resolver, PdfDictionary descriptor)
    {
        // Lookup order is FontFile2, then FontFile3, then FontFile. The first one that resolves to
        // a stream wins, even if a descriptor carries several.
        if (resolver.Resolve(descriptor["FontFile2"]) is PdfStream trueType)
        {
            return (trueType, "TrueType");
        }
        if (resolver.Resolve(descriptor["FontFile3"]) is PdfStream fontFile3)
        {
            // Only the subtype of FontFile3 decides the format: OpenType gives "OpenType/CFF",
            // CIDFontType0C gives "CFF/CID", and any other or missing subtype falls back to "CFF".
            string? subtype = (resolver.Resolve(fontFile3.Dictionary["Subtype"]) as PdfName)?.Value;
            return (fontFile3, subtype switch
            {
                "OpenType" => "OpenType/CFF",
                "CIDFontType0C" => "CFF/CID",
                _ => "CFF",
            });
        }
        if (resolver.Resolve(descriptor["FontFile"]) is PdfStream type1)
        {
            return (type1, "Type1");
        }
        return (null, null);
    }
}
