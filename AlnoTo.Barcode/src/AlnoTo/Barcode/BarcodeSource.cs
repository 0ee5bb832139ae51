/*
 * Wraps barcode input as a symbology plus either raw text or a list of Gs1 elements, and turns it
 * into a renderable module grid. The two factories are the only way in: Create takes text for any
 * defined symbology except Gs1_128, while Gs1 takes elements, fixes the symbology to Gs1_128 and
 * leaves Content empty. Encode first asks EncodeLinear for a one-row pattern and, if it gets one,
 * stretches it into bars through BarcodeSymbol.FromLinear. Otherwise it sends Content to the
 * matching grid or postal encoder and wraps the result with the matching BarcodeSymbol factory.
 * Properties are set only in the constructor.
 */
namespace AlnoTo.Barcode;

/// <summary>
/// A barcode ready to encode: raw content in a specific symbology, or parsed Gs1 elements.
/// </summary>
public sealed class BarcodeSource
{
    /// <summary>
    /// Private so that the factories always pair Content and Elements: raw sources carry an empty
    /// element array, and Gs1 sources carry empty Content.
    /// </summary>
    private BarcodeSource(BarcodeSymbology symbology, string content, IReadOnlyList<Gs1Element> elements)
    {
        Symbology = symbology;
        Content = content;
        Elements = elements;
    }

    public BarcodeSymbology Symbology { get; }

    public string Content { get; }

    /// <summary>
    /// Empty for every source built by Create. Only Gs1_128 sources have elements, and only
    /// EncodeLinear reads them.
    /// </summary>
    public IReadOnlyList<Gs1Element> Elements { get; }

    /// <summary>Creates a symbol from raw content in one of the non-Gs1 symbologies.</summary>
    public static BarcodeSource Create(BarcodeSymbology symbology, string content)
    {
        ArgumentNullException.ThrowIfNull(content);
        // Checked before Enum.IsDefined because Gs1_128 is a defined member and would otherwise
        // pass. Such sources need elements, which only the Gs1 factory supplies.
        if (symbology is BarcodeSymbology.Gs1_128)
        {
            throw new ArgumentException("Use Gs1 factory for Gs1-aware data.", nameof(content));
        }
        // Catches integers cast to the enum that name no member, e.g. (BarcodeSymbology)999.
        // Without this check they would reach EncodeLinear's default arm and be encoded as
        // Code128.
        if (!Enum.IsDefined(symbology))
        {
            throw new ArgumentException($"Unsupported symbology {symbology}.", nameof(content));
        }

        return new BarcodeSource(symbology, content, Array.Empty<Gs1Element>());
    }

    /// <summary>Creates a Gs1-aware symbol from parsed Gs1 elements.</summary>
    public static BarcodeSource Gs1(IEnumerable<Gs1Element> elements)
    {
        ArgumentNullException.ThrowIfNull(elements);
        // Copies the sequence once, so a lazy enumerable is run a single time and later changes to
        // the caller's collection do not reach this source.
        var list = elements.ToArray();
        if (list.Length == 0)
        {
            throw new ArgumentException("Gs1 source needs at least one element.", nameof(elements));
        }

        return new BarcodeSource(BarcodeSymbology.Gs1_128, string.Empty, list);
    }

    /// <summary>
    /// Convenience overload: 40 module rows with guard bars allowed.
    /// </summary>
    public BarcodeSymbol Encode(int barHeightModules = 40)
        => Encode(barHeightModules, guardBars: true);

    /// <summary>
    /// Nothing is cached, so each call redoes the full encoding from Content or Elements.
    /// </summary>
    public BarcodeSymbol Encode(int barHeightModules, bool guardBars)
    {
        // Linear symbologies return a pattern here; grid-based and postal ones return null and fall to the
        // switch. Guard bars add 5 rows, and only when the pattern marks some bar as extended.
        var linear = EncodeLinear();
        return linear is not null
            ? BarcodeSymbol.FromLinear(linear, barHeightModules, guardBars ? 5 : 0)
            : Symbology switch
            {
                BarcodeSymbology.Qr => BarcodeSymbol.FromQr(QrCodeEncoder.Encode(Content)),
                BarcodeSymbology.Pdf417 => BarcodeSymbol.FromPdf417(Pdf417Encoder.Encode(Content)),
                BarcodeSymbology.DataMatrix => BarcodeSymbol.FromDataMatrix(DataMatrix.Encode(Content)),
                BarcodeSymbology.Aztec => BarcodeSymbol.FromAztec(Aztec.EncodeMatrix(Content)),
                BarcodeSymbology.MicroQr => BarcodeSymbol.FromMicroQr(MicroQr.Encode(Content, MicroQrErrorLevel.L)),
                BarcodeSymbology.Rmqr => BarcodeSymbol.FromRmqr(RectMicroQr.Encode(Content)),
                BarcodeSymbology.Gs1DataBarStacked => BarcodeSymbol.FromGs1DataBarStacked(Gs1DataBar.EncodeStacked(Content)),
                BarcodeSymbology.Gs1DataBarStackedOmnidirectional => BarcodeSymbol.FromGs1DataBarStackedOmnidirectional(Gs1DataBar.EncodeStackedOmnidirectional(Content)),
                BarcodeSymbology.Postnet => BarcodeSymbol.FromPostal(PostalBarcodes.EncodePostnet(Content)),
                BarcodeSymbology.Planet => BarcodeSymbol.FromPostal(PostalBarcodes.EncodePlanet(Content)),
                BarcodeSymbology.Rm4scc => BarcodeSymbol.FromPostal(PostalBarcodes.EncodeRm4scc(Content)),
                BarcodeSymbology.Kix => BarcodeSymbol.FromPostal(PostalBarcodes.EncodeKix(Content)),
                _ => throw new BarcodeEncodingException($"Unsupported symbology {Symbology}."),
            };
    }

