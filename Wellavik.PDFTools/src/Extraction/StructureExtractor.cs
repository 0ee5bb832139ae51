/*
 * Reads the tagged structure tree into immutable nodes. Extract resolves /StructTreeRoot and its
 * /RoleMap, and Kids then walks /K recursively. Kids skips marked-content and object references
 * and turns each element that has a structure type into a node. Each node holds the element's text
 * attributes, annotation contents, bounding-box flag and children. A visited set shared by the
 * whole walk and a depth limit stop cycles and very deep trees.
 */
using System;
using System.Collections.Generic;
using AlnoTo.Pdf;
using AlnoTo.Pdf.Objects;
using AlnoTo.Pdf.Pages;
using AlnoTo.Pdf.Structure;

namespace Wellavik.PDFTools.Extraction;

/// <summary>
/// Ein Element des Strukturbaums: Rolle (ueber die /RoleMap auf den Standardtyp gefuehrt), Alternativ- und
/// Ersatztext, /Contents der zugehoerigen Annotation, Sprache, Kennung, ob es ein Layout-/BBox traegt, und seine
/// Kinder.
/// </summary>
public sealed record ExtractedStructureNode(
    string Role,
    string? AltText,
    string? ActualText,
    string? Contents,
    string? Language,
    string? Id,
    bool HasBoundingBox,
    IReadOnlyList<ExtractedStructureNode> Children);

/// <summary>Liest den Strukturbaum (/StructTreeRoot) eines PDF. Eine unlesbare oder ungetaggte Datei ergibt eine
/// leere Liste.</summary>
public static class StructureExtractor
{
    /// <summary>
    /// Below this depth Kids returns no children, which cuts the tree off there.
    /// </summary>
    private const int MaxDepth = 256;

    public static IReadOnlyList<ExtractedStructureNode> Extract(ReadOnlyMemory<byte> pdf)
    {
        PdfLoadResult result = PdfDocument.Load(pdf);
        // Only a plain Success is accepted; a repaired file is treated like an unreadable one.
        if (result.Status != PdfLoadStatus.Success || result.Document is null)
        {
            return Array.Empty<ExtractedStructureNode>();
        }
        ObjectResolver resolver = result.Document.Resolver;
        PdfDictionary? root = resolver.Resolve<PdfDictionary>(result.Document.Catalog["StructTreeRoot"]);
        if (root is null)
        {
            return Array.Empty<ExtractedStructureNode>();
        }
        PdfDictionary? roleMap = resolver.Resolve<PdfDictionary>(root["RoleMap"]);
        var visited = new HashSet<PdfObjectId>();
        // The root's kids form the returned list; the root itself produces no node.
        return Kids(resolver, root["K"], roleMap, visited, 0);
    }

    private static List<ExtractedStructureNode> Kids(ObjectResolver resolver, PdfObject? k, PdfDictionary? roleMap,
        HashSet<PdfObjectId> visited, int depth)
    {
        var nodes = new List<ExtractedStructureNode>();
        if (k is null || depth > MaxDepth)
        {
            return nodes;
        }
        // /K steht einzeln oder als Reihe; Zahlen (MCIDs) sind Inhalt, keine Elemente.
        IEnumerable<PdfObject> items = resolver.Resolve(k) is PdfArray array ? array : new[] { k };
        foreach (PdfObject item in items)
        {
            // Each indirect element is taken at most once across the whole tree, so a second
            // reference, including a cycle back to an ancestor, is skipped. Direct dictionaries
            // are not tracked.
            if (item is PdfReference reference && !visited.Add(reference.Id))
            {
                continue;
            }
            // MCR and OBJR dictionaries point to content, so they are not treated as elements.
            if (resolver.Resolve<PdfDictionary>(item) is not PdfDictionary element || Name(element["Type"]) is "MCR" or "OBJR")
            {
                continue;
            }
            string? role = Name(element["S"]);
            // An element without /S is dropped together with its whole subtree.
            if (role is null)
            {
                continue;
            }
            // Children are read from the same /K that supplies the annotation contents; OBJR
            // entries there give Contents but no child node.
            nodes.Add(new ExtractedStructureNode(
                StandardRole(role, roleMap),
                Text(resolver, element["Alt"]),
                Text(resolver, element["ActualText"]),
                AnnotationContents(resolver, element["K"]),
                Text(resolver, element["Lang"]),
                Text(resolver, element["ID"]),
                HasBBox(resolver, element["A"]),
                Kids(resolver, element["K"], roleMap, visited, depth + 1)));
        }
        return nodes;
    }

    /// <summary>Fuehrt eine eigene Rolle ueber die /RoleMap auf ihren Standardtyp; Ketten bis zehn Glieder.</summary>
    private static string StandardRole(string role, PdfDictionary? roleMap)
    {
        // Follows the map while it yields a different name; for example, a RoleMap entry Heading1
        // → H1 turns Heading1 into H1. A self-mapping stops at once, and a cycle stops after ten
        // steps.
        for (int i = 0; i < 10 && roleMap is not null && Name(roleMap[role]) is string mapped && mapped != role; i++)
        {
            role = mapped;
        }
        return role;
    }

    /// <summary>/Contents der ersten Annotation, auf die ein /OBJR unter /K zeigt.</summary>
    private static string? AnnotationContents(ObjectResolver resolver, PdfObject? k)
    {
        if (k is null)
        {
            return null;
        }
        // Returns the contents of the first OBJR whose annotation has a string /Contents; OBJRs
        // without one are passed over.
        IEnumerable<PdfObject> items = resolver.Resolve(k) is PdfArray array ? array : new[] { k };
        foreach (PdfObject item in items)
        {
            if (resolver.Resolve<PdfDictionary>(item) is PdfDictionary d && Name(d["Type"]) == "OBJR"
                && resolver.Resolve<PdfDictionary>(d["Obj"]) is PdfDictionary annotation
                && Text(resolver, annotation["Contents"]) is string contents)
            {
                return contents;
            }
        }
        return null;
    }

    private static bool HasBBox(ObjectResolver resolver, PdfObject? attributes)
    {
        if (attributes is null)
        {
            return false;
        }
        // Attributes may be one dictionary or an array; a BBox key in any attribute dictionary
        // counts, and non-dictionary entries are skipped.
        IEnumerable<PdfObject> items = resolver.Resolve(attributes) is PdfArray array ? array : new[] { attributes };
        foreach (PdfObject item in items)
        {
            if (resolver.Resolve<PdfDictionary>(item) is PdfDictionary d && d.ContainsKey("BBox"))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Only direct names count; a reference to a name yields null.
    /// </summary>
    private static string? Name(PdfObject? value) => value is PdfName name ? name.Value : null;

    /// <summary>
    /// Strings are resolved through references and decoded as PDF text strings; any other type
    /// gives null.
    /// </summary>
    private static string? Text(ObjectResolver resolver, PdfObject? value)
        => value is null ? null : resolver.Resolve(value) is PdfString s ? PdfText.DecodeString(s.Bytes) : null;
}
