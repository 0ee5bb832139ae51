namespace Wellavik.PDFTools.Archives.Rar;

/// <summary>
/// Eine kanonische Huffman-Tabelle der RAR-Entpacker: Codes bis 15 Bits, nach Länge und dann nach Zeichen vergeben.
/// </summary>
internal sealed class RarHuffman(int anzahl)
{
    private const int HoechsteLaenge = 15;
    private readonly int[] _jeLaenge = new int[HoechsteLaenge + 1];
    private readonly int[] _zeichen = new int[anzahl];

    /// <summary>Baut die Tabelle aus den Codelängen der Zeichen (0 = Zeichen kommt nicht vor).</summary>
    internal void Baue(ReadOnlySpan<byte> laengen)
    {
        Array.Clear(_jeLaenge);
        int n = Math.Min(anzahl, laengen.Length);
        for (int i = 0; i < n; i++) {
            _jeLaenge[laengen[i] & 0x0F]++;
        }
        _jeLaenge[0] = 0;
        int[] stelle = new int[HoechsteLaenge + 2];
        for (int l = 1; l <= HoechsteLaenge; l++) {
            stelle[l + 1] = stelle[l] + _jeLaenge[l];
        }
        for (int i = 0; i < n; i++) {
            int l = laengen[i] & 0x0F;
            if (l != 0) {
                _zeichen[stelle[l]++] = i;
            }
        }
    }

    /// <summary>Liest ein Zeichen aus dem Bitstrom.</summary>
    internal int Entschluessle(RarBitleser leser)
    {
        uint bits = leser.Hole16();
        int code = 0, erster = 0, index = 0;
        for (int l = 1; l <= HoechsteLaenge; l++) {
            code |= (int)(bits >> (16 - l)) & 1;
            int zahl = _jeLaenge[l];
            if (code - erster < zahl) {
                leser.Weiter(l);
                return _zeichen[index + code - erster];
            }
            index += zahl;
            erster = (erster + zahl) << 1;
            code <<= 1;
        }
        throw new InvalidDataException("RAR: ein Huffman-Code passt zu keinem Zeichen der Tabelle.");
    }
}
