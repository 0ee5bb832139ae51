/*
 * Loads a PDF, removes the selected action kinds from every indirect object and from the catalog,
 * and writes all remaining objects out as one new file. `Sanitize` reads the objects with
 * `ReadObjects` and walks each one with `Strip`, which asks `ActionKind` whether an action goes.
 * It then hands the same object list to `Rewrite`. `Strip` does not follow references; every
 * indirect object is reached through the outer loop instead. `PdfUnprotector` reuses `ReadObjects`
 * and `Rewrite` to write out a decrypted document.
 */
using AlnoTo.Pdf;
using AlnoTo.Pdf.Objects;
using AlnoTo.Pdf.Structure;
using AlnoTo.Pdf.Writer;

namespace Wellavik.PDFTools.Editing;

/// <summary>Welche Aktionen <see cref="PdfSanitizer"/> entfernt.</summary>
public sealed record SanitizeOptions(
    bool StripPageOpenAction = true,
    bool StripUriActions = true,
    bool StripLaunchActions = true,
    bool StripJavaScript = true,
    bool StripNamedActions = true);

/// <summary>Ergebnis der Bereinigung: Ladestatus, die neu geschriebene Datei und was entfernt wurde.</summary>
public sealed record SanitizeResult(PdfLoadStatus Status, byte[] Bytes, IReadOnlyList<string> Removed);

/// <summary>
/// Bereinigt ein PDF: entfernt die gewaehlten Aktionsarten (<c>/A</c>, <c>/AA</c>, <c>/OpenAction</c>,
/// das JavaScript des Namensbaums) und schreibt den ganzen Objektgraphen als neue, unverschluesselte
/// Datei ohne inkrementelle Stufen.
/// </summary>
public static class PdfSanitizer
{
    /// <summary>Bereinigt <paramref name="pdf"/>; ein verschluesseltes oder unlesbares PDF kommt unveraendert mit seinem Status zurueck.</summary>
    public static SanitizeResult Sanitize(ReadOnlyMemory<byte> pdf, SanitizeOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        PdfLoadResult loaded = PdfDocument.Load(pdf);
        // A failed load keeps its status and returns a copy of the input, with nothing listed as
        // removed.
        if (loaded.Status is not (PdfLoadStatus.Success or PdfLoadStatus.Repaired) || loaded.Document is null)
        {
            return new SanitizeResult(loaded.Status, pdf.ToArray(), []);
        }
        PdfDocument document = loaded.Document;
        if (document.Trailer.ContainsKey("Encrypt"))
        {
            // Encrypted input is reported as `Encrypted` and returned unchanged rather than
            // rewritten.
            return new SanitizeResult(PdfLoadStatus.Encrypted, pdf.ToArray(), []);
        }
        var removed = new List<string>();
        var objects = ReadObjects(document);
        foreach (var (id, value) in objects)
        {
            Strip(document.Resolver, value, options, removed, $"Objekt {id.Number}", 0);
        }
        if (options.StripPageOpenAction && document.Catalog.Remove("OpenAction"))
        {
            removed.Add("Oeffnungsaktion (/OpenAction) des Dokuments entfernt.");
        }
        if (options.StripJavaScript && document.Resolver.Resolve(document.Catalog["Names"]) is PdfDictionary names
            && names.Remove("JavaScript"))
        {
            removed.Add("JavaScript-Namensbaum (/Names /JavaScript) entfernt.");
        }
        // A `Repaired` load is also reported as `Success` here, once the file has been rewritten.
        return new SanitizeResult(PdfLoadStatus.Success, Rewrite(document, objects), removed);
    }

