/*
 * Enumerates the marker styles a list item can show, either bullets or numbering.
 */
using System;
using AlnoTo.Grafik;

namespace AlnoTo.Layout;

public enum ListMarker
{
    Bullet,
    Decimal,
    LowercaseRoman,
    UppercaseRoman,
    LowercaseAlpha,
    UppercaseAlpha,
    None,
    CircleBullet,
    SquareBullet,
}
