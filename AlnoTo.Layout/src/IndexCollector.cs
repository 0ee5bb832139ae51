namespace AlnoTo.Layout;

/// <summary>
/// <para lang="de">Sammelt Index-Marker samt Seitenindex und baut daraus das
/// sortierte Dokumentregister mit Seitenangaben und Verweisen.</para>
/// <para lang="en">Collects index markers with their page index and builds the
/// sorted document index with page references and cross-references.</para>
/// </summary>
/// <method name="C#">
/// <arg name="AutoLink">
/// <para lang="de">Gibt an, ob die automatische Index-Verknüpfung aktiv ist.</para>
/// <para lang="en">Whether automatic index linking is enabled.</para>
/// </arg>
/// </method>
public sealed class IndexCollector
{
    /// <summary>
    /// Hits are kept in recording order; Build takes a term's sort key and category from the first
    /// hit.
    /// </summary>
    private readonly List<(IndexMarker Marker, int PageIndex)> _markers = [];
    // <lang lang="de">Bereits von einem Anker-Marker beanspruchte Terme.</lang>
    // <lang lang="en">Terms already claimed by an anchor marker.</lang>
    private readonly HashSet<string> _anchors = new(StringComparer.Ordinal);

    /// <summary>
    /// <para lang="de">Gibt an, ob die automatische Index-Verknüpfung aktiv ist.</para>
    /// <para lang="en">Whether automatic index linking is enabled.</para>
    /// </summary>
    public bool AutoLink { get; set; }

    /// <summary>
    /// <para lang="de">Reserviert den Term für den ersten Marker mit diesem Term;
    /// liefert false, wenn er schon beansprucht ist.</para>
    /// <para lang="en">Reserves the term for the first marker with this term;
    /// returns false when it is already claimed.</para>
    /// </summary>
    public bool TryClaimAnchor(string term)
    {
        // The first caller wins; terms are compared ordinally, so differing case gives separate
        // anchors.
        return _anchors.Add(term);
    }

    /// <summary>
    /// <para lang="de">Nimmt einen Treffer auf dem 0-basierten Seitenindex auf, in
    /// Sammelreihenfolge.</para>
    /// <para lang="en">Records a hit on the 0-based page index, in collection
    /// order.</para>
    /// </summary>
    public void Record(IndexMarker marker, int pageIndex)
    {
        // Duplicate pages are not filtered here; BuildEntry merges them.
        _markers.Add((marker, pageIndex));
    }

    /// <summary>
    /// <para lang="de">Gruppiert die Treffer nach Term und Unterterm, sortiert nach
    /// Sortierschlüssel, führt doppelte Seiten zusammen und meldet abweichende
    /// Sortierschlüssel einmal je Term.</para>
    /// <para lang="en">Groups the hits by term and subterm, sorts them by sort key,
    /// merges duplicate pages and reports differing sort keys once per term.</para>
    /// </summary>
    public DocumentIndex Build(Func<int, string> labelOf, Func<int, int> labelRangeOf)
    {
        // With no hits, labelOf and labelRangeOf are never called.
        if (_markers.Count == 0)
        {
            return DocumentIndex.Empty;
        }

        // Lookup uses the dictionary, while the list keeps first-seen order until the sort below.
        Dictionary<string, TermAccumulator> main = new(StringComparer.Ordinal);
        List<TermAccumulator> rest = [];
        List<IndexSortKeyConflict> conflict = [];
        HashSet<string> reported = new(StringComparer.Ordinal);
        foreach ((IndexMarker marker, int pageIndex) in _markers)
        {
            if (!main.TryGetValue(marker.Term, out TermAccumulator? accumulator))
            {
                // Category and sort key come only from the first marker of a term; later markers
                // do not change them.
                accumulator = new TermAccumulator(marker.Term, marker.EffectiveSortKey)
                {
                    Category = marker.Category
                };
                main[marker.Term] = accumulator;
                rest.Add(accumulator);
            }
            else
            {
                // A differing later key is reported, never applied.
                CheckSortKey(accumulator, marker.EffectiveSortKey, conflict, reported);
            }

            string? sub = marker.SubTerm;
            if (sub is null)
            {
                // Only markers without a subterm add a page to the main term, so a term used only
                // with subterms has no pages of its own.
                accumulator.Pages.Add(pageIndex);
                MergeLinks(accumulator, marker);
                continue;
            }

            if (!accumulator.Children.TryGetValue(sub, out TermAccumulator? subAccumulator))
            {
                subAccumulator = new TermAccumulator(sub, marker.EffectiveSubSortKey)
                {
                    Category = marker.Category
                };
                accumulator.Children[sub] = subAccumulator;
                accumulator.ChildList.Add(subAccumulator);
            }
            else
            {
                CheckSortKey(subAccumulator, marker.EffectiveSubSortKey, conflict, accumulator.ReportedChildren);
            }

            subAccumulator.Pages.Add(pageIndex);
            MergeLinks(subAccumulator, marker);
        }

        // List.Sort is unstable, so terms with equal sort keys have no guaranteed order.
        rest.Sort(static (a, b) => IndexSortKey.Compare(a.SortKey, b.SortKey));
        List<IndexEntry> entries = new(rest.Count);
        foreach (TermAccumulator accumulator in rest)
        {
            accumulator.ChildList.Sort(static (a, b) => IndexSortKey.Compare(a.SortKey, b.SortKey));
            // <lang lang="de">Unterterme in derselben SortKey-Ordnung wie die Hauptterme.</lang>
            // <lang lang="en">Subterms in the same SortKey order as the main terms.</lang>
            List<IndexEntry> children = new(accumulator.ChildList.Count);
            foreach (TermAccumulator child in accumulator.ChildList)
            {
                children.Add(BuildEntry(child, labelOf, labelRangeOf, []));
            }

            entries.Add(BuildEntry(accumulator, labelOf, labelRangeOf, children));
        }

        return new DocumentIndex(entries, conflict);
    }

