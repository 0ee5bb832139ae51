using AlnoTo.Fonts;
namespace AlnoTo.Layout;
// Eine Dokument-Abschnitt trägt ein eigenes Seitenformat
// und eigene Ränder; der fertige Dokument legt die Abschnitte der Seite nach in ► READ
public sealed class FlowSectionDocument
{
    // Der Abschnitt selber wird nach dem Seitenformat neu aufgesetzt ► E_01
    // Die seitlichen Ränder tragen nicht in alle Abschnitte dieselbe Breite ► D_01
    // Der Text schreibt seinen Fluss nach dem Format des jeweiligen Abschnitts ► E_03
    private readonly List<(FlowSection Section, Action<FlowDocument> Fill)> entries = new List<(FlowSection Section, Action<FlowDocument> Fill)>();
    /// <summary>
    /// Only these two settings are applied to every section; font, font size and paragraph spacing
    /// are fixed per section in Render.
    /// </summary>
    public double RunningTextFontSize { get; set; } = 9.0;
    public double RunningTextMargin { get; set; } = 28.0;
    private readonly List<string> notes = new List<string>();

    // Die Abschnitte in der gesetzten Reihenfolge, als schreibgeschützte Liste ► READ
    public IReadOnlyList<FlowSection> Sections
    {
        get
        {
            // A fresh copy is returned, so later AddSection calls do not change a list already
            // handed out.
            var list = new List<FlowSection>();
            list.AddRange(entries.Select(s => s.Section));
            return list.AsReadOnly();
        }
    }

    // Die Hinweise zur Umflußzeit entstanden, vor dem Austragen ► READ
    public IReadOnlyList<string> Notes => notes;


    // Reiht einen Dokument-Abschnitt nach den übrigen ein ► READ
    public FlowSectionDocument AddSection(FlowSection section, Action<FlowDocument> fill)
    {
        ArgumentNullException.ThrowIfNull(section);
        ArgumentNullException.ThrowIfNull(fill);
        // The order of the calls is the order of the sections in the combined layout. Returns this
        // so calls can be chained.
        entries.Add((section, fill));
        return this;
    }

    // Legt alle Abschnitte dem jeweiligen Abschnitt nach über eine einzige Zeichenfläche aus ► READ
    public LayoutDocument ToLayout()
    {
        // Cleared first, so Notes holds only what the latest ToLayout call found.
        notes.Clear();
        LayoutDocument? result = null;
        var ranges = new List<FlowSectionRange>(entries.Count);
        foreach ((FlowSection section, Action<FlowDocument> fill) in entries)
        {
            LayoutDocument l = Render(section, fill);
            if (l.Pages.Count > 0) notes.Add("Dokument-Abschnitt »" + (section.Name.Length > 0 ? section.Name : "(ohne Namen)") + "« verbraucht die Grenze der Flußzeit (" + l.Pages.Count + " Seite(n)); das Abschnitts müssen geteilt werden oder eine ganze Seite eher eingerichtet sein.");
            // Counted before the layout is merged below, so the count covers this section alone.
            int containers = l.FlowContainersInOrder.Count();
            if (result is null)
            {
                // The first section's layout becomes the result, with its pages removed. Later
                // sections only contribute flow containers.
                result = l;
                result.ClearPages();
            }
            else result.AdoptFlowContainers(l);
            // ContainerCount renders the section again, so fill runs twice per section on each
            // ToLayout. It must give the same content both times.
            ranges.Add(new FlowSectionRange(section, ContainerCount(section, fill)) { ContainerCount = containers });
        }
        // With no sections, the result is an empty layout.
        result ??= new LayoutDocument();
        // Die Abschnitte folgen der tatsächlich umflossenen Folge des Bandes aus ► READ
        result.Sections.Clear();
        foreach (FlowSectionRange r in ranges) result.Sections.Add(r);
        return result;
    }

    // Legt den einen Dokument-Abschnitt nach seinem Seitenformat und seinen Rändern um ► READ
    private static LayoutDocument Render(FlowSection s, Action<FlowDocument> fill)
    {
        var format = new DocumentStyle(marginTop: s.MarginTop, marginRight: s.MarginRight, marginBottom: s.MarginBottom, marginLeft: s.MarginLeft, defaultFont: StandardFont.Helvetica, defaultFontSize: 11.0, paragraphSpacingBefore: 0.0, paragraphSpacingAfter: 6.0);
        var target = new FlowDocument(s.PageSize, format);
        // A ColumnCount of 0 or 1 leaves a single flow.
        if (s.ColumnCount > 1) target.Columns(s.ColumnCount, s.ColumnGutter, ColumnFill.Balance);
        fill(target);
        return target.ToUnrenderedLayout(out _);
    }
    private static int ContainerCount(FlowSection s, Action<FlowDocument> fill) => Render(s, fill).RenderSzenen().Count;
}
