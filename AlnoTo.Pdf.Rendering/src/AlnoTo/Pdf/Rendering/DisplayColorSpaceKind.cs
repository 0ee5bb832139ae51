/*
 * Declares six color-space categories, explicitly numbered zero through five.
 */
namespace AlnoTo.Pdf.Rendering;

public enum DisplayColorSpaceKind
{
    SeparationTint = 0,
    DeviceGray = 1,
    DeviceRgb = 2,
    DeviceCmyk = 3,
    Pattern = 4,
    Other = 5,
}
