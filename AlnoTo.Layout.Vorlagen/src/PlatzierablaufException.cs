using System;

namespace AlnoTo.Layout.Vorlagen;

/// <summary>
/// Ausnahme bei ungültigem Platzierablauf oder fehlender Vorlage.
/// </summary>
public sealed class PlatzierablaufException : FormatException
{
  /// <summary>
  /// Derives from FormatException, so handlers catching FormatException also catch this.
  /// </summary>
  public PlatzierablaufException(string message) : base(message) { }

  /// <summary>
  /// Keeps the causing exception available as InnerException.
  /// </summary>
  public PlatzierablaufException(string message, Exception innerException) : base(message, innerException) { }
}
