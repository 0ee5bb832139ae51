/*
 * Pairs a border style with an optional colour string.
 */
namespace AlnoTo.Layout;

public sealed record XlsxBorderInfo(XlsxBorderStyleInfo Style, string? ColorHex)
{
    public XlsxBorderStyleInfo Style { get; init; } = Style;
    public string? ColorHex { get; init; } = ColorHex;
}
