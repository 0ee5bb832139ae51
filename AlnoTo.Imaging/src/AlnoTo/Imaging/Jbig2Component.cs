/*
 * Pairs a cut-out bitmap with the page position of its top-left corner.
 */
namespace AlnoTo.Imaging;

public sealed record Jbig2Component(
    Jbig2Bitmap Bitmap,
    int X,
    int Y);
