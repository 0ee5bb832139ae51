/*
 * Holds a named table format in which every attribute is a StyleValue that may be left unset.
 * MergedWith layers two formats attribute by attribute: the argument's value wins wherever it is
 * set. ApplyTo then writes only the set attributes onto a TableFrame and leaves the frame's other
 * values as they were. Because of this, an unset attribute and an attribute explicitly set to an
 * empty or null value behave differently. BasedOn only names a base format and is never merged or
 * applied here.
 */
namespace AlnoTo.Layout;

using System;
using System.Collections.Generic;

/// <summary>
/// Tabellenformat: benanntes Format mit Randlinien, Kopfzeilen-/Kopfspalten-Schaltern und
/// Lineaturen, die <see cref="TableLinePainter"/> zeichnet. Nicht gesetzte Attribute lassen
/// den Wert der Tabelle unveraendert; <see cref="BasedOn"/> benennt das Basisformat.
/// </summary>
public sealed class TableStyle
{
    /// <summary>Randlinienstaerke.</summary>
    public StyleValue<double> BorderWidth { get; set; } = StyleValue<double>.Unset;
    /// <summary>
    /// The wrapped list is nullable, so a set value can itself be null. ApplyTo then writes that
    /// null to the table instead of keeping the table's colour.
    /// </summary>
    public StyleValue<IReadOnlyList<double>?> BorderColor { get; set; } = StyleValue<IReadOnlyList<double>?>.Unset;
    /// <summary>Kopfzeilen-Schalter.</summary>
    public StyleValue<bool> HasHeader { get; set; } = StyleValue<bool>.Unset;
    /// <summary>Kopfspalten-Schalter.</summary>
    public StyleValue<bool> HasHeaderColumn { get; set; } = StyleValue<bool>.Unset;
    /// <summary>Hintergrundfarbe der Kopfzellen.</summary>
    public StyleValue<IReadOnlyList<double>?> HeaderBackground { get; set; } = StyleValue<IReadOnlyList<double>?>.Unset;
    /// <summary>Kopfzeile nach Seitenumbruch wiederholt zeichnen.</summary>
    public StyleValue<bool> RepeatHeader { get; set; } = StyleValue<bool>.Unset;
    /// <summary>Lineatur der oberen Randlinie.</summary>
    public StyleValue<TableLineStyle> OuterTop { get; set; } = StyleValue<TableLineStyle>.Unset;
    /// <summary>
    /// Each outer edge is a separate attribute, so a derived format can override one side and
    /// inherit the rest.
    /// </summary>
    public StyleValue<TableLineStyle> OuterRight { get; set; } = StyleValue<TableLineStyle>.Unset;
    public StyleValue<TableLineStyle> OuterBottom { get; set; } = StyleValue<TableLineStyle>.Unset;
    public StyleValue<TableLineStyle> OuterLeft { get; set; } = StyleValue<TableLineStyle>.Unset;
    /// <summary>Innere Lineatur.</summary>
    public StyleValue<TableLineStyle> InnerHorizontal { get; set; } = StyleValue<TableLineStyle>.Unset;
    /// <summary>
    /// Kept independent of InnerHorizontal, so merging and applying treat the two directions
    /// separately.
    /// </summary>
    public StyleValue<TableLineStyle> InnerVertical { get; set; } = StyleValue<TableLineStyle>.Unset;
    /// <summary>Name des Basisformats.</summary>
    public string? BasedOn { get; set; }

    /// <summary>Kopiert je Attribut den Wert des spaeteren Formats, falls es ihn setzt,
    /// sonst den des frueheren.</summary>
    public TableStyle MergedWith(TableStyle other)
    {
        // Builds a new instance and changes neither input. The order matters. If this format sets
        // BorderWidth 1 and other sets 2 but leaves HasHeader unset, the result has BorderWidth 2
        // and this format's HasHeader. BasedOn is not copied, so it stays null in the result.
        return new TableStyle
        {
            BorderWidth = other.BorderWidth.IsSet ? other.BorderWidth : BorderWidth,
            BorderColor = other.BorderColor.IsSet ? other.BorderColor : BorderColor,
            HasHeader = other.HasHeader.IsSet ? other.HasHeader : HasHeader,
            HasHeaderColumn = other.HasHeaderColumn.IsSet ? other.HasHeaderColumn : HasHeaderColumn,
            HeaderBackground = other.HeaderBackground.IsSet ? other.HeaderBackground : HeaderBackground,
            RepeatHeader = other.RepeatHeader.IsSet ? other.RepeatHeader : RepeatHeader,
            OuterTop = other.OuterTop.IsSet ? other.OuterTop : OuterTop,
            OuterRight = other.OuterRight.IsSet ? other.OuterRight : OuterRight,
            OuterBottom = other.OuterBottom.IsSet ? other.OuterBottom : OuterBottom,
            OuterLeft = other.OuterLeft.IsSet ? other.OuterLeft : OuterLeft,
            InnerHorizontal = other.InnerHorizontal.IsSet ? other.InnerHorizontal : InnerHorizontal,
            InnerVertical = other.InnerVertical.IsSet ? other.InnerVertical : InnerVertical,
        };
    }

    /// <summary>Weist das Format der Tabelle zu: gesetzte Attribute
    /// ersetzen den Besitzstand, unberuehrte bleiben.</summary>
    public void ApplyTo(TableFrame table)
    {
        // Checked before any assignment, so a null table never receives a partial set of values.
        ArgumentNullException.ThrowIfNull(table);

        // Each block writes only when the attribute is set; an unset attribute leaves the table's
        // current value untouched.
        if (BorderWidth.TryGet(out var width))
        {
            table.BorderWidth = width;
        }

        if (BorderColor.TryGet(out var color))
        {
            table.BorderColor = color;
        }

        if (HasHeader.TryGet(out var hasHeader))
        {
            table.HasHeader = hasHeader;
        }

        if (HasHeaderColumn.TryGet(out var hasHeaderColumn))
        {
            table.HasHeaderColumn = hasHeaderColumn;
        }

        if (HeaderBackground.TryGet(out var headerBackground))
        {
            table.HeaderBackground = headerBackground;
        }

        if (RepeatHeader.TryGet(out var repeatHeader))
        {
            table.RepeatHeader = repeatHeader;
        }

        // Setting TableLineStyle.None here counts as set: it replaces the table's existing top
        // line with a 0-pt line, which the painter skips as invisible.
        if (OuterTop.TryGet(out var outerTop))
        {
            table.OuterTop = outerTop;
        }

        if (OuterRight.TryGet(out var outerRight))
        {
            table.OuterRight = outerRight;
        }

        if (OuterBottom.TryGet(out var outerBottom))
        {
            table.OuterBottom = outerBottom;
        }

        if (OuterLeft.TryGet(out var outerLeft))
        {
            table.OuterLeft = outerLeft;
        }

        if (InnerHorizontal.TryGet(out var innerHorizontal))
        {
            table.InnerHorizontal = innerHorizontal;
        }

        if (InnerVertical.TryGet(out var innerVertical))
        {
            // The blocks are independent of each other, so their order does not change the result.
            table.InnerVertical = innerVertical;
        }
    }
}
