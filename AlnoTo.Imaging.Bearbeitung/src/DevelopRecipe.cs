/*
 * Develops an image by passing one working image through a fixed chain of static adjustment calls,
 * each of which takes the previous result and returns the next. The record only holds settings,
 * and Apply reads them in a set sequence: spot removals, a conditional white balance, ten basic
 * adjustments that always run, the optional tone curves, the optional mixer, then the local
 * adjustments. Apply writes no fields, so one recipe can develop many images, and a with
 * expression changes a setting without affecting the recipe it came from. A null found in either
 * list is rejected only when the loop reaches it, partway through the chain.
 */
namespace AlnoTo.Imaging.Bearbeitung;

/// <summary>
/// Represents a complete set of non-destructive development settings that can be applied to an
/// image to produce a developed result. Every numeric component defaults to its neutral value
/// (zero, except <see cref="TemperatureKelvin"/>, which defaults to <c>6500</c>; or a null
/// curve/mixer/list), so a default-constructed recipe leaves an image unchanged. The recipe is
/// immutable; use a <c>with</c> expression to derive variations.
/// </summary>
public sealed record DevelopRecipe
{
    /// <summary>
    /// Gets the color temperature in Kelvin passed to
    /// <see cref="BasicAdjustments.WhiteBalance(RgbaImage, double, double)"/>; <c>6500</c>, the
    /// default, leaves the temperature untouched.
    /// </summary>
    public double TemperatureKelvin { get; init; } = 6500;

    /// <summary>
    /// Gets the green-magenta shift in percent passed to
    /// <see cref="BasicAdjustments.WhiteBalance(RgbaImage, double, double)"/>; negative values shift
    /// toward green, positive toward magenta, <c>0</c> is no change.
    /// </summary>
    public double Tint { get; init; }

    /// <summary>
    /// Gets the exposure compensation in EV stops passed to
    /// <see cref="BasicAdjustments.Exposure"/>; <c>0</c> is no change.
    /// </summary>
    public double Exposure { get; init; }

    /// <summary>
    /// Gets the global contrast in percent passed to
    /// <see cref="BasicAdjustments.Contrast"/>; negative values flatten toward mid-gray, positive
    /// values steepen away from it, <c>0</c> is no change.
    /// </summary>
    public double Contrast { get; init; }

    /// <summary>
    /// Gets the highlight recovery in percent passed to
    /// <see cref="BasicAdjustments.Highlights"/>; negative values pull down blown highlights,
    /// positive values lift them, <c>0</c> is no change.
    /// </summary>
    public double Highlights { get; init; }

    /// <summary>
    /// Gets the shadow lift in percent passed to <see cref="BasicAdjustments.Shadows"/>; positive
    /// values lift dark areas toward mid-gray, negative values darken them, <c>0</c> is no change.
    /// </summary>
    public double Shadows { get; init; }

    /// <summary>
    /// Gets the white-point adjustment in percent passed to
    /// <see cref="BasicAdjustments.Whites"/>; negative values pull the brightest content down into
    /// the gamut, positive values push it up, <c>0</c> is no change.
    /// </summary>
    public double Whites { get; init; }

    /// <summary>
    /// Gets the black-point adjustment in percent passed to <see cref="BasicAdjustments.Blacks"/>;
    /// positive values lift the black point, negative values deepen it, <c>0</c> is no change.
    /// </summary>
    public double Blacks { get; init; }

    /// <summary>
    /// Gets the midtone local-contrast amount in percent passed to
    /// <see cref="BasicAdjustments.Clarity"/>; negative values soften midtone detail, positive
    /// values sharpen it, <c>0</c> is no change.
    /// </summary>
    public double Clarity { get; init; }

    /// <summary>
    /// Gets the haze-removal amount in percent passed to
    /// <see cref="BasicAdjustments.RemoveHaze"/>; positive values cut haze out, negative values add
    /// it, <c>0</c> is no change.
    /// </summary>
    public double Dehaze { get; init; }

