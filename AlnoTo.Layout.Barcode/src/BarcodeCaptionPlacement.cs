/*
 * Lists where a barcode caption can sit; Below, value zero, is the default.
 */
namespace AlnoTo.Layout.Barcode
{
    public enum BarcodeCaptionPlacement
    {
        Below,

        Above,

        InGuardBarStrip
    }
}
