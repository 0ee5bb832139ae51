namespace AlnoTo.Layout;

/// <summary>
/// Sammelt die Registermarker (<see cref="IndexMarker"/>) mit ihrer Seitennummer und bildet daraus
/// beim Abschluss ein <see cref="DocumentIndex"/>.
/// </summary>
public sealed class IndexCollector
{
	private readonly List<(IndexMarker Marker, int PageIndex)> records = new();
	/// <summary>
	/// The comparison is ordinal, so terms differing only in case claim separate anchors.
	/// TryClaimAnchor returns true only once per term.
	/// </summary>
	private readonly HashSet<string> anchoredTerms = new(StringComparer.Ordinal);

	/// <summary>
	/// Ob die Registereintraege automatisch auf einen Anker ihres Begriffs verlinkt werden sollen.
	/// </summary>
	public bool AutoLink { get; set; }

	/// <summary>
	/// Liefert <c>true</c>, wenn der Begriff zum ersten Mal einen Anker beansprucht.
	/// </summary>
	public bool TryClaimAnchor(string term) => anchoredTerms.Add(term);

	/// <summary>
	/// Registriert einen Marker mit der Seitennummer seines Vorkommens.
	/// </summary>
	public void Record(IndexMarker marker, int pageIndex) => records.Add((marker, pageIndex));

	/// <summary>
	/// Baut das Register: alphabetisch sortiert (<see cref="IndexSortKey"/>), je Eintrag sortierte Seiten,
	/// Querverweise und Unterbegriffe. <paramref name="labelOf"/> liefert den Seitentext je Seite,
	/// <paramref name="labelRangeOf"/> wird an die Seitenformatierung weitergereicht.
	/// </summary>
	public DocumentIndex Build(Func<int, string> labelOf, Func<int, int> labelRangeOf)
	{
		// With no markers, the shared empty index is returned and labelOf and labelRangeOf are
		// never called.
		if (records.Count == 0)
		{
			return DocumentIndex.Empty;
		}
		var groups = new Dictionary<string, Group>(StringComparer.Ordinal);
		var order = new List<Group>();
		var sortConflicts = new List<IndexSortKeyConflict>();
		var conflictReported = new HashSet<string>(StringComparer.Ordinal);
		foreach (var (marker, pageIndex) in records)
		{
			// Groups are keyed on the exact term. The first marker of a term fixes its sort key
			// and category; later differing sort keys are only reported.
			if (!groups.TryGetValue(marker.Term, out var group))
			{
				group = new Group(marker.Term, marker.EffectiveSortKey) { Category = marker.Category };
				groups[marker.Term] = group;
				order.Add(group);
			}
			else
			{
				RecordConflict(group, marker.EffectiveSortKey, sortConflicts, conflictReported);
			}
			// A marker with a sub-term adds its page and cross-references to the sub-entry only. A
			// main entry can therefore end up with no pages of its own.
			if (marker.SubTerm is not { } subTerm)
			{
				group.Pages.Add(pageIndex);
				CollectCrossReferences(group, marker);
				continue;
			}
			if (!group.SubGroups.TryGetValue(subTerm, out var subGroup))
			{
				subGroup = new Group(subTerm, marker.EffectiveSubSortKey) { Category = marker.Category };
				group.SubGroups[subTerm] = subGroup;
				group.SubOrder.Add(subGroup);
			}
			else
			{
				RecordConflict(subGroup, marker.EffectiveSubSortKey, sortConflicts, conflictReported);
			}
			subGroup.Pages.Add(pageIndex);
			CollectCrossReferences(subGroup, marker);
		}
		// Sorting happens after all records are grouped, so record order only decides which marker
		// defines a group's sort key.
		order.Sort((a, b) => IndexSortKey.Compare(a.SortKey, b.SortKey));
		var entries = new List<IndexEntry>(order.Count);
		foreach (var group in order)
		{
			group.SubOrder.Sort((a, b) => IndexSortKey.Compare(a.SortKey, b.SortKey));
			var sub = new List<IndexEntry>(group.SubOrder.Count);
			foreach (var child in group.SubOrder)
			{
				sub.Add(ToEntry(child, labelOf, labelRangeOf, []));
			}
			entries.Add(ToEntry(group, labelOf, labelRangeOf, sub));
		}
		return new DocumentIndex(entries, sortConflicts);
	}

