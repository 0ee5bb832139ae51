using System;
using System.Collections.Generic;
using System.Linq;

namespace AlnoTo.Layout;

/// <summary>A page index paired with its formatted label — the label is carried rather than
/// formatted here, so the numbering style stays with the caller.</summary>
public sealed record IndexPageReference(int PageIndex, string Label);

/// <summary>
/// One index term holds its text, sort key, page references with their preformatted text,
/// sub-entries, cross-references and an optional category. The lists are kept as passed, not
/// copied.
/// </summary>
public sealed class IndexEntry
{
    private readonly string? category;

    public IReadOnlyList<string> See { get { return see; } }

    public IReadOnlyList<string> SeeAlso { get { return seeAlso; } }

    public string LetterGroup
    {
        get
        {
            // An empty folded key also falls into "#". The letter is upper-cased invariantly, so
            // "a" and "A" share a group.
            string folded = IndexSortKey.Fold(SortKey);
            // Anything whose folded sort key does not start with a letter goes into the
            // "#" group.
            return folded.Length > 0 && char.IsLetter(folded[0])
                ? char.ToUpperInvariant(folded[0]).ToString()
                : "#";
        }
    }

    private readonly IReadOnlyList<string> see;
    private readonly IReadOnlyList<string> seeAlso;

    public string? Category { get { return this.category; } }
    private readonly string text;
    private readonly string sortKey;
    private readonly IReadOnlyList<IndexPageReference> pages;
    private readonly string formattedPages;
    private readonly IReadOnlyList<IndexEntry> subEntries;

    public IndexEntry(
        string text,
        string sortKey,
        IReadOnlyList<IndexPageReference> pages,
        string formattedPages,
        IReadOnlyList<IndexEntry> subEntries,
        IReadOnlyList<string>? see = null,
        IReadOnlyList<string>? seeAlso = null,
        string? category = null)
    {
        this.text = text;
        this.sortKey = sortKey;
        this.pages = pages;
        this.formattedPages = formattedPages;
        this.subEntries = subEntries;
        // Missing cross-references become empty lists, so readers never see null.
        this.see = see ?? Array.Empty<string>();
        this.seeAlso = seeAlso ?? Array.Empty<string>();
        this.category = category;
    }

    public string Text { get { return text; } }
    public string SortKey { get { return sortKey; } }
    public IReadOnlyList<IndexPageReference> Pages { get { return pages; } }
    public string FormattedPages { get { return formattedPages; } }
    public IReadOnlyList<IndexEntry> SubEntries { get { return subEntries; } }
}

public sealed class DocumentIndex
{
    /// <summary>
    /// This is one shared instance with no entries and no conflicts.
    /// </summary>
    private static readonly DocumentIndex empty = new(Array.Empty<IndexEntry>());

    public static DocumentIndex Empty { get { return empty; } }

    public IReadOnlyList<IndexEntry> Entries { get { return entries; } }

    private readonly IReadOnlyList<IndexEntry> entries;
    private readonly IReadOnlyList<IndexSortKeyConflict> sortKeyConflicts;

    public DocumentIndex(IReadOnlyList<IndexEntry> entries)
        : this(entries, Array.Empty<IndexSortKeyConflict>())
    {
    }

    public DocumentIndex(IReadOnlyList<IndexEntry> entries, IReadOnlyList<IndexSortKeyConflict> sortKeyConflicts)
    {
        this.entries = entries;
        this.sortKeyConflicts = sortKeyConflicts;
    }

    /// <summary>The sort-key disagreements recorded when the index was built.</summary>
    public IReadOnlyList<IndexSortKeyConflict> SortKeyConflicts { get { return sortKeyConflicts; } }

    public bool HasSortKeyConflicts { get { return SortKeyConflicts.Count > 0; } }

    public bool IsEmpty { get { return Entries.Count == 0; } }

    /// <summary>
    /// A null or blank argument selects the uncategorised entries, not all entries. Names match
    /// ordinally, so case counts. Only top-level entries are filtered, and the conflicts are
    /// carried over unfiltered.
    /// </summary>
    public DocumentIndex FilterByCategory(string? category)
    {
        string? scope = string.IsNullOrWhiteSpace(category) ? null : category;
        return new DocumentIndex(
            Entries.Where(entry => string.Equals(string.IsNullOrWhiteSpace(entry.Category) ? null : entry.Category, scope, StringComparison.Ordinal)).ToList(),
            SortKeyConflicts);
    }

    public IReadOnlyList<string?> Categories
    {
        get
        {
            // The set holds null as one value, so all uncategorised entries share a single slot.
            // It compares ordinally, as FilterByCategory does.
            HashSet<string?> seen = new();
            // Distinct categories in entry order; a blank category counts as null.
            List<string?> ordered = new();
            foreach (IndexEntry entry in Entries)
            {
                string? name = string.IsNullOrWhiteSpace(entry.Category) ? null : entry.Category;
                if (seen.Add(name))
                {
                    ordered.Add(name);
                }
            }
            return ordered;
        }
    }

    /// <summary>Whether both indexes hold the same entry texts in the same order, with the
    /// same page references, down through every level of sub-entries.</summary>
    public bool SamePageNumbers(DocumentIndex other)
    {
        ArgumentNullException.ThrowIfNull(other);
        return Matches(Entries, other.Entries);
    }

    /// <summary>
    /// Only Text and Pages are compared, so SortKey, FormattedPages, cross-references and Category
    /// may differ without causing a mismatch.
    /// </summary>
    private static bool Matches(IReadOnlyList<IndexEntry> a, IReadOnlyList<IndexEntry> b)
    {
        // Equal counts also keep the index loop below from reading past the shorter list.
        if (a.Count != b.Count)
        {
            return false;
        }

        for (int i = 0; i < a.Count; i++)
        {
            if (!string.Equals(a[i].Text, b[i].Text, StringComparison.Ordinal)
                || a[i].Pages.Count != b[i].Pages.Count
                || !Matches(a[i].SubEntries, b[i].SubEntries))
            {
                return false;
            }

            for (int p = 0; p < a[i].Pages.Count; p++)
            {
                // Record inequality compares both PageIndex and Label, so a page relabelled at the
                // same index counts as changed.
                if (a[i].Pages[p] != b[i].Pages[p])
                {
                    return false;
                }
            }
        }

        return true;
    }
}

/// <summary>One sort-key disagreement found while building the index: a term, the sort key
/// that was used for it, and the differing sort key that was ignored.</summary>
public readonly record struct IndexSortKeyConflict(string Term, string UsedSortKey, string IgnoredSortKey);
