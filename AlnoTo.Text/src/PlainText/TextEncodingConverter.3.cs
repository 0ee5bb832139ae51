namespace AlnoTo.Text.PlainText;

/// <summary>
/// Das Ziel der Wandlung einer Textdatei.
/// </summary>
/// <param name="Target">Die Kodierung, die die Datei danach tragen soll.</param>
/// <param name="ByteOrderMark">Ob das Ziel mit einem Byte-Order-Mark geschrieben wird.</param>
/// <param name="LineEndings">Der einzufordernde Zeilenabschluss; <see langword="null"/> lässt den in der Datei herrschenden bestehen.</param>
/// <param name="SourceOverride">Die Kodierung, als deren Text die Datei gelesen wird, statt der erkannten; <see langword="null"/> lässt die Erkennung entscheiden.</param>
/// <param name="Replacement">Das Zeichen, das Zeichen ersetzt, die sich im Ziel nicht darstellen lassen.</param>
public sealed record TextConversionOptions(
    TextEncodingKind Target,
    bool ByteOrderMark = false,
    LineEndingStyle? LineEndings = null,
    TextEncodingKind? SourceOverride = null,
    char Replacement = '?');

/// <summary>
/// Der Schnitt über die Wandlung einer Textdatei.
/// </summary>
/// <param name="Ok">Ob die Datei gewandelt werden konnte; eine Nichttextdatei kehrt mit <see langword="false"/> zurück.</param>
/// <param name="Data">Die gewandelte Datei.</param>
/// <param name="Source">Die in der Quelldatei gefundene Kodierung.</param>
/// <param name="SourceLineEndings">Der in der Quelldatei herrschende Zeilenabschluss.</param>
/// <param name="UnrepresentableCharacters">Die im Ziel nicht darstellbaren Zeichen.</param>
/// <param name="ReplacedCount">Wie viele Zeichen nicht darstellbar waren und ersetzt worden sind.</param>
/// <param name="Unchanged">Die Datei trägt die gewünschte Gestalt schon.</param>
/// <param name="Note">Was zu erklären ist; ansonsten <see langword="null"/>.</param>
public sealed record TextConversionResult(
    bool Ok,
    byte[] Data,
    TextEncodingDetection Source,
    LineEndingReport SourceLineEndings,
    IReadOnlyList<char> UnrepresentableCharacters,
    int ReplacedCount,
    bool Unchanged,
    string? Note);
