/*
 * Bit flags for device colour spaces, which combine Gray, RGB and CMYK.
 */
using AlnoTo.Pdf.Objects;

namespace AlnoTo.Pdf.Content
{
    [System.Flags]
    public enum DeviceColorSpaces
    {
        None = 0,
        Gray = 1,
        Rgb = 2,
        Cmyk = 4
    }
}
