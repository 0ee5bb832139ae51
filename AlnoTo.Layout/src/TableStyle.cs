/*
 * Holds a named table style whose values are each either set or unset. MergedWith combines two
 * styles property by property, and the argument's set values take precedence. ApplyTo then copies
 * only the set values onto a TableFrame, so unset values leave the frame as it was. This lets
 * styles be layered by merging or by applying them one after another.
 */
namespace AlnoTo.Layout;

/// <summary>
/// Benannter Tabellenstil: nur gesetzte Werte werden beim Zusammenführen und Anwenden
/// berücksichtigt.
/// </summary>
public sealed class TableStyle
{
    private string? _basedOn;

    /// <summary>
    /// The name is stored as given and nothing here reads it. MergedWith does not copy it, so a
    /// merged style always has BasedOn null.
    /// </summary>
    public string? BasedOn
    {
        get => _basedOn;
        set => _basedOn = value;
    }

    /// <summary>
    /// Every value starts Unset. A freshly created style therefore changes nothing in ApplyTo and
    /// loses to any set value in MergedWith.
    /// </summary>
    public StyleValue<double> BorderWidth { get; set; } = StyleValue<double>.Unset;
    public StyleValue<IReadOnlyList<double>> BorderColor { get; set; } =
        StyleValue<IReadOnlyList<double>>.Unset;
    public StyleValue<bool> HasHeader { get; set; } = StyleValue<bool>.Unset;
    public StyleValue<bool> HasHeaderColumn { get; set; } = StyleValue<bool>.Unset;
    public StyleValue<IReadOnlyList<double>> HeaderBackground { get; set; } =
        StyleValue<IReadOnlyList<double>>.Unset;
    public StyleValue<bool> RepeatHeader { get; set; } = StyleValue<bool>.Unset;
    public StyleValue<TableLineStyle> OuterTop { get; set; } = StyleValue<TableLineStyle>.Unset;
    public StyleValue<TableLineStyle> OuterRight { get; set; } = StyleValue<TableLineStyle>.Unset;
    public StyleValue<TableLineStyle> OuterBottom { get; set; } = StyleValue<TableLineStyle>.Unset;
    public StyleValue<TableLineStyle> OuterLeft { get; set; } = StyleValue<TableLineStyle>.Unset;
    public StyleValue<TableLineStyle> InnerHorizontal { get; set; } = StyleValue<TableLineStyle>.Unset;
    public StyleValue<TableLineStyle> InnerVertical { get; set; } = StyleValue<TableLineStyle>.Unset;

    /// <summary>
    /// Returns a new style and modifies neither input. For each property, other's value is used if
    /// set, otherwise this one's. For example, this.BorderWidth = 1 and other unset gives 1, while
    /// other = 0.5 gives 0.5. For a derived style to win, call it as base.MergedWith(derived).
    /// </summary>
    public TableStyle MergedWith(TableStyle other)
        => new TableStyle
        {
            BorderWidth = other.BorderWidth.IsSet ? other.BorderWidth : BorderWidth,
            BorderColor = other.BorderColor.IsSet ? other.BorderColor : BorderColor,
            HasHeader = other.HasHeader.IsSet ? other.HasHeader : HasHeader,
            HasHeaderColumn = other.HasHeaderColumn.IsSet
                ? other.HasHeaderColumn : HasHeaderColumn,
            HeaderBackground = other.HeaderBackground.IsSet
                ? other.HeaderBackground : HeaderBackground,
            RepeatHeader = other.RepeatHeader.IsSet ? other.RepeatHeader : RepeatHeader,
            OuterTop = other.OuterTop.IsSet ? other.OuterTop : OuterTop,
            OuterRight = other.OuterRight.IsSet ? other.OuterRight : OuterRight,
            OuterBottom = other.OuterBottom.IsSet ? other.OuterBottom : OuterBottom,
            OuterLeft = other.OuterLeft.IsSet ? other.OuterLeft : OuterLeft,
            InnerHorizontal = other.InnerHorizontal.IsSet
                ? other.InnerHorizontal : InnerHorizontal,
            InnerVertical = other.InnerVertical.IsSet
                ? other.InnerVertical : InnerVertical,
        };

    /// <summary>
    /// Überträgt alle gesetzten Werte auf die angegebene <see cref="TableFrame"/>;
    /// nicht gesetzte Werte bleiben dort unverändert.
    /// </summary>
    public void ApplyTo(TableFrame table)
    {
        // A null frame throws before any property is written, so the frame is never partly
        // updated.
        ArgumentNullException.ThrowIfNull(table);
        // Each assignment happens only when TryGet reports a set value. Applying several styles in
        // turn lets later set values overwrite earlier ones.
        if (BorderWidth.TryGet(out var v)) table.BorderWidth = v;
        if (BorderColor.TryGet(out var c)) table.BorderColor = c;
        if (HasHeader.TryGet(out var h)) table.HasHeader = h;
        if (HasHeaderColumn.TryGet(out var hc)) table.HasHeaderColumn = hc;
        if (HeaderBackground.TryGet(out var hb)) table.HeaderBackground = hb;
        if (RepeatHeader.TryGet(out var rh)) table.RepeatHeader = rh;
        if (OuterTop.TryGet(out var ot)) table.OuterTop = ot;
        if (OuterRight.TryGet(out var or)) table.OuterRight = or;
        if (OuterBottom.TryGet(out var ob)) table.OuterBottom = ob;
        if (OuterLeft.TryGet(out var ol)) table.OuterLeft = ol;
        if (InnerHorizontal.TryGet(out var ih)) table.InnerHorizontal = ih;
        if (InnerVertical.TryGet(out var iv)) table.InnerVertical = iv;
    }
}
