using AlnoTo.Grafik;

namespace AlnoTo.Layout.Barcode;

/// <summary>
///     Unveränderliche Farbe eines Barcode-Frames: DeviceGray, DeviceRGB, DeviceCMYK oder eine Spot-Farbe eines
///     Farbraums mit Tintenwerten.
/// </summary>
public sealed class BarcodeColor
{
    /// <summary>
    /// Black and White return these same instances on every call. All fields are readonly and set
    /// only in the constructor, so callers cannot observe the sharing.
    /// </summary>
    private static readonly BarcodeColor BlackInstance = Gray(0.0);

    private static readonly BarcodeColor WhiteInstance = Gray(1.0);

    private readonly double _alpha;

    private readonly IReadOnlyList<double> _components;

    private readonly Farbraum? _space;

    private BarcodeColor(IReadOnlyList<double> components, Farbraum? space = null, double alpha = 1.0)
    {
        _components = components;
        _space = space;
        _alpha = alpha;
    }

    /// <summary>Deckkraft der Farbe in [0, 1]; 1 ist deckend.</summary>
    public double Alpha => _alpha;

    /// <summary>Kopie mit der angegebenen, auf [0, 1] geklemmten Deckkraft; nicht-finite Werte fallen auf deckend zurück.</summary>
    public BarcodeColor WithAlpha(double alpha)
    {
        // Keeps the same component list and colour space, so only alpha differs. For example, 1.7
        // becomes 1.0 and NaN becomes 1.0.
        return new BarcodeColor(_components, _space,
            double.IsFinite(alpha) ? Math.Clamp(alpha, 0.0, 1.0) : 1.0);
    }

    /// <summary>Schwarz als Graustufe 0.</summary>
    public static BarcodeColor Black => BlackInstance;

    /// <summary>Weiß als Graustufe 1.</summary>
    public static BarcodeColor White => WhiteInstance;

    /// <summary>Die Farbkomponenten in DeviceGray (1), DeviceRGB (3), DeviceCMYK (4) oder der Tintenzahl des Spot-Farbraums.</summary>
    public IReadOnlyList<double> Components => _components;

    /// <summary>Der Spot-Farbraum einer Spot-Farbe; null für die device-eigenen Räume.</summary>
    public Farbraum? ColorSpace => _space;

    /// <summary>Graustufen-Farbe; der Wert wird auf [0, 1] geklemmt.</summary>
    public static BarcodeColor Gray(double value)
    {
        return new BarcodeColor([ClampComponent(value, "value")]);
    }

    /// <summary>RGB-Farbe mit Komponenten aus [0, 1]; die Werte werden auf den Bereich geklemmt.</summary>
    public static BarcodeColor Rgb(double red, double green, double blue)
    {
        return new BarcodeColor([
                ClampComponent(red, "red"),
                ClampComponent(green, "green"),
                ClampComponent(blue, "blue")
            ]
        );
    }

    /// <summary>CMYK-Farbe mit Komponenten aus [0, 1]; die Werte werden auf den Bereich geklemmt.</summary>
    public static BarcodeColor Cmyk(double cyan, double magenta, double yellow, double black)
    {
        return new BarcodeColor([
                ClampComponent(cyan, "cyan"),
                ClampComponent(magenta, "magenta"),
                ClampComponent(yellow, "yellow"),
                ClampComponent(black, "black")
            ]
        );
    }

    /// <summary>Spot-Farbe eines Farbraums; die Tintenwerte werden auf [0, 1] geklemmt.</summary>
    public static BarcodeColor Spot(Farbraum space, params double[] tints)
    {
        ArgumentNullException.ThrowIfNull(space);
        ArgumentNullException.ThrowIfNull(tints);

        // An empty tint array throws, so every spot colour carries at least one component.
        if (tints.Length == 0)
        {
            throw new ArgumentException("Spot colors require at least one tint.", nameof(tints));
        }

        var components = new double[tints.Length];
        for (var index = 0; index < tints.Length; index++)
        {
            components[index] = ClampComponent(tints[index], nameof(tints));
        }

        return new BarcodeColor(components, space);
    }

    /// <summary>Näherung der Helligkeit im Bereich [0, 1] aus der RGB-Näherung der Farbe.</summary>
    public double Luminance()
    {
        var (red, green, blue) = ToRgb();

        // ToRgb yields bytes from 0 to 255, and dividing by 255 maps the result back to [0, 1].
        // Alpha is ignored. For white, (0.299 + 0.587 + 0.114) · 255 / 255 = 1.0.
        return (0.299 * red + 0.587 * green + 0.114 * blue) / 255.0;
    }

    /// <summary>RGB-Näherung der Farbe; Spot-Farben ergeben eine Graustufe, die mit der stärksten Tinte dunkler wird.</summary>
    public (byte Red, byte Green, byte Blue) ToRgb()
    {
        if (_space is not null)
        {
            // Only the strongest ink counts. Tints {0.2, 0.8} give ToByte(0.2) = 51 on all three
            // channels.
            var strongest = 0.0;
            foreach (var tint in Components)
            {
                strongest = Math.Max(strongest, tint);
            }

            var gray = ToByte(1.0 - strongest);
            return (gray, gray, gray);
        }

        var components = Components;

        // CMYK uses (1 − ink) · (1 − K) per channel. With C 0.5 and K 0.5, red is 0.25 · 255 =
        // 63.75, which rounds to 64. Component counts other than 1, 3 or 4 fall back to black.
        return components.Count switch
        {
            1 => (ToByte(components[0]), ToByte(components[0]), ToByte(components[0])),
            3 => (ToByte(components[0]), ToByte(components[1]), ToByte(components[2])),
            4 => (
                ToByte((1.0 - components[0]) * (1.0 - components[3])),
                ToByte((1.0 - components[1]) * (1.0 - components[3])),
                ToByte((1.0 - components[2]) * (1.0 - components[3]))
            ),
            _ => (0, 0, 0)
        };
    }

    private static byte ToByte(double value)
    {
        // Math.Round defaults to rounding half to even, so 0.5 · 255 = 127.5 becomes 128.
        return (byte)Math.Round(Math.Clamp(value, 0.0, 1.0) * 255.0);
    }

    private static double ClampComponent(double value, string parameterName)
    {
        // Infinity and NaN throw instead of being clamped, so only finite values reach Math.Clamp.
        if (!double.IsFinite(value))
        {
            throw new ArgumentException($"Spot color components must be finite, got {value}.", parameterName);
        }

        return Math.Clamp(value, 0.0, 1.0);
    }
}
