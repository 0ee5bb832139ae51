using System;

namespace AlnoTo.Layout.Pdf.Prepress;

/// <summary>
/// Berechnet die Stoffdicke eines Papiers aus seiner Grammatur und dem Volumen (Bauschfaktor).
/// </summary>
/// <remarks>
/// <para>
/// Die wirksame Dicke ist die Grammatur multipliziert mit dem Bauschfaktor und durch 1000
/// geteilt, ausgedrückt in Millimetern.
/// </para>
/// </remarks>
public sealed class PaperStock
{
    /// <summary>
    /// The constructor is private, so every instance has passed the checks in Create.
    /// </summary>
    private PaperStock(double grammagePerSquareMeter, double bulkFactor)
    {
        GrammagePerSquareMeter = grammagePerSquareMeter;
        BulkFactor = bulkFactor;
    }

    /// <summary>
    /// Die Grammatur je Quadratmeter in Gramm (<c>g / m²</c>).
    /// </summary>
    public double GrammagePerSquareMeter { get; }

    /// <summary>
    /// Der Bauschfaktor (Volumen-Faktor); <c>1</c> entspricht dem neutralen Fall, kleiner
    /// verdichtet und größer bauscht auf.
    /// </summary>
    public double BulkFactor { get; }

    /// <summary>
    /// Die wirksame Stoffdicke in Millimetern (<c>mm</c>).
    /// </summary>
    public double ThicknessMillimeters => GrammagePerSquareMeter * BulkFactor / 1000;

    /// <summary>
    /// Erzeugt die Angabe zu einem Papier anhand seiner Grammatur und seines Bauschfaktors.
    /// </summary>
    /// <param name="grammagePerSquareMeter">Die Grammatur je Quadratmeter in Gramm (<c>g / m²</c>).</param>
    /// <param name="bulkFactor">Der Bauschfaktor (Volumen-Faktor); Vorgabe <c>1</c>.</param>
    /// <exception cref="ArgumentOutOfRangeException">Die Grammatur oder der Bauschfaktor ist nicht endlich und positiv.</exception>
    public static PaperStock Create(double grammagePerSquareMeter, double bulkFactor = 1)
    {
        // The IsFinite test is needed because NaN passes the <= 0 comparison. A zero or negative
        // value would give a thickness of zero or less.
        if (!double.IsFinite(grammagePerSquareMeter) || grammagePerSquareMeter <= 0)
        {
            throw new ArgumentOutOfRangeException(
                nameof(grammagePerSquareMeter),
                grammagePerSquareMeter,
                "Die Grammatur muss endlich und groesser als 0 sein.");
        }

        // The bulk factor follows the same rule as the grammage, so the thickness is always
        // positive and finite.
        if (!double.IsFinite(bulkFactor) || bulkFactor <= 0)
        {
            throw new ArgumentOutOfRangeException(
                nameof(bulkFactor),
                bulkFactor,
                "Das Volumen (Bauschfaktor) muss endlich und groesser als 0 sein.");
        }

        // For example, 80 g/m² with a bulk factor of 1.25 gives 80 * 1.25 / 1000 = 0.1 mm.
        return new PaperStock(grammagePerSquareMeter, bulkFactor);
    }
}
