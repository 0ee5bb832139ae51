/*
 * Inclusive pixel box of a vertical stroke; inner bounds left at their int.MinValue/int.MaxValue
 * defaults make the core span fall back to Top and Bottom.
 */
namespace Wellavik.PDFTools.MusicOcr;

/// <summary>Ein senkrechter, zusammenhaengender, dunkler Balken im Notenbild.</summary>
internal sealed record VerticalStroke(
    int Left, int Right, int Top, int Bottom,
    int InnerTop = int.MinValue, int InnerBottom = int.MaxValue)
{
    public int CoreTop => InnerTop != int.MinValue ? InnerTop : Top;
    public int CoreBottom => InnerBottom != int.MaxValue ? InnerBottom : Bottom;
    public double CentreX => (Left + Right) / 2.0;
    public int Height => Bottom - Top + 1;
    public int Width => Right - Left + 1;
}
