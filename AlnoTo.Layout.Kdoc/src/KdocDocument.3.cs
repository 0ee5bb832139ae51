namespace AlnoTo.Layout.Kdoc;

/// <summary>
/// Ein geladenes <c>.kdoc</c>-Dokument: das <see cref="LayoutDocument"/> samt den
/// im Dokument getragenen Formatvorlagen-Saetzen.
/// </summary>
public sealed class KdocDocument
{
    /// <param name="layout">Der geladene Layout-Dokument-Kern.</param>
    /// <param name="styles">Die Absatz-Formatvorlagen; bei <see langword="null"/> leer.</param>
    /// <param name="objectStyles">Grafikobjekt-Formatvorlagen; bei <see langword="null"/> leer.</param>
    /// <param name="tableStyles">Tabellen-Formatvorlagen; bei <see langword="null"/> leer.</param>
    public KdocDocument(
        LayoutDocument layout,
        StyleCatalog? styles = null,
        ObjectStyleCatalog? objectStyles = null,
        TableStyleCatalog? tableStyles = null)
    {
        // Only layout is required. Each catalog may be null and is then replaced by a new empty
        // one.
        ArgumentNullException.ThrowIfNull(layout);

        // The caller's instance is kept by reference, and the constructor below may set its
        // Styles, so the passed layout object is itself changed.
        Layout = layout;
        // Each document gets its own empty catalog, so Styles, ObjectStyles and TableStyles are
        // never null.
        Styles = styles ?? new StyleCatalog();
        ObjectStyles = objectStyles ?? new ObjectStyleCatalog();
        TableStyles = tableStyles ?? new TableStyleCatalog();

        // Traegt das Layout noch keinen Absatz-Stilsatz, erhaelt es den des Dokuments.
        layout.Styles ??= Styles;
    }

    /// <summary>Die Dokumentseiten, Bloecke und Anmerkungen.</summary>
    public LayoutDocument Layout { get; }

    /// <summary>Die Absatz-Formatvorlagen.</summary>
    public StyleCatalog Styles { get; }

    /// <summary>Die Grafikobjekt-Formatvorlagen.</summary>
    public ObjectStyleCatalog ObjectStyles { get; }

    /// <summary>Die Tabellen-Formatvorlagen.</summary>
    public TableStyleCatalog TableStyles { get; }

    /// <summary>
    /// Der Bericht, der beim Lesen des Dokuments entstanden ist.
    /// </summary>
    public KdocValidationReport LoadReport { get; internal set; } = new KdocValidationReport();
}
