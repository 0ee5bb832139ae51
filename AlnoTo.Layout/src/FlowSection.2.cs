using AlnoTo.Fonts;

namespace AlnoTo.Layout;

/// <summary>
/// Satz-Anweisung eines Flow-Abschnitts — die Papiergröße, die Ränder, die
/// Spaltenzahl, der Kopf- und Fußzeilen-Inhalt und der Seitenzähler.
/// </summary>
public sealed record FlowSection
{
    /// <summary>Abschnitts-Name; leer, wenn keiner gesetzt ist.</summary>
    public string Name { get; init; } = string.Empty;

    /// <summary>Papiergröße der Seiten des Abschnitts; Standard A4.</summary>
    public PageSize PageSize { get; init; } = PageSize.A4;

    /// <summary>Oberer Innenrand.</summary>
    public double MarginTop { get; init; } = 56;

    /// <inheritdoc cref="MarginTop"/>
    public double MarginRight { get; init; } = 56;

    /// <inheritdoc cref="MarginTop"/>
    public double MarginBottom { get; init; } = 56;

    /// <inheritdoc cref="MarginTop"/>
    public double MarginLeft { get; init; } = 56;

    /// <summary>Satz-Spalten der Seiten des Abschnitts; 1 belässt einspaltig.</summary>
    public int ColumnCount { get; init; } = 1;

    /// <summary>Breite der Spalten-Zwischenräume.</summary>
    public double ColumnGutter { get; init; } = 12d;

    /// <summary>Kopf- und Fußzeilen-Inhalt der Seiten; <see langword="null"/>: keiner.</summary>
    public FlowSectionRunningText? RunningText { get; init; }

    /// <summary>Kopf- und Fußzeilen-Inhalt nur für die erste Seite des Abschnitts;
    /// <see langword="null"/> fällt auf <see cref="RunningText"/> zurück.</summary>
    public FlowSectionRunningText? FirstPageRunningText { get; init; }

    /// <summary>Kopf- und Fußzeilen-Inhalt nur für die Seiten mit gerader Nummer;
    /// <see langword="null"/> fällt auf <see cref="RunningText"/> zurück.</summary>
    public FlowSectionRunningText? EvenPageRunningText { get; init; }

    /// <summary>Setzt den Seitenzähler dieses Abschnitts neu.</summary>
    public bool RestartPageNumbering { get; init; } = false;

    /// <summary>Erste Seitennummer des Abschnitts, wenn
    /// <see cref="RestartPageNumbering"/> gesetzt ist.</summary>
    public int StartPageNumber { get; init; } = 1;

    /// <summary>Kopf- und Fußzeilen-Inhalt einer Seite: <see cref="FirstPageRunningText"/> der
    /// ersten Seite, dann <see cref="EvenPageRunningText"/> auf geraden, sonst
    /// <see cref="RunningText"/>; ein fehlendes Sonderfeld fällt aufs Abschnitts-Standardfeld zurück.</summary>
    public FlowSectionRunningText? RunningTextFor(int documentPageIndex, int firstPageIndex)
    {
        // The first-page override applies only when it is set. Otherwise the first page falls
        // through to the even/default rule, so at index 1 it gets EvenPageRunningText.
        if (documentPageIndex == firstPageIndex
            && FirstPageRunningText is { } first) return first;
        // documentPageIndex is zero-based, so index 1 is page 2 and counts as even. Parity follows
        // the document-wide index, not StartPageNumber or a count within the section.
        return (documentPageIndex + 1) % 2 == 0
            && EvenPageRunningText is { } even ? even : RunningText;
    }
}

/// <summary>
/// Anzahl Seiten und hintereinander abgelegter Container eines
/// Flow-Abschnitts im Ergebnis <see cref="LayoutDocument"/> von
/// <see cref="FlowSectionDocument.ToLayout"/>.
/// </summary>
public sealed record FlowSectionRange(FlowSection Section, int PageCount)
{
    /// <summary>Anzahl der Container des Abschnitts in
    /// <see cref="LayoutDocument.FlowContainersInOrder"/>; <c>0</c> ohne Container.</summary>
    public int ContainerCount { get; init; }
}

/// <summary>
/// Verkettung mehrerer unabhängiger <see cref="FlowDocument"/>-Abschnitte zu einem
/// <see cref="LayoutDocument"/>. Jeder Abschnitt hat sein eigenes <see cref="FlowSection"/>
/// mit eigenen Rändern und Spalten.
/// </summary>
public sealed class FlowSectionDocument
{
    /// <summary>Satz-Anweisungen je Abschnitt, in Satzreihenfolge.</summary>
    public IReadOnlyList<FlowSection> Sections => (from s in _sections select s.Section).ToList().AsReadOnly();