    /// <summary>
    /// Gets the perceptually weighted saturation amount in percent passed to
    /// <see cref="BasicAdjustments.Vibrance"/>; negative values mute, positive values punch up (and
    /// protect already-saturated hues), <c>0</c> is no change.
    /// </summary>
    public double Vibrance { get; init; }

    /// <summary>
    /// Gets the linear saturation amount in percent passed to
    /// <see cref="BasicAdjustments.Saturation"/>; negative values mute, positive values boost,
    /// <c>0</c> is no change.
    /// </summary>
    public double Saturation { get; init; }

    /// <summary>
    /// Gets the tone curve applied to the combined RGB signal by
    /// <see cref="ToneCurve.Apply(RgbaImage, ToneCurve, ColorChannel)"/> with
    /// <see cref="ColorChannel.Rgb"/>, or null to skip it. The curve's parameter validation applies
    /// when the recipe is applied, not at construction.
    /// </summary>
    public ToneCurve? Curve { get; init; }

    /// <summary>
    /// Gets the tone curve applied to the red channel by
    /// <see cref="ToneCurve.Apply(RgbaImage, ToneCurve, ColorChannel)"/> with
    /// <see cref="ColorChannel.Red"/>, or null to skip it. The curve's parameter validation applies
    /// when the recipe is applied, not at construction.
    /// </summary>
    public ToneCurve? RedCurve { get; init; }

    /// <summary>
    /// Gets the tone curve applied to the green channel by
    /// <see cref="ToneCurve.Apply(RgbaImage, ToneCurve, ColorChannel)"/> with
    /// <see cref="ColorChannel.Green"/>, or null to skip it. The curve's parameter validation applies
    /// when the recipe is applied, not at construction.
    /// </summary>
    public ToneCurve? GreenCurve { get; init; }

    /// <summary>
    /// Gets the tone curve applied to the blue channel by
    /// <see cref="ToneCurve.Apply(RgbaImage, ToneCurve, ColorChannel)"/> with
    /// <see cref="ColorChannel.Blue"/>, or null to skip it. The curve's parameter validation
    /// applies when the recipe is applied, not at construction.
    /// </summary>
    public ToneCurve? BlueCurve { get; init; }

    /// <summary>
    /// Gets the per-hue color mixer applied by <see cref="ColorMixer.Apply"/>, or null to skip it.
    /// The mixer's parameter validation applies when the recipe is applied, not at construction.
    /// </summary>
    public ColorMixer? Mixer { get; init; }

    /// <summary>
    /// Gets the local adjustments applied by
    /// <see cref="LocalAdjustment.Apply(RgbaImage)"/> after the global adjustments, curves and
    /// mixer, in list order, or null to skip them. An empty list is valid.
    /// </summary>
    public IReadOnlyList<LocalAdjustment>? LocalAdjustments { get; init; }

    /// <summary>
    /// Gets the spot removals applied by <see cref="SpotRemoval.Apply"/> before every other step,
    /// in list order, or null to skip them. An empty list is valid.
    /// </summary>
    public IReadOnlyList<SpotRemoval>? SpotRemovals { get; init; }

