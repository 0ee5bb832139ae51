using System;
using AlnoTo.Barcode;
using AlnoTo.Layout;

namespace AlnoTo.Layout.Barcode;

/// <summary>
/// Leitet die Klarschrift-Bezifferung (HRI) eines Barcodes aus seinem Symbol ab.
/// </summary>
public static class BarcodeSourceCaption
{
    /// <summary>
    /// Erzeugt die Bezifferung der übergebenen Quelle aus ihrem linearen Barcode-Symbol.
    /// </summary>
    /// <returns>
    /// Die Beschriftung, oder <c>null</c>, wenn die Quelle kein lineares Symbol ergibt.
    /// </returns>
    public static BarcodeCaption? CreateCaption(this BarcodeSource source)
    {
        ArgumentNullException.ThrowIfNull(source);
        var symbol = source.EncodeLinear();
        // A source without a linear symbol yields null here. That null is returned as it is rather
        // than raising an error.
        return symbol == null ? null : BarcodeCaption.ForLinear(symbol);
    }
}
