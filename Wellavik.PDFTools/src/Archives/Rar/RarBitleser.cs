namespace Wellavik.PDFTools.Archives.Rar;

/// <summary>
/// Bitleser der RAR-Entpacker: liest jedes Byte vom höchsten Bit an; hinter dem Ende liefert er Nullen.
/// </summary>
internal sealed class RarBitleser(byte[] daten)
{
    private readonly byte[] _daten = daten;

    /// <summary>Die Bytestelle des nächsten Bits.</summary>
    internal int Adresse { get; private set; }

    /// <summary>Das nächste Bit innerhalb des Bytes (0 = höchstes).</summary>
    internal int Bit { get; private set; }

    /// <summary>Die Zahl der Bytes.</summary>
    internal int Laenge => _daten.Length;

    /// <summary>Ob der Leser hinter dem Ende der Daten steht.</summary>
    internal bool IstUeberDemEnde => Adresse >= _daten.Length;

    /// <summary>Ob ein Lesen über das Ende hinaus ging.</summary>
    internal bool AmEnde { get; private set; }

    private uint Byte(int stelle) => stelle < _daten.Length ? _daten[stelle] : 0u;

    /// <summary>Die nächsten 32 Bits, ohne weiterzugehen.</summary>
    internal uint Hole32()
    {
        ulong wert = (ulong)Byte(Adresse) << 32 | (ulong)Byte(Adresse + 1) << 24 | (ulong)Byte(Adresse + 2) << 16
            | (ulong)Byte(Adresse + 3) << 8 | Byte(Adresse + 4);
        return (uint)(wert >> (8 - Bit));
    }

    /// <summary>Die nächsten 16 Bits, ohne weiterzugehen.</summary>
    internal uint Hole16() => Hole32() >> 16;

    /// <summary>Geht um so viele Bits weiter.</summary>
    internal void Weiter(int bits)
    {
        int stelle = Adresse * 8 + Bit + bits;
        Adresse = stelle >> 3;
        Bit = stelle & 7;
        if (Adresse > _daten.Length || (Adresse == _daten.Length && Bit > 0)) {
            AmEnde = true;
        }
    }

    /// <summary>Liest bis zu 32 Bits.</summary>
    internal uint Lies(int bits)
    {
        if (bits == 0) {
            return 0;
        }
        uint wert = Hole32() >> (32 - bits);
        Weiter(bits);
        return wert;
    }

    /// <summary>Springt an den Anfang des nächsten Bytes, wenn ein Byte angebrochen ist.</summary>
    internal void AufByteGrenze()
    {
        if (Bit != 0) {
            Weiter(8 - Bit);
        }
    }
}
