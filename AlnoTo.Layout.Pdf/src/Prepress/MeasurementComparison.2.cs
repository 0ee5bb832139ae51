using System;
using System.Collections.Generic;
using AlnoTo.Imaging.Farbe;

namespace AlnoTo.Layout.Pdf.Prepress;

/// <summary>
/// Bestimmt den farbmetrischen CIEDE2000-Abstand eines gemessenen Feldes zu seinem Referenzwert.
/// </summary>
public static class MeasurementComparison
{
    /// <summary>
    /// Bestimmt für jedes Referenzfeld den CIEDE2000-Abstand (<see cref="IccDeltaE.Ciede2000"/>)
    /// zu seinem gemessenen L*a*b*-Wert aus <paramref name="measured"/>.
    /// Referenzfelder ohne Referenzwert (<see cref="MeasurementPatch.ReferenceLab"/> ist <c>null</c>) werden übersprungen;
    /// Felder, zu denen kein Messwert vorliegt, werden in
    /// <see cref="MeasurementComparisonResult.MissingLabels"/> protokolliert. Trägt ein Referenzfeld eine
    /// <see cref="MeasurementPatch.Label"/>, erfolgt die Zuordnung über die Beschriftung
    /// (unabhängig von der Reihenfolge beim Einlesen); andernfalls über die Reihenfolge.
    /// </summary>
    /// <param name="reference">Die Referenzfelder des Messstreifens.</param>
    /// <param name="measured">Die gemessenen L*a*b*-Felder in der zugehörigen Feldreihenfolge.</param>
    /// <exception cref="ArgumentNullException"><paramref name="reference"/> oder <paramref name="measured"/> ist <c>null</c>.</exception>
    public static MeasurementComparisonResult Compare(IReadOnlyList<MeasurementPatch> reference, IReadOnlyList<MeasurementPatch> measured)
    {
        ArgumentNullException.ThrowIfNull(reference);
        ArgumentNullException.ThrowIfNull(measured);

        // Labels match without regard to case, and for a duplicate label only the first measured
        // patch is kept. Null measured entries and unlabelled ones are left out of this lookup.
        var byLabel = new Dictionary<string, MeasurementPatch>(StringComparer.OrdinalIgnoreCase);

        foreach (var patch in measured)
        {
            var label = patch?.Label;

            if (label is not null && !byLabel.ContainsKey(label))
            {
                byLabel[label] = patch!;
            }
        }

        var compared = new List<PatchDeltaE>();
        var missing = new List<string?>();

        for (var index = 0; index < reference.Count; index++)
        {
            var target = reference[index];

            if (target?.ReferenceLab is not { } reference1)
            {
                continue;
            }

            MeasurementPatch? other = null;

            // A labelled reference is matched only by its label. If no measured label matches, it
            // is reported missing without falling back to position. Only unlabelled references are
            // matched by index.
            if (target.Label is { } label && byLabel.TryGetValue(label, out var byMatchingLabel))
            {
                other = byMatchingLabel;
            }
            else if (target.Label is null && index < measured.Count)
            {
                other = measured[index];
            }

            // The measured value is read from the measured patch's ReferenceLab, so a matched
            // patch without one also counts as missing. An unlabelled miss adds null to the
            // missing list.
            if (other?.ReferenceLab is not { } measuredReference)
            {
                missing.Add(target.Label);
                continue;
            }

            var delta = IccDeltaE.Ciede2000(
                new IccLab(reference1.L, reference1.A, reference1.B),
                new IccLab(measuredReference.L, measuredReference.A, measuredReference.B));

            compared.Add(new PatchDeltaE(target.Label, reference1, measuredReference, delta));
        }

        // If no patch was compared, both the maximum and the average stay 0.
        var maximum = 0d;
        var sum = 0d;

        foreach (var patchDelta in compared)
        {
            maximum = Math.Max(maximum, patchDelta.DeltaE2000);
            sum += patchDelta.DeltaE2000;
        }

        var average = compared.Count > 0 ? sum / compared.Count : 0;

        return new MeasurementComparisonResult(compared, missing, maximum, average);
    }
}
