using System.Buffers.Binary;
using System.Globalization;
using System.Text;

namespace AlnoTo.Office.Mail;

public static partial class MsgWriter
{
    /// <summary>Schreibt eine mehrwertige Eigenschaft (MS-OXMSG 2.1.4.2.2, 2.1.4.2.3): Werte fester Breite
    /// hintereinander in einem Strom; Zeichenketten und Binärwerte je in einem eigenen Strom
    /// <c>…-0000000N</c>, dazu ein Längenstrom mit 4 Bytes je Zeichenkette und 8 Bytes je Binärwert.
    /// Liefert die Größe für den Eigenschaftseintrag: die Länge des Wert- bzw. Längenstroms.</summary>
    private static uint Mehrwertig(MapiProperty p, string strom, List<VerbundKnoten> stroeme, Lauf lauf)
    {
        var einzel = (ushort)(p.PropertyType & ~MapiTyp.PtypMultivalueFlag);
        var werte = p.Value is null ? [] : Werte(p.Value).ToList();
        var laengen = new MemoryStream();
        Span<byte> zahl = stackalloc byte[8];
        if (einzel is MapiTyp.PtypString or MapiTyp.PtypString8 or MapiTyp.PtypBinary)
        {
            for (var i = 0; i < werte.Count; i++)
            {
                // Zeichenketten stehen mit ihrem Abschlusszeichen im eigenen Strom.
                var daten = einzel switch
                {
                    MapiTyp.PtypString => [.. Variabel(einzel, werte[i], lauf), 0, 0],
                    MapiTyp.PtypString8 => [.. Variabel(einzel, werte[i], lauf), 0],
                    _ => Variabel(einzel, werte[i], lauf),
                };
                stroeme.Add(VerbundKnoten.Strom($"{strom}-{i:X8}", daten));
                zahl.Clear();
                BinaryPrimitives.WriteUInt32LittleEndian(zahl, (uint)daten.Length);
                laengen.Write(zahl[..(einzel == MapiTyp.PtypBinary ? 8 : 4)]);
            }
        }
        else
        {
            foreach (var w in werte)
            {
                switch (einzel)
                {
                    case MapiTyp.PtypInteger16:
                        BinaryPrimitives.WriteInt16LittleEndian(zahl, Convert.ToInt16(w, CultureInfo.InvariantCulture));
                        laengen.Write(zahl[..2]);
                        break;
                    case MapiTyp.PtypInteger32 or MapiTyp.PtypFloating32:
                        BinaryPrimitives.WriteUInt32LittleEndian(zahl, (uint)Fest(einzel, w));
                        laengen.Write(zahl[..4]);
                        break;
                    case MapiTyp.PtypGuid:
                        laengen.Write(Variabel(einzel, w, lauf));
                        break;
                    default:
                        BinaryPrimitives.WriteInt64LittleEndian(zahl, Fest(einzel, w));
                        laengen.Write(zahl);
                        break;
                }
            }
        }
        var bytes = laengen.ToArray();
        stroeme.Add(VerbundKnoten.Strom(strom, bytes));
        return (uint)bytes.Length;
    }
}
