/*
 * Chooses where a caption's text sits relative to the barcode.
 */
namespace AlnoTo.Layout.Barcode
{
    public enum BarcodeCaptionPlacement
    {
        Below = 0,
        Above = 1,
        InGuardBarStrip = 2,
    }
}
