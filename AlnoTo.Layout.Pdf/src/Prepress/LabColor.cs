/*
 * Holds a colour as three Lab components, L, A and B. The constructor checks them in that order
 * and throws on the first one that is NaN or infinite, so a constructed value has only finite
 * components.
 */
namespace AlnoTo.Layout.Pdf.Prepress;

public readonly record struct LabColor
{
    public LabColor(double L, double A, double B)
    {
        if (!double.IsFinite(L))
        {
            throw new ArgumentException("Der Lab-L-Wert muss endlich sein", nameof(L));
        }
        this.L = L;

        if (!double.IsFinite(A))
        {
            throw new ArgumentException("Der Lab-A-Wert muss endlich sein", nameof(A));
        }
        this.A = A;

        if (!double.IsFinite(B))
        {
            throw new ArgumentException("Der Lab-B-Wert muss endlich sein", nameof(B));
        }
        this.B = B;
    }

    public double L { get; }
    public double A { get; }
    public double B { get; }

    /// <summary>
    /// Lets callers unpack the colour positionally, as in var (l, a, b) = color.
    /// </summary>
    public void Deconstruct(out double L, out double A, out double B)
    {
        L = this.L;
        A = this.A;
        B = this.B;
    }
}