	private static void CollectCrossReferences(Group group, IndexMarker marker)
	{
		if (marker.See is { } see)
		{
			group.See.Add(see);
		}
		foreach (var also in marker.SeeAlso)
		{
			group.SeeAlso.Add(also);
		}
	}

	private static void RecordConflict(Group group, string sortKey,
		List<IndexSortKeyConflict> conflicts, HashSet<string> reported)
	{
		// Each group text is reported at most once, with its stored sort key and the first
		// differing one.
		if (string.Equals(group.SortKey, sortKey, StringComparison.Ordinal) || !reported.Add(group.Text))
		{
			return;
		}
		conflicts.Add(new IndexSortKeyConflict(group.Text, group.SortKey, sortKey));
	}

	private static IndexEntry ToEntry(Group group, Func<int, string> labelOf,
		Func<int, int> labelRangeOf, IReadOnlyList<IndexEntry> subEntries)
	{
		// The pages are copied and sorted, then repeated pages are skipped. For example, pages 7,
		// 3, 7 become references 3 and 7.
		var pages = new List<int>(group.Pages);
		pages.Sort();
		var references = new List<IndexPageReference>(pages.Count);
		var last = -1;
		foreach (var page in pages)
		{
			if (page != last) // dieselbe Seite trotz mehrerer Marker nur einmal
			{
				references.Add(new IndexPageReference(page, labelOf(page)));
				last = page;
			}
		}
		// See and SeeAlso are sets, so repeated cross-references collapse before sorting.
		var see = group.See.OrderBy(v => v, IndexSortKey.Comparer).ToArray();
		var seeAlso = group.SeeAlso.OrderBy(v => v, IndexSortKey.Comparer).ToArray();
		return new IndexEntry(group.Text, group.SortKey, references,
			IndexSortKey.FormatPages(references, labelRangeOf), subEntries, see, seeAlso, group.Category);
	}

	private sealed class Group
	{
		public Group(string text, string sortKey)
		{
			Text = text;
			SortKey = sortKey;
		}
		public string Text { get; }
		public string SortKey { get; }
		public string? Category { get; set; }
		public List<int> Pages { get; } = new();
		public Dictionary<string, Group> SubGroups { get; } = new(StringComparer.Ordinal);
		public List<Group> SubOrder { get; } = new();
		public HashSet<string> See { get; } = new(StringComparer.Ordinal);
		public HashSet<string> SeeAlso { get; } = new(StringComparer.Ordinal);
	}
}

/// <summary>
/// Ein Registermarker: Begriff, optionaler Unterbegriff, Sortierschluessel, Querverweise und Rubrik.
/// Der Konstruktor wirft bei leerem <paramref name="term"/>; leere optionale Werte werden zu <c>null</c>.
/// </summary>
public sealed class IndexMarker
{
	public IndexMarker(string term, string? subTerm = null, string? sortKey = null,
		string? subSortKey = null, string? see = null, IEnumerable<string>? seeAlso = null,
		string? category = null)
	{
		// A whitespace-only term is rejected. Whitespace-only optional strings are stored as null.
		if (string.IsNullOrWhiteSpace(term))
		{
			throw new ArgumentException("Der Registerbegriff darf nicht leer sein.", nameof(term));
		}
		Term = term;
		SubTerm = string.IsNullOrWhiteSpace(subTerm) ? null : subTerm;
		SortKey = string.IsNullOrWhiteSpace(sortKey) ? null : sortKey;
		SubSortKey = string.IsNullOrWhiteSpace(subSortKey) ? null : subSortKey;
		See = string.IsNullOrWhiteSpace(see) ? null : see;
		// Blank items are dropped and a null list becomes an empty array, so SeeAlso is never
		// null.
		SeeAlso = seeAlso?.Where(v => !string.IsNullOrWhiteSpace(v)).ToArray() ?? Array.Empty<string>();
		Category = string.IsNullOrWhiteSpace(category) ? null : category;
	}

	/// <summary>Registerbegriff (nie leer).</summary>
	public string Term { get; }

	/// <summary>Unterbegriff — <c>null</c> fuer Hauptbegriffe.</summary>
	public string? SubTerm { get; }

	/// <summary>Sortierschluessel zum Begriff (optional).</summary>
	public string? SortKey { get; }

	/// <summary>Sortierschluessel des Unterbegriffs (nur mit <see cref="SubTerm"/>; optional).</summary>
	public string? SubSortKey { get; }

