using System.Buffers.Text;

using AlnoTo.Pdf.Objects;
using AlnoTo.Pdf.Syntax;

namespace AlnoTo.Pdf.Structure;

/// <summary>
/// Baut das PDF-Dokument neu auf, wenn die Datei-Struktur nicht gelesen werden kann.
/// </summary>
public static class XRefReconstructor
{
    /// <summary>
    /// Maps each object number to the position of its "N G obj" header. A later definition of the
    /// same number overwrites an earlier one, so the last occurrence in the file wins.
    /// </summary>
    public static Dictionary<int, XRefEntry> ScanForObjects(
        ReadOnlyMemory<byte> data,
        PdfLoadOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);

        ReadOnlySpan<byte> span = data.Span;
        Dictionary<int, XRefEntry> result = [];
        int index = 0;

        while (index < span.Length)
        {
            int keyword = PdfParser.IndexOf(span, ObjKeyword, index);
            if (keyword < 0)
            {
                break;
            }

            // The index moves past the keyword before the checks, so each continue still makes
            // progress.
            index = keyword + ObjKeyword.Length;

            // Requiring whitespace before "obj" rejects "endobj" and other words ending in those
            // letters.
            if (keyword == 0 || !PdfCharacters.IsWhitespace(span[keyword - 1]))
            {
                continue;
            }

            int end = keyword + ObjKeyword.Length;
            if (end < span.Length && PdfCharacters.IsRegular(span[end]))
            {
                continue; // Teil eines laengeren Worts, kein Objektkopf.
            }

            if (TryReadHeaderBackwards(span, keyword, out int objectNumber, out int generation, out int numberStart))
            {
                // For "12 0 obj" starting at byte 500, the entry is Normal(500, 0).
                result[objectNumber] = XRefEntry.Normal(numberStart, generation);

                // The limit counts distinct object numbers, since repeated numbers only overwrite.
                if (result.Count > options.MaxObjectCount)
                {
                    throw new InvalidDataException(
                        $"Beim Reparieren wurden mehr als {options.MaxObjectCount} Objekte gefunden.");
                }
            }
        }

