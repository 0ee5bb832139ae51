using AlnoTo.Layout;

namespace AlnoTo.Layout.Kdoc;

/// <summary>
/// Ein KDOC-Dokument: die Layout-Szene plus Absatz-, Objekt- und Tabellenformate.
/// Hat die Szene noch keine Formatvorlagen (<see cref="LayoutDocument.Styles"/>), erhaelt sie
/// die Absatzformate dieses Dokuments.
/// </summary>
public sealed class KdocDocument {
    private readonly LayoutDocument layout;
    private readonly StyleCatalog styles;
    private readonly ObjectStyleCatalog objectStyles;
    private readonly TableStyleCatalog tableStyles;
    /// <summary>
    /// Starts as an empty report, so LoadReport is never null, even for a document that was never
    /// loaded.
    /// </summary>
    private KdocValidationReport loadReport = new KdocValidationReport();

    public KdocDocument(LayoutDocument layout, StyleCatalog? styles = null, ObjectStyleCatalog? objectStyles = null, TableStyleCatalog? tableStyles = null) {
        if (layout == null) { throw new ArgumentNullException(nameof(layout)); }
        this.layout = layout;
        this.styles = styles ?? new StyleCatalog();
        this.objectStyles = objectStyles ?? new ObjectStyleCatalog();
        this.tableStyles = tableStyles ?? new TableStyleCatalog();
        // Only a scene without styles receives this catalog; existing Layout.Styles stay, and then
        // Styles and Layout.Styles are different objects.
        if (this.Layout.Styles == null) { this.Layout.Styles = this.Styles; }
    }

    public LayoutDocument Layout => this.layout;

    public StyleCatalog Styles => this.styles;

    public ObjectStyleCatalog ObjectStyles => this.objectStyles;

    public TableStyleCatalog TableStyles => this.tableStyles;

    /// <summary>Berichte und Warnungen des letzten Ladevorgangs.</summary>
    public KdocValidationReport LoadReport {
        get => this.loadReport;
        internal set => this.loadReport = value;
    }
}
