/*
 * Lists the shapes a barcode module can take; Square, value zero, is the default.
 */
namespace AlnoTo.Layout.Barcode
{
    public enum BarcodeModuleShape
    {
        Square,
        Round
    }
}
