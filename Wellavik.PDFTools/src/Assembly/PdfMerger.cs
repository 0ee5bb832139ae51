/*
 * Concatenates several PDFs by copying every page, and optionally bookmarks and tagged structure,
 * into one new PdfObjectStore. The page, outline and structure roots are reserved up front so that
 * copies can point at them, and they are filled in only after all sources are read. Each source
 * has its own memo from source object numbers to copies. Its page, structure and outline copies
 * all share that memo, so repeated references reach the same copy. Parent-tree keys and page
 * /StructParents are shifted per source so that the keys of different sources do not collide.
 */
using AlnoTo.Pdf;
using AlnoTo.Pdf.Objects;
using AlnoTo.Pdf.Pages;
using AlnoTo.Pdf.Structure;
using AlnoTo.Pdf.Writer;

namespace Wellavik.PDFTools.Assembly;

/// <summary>Was beim Zusammenfügen aus den Quellen mitgenommen wird.</summary>
/// <param name="KeepBookmarks">Die Lesezeichen (/Outlines) jeder Quelle, hintereinander auf oberster Ebene.</param>
/// <param name="KeepStructure">Die Struktur (Tagging, /StructTreeRoot) jeder Quelle unter einer gemeinsamen Wurzel.</param>
public sealed record MergeOptions(bool KeepBookmarks = true, bool KeepStructure = true);

