/*
 * Wraps an already laid-out formula as an inline box whose width, ascent and descent come straight
 * from the formula's metrics.
 */
namespace AlnoTo.Layout.Formel;

public sealed class FormulaInlineBox : IInlineBox {
    private readonly MathFormula formula;

    /// <summary>Kapselt eine schon gesetzte Formel als Breite/Höhe für inline-block.</summary>
    public FormulaInlineBox(MathFormula formula) {
        this.formula = formula ?? throw new ArgumentNullException(nameof(formula));
    }

    public MathFormula Formula { get => this.formula; }

    public double Width => Formula.Metrics.Width;

    public double Ascent => Formula.Metrics.Height;

    public double Descent => Formula.Metrics.Depth;

    public void Draw(IZeichenflaeche canvas, double xPoints, double baselinePoints) {
        ArgumentNullException.ThrowIfNull(canvas);
        // Passing inPunkten lets a formula-capable surface take the baseline position in points;
        // any other surface falls back to drawing outlines.
        FormelZeichnung.Zeichne(canvas, Formula, xPoints, baselinePoints, inPunkten: true);
    }
}
