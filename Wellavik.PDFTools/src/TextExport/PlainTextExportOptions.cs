using AlnoTo.Text.PlainText;

namespace Wellavik.PDFTools.TextExport;

/// <summary>
/// Einstellungen fuer den Export in reinen Text.
/// </summary>
public sealed record PlainTextExportOptions(
  TextEncodingKind Target = TextEncodingKind.Windows1252,
  LineEndingStyle LineEndings = LineEndingStyle.Crlf,
  bool ByteOrderMark = false,
  char Replacement = '?',
  string BulletPrefix = "• ");
