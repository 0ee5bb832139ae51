/*
 * Signals configuration errors in a placement sequence; because it derives from FormatException,
 * existing FormatException handlers also catch it.
 */
using System;

namespace AlnoTo.Layout.Vorlagen;

/// <summary>
/// Konfigurationsfehler im Platzierablauf.
/// </summary>
public sealed class PlatzierablaufException : FormatException
{
    public PlatzierablaufException(string message) : base(message) { }

    public PlatzierablaufException(string message, Exception innerException)
        : base(message, innerException) { }
}
