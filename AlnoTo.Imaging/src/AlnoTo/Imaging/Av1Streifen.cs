/*
 * Immutable value holding four integer strip boundaries, with a ToString that writes each field
 * after a text taken from Messages and ends with a closing brace.
 */
using Resources;
using System.Text;

namespace AlnoTo.Imaging;

/// <summary>
/// Beschreibt die Grenzen eines Bildstreifens.
/// </summary>
public readonly record struct Av1Streifen(int StreifenAnfang, int StreifenEnde, int EbeneEndeX, int EbeneEndeY)
{
    /// <inheritdoc />
    public override string ToString()
    {
        StringBuilder stringBuilder = new StringBuilder();
        stringBuilder.Append(Messages.BT());
        stringBuilder.Append(Messages.a());
        // AppendMembers always returns true, so a space is always written before the closing
        // brace.
        if (AppendMembers(stringBuilder))
        {
            stringBuilder.Append(' ');
        }

        stringBuilder.Append('}');
        return stringBuilder.ToString();
    }

    /// <summary>
    /// Writes the four fields in declaration order, each one preceded by its own Messages text.
    /// </summary>
    private bool AppendMembers(StringBuilder stringBuilder)
    {
        stringBuilder.Append(Messages.Bt());
        stringBuilder.Append(StreifenAnfang);
        stringBuilder.Append(Messages.BU());
        stringBuilder.Append(StreifenEnde);
        stringBuilder.Append(Messages.Bu());
        stringBuilder.Append(EbeneEndeX);
        stringBuilder.Append(Messages.BV());
        stringBuilder.Append(EbeneEndeY);
        return true;
    }
}