/// <summary>
/// Fügt PDFs in der gegebenen Reihenfolge zu einem zusammen: jede Seite wird wie in <see cref="PdfSplitter"/>
/// mit allem, worauf sie verweist, in einen neuen Objektspeicher kopiert (eine Memo-Map je Quelle).
/// </summary>
public static class PdfMerger
{
    /// <summary>
    /// Throws ArgumentException naming the 1-based position of the first source that fails to load.
    /// An empty list yields a file whose /Pages node has no kids and a /Count of 0.
    /// </summary>
    public static byte[] Merge(IReadOnlyList<ReadOnlyMemory<byte>> documents, MergeOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(documents);
        options ??= new MergeOptions();
        PdfObjectStore target = new();
        PdfReference pagesRoot = target.Reserve();
        PdfReference outlinesRoot = target.Reserve();
        PdfReference structRoot = target.Reserve();
        List<PdfReference> kids = [];
        List<(PdfReference Ref, PdfDictionary Dict)> outlineItems = [];
        PdfArray structKids = [];
        PdfArray parentTree = [];
        PdfDictionary roleMap = new();
        long naechsterSchluessel = 0;
        PdfObject? sprache = null;

        for (int i = 0; i < documents.Count; i++)
        {
            PdfLoadResult result = PdfDocument.Load(documents[i]);
            // Repaired sources are accepted as well as clean ones; any other status, or a missing
            // document, aborts the whole merge.
            if (!((result.Status == PdfLoadStatus.Success || result.Status == PdfLoadStatus.Repaired) && result.Document is { } source))
                throw new ArgumentException($"Dokument {i + 1}: unlesbares/kaputtes PDF", nameof(documents));
            // Object numbers only identify objects within one source, so each source starts a new
            // memo.
            Dictionary<int, PdfReference> memo = new();
            // tree is null when structure is not kept or when /StructTreeRoot does not resolve to
            // a dictionary; every structure step below tests it.
            PdfDictionary? tree = options.KeepStructure ? source.Resolver.Resolve(source.Catalog["StructTreeRoot"]!) as PdfDictionary : null;
            // The old root maps to the new one, so /P of a top-level element points at the shared root.
            if (tree is not null && source.Catalog["StructTreeRoot"] is PdfReference alteWurzel) memo[alteWurzel.Id.Number] = structRoot;
            // The next free parent-tree key before this source raises it; it stays 0 until some
            // earlier source has added parent-tree entries.
            long versatz = naechsterSchluessel;

            int ersteSeite = kids.Count;
            foreach (PdfObjectId pageId in PageEditing.EnumeratePages(source.Resolver, source.Catalog))
                kids.Add(PdfObjectGraphCopier.CopyPage(source, pageId, target, pagesRoot, memo));
            // The copied pages still carry this source's own /StructParents numbers. If earlier
            // sources used keys 0 to 4, the offset is 5, so /StructParents 2 becomes 7, matching
            // the shifted key written into parentTree below.
            if (tree is not null && versatz > 0) Verschieben(target, kids.Skip(ersteSeite), versatz);

            if (tree is not null)
            {
                // The ??= keeps the /Lang of the first structured source that has one; later
                // sources cannot replace it.
                sprache ??= source.Catalog["Lang"] is { } lang ? ObjectGraphCopy.CopyValue(source, lang, target, memo, 0) : null;
                PdfObject? k = source.Resolver.Resolve(tree["K"]!);
                // /K may be an array, a single kid or absent. A single kid is copied from the raw
                // entry rather than from its resolved value.
                foreach (PdfObject kind in k is PdfArray array ? array : k is null ? [] : [tree["K"]!])
                    structKids.Add(ObjectGraphCopy.CopyValue(source, kind, target, memo, 0));
                // Example: sources with keys 0..2 and 0..1 yield keys 0..2 and 3..4, and a next
                // key of 5. The next key is derived from the keys actually seen, not from the
                // source's /ParentTreeNextKey.
                foreach ((long schluessel, PdfObject wert) in Zahlenbaum(source, tree["ParentTree"], 0))
                {
                    parentTree.Add(new PdfInteger(schluessel + versatz));
                    parentTree.Add(ObjectGraphCopy.CopyValue(source, wert, target, memo, 0));
                    naechsterSchluessel = Math.Max(naechsterSchluessel, schluessel + versatz + 1);
                }
                // When a role name appears in several sources, the mapping from the first source
                // wins.
                if (source.Resolver.Resolve(tree["RoleMap"]!) is PdfDictionary rollen)
                    foreach (var (name, wert) in rollen.Entries)
                        if (!roleMap.ContainsKey(name)) roleMap[name] = ObjectGraphCopy.CopyValue(source, wert, target, memo, 0);
            }

            // Each source's top-level bookmarks are appended after those of the previous source,
            // all with the shared outline root as /Parent.
            if (options.KeepBookmarks && source.Resolver.Resolve(source.Catalog["Outlines"]!) is PdfDictionary outlines)
                outlineItems.AddRange(Gliederung(source, outlines["First"], target, outlinesRoot, memo));
        }

        // A single flat /Pages node: every page copy was already given pagesRoot as its /Parent.
        target.Set(pagesRoot, new PdfDictionary
        {
            ["Type"] = new PdfName("Pages"),
            ["Kids"] = new PdfArray(kids.Cast<PdfObject>()),
            ["Count"] = new PdfInteger(kids.Count),
        });
        PdfDictionary catalog = new() { ["Type"] = new PdfName("Catalog"), ["Pages"] = pagesRoot };
        // Without bookmarks, the reserved outline root still receives an object, an empty
        // dictionary, but the catalog does not point at it; the structure root is handled the same
        // way.
        if (outlineItems.Count > 0)
        {
            // /Count counts only the top-level items.
            target.Set(outlinesRoot, new PdfDictionary
            {
                ["Type"] = new PdfName("Outlines"),
                ["First"] = outlineItems[0].Ref,
                ["Last"] = outlineItems[^1].Ref,
                ["Count"] = new PdfInteger(outlineItems.Count),
            });
            Verketten(outlineItems);
            catalog["Outlines"] = outlinesRoot;
        }
        else target.Set(outlinesRoot, new PdfDictionary());
        if (structKids.Count > 0)
        {
            PdfDictionary wurzel = new()
            {
                ["Type"] = new PdfName("StructTreeRoot"),
                ["K"] = structKids,
                ["ParentTree"] = target.Add(new PdfDictionary { ["Nums"] = parentTree }),
                ["ParentTreeNextKey"] = new PdfInteger(naechsterSchluessel),
            };
            if (roleMap.Count > 0) wurzel["RoleMap"] = roleMap;
            target.Set(structRoot, wurzel);
            catalog["StructTreeRoot"] = structRoot;
            catalog["MarkInfo"] = new PdfDictionary { ["Marked"] = PdfBoolean.True };
            if (sprache is not null) catalog["Lang"] = sprache;
        }
        else target.Set(structRoot, new PdfDictionary());
        return target.Write(target.Add(catalog));
    }

