namespace AlnoTo.Barcode;

/// <summary>
/// Endliches Galois-Feld GF(2^m) mit Exp- und Log-Tabellen.
/// </summary>
/// <remarks>
/// Die Exp-Tabelle ist doppelt lang, damit die Multiplikation ohne Modulo auskommt.
/// </remarks>
internal sealed class RsField
{
    private readonly int[] _exp;
    private readonly int[] _log;

    /// <summary>Initialisiert die Tabellen für die Ordnung <paramref name="size"/>.</summary>
    /// <param name="size">Ordnung des Feldes (Zweierpotenz, z. B. 256).</param>
    /// <param name="primitivePolynomial">Primitives Polynom für Modulo-Arithmetik.</param>
    public RsField(int size, int primitivePolynomial)
    {
        Size = size;
        // The doubled length lets Mul index _log[a] + _log[b], which is at most 2*(size-2),
        // without a modulo.
        _exp = new int[size * 2];
        _log = new int[size];
        var value = 1;
        for (var i = 0; i < size - 1; i++)
        {
            _exp[i] = value;
            _log[value] = i;
            // The generator is 2. Once the value reaches size, XOR with the polynomial clears the
            // top bit. For example, 128 << 1 = 256 and 256 ^ 285 = 29.
            value <<= 1;
            if (value >= size)
            {
                value ^= primitivePolynomial;
            }
        }

        // Duplikat für Modulo-freien Zugriff in Mul.
        for (var i = size - 1; i < size * 2 - 1; i++)
        {
            _exp[i] = _exp[i - (size - 1)];
        }
    }

    /// <summary>Ordnung des Feldes.</summary>
    public int Size { get; }

    /// <summary>Potenz des Erzeugers <c>a^exponent</c> (Exponent auf 0..Size-2 reduziert).</summary>
    public int Exp(int exponent)
    {
        // C# % keeps the sign of the dividend, so negatives are shifted up. For example, Exp(-1)
        // reads index 254 in GF(256).
        var reduced = exponent % (this.Size - 1);
        if (reduced < 0)
        {
            reduced += this.Size - 1;
        }

        return this._exp[reduced];
    }

    /// <summary>Diskreter Logarithmus von <paramref name="value"/> (Umkehrung zu <see cref="Exp"/>).</summary>
    public int Log(int value) => this._log[value];

    /// <summary>Multiplikation zweier Elemente.</summary>
    public int Mul(int a, int b)
    {
        return (a == 0 || b == 0) ? 0 : this._exp[this._log[a] + this._log[b]];
    }

    /// <summary>Multiplikatives Inverses von <paramref name="a"/>.</summary>
    public int Inv(int a) => this._exp[this.Size - 1 - this._log[a]];
}
