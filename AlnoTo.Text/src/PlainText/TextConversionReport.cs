/*
 * Describes conversion results: one record per file with its outcome and detected encoding, and a
 * batch record that totals those outcomes.
 */
namespace AlnoTo.Text.PlainText;

public sealed record TextConversionFileReport
    (
        string Path,
        TextConversionOutcome Outcome,
        TextEncodingKind Detected,
        LineEndingStyle? LineEndings,
        int UnrepresentableCount,
        string? Note
    );

public sealed record TextBatchReport
    (
        IReadOnlyList<TextConversionFileReport> Files,
        int Converted,
        int Unchanged,
        int Skipped,
        int Failed,
        string? Note
    );
