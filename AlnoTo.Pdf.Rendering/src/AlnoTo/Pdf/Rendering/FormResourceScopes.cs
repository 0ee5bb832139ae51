using AlnoTo.Pdf.Objects;
using AlnoTo.Pdf.Structure;

namespace AlnoTo.Pdf.Rendering;

/// <summary>
/// Resolves the PDF resource chain for nested form XObjects.
/// </summary>
internal static class FormResourceScopes
{
    private const int MaxDepth = 12;
    private const int MaxForms = 4096;

    /// <summary>
    /// Enumerates the page scope and every form XObject reachable through
    /// resource references. The path is "/"-separated and unique per resource
    /// object. A form without its own Resources inherits the enclosing scope.
    /// </summary>
    public static List<(string? Path, PdfDictionary Resources)> Enumerate(
        ObjectResolver resolver,
        PdfDictionary? pageResources)
    {
        var result = new List<(string? Path, PdfDictionary Resources)>();
        if (pageResources == null)
        {
            return result;
        }
        // The page scope always comes first, under a null path.
        result.Add((null, pageResources));
        // Compared by reference, so a repeat means the very same stream object.
        var active = new HashSet<PdfStream>(ReferenceEqualityComparer.Instance);
        Visit(resolver, pageResources, null, 0, active, result);
        return result;
    }

    /// <summary>
    /// Yields the path and its ancestors, including the page scope represented
    /// by a null path.
    /// </summary>
    public static IEnumerable<string?> LookupChain(string? path)
    {
        // For "A/B" this yields "A/B", then "A", then null for the page.
        while (path != null)
        {
            yield return path;
            var separator = path.LastIndexOf('/');
            path = separator >= 0 ? path.Substring(0, separator) : null;
        }
        yield return null;
    }

    /// <summary>
    /// Combines a form scope path with a resource entry name. The
    /// separator preserves names that legitimately contain "/".
    /// </summary>
    public static string Key(string? path, string name) =>
        path == null ? name : path + "\0" + name;

    private static void Visit(
        ObjectResolver resolver,
        PdfDictionary resources,
        string? path,
        int depth,
        HashSet<PdfStream> active,
        List<(string? Path, PdfDictionary Resources)> result)
    {
        // Depth 0 is the page, so at most 12 nested form levels are listed. The count cap includes
        // the page entry and also bounds output when shared forms repeat under many paths.
        if (depth >= MaxDepth || result.Count >= MaxForms)
        {
            return;
        }
        PdfDictionary? xObjects;
        try
        {
            xObjects = resolver.Resolve(resources["XObject"]) as PdfDictionary;
        }
        catch (Exception ex) when (IsRecoverable(ex))
        {
            return;
        }
        if (xObjects == null)
        {
            return;
        }
        foreach (var (childName, childReference) in xObjects.Entries)
        {
            // Recursion into an earlier sibling may already have filled the list.
            if (result.Count >= MaxForms)
            {
                return;
            }
            try
            {
                if (resolver.Resolve(childReference) is not PdfStream stream) continue;
                if ((resolver.Resolve(stream.Dictionary["Subtype"]) as PdfName)?.Value != "Form") continue;
                // Only forms on the current chain are tracked, and the finally removes each one on
                // the way out. A form shared by two siblings is therefore listed under both paths,
                // while a form that reaches itself stops.
                if (!active.Add(stream)) continue; // reference cycle: already on the active chain
                try
                {
                    var childResources = resolver.Resolve(stream.Dictionary["Resources"]) as PdfDictionary
                        ?? resources;
                    var childPath = path == null ? childName : path + "/" + childName;
                    result.Add((childPath, childResources));
                    Visit(resolver, childResources, childPath, depth + 1, active, result);
                }
                finally
                {
                    active.Remove(stream);
                }
            }
            catch (Exception ex) when (IsRecoverable(ex))
            {
                // Skip a damaged entry and keep walking its siblings.
                continue;
            }
        }
    }

    // Resource graphs from a hostile document can carry non-dictionary values
    // or throw while being resolved; environment-level conditions still
    // propagate.
    private static bool IsRecoverable(Exception exception) =>
        exception is not OutOfMemoryException
        and not StackOverflowException;
}
