namespace AlnoTo.Layout;

/// <summary>
/// Container for run-around settings: mode, side, insets and the
/// contour fallback flag.
/// </summary>
public sealed class TextWrapSettings
	{
	/// <summary>
	/// The default is None, so a new instance reports IsActive as false.
	/// </summary>
	public TextWrapMode Mode { get; set; } = TextWrapMode.None;
	public TextWrapSide Side { get; set; }

	/// <summary>
	/// Insets are stored as given. Negative or non-finite values are not rejected.
	/// </summary>
	public double InsetTop { get; set; }
	public double InsetRight { get; set; }
	public double InsetBottom { get; set; }
	public double InsetLeft { get; set; }

	/// <summary>
	/// Sets all four insets to the same value. Chainable.
	/// </summary>
	public TextWrapSettings SetAllInsets(double inset)
		{
		InsetTop = inset;
		InsetRight = inset;
		InsetBottom = inset;
		InsetLeft = inset;
		return this;
		}

	/// <summary>True when this frame's mode is anything other than <see cref="TextWrapMode.None"/>.</summary>
	public bool IsActive => Mode != TextWrapMode.None;

	public bool ContourFellBackToBoundingBox { get; set; }
	}
