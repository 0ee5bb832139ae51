using System.Collections.Generic;

namespace Wellavik.PDFTools.TextExport;

/// <summary>
/// Bericht ueber den Textexport.
/// </summary>
public sealed record PlainTextExportReport(
  IReadOnlyList<string> Notes,
  IReadOnlyList<char> UnrepresentableCharacters,
  int ReplacedCount)
{
  /// <summary>
  /// Gibt <see langword="true"/>, wenn Hinweise vorliegen.
  /// </summary>
  public bool HasNotes => this.Notes.Count > 0;
}
