namespace Wellavik.PDFTools.Ocr;

/// <summary>Der Treffer eines Klassifikators: Codepoint (-1 fuer keinen), Abstand und Zuversicht.</summary>
public readonly record struct OcrMatch(int Codepoint, double Distance, double Confidence)
{
    public bool HasMatch => Codepoint >= 0;

    /// <summary>Das Zeichen des Treffers; ohne Treffer leer.</summary>
    public string Text => HasMatch ? char.ConvertFromUtf32(Codepoint) : string.Empty;
}

/// <summary>Die vertikale Lage einer Glyphe in ihrer Zeile: Hoehe und Oberkante ueber der Grundlinie, beide im
/// Verhaeltnis zur hoechsten Glyphe der Zeile.</summary>
public readonly record struct OcrVerticalMetric(double Height, double Top);

/// <summary>Ein erkanntes Wort und sein Rahmen.</summary>
public sealed record OcrTextWord(OcrBox Box, string Text);

/// <summary>Eine erkannte Zeile und ihre Woerter.</summary>
public sealed record OcrTextLine(OcrBox Box, IReadOnlyList<OcrTextWord> Words);

/// <summary>Die erkannte Seite, Zeile fuer Zeile von oben.</summary>
public sealed record OcrTextPage(IReadOnlyList<OcrTextLine> Lines)
{
    /// <summary>Der Text der Seite: Woerter durch Leerzeichen, Zeilen durch Zeilenumbrueche getrennt.</summary>
    public override string ToString() => string.Join("\n", Lines.Select(l => string.Join(" ", l.Words.Select(w => w.Text))));
}

/// <summary>Der Rahmen einer Glyphe, wie ihn die Zerlegung liefert.</summary>
public sealed record OcrGlyphBox(OcrBox Box);

/// <summary>Ein Wort der Zerlegung: sein Rahmen und seine Glyphen von links.</summary>
public sealed record OcrSegmentedWord(OcrBox Box, IReadOnlyList<OcrGlyphBox> Glyphs);

/// <summary>Eine Zeile der Zerlegung: ihr Rahmen und ihre Woerter von links.</summary>
public sealed record OcrSegmentedLine(OcrBox Box, IReadOnlyList<OcrSegmentedWord> Words);

/// <summary>Die Zerlegung einer Seite in Zeilen, Woerter und Glyphen.</summary>
public sealed record OcrSegmentedPage(IReadOnlyList<OcrSegmentedLine> Lines);

/// <summary>Einstellungen der Zerlegung.</summary>
public sealed class OcrSegmentationOptions
{
    /// <summary>Ab dieser Tintendichte (0..255) gilt ein Bildpunkt als Tinte.</summary>
    public int InkThreshold { get; init; } = 128;

    /// <summary>Eine Luecke ab diesem Vielfachen der mittleren Glyphenhoehe trennt Woerter.</summary>
    public double WordGapFactor { get; init; } = 0.4;
}

/// <summary>Einstellungen der Erkennung.</summary>
public sealed class OcrRecognitionOptions
{
    /// <summary>Die Zerlegung; null gilt als Vorgabe.</summary>
    public OcrSegmentationOptions? Segmentation { get; init; }

    /// <summary>Nur diese Zeichen duerfen erkannt werden (bei Klassifikatoren, die sich einschraenken lassen).</summary>
    public string? AllowedCharacters { get; init; }

    /// <summary>Wie stark die vertikale Lage der Glyphe zaehlt; 0 laesst sie aus.</summary>
    public double SizeWeight { get; init; }

    /// <summary>Zeilen aus CJK-Zeichen: Teile werden zu Zeichenzellen gruppiert.</summary>
    public bool CjkCells { get; init; }

    /// <summary>Eine verworfene breite Glyphe als zwei beruehrende lesen.</summary>
    public bool SplitTouching { get; init; }

    /// <summary>Treffer mit groesserem Abstand werden verworfen.</summary>
    public double MaxDistance { get; init; } = double.PositiveInfinity;

    /// <summary>Treffer mit geringerer Zuversicht werden verworfen.</summary>
    public double MinConfidence { get; init; }

    /// <summary>Verworfene Glyphen auslassen statt durch <see cref="Placeholder"/> zu ersetzen.</summary>
    public bool DropRejected { get; init; }

    /// <summary>Steht fuer eine verworfene Glyphe.</summary>
    public char Placeholder { get; init; } = '?';

    /// <summary>Die Rechtschreibkorrektur; null laesst die Woerter, wie sie erkannt sind.</summary>
    public OcrWordCorrector? WordCorrector { get; init; }
}
