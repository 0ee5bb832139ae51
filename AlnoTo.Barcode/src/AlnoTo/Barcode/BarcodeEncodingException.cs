using System;

namespace AlnoTo.Barcode;

/// <summary>
/// Thrown when a source string cannot be represented in the requested
/// symbology.
/// </summary>
public sealed class BarcodeEncodingException : Exception
{
    public BarcodeEncodingException(string? message) : base(message) { }

    /// <summary>
    /// Keeps the underlying failure as InnerException so its cause is not lost.
    /// </summary>
    public BarcodeEncodingException(string? message, Exception innerException)
        : base(message, innerException) { }
}
