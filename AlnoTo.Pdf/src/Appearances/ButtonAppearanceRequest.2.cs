namespace AlnoTo.Pdf.Appearances;

/// <summary>
/// One widget annotation's button appearance state.
/// </summary>
public readonly record struct ButtonAppearanceRequest(
	double Width,
	double Height,
	bool Radio,
	AppearanceColor BackgroundColor,
	AppearanceColor BorderColor,
	double BorderWidth);
