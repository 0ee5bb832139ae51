using System;
using AlnoTo.Grafik;

namespace AlnoTo.Layout;

/// <summary>
/// Odd is member zero, so a default PageParity value is Odd.
/// </summary>
public enum PageParity
{
    Odd,
    Even,
}

public enum PageOrientation
{
    Portrait,
    Landscape,
}

/// <summary>Page-number rendering style for a label range.</summary>
public enum PageLabelStyle
{
    Decimal,
    UppercaseRoman,
    LowercaseRoman,
    UppercaseLetters,
    LowercaseLetters,
    None,
}
