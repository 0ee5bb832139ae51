namespace AlnoTo.Imaging.Bearbeitung;

/// <summary>Ein bearbeitbares Farbband.</summary>
public enum ColorBand
{
    /// <summary>
    /// The numeric order of these values indexes BandCenterDegrees and the band array, so it must
    /// stay in step with them.
    /// </summary>
    Red,
    Orange,
    Yellow,
    Green,
    Aqua,
    Blue,
    Purple,
    Magenta
}

/// <summary>
/// Die drei Bearbeitungen eines Farbbandes (Farbton, Saettigung, Luminanz).
/// Alle Werte liegen in [-1, 1].
/// </summary>
public readonly struct ColorBandAdjustment
{
    public ColorBandAdjustment(double hue = 0, double saturation = 0, double luminance = 0)
    {
        if (hue is < -1 or > 1)
            throw new ArgumentOutOfRangeException(nameof(hue), hue, "Muss zwischen -1 und 1 liegen.");
        if (saturation is < -1 or > 1)
            throw new ArgumentOutOfRangeException(nameof(saturation), saturation, "Muss zwischen -1 und 1 liegen.");
        if (luminance is < -1 or > 1)
            throw new ArgumentOutOfRangeException(nameof(luminance), luminance, "Muss zwischen -1 und 1 liegen.");

        Hue = hue;
        Saturation = saturation;
        Luminance = luminance;
    }

    public double Hue { get; }
    public double Saturation { get; }
    public double Luminance { get; }

    internal bool IsIdentity => Hue == 0 && Saturation == 0 && Luminance == 0;
}

/// <summary>
/// Farbmischer (HSL-Mischer): jedes Farbband traegt Farbton, Saettigung und Luminanz
/// einzeln.
/// </summary>
/// <remarks>
/// <para>
/// Jedes Farbband wirkt um seine Mitte auf dem Farbkreis; seine Wirkung faellt linear
/// nach der kuerzesten Farbkreisdistanz bis zur Mitte des Nachbarbandes auf der
/// jeweiligen Seite und ist ausserhalb Null. Die Distanz bezieht sich auf die
/// <b>Bandmitte</b>, nicht auf die bearbeitete Farbe.
/// </para>
/// <para>
/// Gerechnet wird im HSL-Raum der sRGB-Werte: die Einfluesse aller Baender werden
/// summiert und verschieben Farbton, Saettigung und Helligkeit des Pixels.
/// </para>
/// </remarks>
public sealed class ColorMixer
{
    // Groesste Farbtonverschiebung bei Hue = ±1.
    private const double MaxHueShiftDegrees = 30;

    // Groesste Verschiebung der HSL-Helligkeit bei Luminance = ±1.
    private const double MaxLuminanceShift = 0.5;

    // Unterhalb dieser HSL-Saettigung wirkt die Luminanzverschiebung nur anteilig;
    // ganz unbunte Toene bleiben unveraendert.
    private const double NeutralThreshold = 0.1;

    private readonly ColorBandAdjustment[] _bands;

    public ColorMixer()
    {
        // There are eight entries, one per ColorBand. Default entries are all zero and change
        // nothing.
        _bands = new ColorBandAdjustment[8];
    }

    private ColorMixer(ColorBandAdjustment[] bands)
    {
        // The array is taken over without copying. Only With passes one in, always a fresh clone,
        // so no two mixers share an array.
        _bands = bands;
    }

    /// <summary>Bearbeitung des angegebenen Farbbandes.</summary>
    public ColorBandAdjustment this[ColorBand band] => _bands[(int)band];

    /// <summary>Liefert einen Mischer mit der um die neue Bearbeitung eines Bandes abweichenden Belegung.</summary>
    public ColorMixer With(ColorBand band, ColorBandAdjustment adjustment)
    {
        ColorBandAdjustment[] bands = (ColorBandAdjustment[])_bands.Clone();
        bands[(int)band] = adjustment;
        return new ColorMixer(bands);
    }

