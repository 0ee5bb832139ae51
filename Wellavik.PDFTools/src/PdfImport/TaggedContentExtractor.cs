/*
 * Collects, for each page, the text shown inside marked-content sequences, grouped by MCID.
 * ExtractPerPage enumerates pages and hands each page dictionary to ExtractPage, which parses the
 * page's content bytes and walks the operators in stream order. Two pieces of state steer that
 * walk: the decoder chosen by the last Tf, and a stack of open BDC/BMC scopes whose innermost
 * non-null MCID receives each decoded string. Text outside a tagged scope or without a known font
 * is dropped, and strings for one MCID are joined without separators.
 */
using System.Text;
using AlnoTo.Fonts;
using AlnoTo.Pdf.Content;
using AlnoTo.Pdf.Extraction;
using AlnoTo.Pdf.Objects;
using AlnoTo.Pdf.Pages;
using AlnoTo.Pdf.Structure;
using AlnoTo.Pdf.Syntax;

namespace Wellavik.PDFTools.PdfImport;

/// <summary>
/// Decodes the page content streams' DIRECT marked-content text
/// (<c>BDC</c>/<c>BMC</c>…<c>Tj</c>…<c>EMC</c>, MCID from the <c>BDC</c> property
/// dictionary directly or via the <c>/Resources/Properties</c> name).
/// </summary>
internal static class TaggedContentExtractor
{
    /// <summary>
    /// Limits handed to PageEditing.CollectContentBytes: 64 MiB for a page's content and for each
    /// decoded stream.
    /// </summary>
    private const int MaxPageContentBytes = 64 * 1024 * 1024, MaxDecodedBytesPerStream = 64 * 1024 * 1024;

    /// <summary>Per-page map of MCID → concatenated literal text of the content
    /// showing operators tagged with it.</summary>
    public static Dictionary<int, Dictionary<int, string>> ExtractPerPage(PdfDocument document)
    {
        var perPage = new Dictionary<int, Dictionary<int, string>>();
        IReadOnlyList<PdfObjectId> pages;
        // A page tree that cannot be read yields an empty map rather than an exception.
        try
        {
            pages = PageEditing.EnumeratePages(document.Resolver, document.Catalog);
        }
        catch (Exception ex) when (ex is InvalidDataException or NotSupportedException or PdfSyntaxException)
        {
            return perPage;
        }
        for (int index = 0; index < pages.Count; index++)
        {
            // Keys are zero-based page positions; a page not resolving to a dictionary gets no
            // entry.
            if (document.Resolver.GetObject(pages[index]) is PdfDictionary page)
            {
                perPage[index] = ExtractPage(document.Resolver, page);
            }
        }
        return perPage;
    }

    private static Dictionary<int, string> ExtractPage(ObjectResolver resolver, PdfDictionary page)
    {
        var texts = new Dictionary<int, StringBuilder>();
        byte[] bytes;
        // Unreadable content gives this page an empty map while other pages still extract.
        try
        {
            bytes = PageEditing.CollectContentBytes(
                resolver, page, MaxPageContentBytes, MaxDecodedBytesPerStream);
        }
        catch (Exception ex) when (ex is InvalidDataException or NotSupportedException or PdfSyntaxException)
        {
            return [];
        }
        PdfDictionary? resources = PageEditing.EffectiveResources(resolver, page);
        // Null when there is no Properties dictionary, which makes ReadMcid skip named lookups.
        var propertyDictionaries = resolver.Resolve(resources?["Properties"]) as PdfDictionary;
        // Decoders are keyed by the font resource name that Tf operands carry.
        Dictionary<string, IFontDecoder> decoders = PageFontDecoders.Build(resolver, resources);
        var operations = ContentStreamParser.Parse(bytes);
        var mcidStack = new List<int?>(); // nested BDC/BMC scopes (innermost non-null MCID wins)
        IFontDecoder? activeFont = null;
        foreach (ContentOperation op in operations)
        {
            switch (op.Operator)
            {
                case "Tf":
                    if (op.Operands.Count >= 1 && op.Operands[0] is PdfName fontName)
                    {
                        // TryGetValue sets activeFont to null for an unknown name, so text is
                        // dropped until a known font is set.
                        decoders.TryGetValue(fontName.Value, out activeFont);
                    }
                    break;
                case "BDC":
                    // Every BDC pushes an entry, null when it has no MCID, so its EMC pops the
                    // matching scope.
                    mcidStack.Add(ReadMcid(op, propertyDictionaries, resolver));
                    break;
                case "BMC":
                    mcidStack.Add(null);
                    break;
                case "EMC":
                    // An unmatched EMC is ignored.
                    if (mcidStack.Count > 0)
                    {
                        mcidStack.RemoveAt(mcidStack.Count - 1);
                    }
                    break;
                case "Tj":
                // All three show one string, taken as the last string operand (after the spacing
                // numbers for the double-quote operator).
                case "\"":
                case "'":
                    AppendLastString(op, activeFont, mcidStack, texts);
                    break;
                case "TJ":
                    if (op.Operands.Count >= 1 && op.Operands[0] is PdfArray array)
                    {
                        AppendArray(array, activeFont, mcidStack, texts);
                    }
                    break;
            }
        }
        return texts.ToDictionary(k => k.Key, v => v.Value.ToString());
    }

