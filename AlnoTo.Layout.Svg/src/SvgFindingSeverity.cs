namespace AlnoTo.Layout.Svg;

/// <summary>
/// Members carry implicit values from zero, so default(SvgFindingSeverity) is Info and Warning
/// compares greater.
/// </summary>
public enum SvgFindingSeverity
{
    Info,
    Warning,
    /// <summary>The name under which the SVG renderer of the PDF tools reads <see cref="Info"/>.</summary>
    Note = Info
}
