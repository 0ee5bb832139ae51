/*
 * Chooses a printing work style from two flags and computes collation marks, one per signature,
 * spaced evenly down the spine. Both methods are pure and static.
 */
using System;
using System.Collections.Generic;

namespace AlnoTo.Layout.Pdf.Prepress;

public enum SheetSide
{
    Front,

    Back,
}

public enum PrintingWorkStyle
{
    Sheetwork,

    WorkAndTurn,

    WorkAndTumble,
}

public sealed record CollationMark(
    int SignatureIndex,
    double XMm,
    double YMm,
    double WidthMm,
    double HeightMm);

public static class SheetWork
{
    public const double DefaultMarkLengthMm = 8d;

    public const double DefaultMarkWidthMm = 3d;

    /// <summary>
    /// Always returns the default constant, even when ComputeMarks was called with another length.
    /// </summary>
    public static double MarkLengthMm => DefaultMarkLengthMm;

    public static PrintingWorkStyle Recommend(bool oneUp, bool sameGripperEdge = true)
    {
        // When oneUp is false, the result is Sheetwork whatever sameGripperEdge says.
        if (!oneUp)
            return PrintingWorkStyle.Sheetwork;
        if (!sameGripperEdge)
            return PrintingWorkStyle.WorkAndTumble;
        return PrintingWorkStyle.WorkAndTurn;
    }

    public static IReadOnlyList<CollationMark> ComputeMarks(
        int signatureCount,
        double spineLengthMm,
        double markLengthMm = DefaultMarkLengthMm,
        double markWidthMm = DefaultMarkWidthMm)
    {
        if (signatureCount < 1)
            throw new ArgumentOutOfRangeException(nameof(signatureCount), signatureCount,
                "Es braucht mindestens eine Lage.");
        Positive(spineLengthMm, nameof(spineLengthMm));
        Positive(markLengthMm, nameof(markLengthMm));
        Positive(markWidthMm, nameof(markWidthMm));

        // Example: spine 200 mm, mark 8 mm, 5 signatures gives travel 192 and step 48. The mark y
        // values are then 192, 144, 96, 48 and 0, so the first mark reaches the spine's end and
        // the last starts at zero.
        var travelMm = spineLengthMm - markLengthMm;
        // A single signature has step 0, avoiding division by zero, and gets one mark at spine
        // minus mark length.
        var stepMm = signatureCount > 1 ? travelMm / (signatureCount - 1) : 0d;
        var marks = new CollationMark[signatureCount];
        for (var index = 0; index < signatureCount; index++)
        {
            var yMm = spineLengthMm - markLengthMm - index * stepMm;
            // Every mark sits at x 0; its width and height are the mark width and length.
            marks[index] = new CollationMark(index, 0d, yMm, markWidthMm, markLengthMm);
        }
        return marks;
    }

    private static void Positive(double value, string name)
    {
        if (!double.IsFinite(value) || value <= 0d)
            throw new ArgumentOutOfRangeException(name, value,
                "Das Masz muss endlich und groesser als 0 sein.");
    }
}