    // Bandmittelpunkte auf dem Farbkreis; die Wirkung eines Bandes reicht auf jeder
    // Seite bis zur Mitte des Nachbarbandes.
    private static readonly double[] BandCenterDegrees = [0, 30, 60, 120, 180, 240, 270, 300];

    /// <summary>Zugehoerigkeit des Farbtons zum Band nach kuerzester Kreisdistanz.</summary>
    internal static double BandWeight(double hueDegrees, ColorBand band)
    {
        int index = (int)band;
        double center = BandCenterDegrees[index];
        // A positive distance means the hue lies at higher degrees than the centre, so the upper
        // neighbour bounds the fall-off. A negative distance uses the lower neighbour.
        double distance = SignedDistance(center, hueDegrees);
        if (distance == 0)
            return 1;
        // Indices wrap, so Magenta's upper neighbour is Red at 0 and Red's lower neighbour is
        // Magenta at 300, both 60 degrees away.
        double halfWidth = BandCenterDegrees[distance > 0 ? (index + 1) % BandCenterDegrees.Length : (index - 1 + BandCenterDegrees.Length) % BandCenterDegrees.Length];
        double width = Math.Abs(SignedDistance(center, halfWidth));
        // Example: hue 45 lies 15 degrees above Orange at 30, whose upper neighbour Yellow is 30
        // degrees away, which gives 0.5. Yellow gets 0.5 from the other side. Between two adjacent
        // centres the two weights sum to 1, and every other band gets 0.
        return width <= 0 ? 0 : Math.Max(0, 1 - Math.Abs(distance) / width);
    }

    // Vorzeichenbehafteter kuerzester Abstand auf dem Farbkreis in [-180, 180).
    private static double SignedDistance(double from, double to)
    {
        // The remainder keeps the sign of its left operand, and adding 540 makes the second
        // remainder non-negative. Example from 300 to 10: -290 + 540 = 250, and 250 - 180 = 70.
        return ((to - from) % 360 + 540) % 360 - 180;
    }

    /// <summary>Fuehrt den Farbmischer ueber ein Bild aus.</summary>
    public static RgbaImage Apply(RgbaImage image, ColorMixer mixer)
    {
        ArgumentNullException.ThrowIfNull(image);
        ArgumentNullException.ThrowIfNull(mixer);

        ReadOnlySpan<byte> source = image.Pixels;
        byte[] pixels = new byte[source.Length];

        ColorBandAdjustment[] bands = mixer._bands;
        bool identity = true;
        for (int index = 0; index < bands.Length && identity; index++)
            identity = bands[index].IsIdentity;
        if (identity)
        {
            // Even without any adjustment a copy is returned, so the result never shares its
            // buffer with the input.
            source.CopyTo(pixels);
            return new RgbaImage(image.Width, image.Height, pixels);
        }

        for (int index = 0; index < source.Length; index += 4)
        {
            byte r = source[index];
            byte g = source[index + 1];
            byte b = source[index + 2];
            byte a = source[index + 3];

            (double hue, double saturation, double luminance) = RgbToHsl(r, g, b);
            // Example: saturation 0.05 gives strength 0.5. Pure greys have strength 0 and are
            // copied unchanged, since their hue of 0 would otherwise place them in the red band.
            double strength = Math.Min(1, saturation / NeutralThreshold);
            if (strength <= 0)
            {
                pixels[index] = r;
                pixels[index + 1] = g;
                pixels[index + 2] = b;
                pixels[index + 3] = a;
                continue;
            }
            double hueShift = 0;
            double saturationShift = 0;
            double luminanceShift = 0;
            for (int band = 0; band < bands.Length; band++)
            {
                if (bands[band].IsIdentity)
                    continue;
                double weight = BandWeight(hue, (ColorBand)band);
                if (weight <= 0)
                    continue;
                // The weights at any hue sum to 1, so each total stays within [-1, 1] and the hue
                // moves at most 30 degrees.
                hueShift += weight * bands[band].Hue;
                saturationShift += weight * bands[band].Saturation;
                // Only the luminance shift is damped near grey, while hue and saturation shifts
                // act fully.
                luminanceShift += weight * bands[band].Luminance * strength;
            }

            // Shifts that cancel out keep the original bytes and skip the HSL round trip with its
            // rounding.
            if (hueShift == 0 && saturationShift == 0 && luminanceShift == 0)
            {
                pixels[index] = r;
                pixels[index + 1] = g;
                pixels[index + 2] = b;
                pixels[index + 3] = a;
                continue;
            }

            // The remainder may be negative, and the wrap below brings the hue back into [0, 360)
            // as HslToRgb expects. Example: hue 10 with shift -1 gives -20, then 340.
            double newHue = (hue + hueShift * MaxHueShiftDegrees) % 360;
            if (newHue < 0)
                newHue += 360;
            // Saturation scales, so -1 removes it and +1 doubles it up to 1. Lightness moves
            // additively by up to 0.5.
            double newSaturation = Math.Clamp(saturation * (1 + saturationShift), 0, 1);
            double newLuminance = Math.Clamp(luminance + luminanceShift * MaxLuminanceShift, 0, 1);

            (byte red, byte green, byte blue) = HslToRgb(newHue, newSaturation, newLuminance);
            pixels[index] = red;
            pixels[index + 1] = green;
            pixels[index + 2] = blue;
            pixels[index + 3] = a;
        }

        return new RgbaImage(image.Width, image.Height, pixels);
    }

