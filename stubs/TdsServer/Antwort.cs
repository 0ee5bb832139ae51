// Steht für einen TDS-Server: schreibt die Antwort-Token (Spaltenbeschreibung, Zeilen, Fertig, Fehler,
// Umgebungswechsel, Anmeldebestätigung) in TDS' eigenen Typen.
using System.Buffers.Binary;
using System.Globalization;
using System.Numerics;
using System.Text;

namespace Wellavik.TdsServer;

/// <summary>Der TDS-Typ einer Ergebnisspalte.</summary>
internal sealed record Spaltentyp(byte Tds, int Laenge = 0, byte Praezision = 0, byte Skala = 0, uint Benutzertyp = 0, string? UdtName = null, string? UdtKlasse = null)
{
    public const byte IntN = 0x26, BitN = 0x68, FltN = 0x6D, DecimalN = 0x6A, NVarChar = 0xE7, VarBinary = 0xA5, DateTime2N = 0x2A, DateN = 0x28, Udt = 0xF0;

    /// <summary>Ob die Werte als PLP-Strom gehen (max-Typen und UDT).</summary>
    public bool Plp => Laenge == 0xFFFF;
}

/// <summary>Eine Folge von TDS-Token.</summary>
internal sealed class Antwort
{
    public const ushort Mehr = 0x01, Fehlerstand = 0x02, Zaehlung = 0x10, Abgebrochen = 0x20;
    private static readonly byte[] Sortierung = [0x09, 0x04, 0xD0, 0x00, 0x34];
    private readonly MemoryStream _puffer = new();

    public ReadOnlyMemory<byte> Inhalt => _puffer.GetBuffer().AsMemory(0, (int)_puffer.Length);

    private void B(byte wert) => _puffer.WriteByte(wert);
    private void U16(int wert) { Span<byte> s = stackalloc byte[2]; BinaryPrimitives.WriteUInt16LittleEndian(s, (ushort)wert); _puffer.Write(s); }
    private void U32(uint wert) { Span<byte> s = stackalloc byte[4]; BinaryPrimitives.WriteUInt32LittleEndian(s, wert); _puffer.Write(s); }
    private void U64(ulong wert) { Span<byte> s = stackalloc byte[8]; BinaryPrimitives.WriteUInt64LittleEndian(s, wert); _puffer.Write(s); }
    private void Utf16(string text) => _puffer.Write(Encoding.Unicode.GetBytes(text));
    private void BText(string text) { B((byte)text.Length); Utf16(text); }
    private void UsText(string text) { U16(text.Length); Utf16(text); }

    /// <summary>Ein Token mit 2-Byte-Länge: der Inhalt wird erst geschrieben, dann die Länge eingesetzt.</summary>
    private void MitLaenge(byte token, Action inhalt)
    {
        B(token);
        var stelle = _puffer.Position;
        U16(0);
        inhalt();
        var ende = _puffer.Position;
        _puffer.Position = stelle;
        U16((int)(ende - stelle - 2));
        _puffer.Position = ende;
    }

    public void Umgebung(byte art, string neu, string alt) => MitLaenge(0xE3, () => { B(art); BText(neu); BText(alt); });

    public void UmgebungBytes(byte art, byte[] neu, byte[] alt) => MitLaenge(0xE3, () => { B(art); B((byte)neu.Length); _puffer.Write(neu); B((byte)alt.Length); _puffer.Write(alt); });

    public void Sortierfolge() => UmgebungBytes(7, Sortierung, []);

    public void Anmeldebestaetigung(uint tdsFassung, string programm, byte hauptfassung) => MitLaenge(0xAD, () =>
    {
        B(1);
        Span<byte> s = stackalloc byte[4];
        BinaryPrimitives.WriteUInt32BigEndian(s, tdsFassung);
        _puffer.Write(s);
        BText(programm);
        B(hauptfassung); B(0); B(0x07); B(0xD0);
    });

    public void Meldung(bool fehler, int nummer, byte zustand, byte klasse, string text, string server, int zeile) => MitLaenge(fehler ? (byte)0xAA : (byte)0xAB, () =>
    {
        U32((uint)nummer); B(zustand); B(klasse); UsText(text); BText(server); BText(string.Empty); U32((uint)zeile);
    });

    public void Fertig(ushort stand, ushort befehl, long zeilen, byte token = 0xFD)
    {
        B(token); U16(stand); U16(befehl); U64((ulong)zeilen);
    }

    public void Rueckgabe(int stand) { B(0x79); U32((uint)stand); }

    public void Spaltenbeschreibung(IReadOnlyList<(string Name, Spaltentyp Typ)> spalten)
    {
        B(0x81);
        U16(spalten.Count);
        foreach (var (name, typ) in spalten)
        {
            U32(typ.Benutzertyp);
            // Every column gets these same flags, nullable among them, whatever the column holds;
            // SQL Server sets the flags per column from its definition.
            U16(0x0009);
            Typinfo(typ, true);
            BText(name);
        }
    }

