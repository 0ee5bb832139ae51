/*
 * Declares two finding severities; Info is the zero value, so an unset severity reads as Info.
 */
namespace AlnoTo.Layout.Svg;

public enum SvgFindingSeverity
{
    Info,
    Warning,
}