    /// <summary>Innermost enclosing non-null MCID: text inside an untagged nested scope
    /// still belongs to the enclosing tagged scope.</summary>
    internal static int? CurrentMcid(List<int?> stack)
    {
        // Searches from the top: [3, null] gives 3, [3, 7] gives 7, [null] or empty gives null.
        for (int i = stack.Count - 1; i >= 0; i--)
        {
            if (stack[i] is { } mcid)
            {
                return mcid;
            }
        }
        return null;
    }

    private static void Append(int? mcid, string text, Dictionary<int, StringBuilder> texts)
    {
        // The builder for an MCID is created on its first non-empty text.
        if (mcid is not { } value || text.Length == 0)
        {
            return;
        }
        if (!texts.TryGetValue(value, out StringBuilder? builder))
        {
            builder = texts[value] = new();
        }
        builder.Append(text);
    }

    private static void AppendLastString(
        ContentOperation op, IFontDecoder? decoder, List<int?> stack, Dictionary<int, StringBuilder> texts)
    {
        // Without a decoder the bytes cannot become text, so the string is skipped.
        if (decoder is null)
        {
            return;
        }
        for (int i = op.Operands.Count - 1; i >= 0; i--)
        {
            if (op.Operands[i] is PdfString value)
            {
                Append(CurrentMcid(stack), decoder.Decode(value.Bytes.Span), texts);
                break;
            }
        }
    }

    private static void AppendArray(
        PdfArray array, IFontDecoder? decoder, List<int?> stack, Dictionary<int, StringBuilder> texts)
    {
        if (decoder is null)
        {
            return;
        }
        // Read once, since no scope opens or closes inside one TJ.
        int? mcid = CurrentMcid(stack);
        for (int i = 0; i < array.Count; i++)
        {
            if (array[i] is PdfString value)
            {
                Append(mcid, decoder.Decode(value.Bytes.Span), texts);
            }
            // numeric elements = kerning positions, not content
        }
    }

    /// <summary>Reads the MCID of a <c>BDC</c> operation; null when there is none. A null
    /// <paramref name="properties"/> dictionary skips the name lookup.</summary>
    internal static int? ReadMcid(
        ContentOperation op, PdfDictionary? properties, ObjectResolver resolver)
    {
        // BDC carries the property dictionary as the second operand — either an
        // inline dictionary or a name resolved through /Resources/Properties.
        PdfDictionary? dictionary = null;
        if (op.Operands.Count >= 2)
        {
            if (op.Operands[1] is PdfDictionary direct)
            {
                dictionary = direct;
            }
            else if (op.Operands[1] is PdfName name && properties is not null)
            {
                // An unknown name or a non-dictionary value leaves dictionary null, giving no
                // MCID.
                dictionary = resolver.Resolve(properties[name.Value]) as PdfDictionary;
            }
        }
        // An MCID of any type other than integer counts as none.
        if (dictionary is not null
            && resolver.Resolve(dictionary["MCID"]) is PdfInteger mcid)
        {
            return (int)mcid.Value;
        }
        return null;
    }
}
