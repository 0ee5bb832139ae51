using System;
using System.Collections.Generic;
using AlnoTo.Imaging.Farbe;

namespace AlnoTo.Layout.Pdf.Prepress;

/// <summary>
/// ΔE2000-Abweichung eines gemessenen Patches gegen seinen Sollpatch.
/// </summary>
/// <param name="Label">Patch-Name — auf beiden Seiten identisch; ein Patch ohne Namen wird
/// nach seiner Position zugeordnet.</param>
/// <param name="Reference">L*a*b* des Sollstreifens.</param>
/// <param name="Measured">L*a*b* des gemessenen Farbwerts.</param>
/// <param name="DeltaE2000">Farbabstand nach CIEDE2000.</param>
public sealed record PatchDeltaE(
    string? Label,
    LabColor Reference,
    LabColor Measured,
    double DeltaE2000);

/// <summary>
/// Ergebnis des Vergleichs eines Messbildes gegen den Sollstreifen
/// (<see cref="MeasurementComparison.Compare"/>).
/// </summary>
public sealed record MeasurementComparisonResult(
    IReadOnlyList<PatchDeltaE> Fields,
    IReadOnlyList<string?> Unmatched,
    double MaxDeltaE,
    double MeanDeltaE);

/// <summary>
/// Vergleicht die im Messbild gelesenen Patch-Farben gegen den Sollstreifen
/// (<see cref="MeasurementPatch.ReferenceLab"/>) und liefert je Patch ΔE2000 plus
/// Gesamtmaßzahlen.
/// </summary>
public static class MeasurementComparison
{
    /// <summary>
    /// Vergleicht die gelesenen Patches gegen den Sollstreifen, paarweise nach Namen ohne
    /// Beachtung der Groß-/Kleinschreibung; Sollpatches ohne Namen paaren nach ihrer Position.
    /// Sollpatches ohne Sollfarbe werden übersprungen. Findet sich zu einem Sollpatch kein
    /// gemessener Patch mit Farbwert, landet sein Name in
    /// <see cref="MeasurementComparisonResult.Unmatched"/>.
    /// </summary>
    /// <remarks>
    /// Wirft, wenn <paramref name="reference"/> oder <paramref name="measured"/>
    /// <see langword="null"/> sind (<see cref="ArgumentNullException"/>).
    /// </remarks>
    public static MeasurementComparisonResult Compare(
        IReadOnlyList<MeasurementPatch> reference,
        IReadOnlyList<MeasurementPatch> measured)
    {
        ArgumentNullException.ThrowIfNull(reference);
        ArgumentNullException.ThrowIfNull(measured);

        // Label lookup ignores case. The first measured patch with a label wins and later
        // duplicates are ignored. Null and unnamed patches stay out of this map and can only pair
        // by position.
        Dictionary<string, MeasurementPatch> measuredByName = new(StringComparer.OrdinalIgnoreCase);

        foreach (MeasurementPatch patch in measured)
        {
            string? label = patch?.Label;

            if (label is not null && !measuredByName.ContainsKey(label))
            {
                measuredByName[label] = patch!;
            }
        }

        List<PatchDeltaE> fields = new();
        List<string?> unmatched = new();

        for (int i = 0; i < reference.Count; i++)
        {
            MeasurementPatch target = reference[i];

            // Null reference entries and those without a target colour are skipped and never
            // appear in Unmatched either.
            if (target?.ReferenceLab is not { } targetLab)
            {
                continue;
            }

            MeasurementPatch? match = null;

            // A named reference patch pairs only by name and never falls back to its position, so
            // a missing name puts it in Unmatched.
            if (target.Label is { } targetName &&
                measuredByName.TryGetValue(targetName, out MeasurementPatch? namedMatch))
            {
                match = namedMatch;
            }
            else if (target.Label is null && i < measured.Count)
            {
                // Positional pairing takes the same index in the measured list, counting named and
                // null entries, without checking that patch's label.
                match = measured[i];
            }

            // The measured colour is read from the match's ReferenceLab. A match without one
            // counts as unmatched, and Unmatched then holds null for an unnamed patch.
            if (match?.ReferenceLab is not { } matchedLab)
            {
                unmatched.Add(target.Label);
                continue;
            }

            double delta = IccDeltaE.Ciede2000(
                new IccLab(targetLab.L, targetLab.A, targetLab.B),
                new IccLab(matchedLab.L, matchedLab.A, matchedLab.B));

            fields.Add(new PatchDeltaE(target.Label, targetLab, matchedLab, delta));
        }

        // Starting at 0 suits ΔE2000, which is never negative. With no paired patches both max and
        // mean stay 0, the same as a perfect match.
        double max = 0;
        double sum = 0;

        foreach (PatchDeltaE field in fields)
        {
            max = Math.Max(max, field.DeltaE2000);
            sum += field.DeltaE2000;
        }

        double mean = fields.Count > 0 ? sum / fields.Count : 0;

        return new MeasurementComparisonResult(fields, unmatched, max, mean);
    }
}
