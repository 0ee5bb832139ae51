/*
 * Wraps one optional font library in a holder whose value can be reassigned.
 */
using AlnoTo.Fonts;

namespace AlnoTo.Layout.Pdf;

public sealed class FontLibraryRef
{
    /// <summary>
    /// Starts null until something assigns it.
    /// </summary>
    public FontLibrary? Library { get; set; }
}