        return result;
    }

    /// <summary>
    /// Sucht das letzte lesbare <c>trailer</c>-Dictionary mit <c>/Root</c>.
    /// Fehlt es oder ist <c>/Root</c> nicht aufloesbar, wird unter den Objekten nach
    /// dem Katalog gesucht und daraus ein Trailer gebaut.
    /// </summary>
    /// <param name="data">Das PDF-Dokument.</param>
    /// <param name="table">Die Rekonstruierte Querverweistabelle.</param>
    /// <param name="resolver">Der Resolver.</param>
    /// <returns>Der Trailer oder <see langword="null"/>.</returns>
    public static PdfDictionary? DiscoverTrailer(
        ReadOnlyMemory<byte> data,
        XRefTable table,
        ObjectResolver resolver)
    {
        ArgumentNullException.ThrowIfNull(table);
        ArgumentNullException.ThrowIfNull(resolver);

        ReadOnlySpan<byte> span = data.Span;
        PdfDictionary? trailer = null;
        PdfObject? encrypt = null;

        int index = 0;
        while (index < span.Length)
        {
            int keyword = PdfParser.IndexOf(span, TrailerKeyword, index);
            if (keyword < 0)
            {
                break;
            }

            index = keyword + TrailerKeyword.Length;

            PdfObject value;
            try
            {
                // The nesting depth is fixed at 64 here, independent of the options.
                PdfParser parser = new(data, 64)
                {
                    Position = keyword + TrailerKeyword.Length,
                };

                value = parser.ParseObject();
            }
            catch (Exception ex) when (
                ex is PdfSyntaxException or InvalidDataException or NotSupportedException)
            {
                // Nicht lesbarer Trailer: weitersuchen.
                continue;
            }

            if (value is not PdfDictionary dictionary)
            {
                continue;
            }

            if (dictionary.ContainsKey("Encrypt"))
            {
                encrypt = dictionary["Encrypt"];
            }

            // The last readable trailer with /Root wins. /Encrypt comes from the last trailer that
            // has it, even one without /Root.
            if (dictionary["Root"] is not null)
            {
                trailer = dictionary;
            }
        }

        // A trailer whose /Root fails to resolve, including by a parse exception, is dropped, and
        // the catalog is searched among the objects instead.
        if (trailer is not null && ResolvesToDictionary(resolver, trailer["Root"]))
        {
            return trailer;
        }

        int? catalogNumber = null;

        // Ascending order makes the lowest-numbered /Type /Catalog win when several exist.
        foreach (int objectNumber in table.ObjectNumbers.OrderBy(n => n))
        {
            PdfObject resolved;
            try
            {
                resolved = resolver.GetObject(new PdfObjectId(objectNumber, 0));
            }
            catch (Exception ex) when (
                ex is PdfSyntaxException or InvalidDataException or NotSupportedException)
            {
                continue;
            }

            // Stream dictionaries are inspected too, since a cross-reference stream dictionary can
            // carry /Encrypt.
            PdfDictionary? dictionary = resolved is PdfDictionary directDictionary
                ? directDictionary
                : (resolved as PdfStream)?.Dictionary;

            if (dictionary is null)
            {
                continue;
            }

            // An /Encrypt already taken from a trailer keeps priority over one found in an object.
            encrypt ??= dictionary["Encrypt"];

            if (catalogNumber is null
                && dictionary["Type"] is PdfName typeName
                && typeName.Value == "Catalog")
            {
                catalogNumber = objectNumber;
            }
        }

        if (catalogNumber is null)
        {
            return null;
        }

        // The reference uses the generation read from the catalog's header during the scan.
        int generation = table.TryGet(catalogNumber.Value, out XRefEntry entry)
            ? entry.Generation
            : 0;

        var rebuilt = new PdfDictionary
        {
            ["Root"] = new PdfReference(catalogNumber.Value, generation),
        };

        // Carrying /Encrypt into the rebuilt trailer lets TryRepair report the file as encrypted.
        if (encrypt is not null)
        {
            rebuilt["Encrypt"] = encrypt;
        }

        return rebuilt;
    }

    private static bool ResolvesToDictionary(ObjectResolver resolver, PdfObject? reference)
    {
        try
        {
            return resolver.Resolve<PdfDictionary>(reference) is not null;
        }
        catch (Exception ex) when (
            ex is PdfSyntaxException or InvalidDataException or NotSupportedException)
        {
            return false;
        }
    }

    /// <summary>
    /// Liest Objektnummer, Generation und Startposition eines <c>N G obj</c>-Kopfs
    /// rueckwaerts ab <paramref name="objPos"/>.
    /// </summary>
    /// <param name="span">Die PDF-Datei.</param>
    /// <param name="objPos">Die Position des Schluesselworts <c>obj</c>.</param>
    /// <param name="objectNumber">Die Objektnummer.</param>
    /// <param name="generation">Die Generation.</param>
    /// <param name="numberStart">Die Startposition der Objektnummer.</param>
    /// <returns><see langword="true"/> bei Erfolg.</returns>
    private static bool TryReadHeaderBackwards(
        ReadOnlySpan<byte> span,
        int objPos,
        out int objectNumber,
        out int generation,
        out int numberStart)
    {
        objectNumber = 0;
        generation = 0;
        numberStart = 0;

        int index = objPos - 1;
        // For "12 0 obj", the walk skips the space, reads "0" as the generation, skips the next
        // space and reads "12" as the number. numberStart is then the index of '1'.
        index = SkipWhitespaceBackwards(span, index);

        int generationEnd = index + 1;
        index = SkipDigitsBackwards(span, index);
        int generationStart = index + 1;

        if (generationStart >= generationEnd)
        {
            return false;
        }

        index = SkipWhitespaceBackwards(span, index);

        int objectEnd = index + 1;
        index = SkipDigitsBackwards(span, index);
        numberStart = index + 1;

        // Text such as "x 0 obj" has no digits before the generation and is rejected. "120 obj" is
        // rejected too, because 120 is taken as the generation.
        if (numberStart >= objectEnd)
        {
            return false;
        }

        // Digit runs too long for a long make TryParse fail, so such headers are rejected.
        // Generations above 65535 are rejected as well.
        if (!Utf8Parser.TryParse(
                span[numberStart..objectEnd],
                out long parsedObject, out _)
            || !Utf8Parser.TryParse(
                span[generationStart..generationEnd],
                out long parsedGeneration, out _)
            || parsedObject is < 0 or > int.MaxValue
            || parsedGeneration is < 0 or > 65535)
        {
            return false;
        }

        objectNumber = (int)parsedObject;
        generation = (int)parsedGeneration;
        return true;
    }

    /// <summary>
    /// Überspringt Leerzeichen rückwärts ab dem angegebenen Index.
    /// </summary>
    /// <param name="span">Die <see cref="byte"/>-Spanne.</param>
    /// <param name="index">Der Startindex.</param>
    /// <returns>Der Index des ersten Nicht-Leerzeichens oder -1.</returns>
    private static int SkipWhitespaceBackwards(ReadOnlySpan<byte> span, int index)
    {
        // Returns -1 at the start of the span, so the caller's index + 1 is 0.
        while (index >= 0 && PdfCharacters.IsWhitespace(span[index]))
        {
            index--;
        }

        return index;
    }

    /// <summary>
    /// Überspringt Ziffern rückwärts ab dem angegebenen Index.
    /// </summary>
    /// <param name="span">Die <see cref="byte"/>-Spanne.</param>
    /// <param name="index">Der Startindex.</param>
    /// <returns>Der Index des ersten Nicht-Ziffernzeichens oder -1.</returns>
    private static int SkipDigitsBackwards(ReadOnlySpan<byte> span, int index)
    {
        while (index >= 0 && span[index] is >= (byte)'0' and <= (byte)'9')
        {
            index--;
        }

        return index;
    }

    /// <summary>
    /// Keyword <c>obj</c> als Bytefolge.
    /// </summary>
    private static readonly byte[] ObjKeyword =
        "obj"u8.ToArray();

    /// <summary>
    /// Keyword <c>trailer</c> als Bytefolge.
    /// </summary>
    private static readonly byte[] TrailerKeyword =
        "trailer"u8.ToArray();
}
