using System.Text;
using System.Runtime.CompilerServices;

namespace AlnoTo.Pdf.Content;

/// <summary>
/// A PDF matrix [a b c d e f] as a row-vector affine transform: p' = p * M
/// (PDF 32000-1 §8.3.3), composed as row-major products.
/// </summary>
public readonly record struct TextMatrix(double ScaleX, double ShearY, double ShearX, double ScaleY, double TranslateX, double TranslateY)
{
    /// <summary>
    /// Multiplying by Identity leaves a matrix unchanged. Both text matrices and the ctm start from
    /// it.
    /// </summary>
    public static readonly TextMatrix Identity = new(1, 0, 0, 1, 0, 0);

    /// <summary>this × m: transformation by this matrix first, then by m (PDF §8.3.3).</summary>
    public TextMatrix Multiply(TextMatrix m) => new(
        ScaleX * m.ScaleX + ShearY * m.ShearX,
        ScaleX * m.ShearY + ShearY * m.ScaleY,
        ShearX * m.ScaleX + ScaleY * m.ShearX,
        ShearX * m.ShearY + ScaleY * m.ScaleY,
        TranslateX * m.ScaleX + TranslateY * m.ShearX + m.TranslateX,
        TranslateX * m.ShearY + TranslateY * m.ScaleY + m.TranslateY);

    /// <summary>
    /// A point is treated as the row vector (x, y, 1) times the matrix, so [1 0 0 1 5 7] sends
    /// (0,0) to (5,7).
    /// </summary>
    public (double X, double Y) Apply(double x, double y) => (
        x * ScaleX + y * ShearX + TranslateX,
        x * ShearY + y * ScaleY + TranslateY);

    /// <summary>
    /// Prints in the form "TextMatrix { ScaleX = 1, ShearY = 0, ... }".
    /// </summary>
    public override string ToString()
    {
        var builder = new StringBuilder(nameof(TextMatrix));
        builder.Append(" { ");
        if (PrintMembers(builder))
        {
            builder.Append(' ');
        }
        builder.Append('}');
        return builder.ToString();
    }
}
