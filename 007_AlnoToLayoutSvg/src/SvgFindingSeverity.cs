namespace AlnoTo.Layout.Svg;

/// <summary>
/// Members carry implicit values from zero, so default(SvgFindingSeverity) is Info and Warning
/// compares greater.
/// </summary>
public enum SvgFindingSeverity
{
    Info,
    Warning
}