	/// <summary>Querverweis-Text ("siehe").</summary>
	public string? See { get; }

	/// <summary>Querverweistexte ("siehe auch") — wie <see cref="See"/>.</summary>
	public IReadOnlyList<string> SeeAlso { get; }

	/// <summary>Rubrik (Index-Kategorie) des Begriffs.</summary>
	public string? Category { get; }

	public string EffectiveSortKey => SortKey ?? Term;
	/// <summary>
	/// This is null without a sub-term, so main-term markers never carry a sub sort key.
	/// </summary>
	public string? EffectiveSubSortKey => SubTerm is null ? null : SubSortKey ?? SubTerm;
}

/// <summary>
/// Schalter des Register-Renderings — von <see cref="IndexRenderer"/> verwendet.
/// </summary>
public sealed class IndexOptions
{
	/// <summary>Titel des Registers (einzelne Zeile; leer = kein Titel). Default <c>"Index"</c>.</summary>
	public string Title { get; set; } = "Index";

	/// <summary>Schrift des Titels. Default <c>null</c> = serifenlos fett, 16 pt.</summary>
	public TextStyle? TitleStyle { get; set; }

	/// <summary>Schrift der Registerzeilen (Hauptzeilen und Unterbegriffe). Default
	/// <c>null</c> = serifenlos, 10 pt.</summary>
	public TextStyle? EntryStyle { get; set; }

	/// <summary>Einrueckung des Unterbegriffs gegen den Hauptbegriff.
	/// Default <c>12</c> pt.</summary>
	public double SubEntryIndent { get; set; } = 12;

	/// <summary>Trennung Begriff — Seitenangabe(n). Default <c>"  "</c> (zwei Leerzeichen).</summary>
	public string TermPageSeparator { get; set; } = "  ";

	/// <summary>Alphabetische Leitbuchstaben (eigene Ueberschriftszeilen je Anfangsbuchstabe);
	/// Default <c>false</c>.</summary>
	public bool GroupByLetter { get; set; }

	/// <summary>Schrift der Leitbuchstaben. Default <c>null</c> = serifenlos fett, 12 pt.</summary>
	public TextStyle? LetterHeadingStyle { get; set; }

	/// <summary>Prefix der Querverweiszeile ("siehe"). Default
	/// <c>"siehe "</c>.</summary>
	public string SeeLabel { get; set; } = "siehe ";

	/// <summary>Prefix der Querverweiszeile fuer weitere Verweise ("siehe auch"). Default
	/// <c>"siehe auch "</c>.</summary>
	public string SeeAlsoLabel { get; set; } = "siehe auch ";

	/// <summary>Schrift der Querverweiszeilen. Default <c>null</c> = <see cref="EntryStyle"/>.</summary>
	public TextStyle? CrossReferenceStyle { get; set; }

	/// <summary>
	/// Linkziel je Eintrag; gilt fuer Haupt- und Unterbegriffe. <c>null</c> = keine explizite Vorgabe
	/// (siehe <see cref="AutoLink"/>).
	/// </summary>
	public Func<IndexEntry, string?>? EntryLinkTarget { get; set; }

	/// <summary>
	/// Ohne <see cref="EntryLinkTarget"/>: verlinkt die Hauptbegriffe auf den
	/// <see cref="IndexAnchorNaming.For(string)"/>-Anker ihres Begriffs.
	/// </summary>
	public bool AutoLink { get; set; }
}

/// <summary>
/// Die Anker-Namenskonvention des Registers.
/// </summary>
public static class IndexAnchorNaming
{
	/// <summary>
	/// Anker-Name des Begriffes: <c>"__kidx__" + Term</c>.
	/// </summary>
	public static string For(string term) => "__kidx__" + term;
}

