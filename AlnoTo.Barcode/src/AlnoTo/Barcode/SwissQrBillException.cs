namespace AlnoTo.Barcode;

/// <summary>
/// Represents a payment-code validation error.
/// </summary>
public sealed class SwissQrBillException : Exception
{
    /// <summary>
    /// Creates a payment-code exception.
    /// </summary>
    public SwissQrBillException(string message) : base(message)
    {
    }

    /// <summary>
    /// Creates a payment-code exception with an inner exception.
    /// </summary>
    public SwissQrBillException(string message, Exception innerException) : base(message, innerException)
    {
    }
}
