using System;
using Runtime = System.Runtime;
using System.Collections.Immutable;
using Globalization = System.Globalization;
namespace AlnoTo.Imaging.Bearbeitung;

/// <summary>
/// Liefert eine Kopie des Rezepts, in die ausgewählte Sparten (<see cref="DevelopSettings"/>) aus einem Quell-Rezept übernommen werden.
/// </summary>
public static class DevelopSync
{
    /// <summary>
    /// Übernimmt die ausgewählten Sparten aus einem Quell-Rezept in eine Kopie des Ziel-Rezepts.
    /// </summary>
    /// <param name="target">Das Ziel-Rezept; bleibt unverändert.</param>
    /// <param name="source">Das Quell-Rezept, aus dem übernommen wird.</param>
    /// <param name="settings">Die zu synchronisierenden Sparten.</param>
    /// <returns>Eine Kopie von <paramref name="target"/> mit den übernommenen Sparten.</returns>
    public static DevelopRecipe Apply(DevelopRecipe target, DevelopRecipe source, DevelopSettings settings)
    {
        ArgumentNullException.ThrowIfNull( target);
        ArgumentNullException.ThrowIfNull( source);

        // Each `with` below produces a new record, so target itself is never modified. The later
        // blocks build on the record from the earlier ones.
        DevelopRecipe result = target;

        // HasFlag is true only when all bits of the tested flag are set in settings. Several flags
        // may be combined, and each block is checked on its own. The blocks write disjoint
        // properties, so their order does not matter.
        if (settings.HasFlag( DevelopSettings.WhiteBalance))
        {
            // Temperature and tint are taken over as a pair so the white balance stays consistent.
            result = result with
            {
                TemperatureKelvin = source.TemperatureKelvin,
                Tint = source.Tint
            };
        }

        if (settings.HasFlag( DevelopSettings.Exposure))
        {
            result = result with
            {
                Exposure = source.Exposure
            };
        }

        if (settings.HasFlag( DevelopSettings.Contrast))
        {
            result = result with
            {
                Contrast = source.Contrast
            };
        }

        if (settings.HasFlag( DevelopSettings.ToneRegions))
        {
            // The four tone regions travel as one group and are never copied singly.
            result = result with
            {
                Highlights = source.Highlights,
                Shadows = source.Shadows,
                Whites = source.Whites,
                Blacks = source.Blacks
            };
        }

        if (settings.HasFlag( DevelopSettings.Clarity))
        {
            result = result with
            {
                Clarity = source.Clarity
            };
        }

        if (settings.HasFlag( DevelopSettings.Dehaze))
        {
            result = result with
            {
                Dehaze = source.Dehaze
            };
        }

        if (settings.HasFlag( DevelopSettings.Color))
        {
            result = result with
            {
                Vibrance = source.Vibrance,
                Saturation = source.Saturation
            };
        }

        if (settings.HasFlag( DevelopSettings.Curves))
        {
            // The master curve and the three channel curves are copied together.
            result = result with
            {
                Curve = source.Curve,
                RedCurve = source.RedCurve,
                GreenCurve = source.GreenCurve,
                BlueCurve = source.BlueCurve
            };
        }

        if (settings.HasFlag( DevelopSettings.ColorMixer))
        {
            result = result with
            {
                Mixer = source.Mixer
            };
        }

        if (settings.HasFlag( DevelopSettings.LocalAdjustments))
        {
            result = result with
            {
                LocalAdjustments = source.LocalAdjustments
            };
        }

        if (settings.HasFlag( DevelopSettings.SpotRemoval))
        {
            result = result with
            {
                SpotRemovals = source.SpotRemovals
            };
        }

        return result;
    }

    /// <summary>
    /// Uebernimmt ein gespeichertes <see cref="DevelopPreset"/> in eine Kopie des Ziel-Rezepts -
    /// mit den gewaehlten Sparten <paramref name="settings"/> (Standard: <see cref="DevelopSettings.Global"/>).
    /// </summary>
    public static DevelopRecipe ApplyPreset(DevelopRecipe target, DevelopPreset preset, DevelopSettings settings = DevelopSettings.Global)
    {
        // The preset is checked here because reading preset.Recipe would otherwise throw
        // NullReferenceException before Apply runs its own checks. Target is checked inside Apply.
        ArgumentNullException.ThrowIfNull( preset);
        return Apply( target, preset.Recipe, settings);
    }
}