/// <summary>
/// Das Register als <see cref="LayoutObject"/>-Sequenz: Titel, optionale Leitbuchstaben, eine Zeile je Eintrag
/// mit formatierten Seitenangaben, Querverweise und eingerueckte Unterbegriffe.
/// </summary>
public static class IndexRenderer
{
	/// <summary>
	/// Baut das Register als Rahmenfolge. <paramref name="width"/> = nutzbare Zeilenbreite. Leerer
	/// <see cref="DocumentIndex"/> → keine Objekte.
	/// </summary>
	public static IReadOnlyList<LayoutObject> CreateObjects(DocumentIndex index, double width, IndexOptions? options = null)
	{
		ArgumentNullException.ThrowIfNull(index);
		if (index.IsEmpty)
		{
			return Array.Empty<LayoutObject>();
		}
		var o = options ?? new IndexOptions();
		var titleStyle = o.TitleStyle ?? new TextStyle(StandardFont.HelveticaBold, 16);
		var entryStyle = o.EntryStyle ?? new TextStyle(StandardFont.Helvetica, 10);
		// A non-finite or non-positive indent becomes 0.
		var indent = double.IsFinite(o.SubEntryIndent) && o.SubEntryIndent > 0 ? o.SubEntryIndent : 0;
		// A null separator is treated as empty text.
		var separator = o.TermPageSeparator ?? string.Empty;
		var objects = new List<LayoutObject>();
		if (!string.IsNullOrEmpty(o.Title))
		{
			objects.Add(new TextFrame(o.Title, titleStyle) { FrameSize = new Size(width, 0) });
		}
		var letterStyle = o.LetterHeadingStyle ?? new TextStyle(StandardFont.HelveticaBold, 12);
		var referenceStyle = o.CrossReferenceStyle ?? entryStyle;
		string? currentLetter = null;
		// Eintrag-Verlinkung: ein explizites Callback gewinnt; sonst unter AutoLink die Namens-Konvention.
		// Unterbegriffe werden nur ueber das explizite Callback verlinkt.
		var entryLink = o.EntryLinkTarget ?? (o.AutoLink ? static (IndexEntry e) => IndexAnchorNaming.For(e.Text) : static _ => null);
		// Sub-entries get no link unless EntryLinkTarget is set; AutoLink never applies to them.
		var subLink = o.EntryLinkTarget ?? (static _ => null);
		foreach (var entry in index.Entries)
		{
			// A letter heading is added each time LetterGroup differs from the previous entry's.
			if (o.GroupByLetter && !string.Equals(currentLetter, entry.LetterGroup, StringComparison.Ordinal))
			{
				currentLetter = entry.LetterGroup;
				objects.Add(new TextFrame(currentLetter, letterStyle) { FrameSize = new Size(width, 0) });
			}
			objects.Add(new TextFrame(Line(entry, separator), entryStyle) { FrameSize = new Size(width, 0), LinkTarget = entryLink(entry) });
			foreach (var reference in CrossReferenceLines(entry, o))
			{
				// Line width minus indent is kept at least 1. For example, width 200 and indent 12
				// give 188, and 176 for doubly indented lines.
				objects.Add(new ObjectGroup().Add(new TextFrame(reference, referenceStyle) { X = indent, FrameSize = new Size(Math.Max(1, width - indent), 0), Sizing = SizingMode.AutoSize }));
			}
			foreach (var sub in entry.SubEntries)
			{
				var subFrame = new TextFrame(Line(sub, separator), entryStyle) { X = indent, FrameSize = new Size(Math.Max(1, width - indent), 0), Sizing = SizingMode.AutoSize, LinkTarget = subLink(sub) };
				objects.Add(new ObjectGroup().Add(subFrame));
				foreach (var reference in CrossReferenceLines(sub, o))
				{
					// Querverweis unter einem Unterbegriff: doppelt eingerueckt.
					objects.Add(new ObjectGroup().Add(new TextFrame(reference, referenceStyle) { X = indent * 2, FrameSize = new Size(Math.Max(1, width - indent * 2), 0), Sizing = SizingMode.AutoSize }));
				}
			}
		}
		return objects;
	}

	private static IEnumerable<string> CrossReferenceLines(IndexEntry entry, IndexOptions options)
	{
		if (entry.See.Count > 0)
		{
			yield return options.SeeLabel + string.Join("; ", entry.See);
		}
		if (entry.SeeAlso.Count > 0)
		{
			yield return options.SeeAlsoLabel + string.Join("; ", entry.SeeAlso);
		}
	}

	/// <summary>
	/// An entry without page references, such as a pure cross-reference, shows only its text
	/// without the separator.
	/// </summary>
	private static string Line(IndexEntry entry, string separator) =>
		entry.FormattedPages.Length == 0 ? entry.Text : entry.Text + separator + entry.FormattedPages;
}

/// <summary>
/// Ein Registerabschnitt: Rubrik samt optionalen Render-Schaltern.
/// </summary>
public sealed record IndexSection(string Category, IndexOptions? Options = null);
