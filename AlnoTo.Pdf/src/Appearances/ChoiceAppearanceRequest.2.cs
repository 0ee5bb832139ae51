using System.Collections.Generic;

namespace AlnoTo.Pdf.Appearances;

/// <summary>
/// One widget annotation's list-box field state.
/// </summary>
public readonly record struct ChoiceAppearanceRequest(
	IReadOnlyList<string> Options,
	int SelectedIndex,
	double Width,
	double Height,
	double FontSize,
	AppearanceColor TextColor,
	AppearanceColor BackgroundColor,
	AppearanceColor BorderColor,
	double BorderWidth);
