namespace AlnoTo.Layout;

/// <summary>
/// Wie die Zeilen eines Absatzes voneinander weg stehen (Frontier: LinespaceMulti/LinespaceAtLeast/LinespaceExactly).
/// </summary>
/// <param name="Rule">Die Art des Abstands.</param>
/// <param name="Value">Der Betrag bzw. der Faktor je nach Art; ohne Belang bei <see cref="LineSpacingRule.Single"/>.</param>
public sealed record LineSpacing(LineSpacingRule Rule, double Value)
{
    /// <summary>Der Faktor auf die Schriftgrösse, wenn der Schnitt keine eigene Zeilenhöhe trägt.</summary>
    private const double VorgabeFaktor = 1.2;

    /// <summary>Löst den Abstand gegen die Grösse der Schrift auf: die Zeilenhöhe in PDF-Punkten.</summary>
    /// <remarks>
    /// <c>null</c> heisst, dass die übliche Zeilenhöhe gilt.
    /// </remarks>
    /// <param name="fontSize">Die Grösse der Schrift, in PDF-Punkten.</param>
    /// <param name="styleLineHeight">Die Vorgabe des Schnitts, oder <c>0</c> wenn er noch keine Zahl trägt.</param>
    public double? Resolve(double fontSize, double styleLineHeight)
    {
        // A non-finite value or a value of zero or less yields null, that is, the usual
        // line height.
        if (!double.IsFinite(Value) || Value <= 0)
            return null;
        // The usual height is the style's own value, or else 1.2 × the font size (10 pt gives 12).
        // With neither, it is 0.
        var vorgabe = styleLineHeight > 0
            ? styleLineHeight
            : double.IsFinite(fontSize) && fontSize > 0
                ? fontSize * VorgabeFaktor
                : 0;

        // Exactly may go below the usual height. AtLeast keeps the usual height unless Value
        // exceeds it. Multiple with 1.5 on 12 gives 18, and null without a usual height.
        return Rule switch
        {
            LineSpacingRule.Exactly => Value,
            LineSpacingRule.AtLeast => Value > vorgabe ? Value : null,
            LineSpacingRule.Multiple => vorgabe > 0 ? vorgabe * Value : null,
            _ => null,
        };
    }
}
