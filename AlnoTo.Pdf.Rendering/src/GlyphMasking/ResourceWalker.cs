using AlnoTo.Pdf.Objects;
using AlnoTo.Pdf.Structure;
using Strings;

namespace GlyphMasking;

/// <summary>
/// Helfer fuer das Lesen von erbenden PDF-Ressourcen.
/// </summary>
internal static class ResourceWalker
{
    // Sehr tiefe Ressourcenketten sind unwahrscheinlich, doch gefaelschte Referenzschleifen
    // duerfen den nativen Thread-Stack nicht ausschoepfen.
    private const int MaxResourceDepth = 12;
    private const int MaxRenderableDictionaries = 4096;

    /// <summary>
    /// Flacht erbende Ressourcendictionaries ab, Eltern vor ihren Kindern,
    /// so dass der Aufrufer die standardmaessige erste-Treffer-Suche beibehalten kann.
    /// </summary>
    public static List<(string? Path, PdfDictionary Resources)> CollectResources(ObjectResolver resolver, PdfDictionary? pageResources)
    {
        var result = new List<(string?, PdfDictionary)>();
        // A null page dictionary yields an empty list with no page-level entry.
        if (pageResources is null)
        {
            return result;
        }

        result.Add((null, pageResources));
        // The set compares by reference, so two separate streams with equal content are both
        // walked.
        var visited = new HashSet<PdfStream>(ReferenceEqualityComparer.Instance);
        Visit(resolver, pageResources, null, 0, visited, result);
        return result;
    }

    /// <summary>
    /// Zaehlt einen PDF-Ressourcenpfad und danach alle seine Elternpfade auf.
    /// Zuletzt folgt null fuer die Seitenebene.
    /// </summary>
    public static IEnumerable<string?> EnumerateParentPaths(string? path)
    {
        // Only the last '/' is cut each step. "a/b" yields "a/b", then "a", then the trailing
        // null.
        for (var current = path; current is not null; current = ParentOf(current))
        {
            yield return current;
        }

        yield return null;
    }

    /// <summary>Kombiniert einen Elternpfad mit einem Namen.</summary>
    public static string? JoinPath(string? path, string name)
        => path is null ? name : path + StringTable.CachedString214() + name;

    private static string? ParentOf(string path)
    {
        var index = path.LastIndexOf('/');
        return index >= 0 ? path.Substring(0, index) : null;
    }

    private static void Visit(
        ObjectResolver resolver,
        PdfDictionary resources,
        string? path,
        int depth,
        HashSet<PdfStream> visited,
        List<(string? Path, PdfDictionary Resources)> result)
    {
        if (depth >= MaxResourceDepth || result.Count >= MaxRenderableDictionaries)
        {
            return;
        }

        PdfDictionary? forms;
        try
        {
            forms = resolver.Resolve(resources[StringTable.CachedString012()]) as PdfDictionary;
        }
        catch (Exception exception) when (IsRecoverable(exception))
        {
            // Ungueltige Unterressourcenverzeichnisse duerfen den Renderscope nicht ungueltig machen,
            // nachdem die sicheren aeusseren Ressourcen bereits bekannt sind.
            return;
        }

        if (forms is null)
        {
            return;
        }

        foreach (var (name, value) in forms.Entries)
        {
            // The recursion below can fill the list partway through this loop, so the cap is
            // checked again for each entry.
            if (result.Count >= MaxRenderableDictionaries)
            {
                return;
            }

            try
            {
                // Marking the form as visited comes last, so streams that fail the earlier checks
                // never enter the set.
                if (resolver.Resolve(value) is not PdfStream form
                    || (resolver.Resolve(form.Dictionary[StringTable.CachedString013()]) as PdfName)?.Value != StringTable.CachedString014()
                    || !visited.Add(form))
                {
                    continue;
                }

                try
                {
                    // A form without its own resource dictionary falls back to the enclosing
                    // dictionary. The child path is still listed, paired with the parent's
                    // dictionary.
                    var childResources = resolver.Resolve(form.Dictionary[StringTable.CachedString015()]) as PdfDictionary ?? resources;
                    var childPath = path is null ? name : path + StringTable.CachedString016() + name;
                    result.Add((childPath, childResources));
                    Visit(resolver, childResources, childPath, depth + 1, visited, result);
                }
                finally
                {
                    // Only forms on the current nesting chain stay in the set. A form reached
                    // again through a sibling branch is listed again under that path, and only a
                    // cycle back to an ancestor is cut off.
                    _ = visited.Remove(form);
                }
            }
            catch (Exception exception) when (IsRecoverable(exception))
            {
                // Robust rendering uses the first successfully materialized resource dictionary;
                // one malformed optional form graph must not make the enclosing command unusable.
            }
        }
    }

    // OOM and stack exhaustion are not content-decoder faults and must remain terminal for the host.
    private static bool IsRecoverable(Exception exception)
        => exception is not OutOfMemoryException and not StackOverflowException;
}
