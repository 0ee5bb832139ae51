/*
 * Builds a CMYK media-wedge measurement strip of 6 mm square patches. MediaWedgePatches lists the
 * patches in a fixed order: a zero-ink patch, a ramp for each ink at every tint step, then two-
 * and three-ink overprints and a 0.5/0.4/0.4 three-ink patch. MediaWedgeCmyk wraps that list
 * unchanged, while MediaWedgeCmykWithReferences attaches Lab references taken from loaded patches
 * whose four ink values match within a small tolerance. The first method takes its license flag
 * from the caller; the second requires a license only when an identifier is given.
 */
using System;
using System.Collections.Generic;

namespace AlnoTo.Layout.Pdf.Prepress
{
    public static class StandardControlStrip
    {
        public const double MediaWedgePatchMm = 6d;

        public static IReadOnlyList<int> MediaWedgeTintSteps { get; } = [100, 70, 40, 10];

        public static MeasurementStrip MediaWedgeCmyk(bool requiresLicense = false, string? licenseId = null) => new(MediaWedgePatches())
        {
            PatchWidthMm = MediaWedgePatchMm,
            PatchHeightMm = MediaWedgePatchMm,
            Source = Construct.s_0(),
            RequiresLicense = requiresLicense,
            LicenseId = licenseId
        };

        // Pairs each standard patch with the reference Lab value of the matching loaded patch;
        // a patch without a match or without a reference keeps the standard patch as it is.
        public static MeasurementStrip MediaWedgeCmykWithReferences(IReadOnlyList<MeasurementPatch> loadedReferences, string? licenseId = null)
        {
            // A null list throws; an empty one yields every standard patch without a reference.
            ArgumentNullException.ThrowIfNull(loadedReferences);
            var patches = new List<MeasurementPatch>();
            foreach (var standard in MediaWedgePatches())
            {
                // The first loaded patch with matching inks wins; only its Lab value is used, and
                // the standard label and components are kept.
                var matched = FindByComponents(loadedReferences, standard);
                patches.Add(matched?.ReferenceLab is LabColor reference
                    ? new MeasurementPatch(standard.Cyan, standard.Magenta, standard.Yellow, standard.Black, standard.Label, reference)
                    : standard);
            }
            return new MeasurementStrip(patches)
            {
                PatchWidthMm = MediaWedgePatchMm,
                PatchHeightMm = MediaWedgePatchMm,
                Source = Construct.s_1(),
                RequiresLicense = licenseId != null,
                LicenseId = licenseId
            };
        }

        /// <summary>
        /// Yields 22 patches: one with no ink, four single-ink ramps of four steps each, then five
        /// mixes.
        /// </summary>
        private static List<MeasurementPatch> MediaWedgePatches()
        {
            var patches = new List<MeasurementPatch>
            {
                new(0d, 0d, 0d, 0d, Construct.s_2(), null)
            };
            // Each index chooses the constructor slot it fills: 0 cyan, 1 magenta, 2 yellow, 3
            // black.
            var ramps = new (int Component, string Name)[]
            {
                (0, Construct.s_3()), (1, Construct.s_4()), (2, Construct.s_5()), (3, Construct.s_6())
            };
            foreach (var (component, name) in ramps)
            {
                foreach (var step in MediaWedgeTintSteps)
                {
                    var value = step / 100d;
                    // A zeroed array for each step sets only the ramp's ink, so magenta at 40
                    // becomes (0, 0.4, 0, 0).
                    var components = new double[4];
                    components[component] = value;
                    patches.Add(new MeasurementPatch(components[0], components[1], components[2], components[3], $"{name}{step}", null));
                }
            }
            patches.Add(new MeasurementPatch(1d, 1d, 0d, 0d, Construct.s_7(), null));
            patches.Add(new MeasurementPatch(1d, 0d, 1d, 0d, Construct.s_8(), null));
            patches.Add(new MeasurementPatch(0d, 1d, 1d, 0d, Construct.s_9(), null));
            patches.Add(new MeasurementPatch(1d, 1d, 1d, 0d, Construct.s_10(), null));
            patches.Add(new MeasurementPatch(0.5d, 0.4d, 0.4d, 0d, Construct.s_11(), null));
            return patches;
        }

        private static MeasurementPatch? FindByComponents(IReadOnlyList<MeasurementPatch> loaded, MeasurementPatch standard)
        {
            foreach (var patch in loaded)
            {
                if (AreClose(patch.Cyan, standard.Cyan)
                    && AreClose(patch.Magenta, standard.Magenta)
                    && AreClose(patch.Yellow, standard.Yellow)
                    && AreClose(patch.Black, standard.Black))
                {
                    return patch;
                }
            }
            return null;
        }

        /// <summary>
        /// The 1e-6 tolerance lets a loaded 0.7000001 still match the standard 0.7.
        /// </summary>
        internal static bool AreClose(double left, double right) => Math.Abs(left - right) <= 1e-6;
    }
}
