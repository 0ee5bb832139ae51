/*
 * Describes one control patch as cyan, magenta, yellow and black tint fractions, with an optional
 * label and an optional Lab reference. Every tint passes through Validate before it is stored, so
 * a constructed patch never holds a tint outside 0 to 1.
 */
namespace AlnoTo.Layout.Pdf.Prepress;

public sealed class MeasurementPatch
{
    public MeasurementPatch(
        double cyan,
        double magenta,
        double yellow,
        double black,
        string? label = null,
        LabColor? referenceLab = null)
    {
        Cyan = Validate(cyan, nameof(cyan));
        Magenta = Validate(magenta, nameof(magenta));
        Yellow = Validate(yellow, nameof(yellow));
        Black = Validate(black, nameof(black));
        Label = label;
        ReferenceLab = referenceLab;
    }

    public double Cyan { get; }
    public double Magenta { get; }
    public double Yellow { get; }
    public double Black { get; }
    public string? Label { get; }
    public LabColor? ReferenceLab { get; }

    /// <summary>
    /// Accepts 0 through 1 inclusive, and NaN and infinities fail the IsFinite check first; the
    /// thrown exception carries the offending value and the parameter name.
    /// </summary>
    private static double Validate(double value, string parameterName)
    {
        if (!double.IsFinite(value) || value is < 0d or > 1d)
        {
            throw new ArgumentOutOfRangeException(parameterName, value, "Messfelder verwenden Anteile von 0 bis 1");
        }
        return value;
    }
}