    /// <summary>
    /// Applies, in order: the spot removals, the white balance when the temperature or tint is not
    /// neutral, exposure, contrast, highlights, shadows, whites, blacks, clarity, dehaze, vibrance,
    /// saturation, the composite RGB curve, the per-channel red, green, and blue curves, the color
    /// mixer, then the local adjustments (curves, mixer and lists each only when non-null). The white
    /// balance is skipped only when the temperature is <c>6500</c> and the tint is <c>0</c>.
    /// </summary>
    /// <param name="image">The image to adjust. Must not be null.</param>
    /// <returns>The developed <see cref="RgbaImage"/>.</returns>
    /// <exception cref="ArgumentNullException">
    /// <paramref name="image"/>, a spot removal, or a local adjustment is null.
    /// </exception>
    public RgbaImage Apply(RgbaImage image)
    {
        // Checked before any step runs, so a null image fails without any adjustment being called.
        ArgumentNullException.ThrowIfNull(image);

        // Every step below reads this single working variable and replaces it, so each step sees
        // the output of the ones before it; reordering these statements therefore changes the
        // developed result.
        RgbaImage current = image;

        // Running first means each removal reads pixels that no tone or color step has changed
        // yet, and those steps then process the repaired areas together with the rest of the
        // image.
        if (SpotRemovals is not null)
        {
            foreach (SpotRemoval spotRemoval in SpotRemovals)
            {
                // An entry is validated only when the loop reaches it. When a later entry is null,
                // the earlier removals have already run on intermediate images, and the exception
                // replaces any result.
                ArgumentNullException.ThrowIfNull(spotRemoval);

                // Each removal works on the output of the previous ones, so overlapping spots
                // build on each other in list order.
                current = spotRemoval.Apply(current);
            }
        }

        // The comparison is exact, so only precisely 6500 and 0 skip the call. For example,
        // temperature 6500 with tint -10 runs the white balance, and so does 6499.9 with tint 0.
        if (TemperatureKelvin != 6500.0 || Tint != 0.0)
        {
            // White balance comes before every tonal step, so exposure, contrast and the rest work
            // on the rebalanced channels.
            current = BasicAdjustments.WhiteBalance(current, TemperatureKelvin, Tint);
        }

        // These ten calls run even when their value is the default 0. A default recipe leaves the
        // image unchanged only because each adjustment treats 0 as no change. Their order is
        // fixed: with Exposure 1 and Contrast 20, the contrast is applied to the already
        // brightened values.
        current = BasicAdjustments.Exposure(current, Exposure);
        current = BasicAdjustments.Contrast(current, Contrast);
        current = BasicAdjustments.Highlights(current, Highlights);
        current = BasicAdjustments.Shadows(current, Shadows);
        current = BasicAdjustments.Whites(current, Whites);
        current = BasicAdjustments.Blacks(current, Blacks);
        current = BasicAdjustments.Clarity(current, Clarity);
        // The Dehaze setting is passed unchanged to RemoveHaze.
        current = BasicAdjustments.RemoveHaze(current, Dehaze);
        // Vibrance runs before saturation, so the saturation amount scales the colors as vibrance
        // left them.
        current = BasicAdjustments.Vibrance(current, Vibrance);
        current = BasicAdjustments.Saturation(current, Saturation);

        // Curves come after every slider, so a curve point maps the tones the sliders produced,
        // not the source tones.
        if (Curve is not null)
        {
            current = ToneCurve.Apply(current, Curve, ColorChannel.Rgb);
        }

        // The channel curves run after the composite curve, in red, green, blue order. Each one
        // receives the result of the previous curve.
        if (RedCurve is not null)
        {
            current = ToneCurve.Apply(current, RedCurve, ColorChannel.Red);
        }

        if (GreenCurve is not null)
        {
            current = ToneCurve.Apply(current, GreenCurve, ColorChannel.Green);
        }

        if (BlueCurve is not null)
        {
            current = ToneCurve.Apply(current, BlueCurve, ColorChannel.Blue);
        }

        // The mixer sees the colors produced by the curves, so a hue shifted by a channel curve
        // falls into the mixer range of its new hue.
        if (Mixer is not null)
        {
            current = ColorMixer.Apply(current, Mixer);
        }

        // Local adjustments come last, so each one acts on the globally developed image, and later
        // entries act on the results of earlier ones.
        if (LocalAdjustments is not null)
        {
            foreach (LocalAdjustment localAdjustment in LocalAdjustments)
            {
                // This is the same late check as for spot removals. A null entry throws only when
                // reached, after all global steps and any earlier local adjustments have already
                // run.
                ArgumentNullException.ThrowIfNull(localAdjustment);

                current = localAdjustment.Apply(current);
            }
        }

        // When every optional part is null, this is the result of the ten basic adjustments,
        // preceded by the white balance when temperature or tint is not neutral.
        return current;
    }
}