    /// <summary>Alle indirekten Objekte in Nummernfolge, ohne Querverweis- und Objektstroeme und ohne <c>/Encrypt</c>.</summary>
    internal static List<(PdfObjectId Id, PdfObject Value)> ReadObjects(PdfDocument document)
    {
        ObjectResolver resolver = document.Resolver;
        // -1 never matches, because numbering starts at 1, so nothing is skipped when the trailer
        // has no `/Encrypt` reference.
        int encrypt = document.Trailer["Encrypt"] is PdfReference e ? e.Id.Number : -1;
        var result = new List<(PdfObjectId, PdfObject)>();
        for (int number = 1; number <= resolver.MaxObjectNumber; number++)
        {
            if (number == encrypt)
            {
                continue;
            }
            // Only generation 0 is looked up for each object number.
            var id = new PdfObjectId(number, 0);
            PdfObject? value = resolver.GetObject(id);
            // Cross-reference and object streams describe the old file layout and are not carried
            // over; absent and null objects are left out too.
            if (value is null or PdfNull
                || (value is PdfStream stream && resolver.Resolve(stream.Dictionary["Type"]) is PdfName { Value: "XRef" or "ObjStm" }))
            {
                continue;
            }
            result.Add((id, value));
        }
        return result;
    }

    /// <summary>Schreibt die Objekte als vollstaendige neue Datei mit dem Katalog und der Info des Dokuments.</summary>
    internal static byte[] Rewrite(PdfDocument document, IReadOnlyList<(PdfObjectId Id, PdfObject Value)> objects)
    {
        var store = new PdfObjectStore();
        foreach (var (id, value) in objects)
        {
            store.AddWithId(id, value);
        }
        // Numbering continues after the highest kept number, e.g. objects up to 7 give 8, so a
        // catalog stored on the next line cannot collide with them.
        store.SeedNextNumber(objects.Count == 0 ? 1 : objects.Max(o => o.Id.Number) + 1);
        // If `/Root` is not a reference, the catalog is stored as a new object and used as the
        // root.
        PdfReference root = document.Trailer["Root"] as PdfReference ?? store.Add(document.Catalog);
        return store.Write(root, document.Trailer["Info"] as PdfReference);
    }

    private static void Strip(ObjectResolver resolver, PdfObject value, SanitizeOptions options, List<string> removed, string where, int depth)
    {
        // The depth bound limits recursion through nested direct objects; anything deeper is left
        // untouched.
        if (depth > 32)
        {
            return;
        }
        PdfDictionary? dictionary = value switch
        {
            PdfDictionary d => d,
            PdfStream s => s.Dictionary,
            _ => null,
        };
        if (dictionary is null)
        {
            if (value is PdfArray array)
            {
                foreach (PdfObject item in array)
                {
                    // References are skipped because their target gets its own pass from
                    // `Sanitize`.
                    if (item is not PdfReference)
                    {
                        Strip(resolver, item, options, removed, where, depth + 1);
                    }
                }
            }
            return;
        }
        // `/Next` holds follow-up actions; an outline item's `/Next` points to an item without
        // `/S`, which `ActionKind` maps to null, so it stays.
        foreach (string key in new[] { "A", "Next" })
        {
            if (resolver.Resolve(dictionary[key]) is PdfDictionary action && ActionKind(resolver, action, options) is { } kind)
            {
                dictionary.Remove(key);
                removed.Add($"{kind}-Aktion (/{key}) in {where} entfernt.");
            }
        }
        if (resolver.Resolve(dictionary["AA"]) is PdfDictionary additional)
        {
            // The entries are copied with `ToList` so that removing triggers does not disturb the
            // enumeration.
            foreach (var (trigger, raw) in additional.Entries.ToList())
            {
                if (resolver.Resolve(raw) is PdfDictionary action && ActionKind(resolver, action, options) is { } kind)
                {
                    additional.Remove(trigger);
                    removed.Add($"{kind}-Aktion (/AA /{trigger}) in {where} entfernt.");
                }
            }
        }
        // Keys already handled above are not descended into again.
        foreach (var (key, item) in dictionary.Entries.ToList())
        {
            if (item is not PdfReference && key is not ("A" or "AA" or "Next"))
            {
                Strip(resolver, item, options, removed, where, depth + 1);
            }
        }
    }

    /// <summary>Der Name der Aktionsart, wenn sie entfernt werden soll, sonst null.</summary>
    private static string? ActionKind(ObjectResolver resolver, PdfDictionary action, SanitizeOptions options)
        => (resolver.Resolve(action["S"]) as PdfName)?.Value switch
        {
            "URI" when options.StripUriActions => "URI",
            "Launch" when options.StripLaunchActions => "Launch",
            "JavaScript" when options.StripJavaScript => "JavaScript",
            "Named" when options.StripNamedActions => "Named",
            _ => null,
        };
}
