/*
 * Computes where an anchored object lands on a PDF page and declares the records of a display
 * list. AnchoredPlacement first picks a horizontal and a vertical reference area from the
 * AnchorContext, then positions the object in it by a fraction, an alignment or an offset. Inside
 * and outside references and alignments swap sides between odd and even page numbers. Place joins
 * both axes, may set the object's wrap side, and turns the computed top edge into the bottom-left
 * corner that PDF expects.
 */
using System.Collections.Generic;

namespace AlnoTo.Layout;

/// <summary>
/// Präzisierte Positionierung eines Objekts relativ zu einem Ankerpunkt.
/// <para>
/// Die Klasse ist eine rein mathematische Beschreibung der Verankerung: sie weiss nichts von einem konkreten
/// Anker-Element, sondern leitet die Referenzflaeche aus der <see cref="AnchorContext"/> ab.
/// </para>
/// </summary>
public sealed record AnchoredPlacement(
    AnchorHorizontalReference HorizontalReference,
    AnchorAlignment HorizontalAlign,
    double HorizontalOffset,
    double? HorizontalPercent,
    AnchorVerticalReference VerticalReference,
    AnchorAlignment VerticalAlign,
    double VerticalOffset,
    double? VerticalPercent,
    double Width,
    double Height,
    bool BehindText,
    long StackOrder,
    bool LargestSide = false)
{
    /// <summary>
    /// Berechnet die Position des Objekts.
    /// Liefert die linke untere Ecke im PDF-Koordinatensystem (y=0 unten).
    /// </summary>
    public (double X, double Y) Place(AnchorContext c, LayoutObject obj)
    {
        var w = Width;
        var h = Height;
        // Odd and even pages decide which side counts as inside or outside for both the reference
        // areas and the alignments.
        var isOdd = (c.PageNumber % 2) == 1;
        var x = ComputeX(c, w, isOdd);
        // ComputeY returns the object's top edge, measured upward from the page bottom.
        var yTopDown = ComputeY(c, h, isOdd);
        if (LargestSide)
        {
            // Wrap side is judged against the column, not the reference area: the side with more
            // free room wins, and a tie goes to Left.
            var freeLeft = x - c.ColumnLeft;
            var freeRight = (c.ColumnLeft + c.ColumnWidth) - (x + w);
            obj.TextWrap.Side = freeLeft >= freeRight ? TextWrapSide.Left : TextWrapSide.Right;
        }
        // Subtracting the height turns the top edge into the bottom edge, so with a top of 770 and
        // a height of 100 the result's Y is 670.
        return (x, yTopDown - h);
    }

    private double ComputeX(AnchorContext c, double width, bool isOddPage)
    {
        var contentRight = c.ContentLeft + c.ContentWidth;
        // Any reference value not listed falls back to the current column.
        var (rangeStart, rangeLength) = HorizontalReference switch
        {
            AnchorHorizontalReference.Page => (0.0, c.PageWidth),
            AnchorHorizontalReference.Margin => (c.ContentLeft, c.ContentWidth),
            AnchorHorizontalReference.LeftMargin => (0.0, c.ContentLeft),
            AnchorHorizontalReference.RightMargin => (contentRight, c.PageWidth - contentRight),
            AnchorHorizontalReference.InsideMargin => isOddPage
                ? (0.0, c.ContentLeft)
                : (contentRight, c.PageWidth - contentRight),
            AnchorHorizontalReference.OutsideMargin => isOddPage
                ? (contentRight, c.PageWidth - contentRight)
                : (0.0, c.ContentLeft),
            _ => (c.ColumnLeft, c.ColumnWidth),
        };

        // A percentage overrides both alignment and offset and ignores the object's width: 0.25 of
        // a 595-wide page gives x = 148.75.
        if (HorizontalPercent.HasValue)
        {
            return rangeStart + (rangeLength * HorizontalPercent.Value);
        }

        var resolvedAlign = ResolveInsideOutside(HorizontalAlign, isOddPage);
        // Example for Center in a margin area with ContentLeft 72, ContentWidth 451 and width 100:
        // 72 + (451 - 100) / 2 = 247.5. Any other alignment uses the offset from the area's start.
        return resolvedAlign switch
        {
            AnchorAlignment.Center => rangeStart + ((rangeLength - width) / 2),
            AnchorAlignment.End => rangeStart + rangeLength - width,
            AnchorAlignment.Start => rangeStart,
            _ => rangeStart + HorizontalOffset,
        };
    }

    private double ComputeY(AnchorContext c, double height, bool isOddPage)
    {
        // The fallback anchors at the anchor's top with zero height, so End and Center are
        // measured from that single line.
        var (refY, refHeight) = VerticalReference switch
        {
            AnchorVerticalReference.Page => (c.PageHeight, c.PageHeight),
            AnchorVerticalReference.Margin => (c.ContentTop, c.ContentTop - c.ContentBottom),
            AnchorVerticalReference.TopMargin => (c.PageHeight, c.PageHeight - c.ContentTop),
            AnchorVerticalReference.BottomMargin => (c.ContentBottom, c.ContentBottom),
            AnchorVerticalReference.InsideMargin => isOddPage
                ? (c.PageHeight, c.PageHeight - c.ContentTop)
                : (c.ContentBottom, c.ContentBottom),
            AnchorVerticalReference.OutsideMargin => isOddPage
                ? (c.ContentBottom, c.ContentBottom)
                : (c.PageHeight, c.PageHeight - c.ContentTop),
            _ => (c.AnchorTop, 0.0),
        };

        if (VerticalPercent.HasValue)
        {
            // Prozent vom oberen Bereichsrand der Referenz aus.
            return refY - (refHeight * VerticalPercent.Value);
        }

        var resolvedAlign = ResolveInsideOutside(VerticalAlign, isOddPage);
        // Example for End in the margin area with ContentTop 770, ContentBottom 72 and height 100:
        // 770 - 698 + 100 = 172, so the bottom sits at 72. A positive offset moves the object
        // downward.
        return resolvedAlign switch
        {
            AnchorAlignment.Center => refY - ((refHeight - height) / 2),
            AnchorAlignment.End => refY - refHeight + height,
            AnchorAlignment.Start => refY,
            _ => refY - VerticalOffset,
        };
    }

    /// <summary>
    /// On odd pages Inside means Start and Outside means End; on even pages this flips. Other
    /// alignments are returned unchanged.
    /// </summary>
    private static AnchorAlignment ResolveInsideOutside(AnchorAlignment align, bool isOddPage) => align switch
    {
        AnchorAlignment.Inside => isOddPage ? AnchorAlignment.Start : AnchorAlignment.End,
        AnchorAlignment.Outside => isOddPage ? AnchorAlignment.End : AnchorAlignment.Start,
        _ => align,
    };
}

/// <summary>
/// Anzeigeliste mit Breite, Hoehe, Elementen und Funden.
/// </summary>
public sealed record Anzeigeliste(
    double Breite,
    double Hoehe,
    IReadOnlyList<AnzeigeElement> Elemente,
    IReadOnlyDictionary<string, int> Funde);

/// <summary>Basistyp fuer alle Anzeigelement-Typen der Liste.</summary>
public abstract record AnzeigeElement(int Folge, AnzeigeStil Stil);
