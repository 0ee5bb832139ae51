namespace AlnoTo.Text.PlainText;

/// <summary>The result of a heuristic encoding detection for a byte sequence.</summary>
public readonly record struct TextEncodingDetection(TextEncodingKind Kind, double Confidence, bool HasByteOrderMark, int ByteOrderMarkLength, bool LooksBinary);
