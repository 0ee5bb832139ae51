// Steht für einen TDS-Server: liest, was der Treiber schickt (Anmeldung, Kopfteile, TYPE_INFO und Werte
// der RPC-Parameter und der Massenlast).
using System.Buffers.Binary;
using System.Numerics;
using System.Text;

namespace Wellavik.TdsServer;

/// <summary>Ein Leser über eine ganze TDS-Nachricht.</summary>
internal sealed class Eingang(byte[] daten)
{
    public int Stelle;
    public bool Ende => Stelle >= daten.Length;
    public byte Naechstes => daten[Stelle];

    public byte B() => daten[Stelle++];
    public ushort U16() { var w = BinaryPrimitives.ReadUInt16LittleEndian(daten.AsSpan(Stelle)); Stelle += 2; return w; }
    public uint U32() { var w = BinaryPrimitives.ReadUInt32LittleEndian(daten.AsSpan(Stelle)); Stelle += 4; return w; }
    public ulong U64() { var w = BinaryPrimitives.ReadUInt64LittleEndian(daten.AsSpan(Stelle)); Stelle += 8; return w; }
    public byte[] Bytes(int n) { var b = daten.AsSpan(Stelle, n).ToArray(); Stelle += n; return b; }
    public string Utf16(int zeichen) { var t = Encoding.Unicode.GetString(daten, Stelle, zeichen * 2); Stelle += zeichen * 2; return t; }
    public string BText() => Utf16(B());
    public string UsText() => Utf16(U16());

    /// <summary>Überspringt ALL_HEADERS und gibt die Transaktionskennung daraus zurück.</summary>
    public ulong Kopfteile()
    {
        var anfang = Stelle;
        var gesamt = U32();
        ulong kennung = 0;
        while (Stelle < anfang + gesamt)
        {
            var laenge = U32();
            var art = U16();
            if (art == 2) kennung = BinaryPrimitives.ReadUInt64LittleEndian(daten.AsSpan(Stelle));
            Stelle += (int)laenge - 6;
        }
        Stelle = anfang + (int)gesamt;
        return kennung;
    }

    /// <summary>TYPE_INFO eines Parameters oder einer Spalte der Massenlast.</summary>
    public Spaltentyp Typinfo()
    {
        var tds = B();
        switch (tds)
        {
            case 0x30: return new(tds, 1);
            case 0x34: return new(tds, 2);
            case 0x38: return new(tds, 4);
            case 0x7F or 0x3E or 0x3D: return new(tds, 8);
            case 0x32: return new(tds, 1);
            case 0x3B: return new(tds, 4);
            case 0x26 or 0x68 or 0x6D or 0x6F or 0x24: return new(tds, B());
            case 0x6A or 0x6C: { var l = B(); var p = B(); var s = B(); return new(Spaltentyp.DecimalN, l, p, s); }
            // The five collation bytes are skipped, so a character parameter's collation is never
            // used: at the end of Wert, VARCHAR and CHAR bytes are always decoded as Latin-1,
            // whereas SQL Server decodes them by that collation's code page.
            case 0xE7 or 0xEF or 0xA7 or 0xAF: { var l = U16(); Stelle += 5; return new(tds, l); }
            case 0xA5 or 0xAD: return new(tds, U16());
            case 0x2A or 0x29 or 0x2B: return new(tds, 0, 0, B());
            case 0x28: return new(tds);
            // Types outside this list, money and xml among them, are refused here, though SQL
            // Server accepts them as parameters.
            default: throw new NotSupportedException($"TDS-Typ 0x{tds:X2} wird nicht angenommen.");
        }
    }

    /// <summary>Ein Wert des Typs als .NET-Wert.</summary>
    public object? Wert(Spaltentyp typ)
    {
        switch (typ.Tds)
        {
            case 0x30: return (long)B();
            case 0x34: return (long)(short)U16();
            case 0x38: return (long)(int)U32();
            case 0x7F: return (long)U64();
            case 0x32: return B() != 0;
            case 0x3E: return BitConverter.Int64BitsToDouble((long)U64());
            case 0x3B: return (double)BitConverter.Int32BitsToSingle((int)U32());
            case 0x26:
            {
                var l = B();
                return l switch { 0 => null, 1 => (long)B(), 2 => (long)(short)U16(), 4 => (long)(int)U32(), _ => (long)U64() };
            }
            case 0x68: return B() == 0 ? null : B() != 0;
            case 0x6D: { var l = B(); return l == 0 ? null : l == 4 ? BitConverter.Int32BitsToSingle((int)U32()) : BitConverter.Int64BitsToDouble((long)U64()); }
            case 0x24: { var l = B(); return l == 0 ? null : new Guid(Bytes(16)).ToString(); }
            case Spaltentyp.DecimalN:
            {
                var l = B();
                if (l == 0) return null;
                var positiv = B() == 1;
                var zahl = (decimal)new BigInteger(Bytes(l - 1), isUnsigned: true) / (decimal)Math.Pow(10, typ.Skala);
                return positiv ? zahl : -zahl;
            }
            case 0x6F:
            {
                var l = B();
                if (l == 0) return null;
                var tage = l == 4 ? U16() : (int)U32();
                var drittel = l == 4 ? U16() * 60L * 300 : U32();
                return new DateTime(1900, 1, 1).AddDays(tage).AddTicks(drittel * TimeSpan.TicksPerSecond / 300).ToString("yyyy-MM-dd HH:mm:ss.FFFFFFF");
            }
            case 0x2A or 0x28:
            {
                var l = B();
                if (l == 0) return null;
                long zeit = 0;
                var zeitbytes = l - 3;
                for (var i = 0; i < zeitbytes; i++) zeit |= (long)B() << (8 * i);
                var tage = B() | B() << 8 | B() << 16;
                var tag = DateTime.MinValue.AddDays(tage);
                return typ.Tds == 0x28 ? tag.ToString("yyyy-MM-dd") : tag.AddTicks(zeit * (long)Math.Pow(10, 7 - typ.Skala)).ToString("yyyy-MM-dd HH:mm:ss.FFFFFFF");
            }
            default:
            {
                byte[]? roh;
                if (typ.Laenge == 0xFFFF)
                {
                    var gesamt = U64();
                    if (gesamt == ulong.MaxValue) return null;
                    using var teile = new MemoryStream();
                    for (var n = U32(); n != 0; n = U32()) teile.Write(Bytes((int)n));
                    roh = teile.ToArray();
                }
                else
                {
                    var l = U16();
                    if (l == 0xFFFF) return null;
                    roh = Bytes(l);
                }
                return typ.Tds switch
                {
                    0xE7 or 0xEF => Encoding.Unicode.GetString(roh),
                    0xA7 or 0xAF => Encoding.Latin1.GetString(roh),
                    _ => roh,
                };
            }
        }
    }
}
