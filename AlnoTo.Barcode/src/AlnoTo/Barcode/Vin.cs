using App.Text;

namespace AlnoTo.Barcode;

/// <summary>
/// Erstellt Barcodes für Fahrgestellnummern (Vehicle Identification Numbers).
/// </summary>
public static class Vin
{
    /// <summary>
    /// Codiert eine 17-stellige Fahrgestellnummer als Code 39-Barcode.
    /// </summary>
    /// <param name="vin">Die Fahrgestellnummer.</param>
    /// <returns>Ein moduliertes lineares Barcode-Symbol.</returns>
    /// <exception cref="ArgumentNullException"><paramref name="vin"/> ist <see langword="null"/>.</exception>
    /// <exception cref="BarcodeEncodingException">Die Länge oder ein Zeichen ist unzulässig.</exception>
    public static LinearBarcodeSymbol Encode(string vin)
    {
        ArgumentNullException.ThrowIfNull (vin);
        // Input is upper-cased first, so lowercase input is accepted and the upper-cased form is
        // encoded.
        var value = vin.ToUpperInvariant ();
        if (value.Length != 17)
        {
            throw new BarcodeEncodingException (StringTable.TextAt1290 ());
        }
        foreach (var character in value)
        {
            // "and" binds tighter than "or", so only letters exclude I, O and Q. Digits are not
            // affected.
            var isValid = character is (>= '0' and <= '9') or (>= 'A' and <= 'Z') and not ('I' or 'O' or 'Q');
            if (!isValid)
            {
                throw new BarcodeEncodingException (StringTable.GetString315 () + character + StringTable.TextAt1291 ());
            }
        }
        return Code39.Encode (value, null);
    }
}
