/*
 * Copies chosen groups of develop settings from one recipe onto another. Apply checks the
 * DevelopSettings flags one group at a time, and each set flag replaces that group's properties in
 * a fresh record copy made with a with expression. ApplyPreset only takes the recipe out of a
 * preset and hands it to Apply. Neither input recipe is changed by this code.
 */
using System;

namespace AlnoTo.Imaging.Bearbeitung;

/// <summary>
/// Uebertraegt Entwicklungswerte zwischen Rezepten.
/// </summary>
public static class DevelopSync
{
    /// <summary>
    /// Uebernimmt die Werte der gewaehlten Gruppen aus <paramref name="source"/>.
    /// Nicht gewaehlte Gruppen behalten die Werte von <paramref name="target"/>.
    /// </summary>
    public static DevelopRecipe Apply(
        DevelopRecipe target,
        DevelopRecipe source,
        DevelopSettings settings)
    {
        ArgumentNullException.ThrowIfNull(target);
        ArgumentNullException.ThrowIfNull(source);

        // Starting from target means an unset flag leaves its group untouched. If none of the
        // listed flags is set, the very same target instance is returned rather than a copy.
        DevelopRecipe result = target;

        // HasFlag is true only when every bit of the given value is set in settings, so a combined
        // value selects each group it contains. The groups write disjoint properties, so the order
        // of these checks does not change the result.
        if (settings.HasFlag(DevelopSettings.WhiteBalance))
        {
            // White balance moves as a pair, so temperature and tint are taken together.
            result = result with
            {
                TemperatureKelvin = source.TemperatureKelvin,
                Tint = source.Tint
            };
        }

        if (settings.HasFlag(DevelopSettings.Exposure))
        {
            result = result with { Exposure = source.Exposure };
        }

        if (settings.HasFlag(DevelopSettings.Contrast))
        {
            result = result with { Contrast = source.Contrast };
        }

        if (settings.HasFlag(DevelopSettings.ToneRegions))
        {
            // The four tone regions travel as one group and cannot be copied one by one through
            // these flags.
            result = result with
            {
                Highlights = source.Highlights,
                Shadows = source.Shadows,
                Whites = source.Whites,
                Blacks = source.Blacks
            };
        }

        if (settings.HasFlag(DevelopSettings.Clarity))
        {
            result = result with { Clarity = source.Clarity };
        }

        if (settings.HasFlag(DevelopSettings.Dehaze))
        {
            result = result with { Dehaze = source.Dehaze };
        }

        if (settings.HasFlag(DevelopSettings.Color))
        {
            result = result with
            {
                Vibrance = source.Vibrance,
                Saturation = source.Saturation
            };
        }

        if (settings.HasFlag(DevelopSettings.Curves))
        {
            result = result with
            {
                Curve = source.Curve,
                RedCurve = source.RedCurve,
                GreenCurve = source.GreenCurve,
                BlueCurve = source.BlueCurve
            };
        }

        if (settings.HasFlag(DevelopSettings.ColorMixer))
        {
            result = result with { Mixer = source.Mixer };
        }

        if (settings.HasFlag(DevelopSettings.LocalAdjustments))
        {
            result = result with { LocalAdjustments = source.LocalAdjustments };
        }

        if (settings.HasFlag(DevelopSettings.SpotRemoval))
        {
            result = result with { SpotRemovals = source.SpotRemovals };
        }

        return result;
    }

    /// <summary>
    /// Wendet ein Preset an: dasselbe wie Apply, mit dem Preset als Quelle.
    /// </summary>
    public static DevelopRecipe ApplyPreset(
        DevelopRecipe target,
        DevelopPreset preset,
        DevelopSettings settings = DevelopSettings.Global)
    {
        // target is not checked here, because Apply throws for a null target. Global chooses the
        // groups when the caller passes none.
        ArgumentNullException.ThrowIfNull(preset);

        return Apply(target, preset.Recipe, settings);
    }
}
