/*
 * Holds optional cell presentation values, each starting Unset so that a set value can be told
 * apart from an absent one. MergedWith layers two styles into a new one, and ApplyTo writes only
 * the set values onto a TableCell, leaving the cell's other properties as they were.
 */
namespace AlnoTo.Layout;

/// <summary>Presentation properties stored on one cell.</summary>
public sealed class CellStyle
{
	/// <summary>
	/// Plays no part in MergedWith or ApplyTo.
	/// </summary>
	public string? BasedOn { get; set; }

	public StyleValue<IReadOnlyList<double>?> Background { get; set; } = StyleValue<IReadOnlyList<double>?>.Unset;

	public StyleValue<double> Padding { get; set; } = StyleValue<double>.Unset;

	public StyleValue<double> Spacing { get; set; } = StyleValue<double>.Unset;

	public StyleValue<VerticalAlignment> VerticalAlignment { get; set; } = StyleValue<VerticalAlignment>.Unset;

	public StyleValue<TableLineStyle> BorderTop { get; set; } = StyleValue<TableLineStyle>.Unset;

	public StyleValue<TableLineStyle> BorderRight { get; set; } = StyleValue<TableLineStyle>.Unset;

	public StyleValue<TableLineStyle> BorderBottom { get; set; } = StyleValue<TableLineStyle>.Unset;

	public StyleValue<TableLineStyle> BorderLeft { get; set; } = StyleValue<TableLineStyle>.Unset;

	public StyleValue<TableShadow> Shadow { get; set; } = StyleValue<TableShadow>.Unset;

	/// <summary>
	/// Builds a new style in which each property set on other wins, and any other property keeps
	/// this style's value; neither input changes, and BasedOn is not copied, so the result has
	/// none. For example, this with Padding 4 and Spacing 2, merged with an other that sets only
	/// Padding 8, gives Padding 8 and Spacing 2.
	/// </summary>
	public CellStyle MergedWith(CellStyle other)
	{
		return new CellStyle
		{
			Background = other.Background.IsSet ? other.Background : Background,
			Padding = other.Padding.IsSet ? other.Padding : Padding,
			Spacing = other.Spacing.IsSet ? other.Spacing : Spacing,
			VerticalAlignment = other.VerticalAlignment.IsSet ? other.VerticalAlignment : VerticalAlignment,
			BorderTop = other.BorderTop.IsSet ? other.BorderTop : BorderTop,
			BorderRight = other.BorderRight.IsSet ? other.BorderRight : BorderRight,
			BorderBottom = other.BorderBottom.IsSet ? other.BorderBottom : BorderBottom,
			BorderLeft = other.BorderLeft.IsSet ? other.BorderLeft : BorderLeft,
			Shadow = other.Shadow.IsSet ? other.Shadow : Shadow,
		};
	}

	/// <summary>Applies only explicitly set values; unset properties leave the cell unchanged.</summary>
	public void ApplyTo(TableCell cell)
	{
		// Each property is checked on its own, so a style that sets only Padding changes only
		// cell.Padding.
		ArgumentNullException.ThrowIfNull(cell);

		if (Background.TryGet(out var background))
			cell.Background = background;
		if (Padding.TryGet(out var padding))
			cell.Padding = padding;
		if (Spacing.TryGet(out var spacing))
			cell.Spacing = spacing;
		if (VerticalAlignment.TryGet(out var vertical))
			cell.VerticalAlignment = vertical;
		if (BorderTop.TryGet(out var borderTop))
			cell.BorderTop = borderTop;
		if (BorderRight.TryGet(out var borderRight))
			cell.BorderRight = borderRight;
		if (BorderBottom.TryGet(out var borderBottom))
			cell.BorderBottom = borderBottom;
		if (BorderLeft.TryGet(out var borderLeft))
			cell.BorderLeft = borderLeft;
		if (Shadow.TryGet(out var shadow))
			cell.Shadow = shadow;
	}
}
