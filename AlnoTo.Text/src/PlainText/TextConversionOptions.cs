/*
 * Holds the settings for one text conversion; only Target is required, and every other field has a
 * default.
 */
namespace AlnoTo.Text.PlainText;

public sealed record TextConversionOptions
    (
        TextEncodingKind Target,
        bool ByteOrderMark = false,
        LineEndingStyle? LineEndings = null,
        TextEncodingKind? SourceOverride = null,
        char Replacement = '?'
    );
