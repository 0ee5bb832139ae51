using System.Globalization;
using System.IO;

namespace AlnoTo.Grafik;

/// <summary>
/// Liest die Zahlen aus SVG-Pfaddaten nach SVG 1.1 §8.3.2. Trennzeichen sind Leerraum und Komma;
/// ein Punkt oder Vorzeichen kann eine neue Zahl ohne Trennzeichen beginnen.
/// </summary>
public ref struct SvgNumberScanner(ReadOnlySpan<char> text)
{
    private readonly ReadOnlySpan<char> _text = text;
    private int _position;

    public readonly int Position => _position;

    /// <summary>Trennzeichen überspringen und prüfen, ob die Daten zu Ende sind.</summary>
    public bool AtEnd
    {
        get
        {
            SkipSeparators();
            return _position >= _text.Length;
        }
    }

    public char PeekNonSeparator()
    {
        SkipSeparators();
        // At the end of the data this returns '\0'.
        return _position < _text.Length ? _text[_position] : '\0';
    }

    /// <summary>
    /// Moves one character without a bounds check. It is meant to follow a non-separator peek.
    /// </summary>
    public void Advance() => _position++;

    public void SkipSeparators()
    {
        while (_position < _text.Length && IsSeparator(_text[_position]))
        {
            _position++;
        }
    }

    /// <summary>
    /// Liest die nächste Zahl nach SVG 1.1 §8.3.2. Gibt <c>false</c> zurück, wenn keine Zahl
    /// folgt; eine nicht endliche Zahl ist ein Fehler.
    /// </summary>
    public bool TryReadNumber(out double value)
    {
        SkipSeparators();
        value = 0d;
        int start = _position;
        var span = _text;
        // Because a sign or point can start a number, "1-2" reads as 1 and -2, and "0.5.5" reads
        // as 0.5 and .5.
        if (_position < span.Length && (span[_position] == '+' || span[_position] == '-'))
        {
            _position++;
        }
        int intDigits = ReadDigits();
        int fracDigits = 0;
        if (_position < span.Length && span[_position] == '.')
        {
            _position++;
            fracDigits = ReadDigits();
        }
        // A lone sign or point is not a number. The position is restored so the caller sees that
        // character again.
        if (intDigits == 0 && fracDigits == 0)
        {
            _position = start;
            return false;
        }
        if (_position < span.Length && (span[_position] == 'E' || span[_position] == 'e'))
        {
            int expMark = _position;
            _position++;
            if (_position < span.Length && (span[_position] == '+' || span[_position] == '-'))
            {
                _position++;
            }
            if (ReadDigits() == 0)
            {
                _position = expMark; // „1e": das E gehört dann nicht zur Zahl.
            }
        }
        var slice = span.Slice(start, _position - start);
        // Overflow such as "1e999" parses to infinity and is rejected here.
        if (!double.TryParse(slice, NumberStyles.Float, CultureInfo.InvariantCulture, out value) || !double.IsFinite(value))
        {
            throw new InvalidDataException($"SVG: '{slice}' ist keine brauchbare Zahl.");
        }
        return true;
    }

    /// <summary>Liest eine Zahl oder wirft, wenn keine folgt.</summary>
    public double ReadNumberOrThrow(string context) =>
        TryReadNumber(out var value) ? value : throw new InvalidDataException($"SVG: in '{context}' fehlt eine Zahl.");

    private int ReadDigits()
    {
        int count = 0;
        while (_position < _text.Length && _text[_position] is >= '0' and <= '9')
        {
            _position++;
            count++;
        }
        return count;
    }

    private static bool IsSeparator(char c) => c is ' ' or '\t' or '\r' or '\n' or '\f' or ',' or (char)0x0B;
}