    /// <summary>
    /// Returns null for symbologies built as a 2-D grid or as postal bars rather than one module row.
    /// </summary>
    public LinearBarcodeSymbol? EncodeLinear()
    {
        // Every grid and postal symbology is listed explicitly to return null, so Encode can tell
        // them apart. Any member not named here, Code128 included, falls to the default arm and is
        // encoded as Code128. Gs1_128 is the only arm that reads Elements instead of Content,
        // spreading them into a new array.
        return Symbology switch
        {
            BarcodeSymbology.Qr or BarcodeSymbology.Pdf417 or BarcodeSymbology.DataMatrix
                or BarcodeSymbology.Aztec or BarcodeSymbology.MicroQr or BarcodeSymbology.Rmqr
                or BarcodeSymbology.Gs1DataBarStacked or BarcodeSymbology.Gs1DataBarStackedOmnidirectional
                or BarcodeSymbology.Postnet or BarcodeSymbology.Planet or BarcodeSymbology.Rm4scc
                or BarcodeSymbology.Kix => null,
            BarcodeSymbology.Code39 => Code39.Encode(Content),
            BarcodeSymbology.Ean13 => EanUpc.EncodeEan13(Content),
            BarcodeSymbology.Ean8 => EanUpc.EncodeEan8(Content),
            BarcodeSymbology.UpcA => EanUpc.EncodeUpcA(Content),
            BarcodeSymbology.UpcE => EanUpc.EncodeUpcE(Content),
            BarcodeSymbology.Gs1_128 => Gs1_128.Encode([.. Elements]),
            BarcodeSymbology.Code93 => Code93.Encode(Content),
            BarcodeSymbology.Itf => InterleavedTwoOfFive.Encode(Content),
            BarcodeSymbology.Codabar => Codabar.Encode(Content),
            BarcodeSymbology.Msi => Msi.Encode(Content),
            BarcodeSymbology.Code11 => Code11.Encode(Content),
            BarcodeSymbology.Code32 => Code32.Encode(Content),
            BarcodeSymbology.Pzn => Pzn.Encode(Content),
            BarcodeSymbology.Ean14 => InterleavedTwoOfFive.EncodeEan14(Content),
            BarcodeSymbology.Nve18 => InterleavedTwoOfFive.EncodeNve18(Content),
            BarcodeSymbology.IndustrialTwoOfFive => StandardTwoOfFive.EncodeIndustrial(Content),
            BarcodeSymbology.IataTwoOfFive => StandardTwoOfFive.EncodeIata(Content),
            BarcodeSymbology.Leitcode => InterleavedTwoOfFive.EncodeLeitcode(Content),
            BarcodeSymbology.Identcode => InterleavedTwoOfFive.EncodeIdentcode(Content),
            BarcodeSymbology.MatrixTwoOfFive => StandardTwoOfFive.EncodeMatrix(Content),
            BarcodeSymbology.DatalogicTwoOfFive => StandardTwoOfFive.EncodeDatalogic(Content),
            BarcodeSymbology.Telepen => Telepen.Encode(Content),
            BarcodeSymbology.Plessey => Plessey.Encode(Content),
            BarcodeSymbology.HibcCode39 => Hibc.EncodeCode39(Content),
            BarcodeSymbology.HibcCode128 => Hibc.EncodeCode128(Content),
            BarcodeSymbology.Vin => Vin.Encode(Content),
            BarcodeSymbology.Isbn => Isbn.Encode(Content),
            BarcodeSymbology.Pharmacode => EncodePharmacode(Content),
            BarcodeSymbology.Gs1DataBar => Gs1DataBar.EncodeOmnidirectional(Content),
            BarcodeSymbology.Gs1DataBarLimited => Gs1DataBar.EncodeLimited(Content),
            BarcodeSymbology.Gs1DataBarExpanded => Gs1DataBarExpanded.Encode(Content),
            _ => Code128.Encode(Content),
        };
    }

    /// <summary>
    /// Pharmacode takes a number, so the text is parsed with the invariant culture.
    /// NumberStyles.Integer allows surrounding whitespace and a leading sign, so " 91 " becomes 91
    /// and "-5" becomes -5. Text that is not an integer, or lies outside the int range, throws
    /// BarcodeEncodingException.
    /// </summary>
    private static LinearBarcodeSymbol EncodePharmacode(string content)
    {
        if (!int.TryParse(content, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var n))
        {
            throw new BarcodeEncodingException("Pharmacode content must be an integer: " + content + ".");
        }

        return Pharmacode.Encode(n);
    }
}
