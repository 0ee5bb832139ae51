using AlnoTo.Pdf.Filters;
using AlnoTo.Pdf.Objects;
using Wellavik.PDFTools.Editing;

namespace Wellavik.PDFTools.PdfA;

public static partial class PdfAConverter
{
    /// <summary>Verlustfreie Filter, deren Ergebnis sich sauber mit Flate neu packen laesst.</summary>
    private static readonly HashSet<string> LosslessFilters =
        new(StringComparer.Ordinal) { "LZWDecode", "FlateDecode", "ASCIIHexDecode", "ASCII85Decode", "RunLengthDecode" };

    /// <summary>
    /// Behebt, was sich sauber neu kodieren laesst: LZW-gepackte Stroeme (PDF/A verbietet LZW) werden
    /// entpackt und mit Flate neu gepackt, sofern alle ihre Filter verlustfrei sind; <c>/Interpolate</c>
    /// wird aus den Stroemen entfernt. Alles andere bleibt eine gemeldete Luecke.
    /// </summary>
    private static void FixReencodableViolations(PdfEditor editor, List<string> fixups)
    {
        var resolver = editor.Document.Resolver;
        int reencoded = 0, interpolate = 0;
        for (int number = 1; number <= resolver.MaxObjectNumber; number++)
        {
            var id = new PdfObjectId(number, 0);
            if (editor.Get(id) is not PdfStream stream)
            {
                continue;
            }
            var dict = stream.Dictionary;
            var filters = FilterNames(resolver, dict).ToList();
            if (filters.Contains("LZWDecode") && filters.All(LosslessFilters.Contains))
            {
                byte[] raw;
                try
                {
                    raw = PdfStreamDecoder.Decode(stream, resolver.Resolve, resolver.Options.Filters, MaxDecodedBytes);
                }
                catch (Exception ex) when (ex is not OutOfMemoryException and not StackOverflowException)
                {
                    continue;
                }
                editor.Update(id, FlateEncoder.CompressStream(CleanStreamDict(dict, dropFilter: true), raw));
                reencoded++;
            }
            else if (dict.ContainsKey("Interpolate"))
            {
                editor.Update(id, new PdfStream(CleanStreamDict(dict, dropFilter: false), stream.RawData));
                interpolate++;
            }
        }
        if (reencoded > 0)
        {
            fixups.Add($"{reencoded} LZW-gepackte(r) Strom/Stroeme mit Flate neu gepackt.");
        }
        if (interpolate > 0)
        {
            fixups.Add($"/Interpolate aus {interpolate} Strom/Stroemen entfernt.");
        }
    }
}
