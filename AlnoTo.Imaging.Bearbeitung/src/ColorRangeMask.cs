using System;
using System.Collections.Generic;
using System.Linq;
using ColorSpace;

namespace AlnoTo.Imaging.Bearbeitung;

/// <summary>Eine Stichprobe für den Farbbereich.</summary>
public sealed record ColorRangeSample
{
    private readonly double _x;

    /// <summary>Die horizontale Koordinate in normierten Bildkoordinaten.</summary>
    public double X => this._x;

    private readonly double _y;

    /// <summary>Die vertikale Koordinate in normierten Bildkoordinaten.</summary>
    public double Y => this._y;

    /// <summary>
    /// Die vier Ecken der Bildstelle als normierte Bildkoordinaten, oder <c>null</c>, wenn nur der Punkt gesetzt ist.
    /// </summary>
    private readonly IReadOnlyList<(double X, double Y)>? _corners;

    /// <inheritdoc cref="_corners"/>
    public IReadOnlyList<(double X, double Y)>? Corners => this._corners;

    public string? LightroomModel { get; init; }

    /// <param name="x">Die horizontale Koordinate in normierten Bildkoordinaten.</param>
    /// <param name="y">Die vertikale Koordinate in normierten Bildkoordinaten.</param>
    public ColorRangeSample(double x, double y)
    {
        // Coordinates are not limited to 0..1 here; ZuIndex clamps them onto the raster when the
        // sample is read.
        this._x = PhotoMask.RequireFinite(x, nameof(x));
        this._y = PhotoMask.RequireFinite(y, nameof(y));
    }

    /// <param name="x">Die horizontale Koordinate in normierten Bildkoordinaten.</param>
    /// <param name="y">Die vertikale Koordinate in normierten Bildkoordinaten.</param>
    /// <param name="corners">Die vier Ecken der Bildstelle.</param>
    public ColorRangeSample(double x, double y, IReadOnlyList<(double X, double Y)> corners) : this(x, y)
    {
        ArgumentNullException.ThrowIfNull(corners);
        if (corners.Count != 4)
        {
            throw new ArgumentException("Ein vierzackiges Kontrollbild besitzt genau vier Ecken.", nameof(corners));
        }
        foreach ((double x2, double y2) in corners)
        {
            _ = PhotoMask.RequireFinite(x2, nameof(corners));
            _ = PhotoMask.RequireFinite(y2, nameof(corners));
        }
        // ToArray copies the corners, so later changes to the caller's list do not reach this
        // sample.
        this._corners = new ReadOnlyArrayWrapper<(double X, double Y)>(corners.ToArray());
    }
}

/// <summary>
/// Maske, die den Farbbereich aus mehreren gesetzten Stichproben zusammenbaut.
/// </summary>
/// <remarks>
/// Je Stichprobe wird die mittlere Farbe eines kleinen Umgebungsfensters (drei mal drei Bildpunkte, bzw. das
/// Rechteck der Ecken) bestimmt. Pro Bildpunkt ergibt der farbliche Abstand eine weiche Flanke; der größte Wert
/// über alle Stichproben gewinnt.
/// </remarks>
public sealed record ColorRangeMask : PhotoMask
{
    private readonly IReadOnlyList<ColorRangeSample> _samples;

    /// <summary>Die gesetzten Stichproben.</summary>
    public IReadOnlyList<ColorRangeSample> Samples => this._samples;

    /// <summary>
    /// Used when Amount is not set in an initializer.
    /// </summary>
    private readonly double _amount = 0.5;

    /// <summary>Die Toleranz des farblichen Abstands zwischen 0 und 1.</summary>
    public double Amount
    {
        get => this._amount;
        init
        {
            // The IsFinite test also rejects NaN, which would pass both range comparisons.
            if (double.IsFinite(value) is false || value < 0 || value > 1)
            {
                throw new ArgumentOutOfRangeException(nameof(value), value, "Der Bereich des Farbbereich-Abstands liegt zwischen 0 und 1.");
            }
            this._amount = value;
        }
    }

    /// <summary>Die gesicherten Lightroom-Einstellungen (Schlüsselwort zu Wert).</summary>
    public IReadOnlyDictionary<string, string>? LightroomFields { get; init; }

    /// <param name="samples">Die gesetzten Stichproben.</param>
    public ColorRangeMask(IReadOnlyList<ColorRangeSample> samples)
    {
        ArgumentNullException.ThrowIfNull(samples);
        // With no samples the coverage would be zero everywhere, so an empty list is refused.
        if (samples.Count is 0)
        {
            throw new ArgumentException("Ein Farbbereich-Adobe Interoperabilität-:Mittelkorrektur ergibt sich erst aus mindestens einer Stichprobe.", nameof(samples));
        }
        foreach (ColorRangeSample sample in samples)
        {
            ArgumentNullException.ThrowIfNull(sample, nameof(samples));
        }
        // The samples are copied, so the mask cannot change after construction.
        this._samples = new ReadOnlyArrayWrapper<ColorRangeSample>(samples.ToArray());
    }

