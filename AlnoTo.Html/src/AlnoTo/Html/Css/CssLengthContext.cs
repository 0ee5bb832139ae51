namespace AlnoTo.Html.Css;

/// <summary>
/// The font metrics a length depends on. <c>em</c> is measured against the
/// element's own computed font-size; <c>rem</c> against the root element's.
/// </summary>
/// <param name="FontSize">The element's computed font-size, in px.</param>
/// <param name="RootFontSize">The root element's font-size, in px.</param>
/// <param name="PercentageBase">What a bare <c>%</c> resolves against.</param>
public readonly record struct CssLengthContext(
    double FontSize,
    double RootFontSize,
    double PercentageBase,
    double ViewportWidth = 0,
    double ViewportHeight = 0);