    /// <summary>TYPE_INFO; in der Spaltenbeschreibung trägt ein UDT seine Namen.</summary>
    public void Typinfo(Spaltentyp typ, bool mitUdt)
    {
        B(typ.Tds);
        switch (typ.Tds)
        {
            case Spaltentyp.IntN or Spaltentyp.BitN or Spaltentyp.FltN: B((byte)typ.Laenge); break;
            // The length byte here and in Wert is always 17, whatever the precision; SQL Server
            // sends 5, 9, 13 or 17 bytes according to the precision.
            case Spaltentyp.DecimalN: B(17); B(typ.Praezision); B(typ.Skala); break;
            case Spaltentyp.NVarChar: U16(typ.Laenge); _puffer.Write(Sortierung); break;
            case Spaltentyp.VarBinary: U16(typ.Laenge); break;
            // Every DATETIME2 column is described with scale 7, and Wert writes its values with 5
            // time bytes; SQL Server uses the column's own scale.
            case Spaltentyp.DateTime2N: B(7); break;
            case Spaltentyp.DateN: break;
            case Spaltentyp.Udt:
                U16(0xFFFF);
                // The database and schema names are fixed here; SQL Server names the database and
                // schema in which the type is defined.
                if (mitUdt) { BText("melsano"); BText("dbo"); BText(typ.UdtName!); UsText(typ.UdtKlasse!); }
                break;
        }
    }

    public void Zeile(IReadOnlyList<Spaltentyp> typen, object?[] werte)
    {
        B(0xD1);
        for (var i = 0; i < typen.Count; i++) Wert(typen[i], werte[i]);
    }

    /// <summary>Ein Wert in der Form seines Typs; null ist NULL.</summary>
    public void Wert(Spaltentyp typ, object? wert)
    {
        if (wert is null or DBNull)
        {
            if (typ.Plp) U64(ulong.MaxValue);
            else if (typ.Tds is Spaltentyp.NVarChar or Spaltentyp.VarBinary) U16(0xFFFF);
            else B(0);
            return;
        }
        var inv = CultureInfo.InvariantCulture;
        switch (typ.Tds)
        {
            case Spaltentyp.IntN:
                B((byte)typ.Laenge);
                var ganz = Convert.ToInt64(wert, inv);
                for (var i = 0; i < typ.Laenge; i++) B((byte)(ganz >> (8 * i)));
                break;
            case Spaltentyp.BitN: B(1); B(Convert.ToBoolean(wert, inv) ? (byte)1 : (byte)0); break;
            case Spaltentyp.FltN: B(8); U64((ulong)BitConverter.DoubleToInt64Bits(Convert.ToDouble(wert, inv))); break;
            case Spaltentyp.DecimalN:
                var zahl = Math.Round(Convert.ToDecimal(wert, inv), typ.Skala, MidpointRounding.AwayFromZero);
                var ganzzahl = new BigInteger(Math.Abs(zahl) * (decimal)Math.Pow(10, typ.Skala));
                B(17); B(zahl < 0 ? (byte)0 : (byte)1);
                var bytes = new byte[16];
                ganzzahl.TryWriteBytes(bytes, out _, isUnsigned: true);
                _puffer.Write(bytes);
                break;
            case Spaltentyp.DateTime2N:
                var zeit = Convert.ToDateTime(wert, inv);
                B(8);
                var ticks = zeit.TimeOfDay.Ticks;
                for (var i = 0; i < 5; i++) B((byte)(ticks >> (8 * i)));
                Tage(zeit);
                break;
            case Spaltentyp.DateN: B(3); Tage(Convert.ToDateTime(wert, inv)); break;
            default:
                // A UDT value goes out as the UTF-8 bytes of its text, while SQL Server sends the
                // type's own binary serialization.
                var roh = typ.Tds == Spaltentyp.NVarChar ? Encoding.Unicode.GetBytes(Text(wert))
                    : typ.Tds == Spaltentyp.Udt ? Encoding.UTF8.GetBytes(Text(wert))
                    : wert as byte[] ?? Encoding.UTF8.GetBytes(Text(wert));
                if (!typ.Plp) { U16(roh.Length); _puffer.Write(roh); break; }
                U64((ulong)roh.Length);
                if (roh.Length > 0) { U32((uint)roh.Length); _puffer.Write(roh); }
                U32(0);
                break;
        }
    }

    private void Tage(DateTime zeit)
    {
        var tage = (int)(zeit.Date - DateTime.MinValue).TotalDays;
        B((byte)tage); B((byte)(tage >> 8)); B((byte)(tage >> 16));
    }

    public static string Text(object wert) => wert switch
    {
        byte[] bytes => Convert.ToHexString(bytes),
        IFormattable zahl => zahl.ToString(null, CultureInfo.InvariantCulture),
        _ => wert.ToString() ?? string.Empty,
    };
}
