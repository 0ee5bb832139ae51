using System;

namespace AlnoTo.Barcode;

/// <summary>
/// Thrown when a symbol cannot be built.
/// </summary>
public sealed class BarcodeEncodingException : Exception
{
    public BarcodeEncodingException(string message) : base(message) { }
    /// <summary>
    /// Keeps the underlying failure as InnerException.
    /// </summary>
    public BarcodeEncodingException(string message, Exception innerException) : base(message, innerException) { }
}
