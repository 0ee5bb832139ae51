/*
 * Builds a CMYK measurement strip of 6 mm square patches. It holds a paper patch, four tints of
 * each process colour, four overprints and a grey. A second variant starts from the same generic
 * patches and swaps in the reference Lab value from a loaded list wherever one matches a patch's
 * CMYK values. Both variants share BuildMediaWedgePatches, so patch order and count stay
 * identical.
 */
using System;
using System.Collections.Generic;

namespace AlnoTo.Layout.Pdf.Prepress;

public static class StandardControlStrip
{
    public const double MediaWedgePatchMm = 6d;

    /// <summary>
    /// RequiresLicense comes from the explicit flag here and is not tied to licenseId.
    /// </summary>
    public static MeasurementStrip MediaWedgeCmyk(bool requiresLicense = false, string? licenseId = null) => new(
        BuildMediaWedgePatches())
    {
        PatchWidthMm = MediaWedgePatchMm,
        PatchHeightMm = MediaWedgePatchMm,
        Source = "MediaWedgeCmyk (Struktur, generische Werte)",
        RequiresLicense = requiresLicense,
        LicenseId = licenseId,
    };

    /// <summary>
    /// <para>Variante mit geladenen Sollwerten; fehlt ein passender Eintrag, bleibt das
    /// generische Feld stehen.</para>
    /// </summary>
    public static MeasurementStrip MediaWedgeCmykWithReferences(
        IReadOnlyList<MeasurementPatch> loadedReferences,
        string? licenseId = null)
    {
        // An empty list is allowed; every patch then stays generic.
        if (loadedReferences is null) throw new ArgumentNullException(nameof(loadedReferences));
        var patches = new List<MeasurementPatch>();
        foreach (var field in BuildMediaWedgePatches())
        {
            var match = FindByCmyk(loadedReferences, field);
            // A match whose ReferenceLab is null keeps the generic patch, and the search does not
            // go on to a later reference. The rebuilt patch keeps the generic label, because
            // matching looks only at CMYK.
            patches.Add(match?.ReferenceLab is { } lab
                ? new MeasurementPatch(field.Cyan, field.Magenta, field.Yellow, field.Black, field.Label, lab)
                : field);
        }
        return new MeasurementStrip(patches)
        {
            PatchWidthMm = MediaWedgePatchMm,
            PatchHeightMm = MediaWedgePatchMm,
            Source = "MediaWedgeCmyk (Struktur + geladene Sollwerte)",
            RequiresLicense = licenseId is not null,
            LicenseId = licenseId,
        };
    }

    private static List<MeasurementPatch> BuildMediaWedgePatches()
    {
        // The resulting order is Papier, C100 to C10, M, Y and K likewise, then CM, CY, MY, CMY
        // and Grau: 1 + 16 + 5 = 22 patches.
        var patches = new List<MeasurementPatch>
        {
            new MeasurementPatch(0d, 0d, 0d, 0d, "Papier", null),
        };
        foreach (var (channel, name) in new[] { (0, "C"), (1, "M"), (2, "Y"), (3, "K") })
        {
            foreach (var tint in MediaWedgeTintSteps)
            {
                var cmyk = new double[4];
                // Only the current channel gets a value. For example, M70 becomes (0, 0.7, 0, 0)
                // and its label reads "M70".
                cmyk[channel] = tint / 100d;
                patches.Add(new MeasurementPatch(cmyk[0], cmyk[1], cmyk[2], cmyk[3], $"{name}{tint}", null));
            }
        }
        patches.Add(new MeasurementPatch(1d, 1d, 0d, 0d, "CM", null));
        patches.Add(new MeasurementPatch(1d, 0d, 1d, 0d, "CY", null));
        patches.Add(new MeasurementPatch(0d, 1d, 1d, 0d, "MY", null));
        patches.Add(new MeasurementPatch(1d, 1d, 1d, 0d, "CMY", null));
        patches.Add(new MeasurementPatch(0.5d, 0.4d, 0.4d, 0d, "Grau", null));
        return patches;
    }

    private static MeasurementPatch? FindByCmyk(IReadOnlyList<MeasurementPatch> references, MeasurementPatch field)
    {
        // The 1e-6 tolerance absorbs rounding, such as a loaded 0.7 that differs slightly from 70
        // / 100.
        static bool Close(double a, double b) => Math.Abs(a - b) <= 1e-6;

        // References are scanned in list order, so with duplicate CMYK entries the first one wins.
        foreach (var reference in references)
        {
            if (Close(reference.Cyan, field.Cyan)
                && Close(reference.Magenta, field.Magenta)
                && Close(reference.Yellow, field.Yellow)
                && Close(reference.Black, field.Black))
                return reference;
        }
        return null;
    }

    /// <summary>
    /// The order of these steps sets the patch order and labels. Changing how many there are
    /// changes the patch count, 1 + 4n + 5.
    /// </summary>
    public static IReadOnlyList<int> MediaWedgeTintSteps { get; } = [100, 70, 40, 10];
}