    /// <summary>Die Einträge eines Zahlenbaums (/Nums, rekursiv über /Kids) in Baumreihenfolge.</summary>
    private static IEnumerable<(long, PdfObject)> Zahlenbaum(PdfDocument source, PdfObject? knoten, int tiefe)
    {
        // Recursion stops past ObjectGraphCopy.MaxDepth, and a node that does not resolve to a
        // dictionary yields nothing.
        if (tiefe > ObjectGraphCopy.MaxDepth || source.Resolver.Resolve(knoten!) is not PdfDictionary dict) yield break;
        // Reads key/value pairs: an unpaired last element is ignored, and a pair whose key is not
        // an integer is skipped.
        if (source.Resolver.Resolve(dict["Nums"]!) is PdfArray nums)
            for (int i = 0; i + 1 < nums.Count; i += 2)
                if (source.Resolver.Resolve(nums[i]) is PdfInteger schluessel) yield return (schluessel.Value, nums[i + 1]);
        if (source.Resolver.Resolve(dict["Kids"]!) is PdfArray kinder)
            foreach (PdfObject kind in kinder)
                foreach (var eintrag in Zahlenbaum(source, kind, tiefe + 1)) yield return eintrag;
    }

    /// <summary>Schiebt /StructParents der kopierten Seiten und /StructParent ihrer Anmerkungen um den Versatz.</summary>
    private static void Verschieben(PdfObjectStore target, IEnumerable<PdfReference> seiten, long versatz)
    {
        // Pages and annotations are looked up by object number among the objects already in the
        // target, and the dictionaries obtained there are changed directly.
        Dictionary<int, PdfObject> objekte = target.Objects.ToDictionary(o => o.Id.Number, o => o.Value);
        foreach (PdfReference seite in seiten)
        {
            if (objekte.GetValueOrDefault(seite.Id.Number) is not PdfDictionary dict) continue;
            if (dict["StructParents"] is PdfInteger sp) dict["StructParents"] = new PdfInteger(sp.Value + versatz);
            // Both /Annots and each annotation in it may be either a reference or an inline
            // object.
            PdfObject? annots = dict["Annots"] is PdfReference r ? objekte.GetValueOrDefault(r.Id.Number) : dict["Annots"];
            if (annots is not PdfArray liste) continue;
            foreach (PdfObject eintrag in liste)
                if ((eintrag is PdfReference a ? objekte.GetValueOrDefault(a.Id.Number) : eintrag) is PdfDictionary annot
                    && annot["StructParent"] is PdfInteger p)
                    annot["StructParent"] = new PdfInteger(p.Value + versatz);
        }
    }

    /// <summary>Kopiert eine Geschwisterkette der Gliederung samt Kindern; Ziele und Aktionen laufen über die Memo-Map auf die kopierten Seiten.</summary>
    private static List<(PdfReference Ref, PdfDictionary Dict)> Gliederung(PdfDocument source, PdfObject? erster, PdfObjectStore target,
        PdfReference eltern, Dictionary<int, PdfReference> memo)
    {
        List<(PdfReference, PdfDictionary)> eintraege = [];
        // Object numbers seen in this sibling chain; a /Next that loops back ends the chain
        // instead of repeating it.
        HashSet<int> gesehen = [];
        PdfObject? aktuell = erster;
        while (aktuell is PdfReference verweis && gesehen.Add(verweis.Id.Number) && source.Resolver.Resolve(verweis) is PdfDictionary item)
        {
            // This number is reserved before the children are copied so that they can take it as
            // their /Parent.
            PdfReference neu = target.Reserve();
            PdfDictionary kopie = new() { ["Parent"] = eltern };
            // /Parent, /First, /Last, /Prev and /Next are rebuilt from the new numbers rather than
            // copied.
            foreach (string schluessel in new[] { "Title", "Dest", "A", "C", "F", "Count" })
                if (item[schluessel] is { } wert) kopie[schluessel] = ObjectGraphCopy.CopyValue(source, wert, target, memo, 0);
            var kinder = Gliederung(source, item["First"], target, neu, memo);
            if (kinder.Count > 0)
            {
                kopie["First"] = kinder[0].Ref;
                kopie["Last"] = kinder[^1].Ref;
                Verketten(kinder);
            }
            target.Set(neu, kopie);
            eintraege.Add((neu, kopie));
            aktuell = item["Next"];
        }
        return eintraege;
    }

    /// <summary>Verkettet Geschwister über /Prev und /Next; die Wörterbücher liegen schon im Speicher.</summary>
    private static void Verketten(List<(PdfReference Ref, PdfDictionary Dict)> eintraege)
    {
        // For items A, B and C: A gets /Next B, B gets /Prev A and /Next C, and C gets /Prev B.
        for (int i = 0; i < eintraege.Count; i++)
        {
            if (i > 0) eintraege[i].Dict["Prev"] = eintraege[i - 1].Ref;
            if (i + 1 < eintraege.Count) eintraege[i].Dict["Next"] = eintraege[i + 1].Ref;
        }
    }
}
