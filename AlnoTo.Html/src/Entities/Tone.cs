/*
 * Declares an internal set of six tones, each base tone followed by its Alt variant.
 */
namespace Entities;

internal enum Tone
{
    Primary,
    PrimaryAlt,
    Secondary,
    SecondaryAlt,
    Tertiary,
    TertiaryAlt,
}
