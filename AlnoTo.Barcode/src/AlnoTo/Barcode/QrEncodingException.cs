using System;

namespace AlnoTo.Barcode;

/// <summary>Ausnahme, die auf Eingabedaten hinweist, die sich nicht als QR-Code kodieren lassen.</summary>
public sealed class QrEncodingException : Exception
{
    /// <summary>
    /// Encoder code throws this type for text that no mode can represent or that exceeds the
    /// capacity.
    /// </summary>
    public QrEncodingException()
        : base("Die Nutzdaten lassen sich nicht als QR-Code kodieren.")
    {
    }

    public QrEncodingException(string message)
        : base(message)
    {
    }

    public QrEncodingException(string message, Exception innerException)
        : base(message, innerException)
    {
    }
}