    private protected override double ComputeCoverage(double x, double y, double imageWidth)
    {
        // Colour coverage needs the Lab values of the whole image, so it is only available through
        // SampleCoverage.
        throw new InvalidOperationException("Ein Farbbereich lässt sich nur auf einem Bildraster zumessen.");
    }

    private protected override double SampleCoverage(LabImage schirm, int col, int row)
    {
        double[] pixels = schirm.GetLabValues("ColorRange");
        // The sample colours are averaged from the same Lab values the pixels are compared with,
        // so both share one colour space.
        ValueTuple<double, double, double>[] sampleColors = schirm.GetOrAdd(this, () => this.Proben(schirm, image: pixels));

        // Three values per pixel in row order. For example, width 100, col 2, row 1 gives (100 +
        // 2) * 3 = 306.
        int i = ((row * schirm.Width) + col) * 3;
        // The tolerance runs from 5 (Amount 0) to 50 (Amount 1). At Amount 0.5 it is 27.5.
        double distanceMaximum = 5.0 + 45.0 * this.Amount;
        double weight = 0.0;
        foreach ((double sampleR, double sampleG, double sampleB) in sampleColors)
        {
            double dr = pixels[i + 0] - sampleR;
            double dg = pixels[i + 1] - sampleG;
            double db = pixels[i + 2] - sampleB;
            double distance = Math.Sqrt((dr * dr) + (dg * dg) + (db * db));

            // Full weight up to half the tolerance, then a soft falloff. With tolerance 27.5 and
            // distance 20.625 the argument is (27.5 - 20.625) / 13.75 = 0.5.
            double gaussian = distance <= distanceMaximum / 2.0 ? 1.0 : Smoothstep((distanceMaximum - distance) / (distanceMaximum / 2.0));
            // The strongest sample wins, so the result does not depend on sample order.
            weight = Math.Max(val1: weight, val2: gaussian);
        }
        return weight;
    }

    private ValueTuple<double, double, double>[] Proben(LabImage schirm, double[] image)
    {
        var samples = new ValueTuple<double, double, double>[this.Samples.Count];
        for (int i = 0; i < this.Samples.Count; i++)
        {
            ColorRangeSample sample = this.Samples[index: i];
            int colMin, colMax, rowMin, rowMax;
            if (sample.Corners is { } corners)
            {
                // The corners are reduced to their axis-aligned bounding rectangle.
                colMin = ZuIndex(value: corners.Min(selector: static c => c.X), width: schirm.Width);
                colMax = ZuIndex(value: corners.Max(selector: static c => c.X), width: schirm.Width);
                // The height is passed as the width argument, so rows clamp to the image height.
                rowMin = ZuIndex(value: corners.Min(selector: static c => c.Y), width: schirm.Height);
                rowMax = ZuIndex(value: corners.Max(selector: static c => c.Y), width: schirm.Height);
            }
            else
            {
                int col = ZuIndex(value: sample.X, width: schirm.Width);
                int row = ZuIndex(value: sample.Y, width: schirm.Height);
                // The 3 x 3 window is clipped at the border, so a corner pixel averages only 4
                // pixels.
                colMin = Math.Max(val1: col - 1, val2: 0);
                colMax = Math.Min(val1: col + 1, val2: schirm.Width - 1);
                rowMin = Math.Max(val1: row - 1, val2: 0);
                rowMax = Math.Min(val1: row + 1, val2: schirm.Height - 1);
            }

            double r = 0;
            double g = 0;
            double b = 0;
            int count = 0;
            for (int row = rowMin; row <= rowMax; row++)
            {
                for (int col = colMin; col <= colMax; col++)
                {
                    int i3 = ((row * schirm.Width) + col) * 3;
                    r += image[i3];
                    g += image[i3 + 1];
                    b += image[i3 + 2];
                    count++;
                }
            }
            // Min never exceeds max after the clamping in ZuIndex, so count is at least 1.
            samples[i] = (r / count, g / count, b / count);
        }
        return samples;
    }

    /// <summary>Der ganzzahlige Index einer normierten Bildkoordinate, auf den Bildbereich begrenzt.</summary>
    private static int ZuIndex(double value, int width)
    {
        // Examples: value 1.0 with width 100 floors to 100 and is clamped to 99. Value -0.2
        // becomes 0.
        return (int)Math.Clamp(Math.Floor(d: value * width), min: 0, max: width - 1);
    }
}
