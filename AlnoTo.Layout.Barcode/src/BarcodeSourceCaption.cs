using AlnoTo.Barcode;

namespace AlnoTo.Layout.Barcode;

/// <summary>
/// A one-line caption for sources that encode as a linear symbol; other sources yield
/// <c>null</c>.
/// </summary>
public static class BarcodeSourceCaption
{
    /// <summary>
    /// The caption for the source's linear symbol, or <c>null</c> when the source has none.
    /// </summary>
    /// <exception cref="ArgumentNullException"><paramref name="source"/> is <c>null</c>.</exception>
    public static BarcodeCaption? CreateCaption(this BarcodeSource source)
    {
        ArgumentNullException.ThrowIfNull(source, nameof(source));
        // Only sources that encode as a linear symbol get a caption; for any other source
        // EncodeLinear yields null, and so does this method.
        return source.EncodeLinear() is { } linear ? BarcodeCaption.ForLinear(linear) : null;
    }
}
