namespace AlnoTo.Text.PlainText;

/// <summary>Erkennte Byte-Kodierung einer Textdatei.</summary>
public enum TextEncodingKind
{
    /// <summary>
    /// Unknown is value 0, so a default value reads as not detected.
    /// </summary>
    Unknown,
    Ascii,
    Utf8,
    Utf16Le,
    Utf16Be,
    Utf32Le,
    Utf32Be,
    Windows1252,
    Iso8859_1,
    Iso8859_15,
    // DOS-Codepage 850 (Westeuropa)
    Cp850,
    MacRoman,
}
