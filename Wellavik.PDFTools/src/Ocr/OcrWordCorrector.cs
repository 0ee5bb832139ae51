using AlnoTo.Rechtschreibung;

namespace Wellavik.PDFTools.Ocr;

/// <summary>
/// Rechtschreibkorrektur fuer erkannte Woerter nach einem Hunspell-Woerterbuch: ein unbekanntes Wort wird durch den
/// ersten Vorschlag gleicher Laenge ersetzt (die Erkennung vertauscht Zeichen, sie laesst keine aus); ein Trennstrich am
/// Zeilenende verbindet zwei Teile, die zusammen ein bekanntes Wort sind.
/// </summary>
public sealed class OcrWordCorrector
{
    private readonly Woerterbuch _woerterbuch;

    public OcrWordCorrector(Woerterbuch woerterbuch)
    {
        ArgumentNullException.ThrowIfNull(woerterbuch);
        _woerterbuch = woerterbuch;
    }

    /// <summary>Das Wort, berichtigt; Satzzeichen am Rand bleiben stehen. <paramref name="previous"/> ist das Wort
    /// davor: nach einem Satzende bleibt ein grosser Anfangsbuchstabe gross.</summary>
    public string Correct(string word, string? previous)
    {
        ArgumentNullException.ThrowIfNull(word);
        int anfang = 0, ende = word.Length;
        while (anfang < ende && !char.IsLetterOrDigit(word[anfang])) anfang++;
        while (ende > anfang && !char.IsLetterOrDigit(word[ende - 1])) ende--;
        string kern = word[anfang..ende];
        if (kern.Length == 0 || _woerterbuch.Pruefe(kern))
        {
            return word;
        }
        string? ersatz = _woerterbuch.Vorschlaege(kern).FirstOrDefault(v => v.Length == kern.Length);
        if (ersatz is null)
        {
            return word;
        }
        bool satzanfang = previous is null || previous.EndsWith('.') || previous.EndsWith('!') || previous.EndsWith('?');
        if (satzanfang && char.IsUpper(kern[0]) && char.IsLower(ersatz[0]))
        {
            ersatz = char.ToUpperInvariant(ersatz[0]) + ersatz[1..];
        }
        return word[..anfang] + ersatz + word[ende..];
    }

    /// <summary>Endet <paramref name="lineEnd"/> mit einem Trennstrich und ergibt es ohne ihn zusammen mit
    /// <paramref name="nextLineStart"/> ein bekanntes Wort, dieses Wort; sonst null.</summary>
    public string? JoinLineBreak(string lineEnd, string nextLineStart)
    {
        ArgumentNullException.ThrowIfNull(lineEnd);
        ArgumentNullException.ThrowIfNull(nextLineStart);
        if (lineEnd.Length < 2 || !(lineEnd.EndsWith('-') || lineEnd.EndsWith('\u00AD')) || nextLineStart.Length == 0)
        {
            return null;
        }
        string zusammen = lineEnd[..^1] + nextLineStart;
        int ende = zusammen.Length;
        while (ende > 0 && !char.IsLetterOrDigit(zusammen[ende - 1])) ende--;
        return _woerterbuch.Pruefe(zusammen[..ende]) ? zusammen : null;
    }
}
