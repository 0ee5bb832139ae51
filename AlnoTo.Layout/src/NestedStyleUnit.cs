/*
 * Enumerates the units that bound how far a nested style reaches.
 */
using AlnoTo.Grafik;

namespace AlnoTo.Layout;

public enum NestedStyleUnit
{
    Characters,
    Words,
    Sentences,
    UpToCharacter,
    ThroughCharacter,
}