    internal static (double hue, double saturation, double luminance) RgbToHsl(byte r, byte g, byte b)
    {
        double red = r / 255d;
        double green = g / 255d;
        double blue = b / 255d;

        double max = Math.Max(red, Math.Max(green, blue));
        double min = Math.Min(red, Math.Min(green, blue));
        double luminance = (max + min) / 2;

        // Greys return hue 0 and saturation 0, which also keeps delta from being zero below.
        if (max == min)
            return (0, 0, luminance);

        double delta = max - min;
        // Neither denominator is zero here. max + min is positive when max > min, and 2 - max -
        // min is positive unless both are 1.
        double saturation = luminance > 0.5 ? delta / (2 - max - min) : delta / (max + min);

        double hue;
        // Ties go to red before green. A red maximum can yield a negative hue, which is moved into
        // range below.
        if (max == red)
            hue = (green - blue) / delta;
        else if (max == green)
            hue = (blue - red) / delta + 2;
        else
            hue = (red - green) / delta + 4;
        hue *= 60;
        if (hue < 0)
            hue += 360;

        return (hue, saturation, luminance);
    }

    internal static (byte r, byte g, byte b) HslToRgb(double h, double s, double l)
    {
        byte ToByte(double value)
            => (byte)Math.Clamp(Math.Round(value * 255), 0, 255);

        if (s <= 0)
        {
            byte gray = (byte)Math.Clamp(Math.Round(l * 255), 0, 255);
            return (gray, gray, gray);
        }

        double chroma = (1 - Math.Abs(2 * l - 1)) * s;
        double sector = h / 60;
        double x = chroma * (1 - Math.Abs(sector % 2 - 1));

        double r1, g1, b1;
        if (sector < 1) (r1, g1, b1) = (chroma, x, 0);
        else if (sector < 2) (r1, g1, b1) = (x, chroma, 0);
        else if (sector < 3) (r1, g1, b1) = (0, chroma, x);
        else if (sector < 4) (r1, g1, b1) = (0, x, chroma);
        else if (sector < 5) (r1, g1, b1) = (x, 0, chroma);
        else (r1, g1, b1) = (chroma, 0, x);

        double offset = l - chroma / 2;
        return (ToByte(r1 + offset), ToByte(g1 + offset), ToByte(b1 + offset));
    }
}