    /// <summary>
    /// Fill actions are only stored here. They run during each ToLayout call, in the order the
    /// sections were added.
    /// </summary>
    readonly List<(FlowSection Section, Action<FlowDocument> Fill)> _sections = new();

    /// <summary>Hinweise zur letzten <see cref="ToLayout"/>-Verkettung; leer, wenn es keine gab.</summary>
    public IReadOnlyList<string> Notes => _notes;
    readonly List<string> _notes = new();

    /// <summary>Schriftgröße der Kopf- und Fußzeilen.</summary>
    public double RunningTextFontSize { get; set; } = 9d;

    /// <summary>Abstand der Kopf- und Fußzeilen.</summary>
    public double RunningTextMargin { get; set; } = 28d;

    /// <summary>Hängt einen Abschnitt an. <paramref name="fill"/> setzt ihn auf ein
    /// frisches <see cref="FlowDocument"/>. Gibt das Dokument zur Verkettung zurück.</summary>
    public FlowSectionDocument AddSection(FlowSection section, Action<FlowDocument> fill)
    {
        ArgumentNullException.ThrowIfNull(section);
        ArgumentNullException.ThrowIfNull(fill);
        _sections.Add((section, fill));
        return this;
    }

    /// <summary>
    /// Kettet alle Abschnitte zu einem <see cref="LayoutDocument"/> — jeder Abschnitt
    /// wird in einem eigenen <see cref="FlowDocument"/> gesetzt, seine Container in
    /// Satzfolge übernommen. Fest gesetzte Seiten eines Abschnitts werden übergangen
    /// und in <see cref="Notes"/> vermerkt.</summary>
    public LayoutDocument ToLayout()
    {
        // Cleared first so Notes holds only the notes of this run.
        _notes.Clear();
        LayoutDocument? document = null;
        var ranges = new List<FlowSectionRange>(_sections.Count);

        foreach (var (section, fill) in _sections)
        {
            // Each section is built on a fresh FlowDocument. CountPages builds it again, so fill
            // runs twice per section in every ToLayout call and must produce the same content both
            // times.
            var layout = BuildSection(section, fill);
            if (layout.Pages.Count > 0)
                _notes.Add(
                    "Der Abschnitt '" + (section.Name.Length > 0 ? section.Name : "ohne Namen") + "' hat "
                    + layout.Pages.Count + " fest gesetzte Seite(n); sie wuerden vor alle Fluss-Seiten wandern "
                    + "und sind deshalb uebergangen.");
            // Counted on the section's own layout before merging, so ContainerCount covers only
            // this section.
            var containers = layout.FlowContainersInOrder.Count();
            if (document is null)
            {
                // The first section's layout becomes the result. Its fixed pages are cleared,
                // matching the note above.
                document = layout;
                document.ClearPages();
            }
            else
            {
                document.AdoptFlowContainers(layout);
            }
            ranges.Add(
                new FlowSectionRange(section, CountPages(section, fill)) { ContainerCount = containers });
        }

        // With no sections, the result is a new empty LayoutDocument with no ranges.
        document ??= new LayoutDocument();
        // The section list is rebuilt so it holds exactly this run's ranges, one per added
        // section, in the order of AddSection.
        document.Sections.Clear();
        foreach (var range in ranges) document.Sections.Add(range);
        return document;
    }

    static LayoutDocument BuildSection(FlowSection section, Action<FlowDocument> fill)
    {
        // Only the margins come from the section. The font and the remaining style values are the
        // same for every section.
        var styleBags = new DocumentStyle(
            section.MarginTop, section.MarginRight, section.MarginBottom, section.MarginLeft,
            default(StandardFont), 11d, 0d, 6d);
        var document = new FlowDocument(section.PageSize, styleBags);
        // A ColumnCount of 1 or less keeps the page single-column. Columns are set before fill
        // runs.
        if (section.ColumnCount > 1)
            document.Columns(section.ColumnCount, section.ColumnGutter, ColumnFill.Balance);
        fill(document);
        return document.ToUnrenderedLayout(out var _);
    }

    /// <summary>Seitenzahl eines Abschnitts — eigener Satz, wie im Kettenlauf.</summary>
    static int CountPages(FlowSection section, Action<FlowDocument> fill) =>
        BuildSection(section, fill).RenderSzenen().Count;
}