    private static void MergeLinks(TermAccumulator accumulator, IndexMarker marker)
    {
        if (marker.See is { } see)
        {
            accumulator.SeeTargets.Add(see);
        }

        foreach (string also in marker.SeeAlso)
        {
            accumulator.AlsoTargets.Add(also);
        }
    }

    private static void CheckSortKey(
        TermAccumulator accumulator,
        string sortKey,
        List<IndexSortKeyConflict> conflict,
        HashSet<string> reported)
    {
        if (string.Equals(accumulator.SortKey, sortKey, StringComparison.Ordinal))
        {
            return;
        }

        // Each term text is reported at most once per set, however many differing keys follow.
        if (!reported.Add(accumulator.Term))
        {
            return;
        }

        conflict.Add(new IndexSortKeyConflict(accumulator.Term, accumulator.SortKey, sortKey));
    }

    private static IndexEntry BuildEntry(
        TermAccumulator accumulator,
        Func<int, string> labelOf,
        Func<int, int> labelRangeOf,
        IReadOnlyList<IndexEntry> children)
    {
        // Sorting a copy lets adjacent equal pages be skipped: pages 4, 1, 4 give references 1 and
        // 4. Starting from -1 matches no non-negative page index.
        List<int> sorted = new(accumulator.Pages);
        sorted.Sort();
        List<IndexPageReference> references = new(sorted.Count);
        int lastPageIndex = -1;
        foreach (int pageIndex in sorted)
        {
            if (pageIndex == lastPageIndex)
            {
                continue;
            }

            references.Add(new IndexPageReference(pageIndex, labelOf(pageIndex)));
            lastPageIndex = pageIndex;
        }

        // The targets are already de-duplicated ordinally by the sets; sorting gives them a fixed
        // output order.
        string[] seeTargets = [.. accumulator.SeeTargets.OrderBy(static target => target, IndexSortKey.Comparer)];
        string[] alsoTargets = [.. accumulator.AlsoTargets.OrderBy(static target => target, IndexSortKey.Comparer)];
        return new IndexEntry(
            accumulator.Term,
            accumulator.SortKey,
            references,
            IndexSortKey.FormatPages(references, labelRangeOf),
            children,
            seeTargets,
            alsoTargets,
            accumulator.Category);
    }

    /// <summary>
    /// Children serves lookups by subterm, and ChildList keeps their order for sorting.
    /// </summary>
    private sealed class TermAccumulator
    {
        public TermAccumulator(string term, string sortKey)
        {
            Term = term;
            SortKey = sortKey;
        }

        public string Term { get; }

        public string SortKey { get; }

        public string? Category { get; set; }

        public List<int> Pages { get; } = [];

        public Dictionary<string, TermAccumulator> Children { get; } = new(StringComparer.Ordinal);

        public List<TermAccumulator> ChildList { get; } = [];

        public HashSet<string> ReportedChildren { get; } = new(StringComparer.Ordinal);

        public HashSet<string> SeeTargets { get; } = new(StringComparer.Ordinal);

        public HashSet<string> AlsoTargets { get; } = new(StringComparer.Ordinal);
    }
}
