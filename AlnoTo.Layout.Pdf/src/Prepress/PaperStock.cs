/*
 * Models a paper by its grammage and bulk factor. The only way to get an instance is Create, which
 * rejects non-positive and non-finite values before it calls the private constructor. Thickness is
 * derived on each read rather than stored.
 */
namespace AlnoTo.Layout.Pdf.Prepress;

public sealed class PaperStock
{
    private PaperStock(double grammagePerSquareMeter, double bulkFactor)
    {
        GrammagePerSquareMeter = grammagePerSquareMeter;
        BulkFactor = bulkFactor;
    }

    public double GrammagePerSquareMeter { get; }
    public double BulkFactor { get; }
    /// <summary>
    /// Grammage times bulk, divided by 1000: 80 g/m² at a bulk of 1.25 gives 100 / 1000 = 0.1 mm.
    /// </summary>
    public double ThicknessMillimeters => GrammagePerSquareMeter * BulkFactor / 1000d;

    public static PaperStock Create(double grammagePerSquareMeter, double bulkFactor = 1d)
    {
        if (!double.IsFinite(grammagePerSquareMeter) || grammagePerSquareMeter <= 0d)
        {
            throw new ArgumentOutOfRangeException(nameof(grammagePerSquareMeter), grammagePerSquareMeter, "Das Grammgewicht muss positiv und endlich sein");
        }
        if (!double.IsFinite(bulkFactor) || bulkFactor <= 0d)
        {
            throw new ArgumentOutOfRangeException(nameof(bulkFactor), bulkFactor, "Der Volumenfaktor muss positiv und endlich sein");
        }
        return new PaperStock(grammagePerSquareMeter, bulkFactor);
    }
}
