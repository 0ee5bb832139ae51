using System.Text;
using CharsetSupport;

namespace AlnoTo.Barcode;
/// <summary>
/// One Application Identifier + value pair, as required by GS1-128.
/// </summary>
/// <param name="ApplicationIdentifier">
/// The GS1 Application Identifier as a string. Examples: <c>"01"</c>
/// (GTIN), <c>"10"</c> (lot/batch), <c>"11"</c> (production date YYMMDD),
/// <c>"17"</c> (expiry YYMMDD), <c>"21"</c> (serial number).
/// </param>
/// <param name="Value">
/// The application data value for the element.
/// </param>
public readonly record struct Gs1Element(string ApplicationIdentifier, string Value)
{
    /// <inheritdoc />
    public override string ToString()
    {
        var sb = new StringBuilder();
        sb.Append(nameof(Gs1Element))
          .Append(" { ");
            sb.Append(nameof(ApplicationIdentifier))
                .Append(" = ")
                .Append(this.ApplicationIdentifier);
            sb.Append(", ");

            sb.Append(nameof(Value))
                .Append(" = ")
                .Append(this.Value);
            sb.Append(" }");
        return sb.ToString();
    }
}

/// <summary>
/// GS1-128 application identifier encoder. GS1-128 is a profile of
/// <see cref="Code128Subset.Automatic"/>: FNC1 follows the Start character,
/// and further FNC1 characters separate element strings.
/// </summary>
public static class Gs1_128
    {
    /// <summary>
    /// The quiet zone required around the symbol, in modules.
    /// </summary>
    public const int QuietZoneModules = 10;

    /// <summary>
    /// Encodes an ordered list of GS1-128 application elements into a
    /// <see cref="LinearBarcodeSymbol"/>.
    /// </summary>
    /// <param name="elements">
    /// One or more application elements (Application Identifier + Value).
    /// Element ordering is preserved into the symbol.
    /// </param>
    /// <exception cref="BarcodeEncodingException">
    /// No application element was given.
    /// </exception>
    public static LinearBarcodeSymbol Encode(params Gs1Element[] elements)
    {
        // A null array throws ArgumentNullException; an empty array throws
        // BarcodeEncodingException.
        ArgumentNullException.ThrowIfNull(elements);

        if (elements.Length == 0)
        {
            throw new BarcodeEncodingException("GS1-128 requires at least one application element.");
        }

        // FNC1 is the first symbol character after Start.
        var codewords = new List<Code128Char>
        {
            Code128Char.CreateFnc1()
        };

        var humanReadable = new StringBuilder();
        var encodedAiSequence = new StringBuilder();
        for (int index = 0; index < elements.Length; index++)
        {
            Gs1Element element = elements[index];
            // Validation runs before anything of the element is appended, and its flags decide
            // whether an FNC1 follows.
            ScanFlags flags = Gs1Validator.ValidateElement(element);

            // The caption wraps each AI in parentheses, e.g. ("10", "AB1") gives "(10)AB1". The
            // encoded sequence has neither parentheses nor separators.
            humanReadable.Append('(').Append(element.ApplicationIdentifier).Append(')').Append(element.Value);
            encodedAiSequence.Append(element.ApplicationIdentifier).Append(element.Value);

            string ai2 = element.ApplicationIdentifier;
            // Each character is added separately; Code128Subset.Automatic later picks the code
            // sets.
            foreach (char ch in ai2)
            {
                codewords.Add(Code128Char.FromChar(ch));
            }

            string value = element.Value;
            foreach (char ch in value)
            {
                codewords.Add(Code128Char.FromChar(ch));
            }

            // FNC1 separates this element from the next one unless the validator's flags say otherwise.
            if (!flags.IsActive() && index < elements.Length - 1)
            {
                codewords.Add(Code128Char.CreateFnc1());
            }
        }

        LinearBarcodeSymbol symbol = Code128.BuildSymbol(codewords, Code128Subset.Automatic, humanReadable.ToString());
        // Rebuilds the symbol so that the encoded text is the plain AI sequence, while keeping
        // Code128's modules, bars, quiet zones and caption.
        return new LinearBarcodeSymbol(
            symbol.Modules.ToArray(),
            symbol.ExtendedBars.ToArray(),
            symbol.QuietZoneLeftModules,
            symbol.QuietZoneRightModules,
            encodedAiSequence.ToString(),
            symbol.EncodedCharacters,
            symbol.Caption);
    }
}
