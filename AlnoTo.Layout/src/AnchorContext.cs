/*
 * Immutable bundle of an anchor's vertical position, column, content area and page geometry, plus
 * page number.
 */
namespace AlnoTo.Layout;
public readonly record struct AnchorContext(    
    double AnchorTop,
    double ColumnLeft,
    double ColumnWidth,
    double ContentLeft,
    double ContentWidth,
    double ContentBottom,
    double ContentTop,
    double PageWidth,
    double PageHeight,
    int PageNumber);
