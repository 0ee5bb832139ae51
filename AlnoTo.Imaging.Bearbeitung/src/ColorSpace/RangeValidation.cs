/*
 * Checks and evaluates a trapezoid profile of four values on the 0 to 1 scale. ValidateEdges
 * rejects values that are out of range or out of order. ComputeFalloff maps a depth to coverage: 0
 * outside the edges, 1 between the two full points, and a Smooth ramp on each flank.
 */
using System;
using AlnoTo.Imaging.Bearbeitung;

namespace ColorSpace;

internal static class RangeValidation
{
    internal static void ValidateEdges(
        double lowerEdge, double lowerFull, double upperFull,
        double upperEdge
    )
    {
        foreach (double value in new[] {lowerEdge, lowerFull, upperFull, upperEdge})
        {
            if (double.IsFinite(value) is false || value < 0 || value > 1)
            {
                throw new ArgumentOutOfRangeException(nameof(lowerEdge), value, "Ein Wert des Adobe-Interoperabilität-:<c>DepthRange</c>-Profils liegt zwischen 0 und 1.");
            }
        }
        // Equal neighbours pass this check, so a flank may have zero width; ComputeFalloff then
        // returns 0 before it could divide by that width.
        if (lowerEdge > lowerFull || lowerFull > upperFull || upperFull > upperEdge)
        {
            throw new ArgumentOutOfRangeException(nameof(lowerEdge), "Die Interoperabilität-:Adobe-Neuigkeiten-:Feld (Einordnung je Ab/AnDepthRange/Unter-DepthRange/Satz, DepthRange/…Obergrenze …Liegestellung…) muss monoton übereinanderaufsteigen.");
        }
    }

    internal static double ComputeFalloff(double tiefeSoll, double lowerEdge, double lowerFull, double upperFull, double upperEdge)
    {
        if (tiefeSoll < lowerFull)
        {
            // Example: lowerEdge 0.2, lowerFull 0.4 and depth 0.3 give Smooth(0.5).
            return tiefeSoll > lowerEdge ? PhotoMask.Smooth((tiefeSoll - lowerEdge) / (lowerFull - lowerEdge)) : 0.0;
        }
        // Example: upperFull 0.6, upperEdge 0.8 and depth 0.7 give Smooth(0.5).
        if (tiefeSoll > upperFull)
        {
            return tiefeSoll < upperEdge ? PhotoMask.Smooth((upperEdge - tiefeSoll) / (upperEdge - upperFull)) : 0.0;
        }
        // Depths equal to lowerFull or upperFull land here and get full coverage.
        return 1.0;
    }
}
