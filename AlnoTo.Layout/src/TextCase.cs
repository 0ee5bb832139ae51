/*
 * Enumerates case styles for text: left unchanged, uppercase, or small caps.
 */
using AlnoTo.Fonts;

namespace AlnoTo.Layout;

public enum TextCase
{
    None,
    Uppercase,
    SmallCaps,
}
