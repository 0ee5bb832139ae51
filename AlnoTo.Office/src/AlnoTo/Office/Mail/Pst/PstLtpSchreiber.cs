using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace AlnoTo.Office.Mail.Pst;

/// <summary>
/// Eigenschaftenkontext (BTH-0xBC) und Tabellenkontext (TC-0x7C) – MS-PST 2.3.3.3, 2.3.4.
/// </summary>
internal static class PstLtpSchreiber
{
  /// <summary>
  /// Baut aus einer Eigenschaftenmenge einen Eigenschaftenkontext in einen Knoten.
  /// </summary>
  /// <param name="eigenschaften">Eigenschaften (bei doppelten Schlüsseln gilt die letzte).</param>
  /// <param name="knoten">Bauknoten des Eigenschaftenkontexts.</param>
  /// <returns>Zugehörige Datenblöcke.</returns>
  public static List<byte[]> Eigenschaften(IEnumerable<MapiProperty> eigenschaften, PstKnotenBau knoten)
  {
    var heap = new PstHeapBau(0xBC, knoten.Ndb.Geometrie);
    var blätter = new List<(byte[] Schlüssel, byte[] Wert)>();
    // For a duplicate ID the last property wins, and keys are added in ascending order.
    foreach (var eigenschaft in eigenschaften.GroupBy(p => p.PropertyId).Select(g => g.Last()).OrderBy(p => p.PropertyId))
    {
      var wert = new byte[6];
      BinaryPrimitives.WriteUInt16LittleEndian(wert, eigenschaft.PropertyType);
      // The 6-byte leaf has 2 type bytes and only 4 value bytes, so 8-byte types go to the heap
      // here, unlike in table cells.
      uint bits = Inline(eigenschaft.PropertyType) ? InlineWert(eigenschaft) : heap.Wert(Bytes(eigenschaft), knoten);
      BinaryPrimitives.WriteUInt32LittleEndian(wert.AsSpan(2), bits);
      blätter.Add((BitConverter.GetBytes(eigenschaft.PropertyId), wert));
    }

    return heap.Seiten(heap.Baum(0x02, 0x06, blätter));
  }

  /// <summary>
  /// Baut aus Spalten und Zeilen einen Tabellenkontext in einen Knoten (TC-0x7C, MS-PST 2.3.4.4);
  /// die Pflichtspalten PidTagLtpRowId/PidTagLtpRowVer werden ergänzt, variable Spaltenwerte
  /// landen je Spalte gegebenenfalls in einem Heap aus <paramref name="spaltenHeaps"/>.
  /// </summary>
  /// <param name="spalten">Property-Tags der Spalten.</param>
  /// <param name="zeilen">Zeilen (Zeilen-ID, Spaltenwerte).</param>
  /// <param name="knoten">Bauknoten des Tabellenkontexts.</param>
  /// <param name="spaltenHeaps">Heaps je Spalte für variable Werte.</param>
  /// <returns>Zugehörige Datenblöcke.</returns>
  public static List<byte[]> Tabelle(
    IEnumerable<uint> spalten,
    IReadOnlyList<(uint ZeilenId, IReadOnlyDictionary<uint, object> Werte)> zeilen,
    PstKnotenBau knoten,
    IReadOnlyDictionary<uint, PstHeapBau>? spaltenHeaps = null)
  {
    // PidTagLtpRowId / PidTagLtpRowVer = 0x67F20003 = 1743912963 /
    // 0x67F30003 = 1743978499
    var tags = spalten.Concat([1743912963u, 1743978499u]).Distinct().OrderBy(t => t).ToList();
    // Cells go in this order: RowId, RowVer, the 4- and 8-byte columns mixed by tag, then 2-byte
    // columns, then 1-byte columns. The stable sort keeps tag order inside each group, and the end
    // offsets written into the header depend on this grouping.
    var geordnet = tags.OrderBy(t => t switch { 1743912963u => 0, 1743978499u => 1, _ => 2 })
      .ThenBy(t => Breite((ushort)t) switch { 4 => 0, 2 => 1, 8 => 0, _ => 2 })
      .ToList();

    var versatz = new Dictionary<uint, int>();
    int wert = 0, bitsVariabel = 0, bitsNurZelle = 0, breite = 0;
    foreach (var tag in geordnet)
    {
      // Example: RowId, RowVer, one Integer64, one Integer16 and one Boolean get offsets 0, 4, 8,
      // 16 and 18. The 4/8-byte block ends at 16, the 2-byte block at 18 and the cells at 19; one
      // bitmap byte makes each row 20 bytes.
      versatz[tag] = wert;
      wert += Breite((ushort)tag);
      if (Breite((ushort)tag) >= 4)
      {
        bitsVariabel = wert;
      }

      bitsNurZelle = Breite((ushort)tag) >= 2 ? wert : bitsNurZelle;
      breite = wert;
    }

    // Keeps the end of the 2-byte block from lying before the end of the 4/8-byte block.
    bitsNurZelle = Math.Max(bitsNurZelle, bitsVariabel);
    var zellenBreite = breite;
    var flagsBreite = (tags.Count + 7) / 8;
    var zeilenbreite = zellenBreite + flagsBreite;
    // A presence bit's index is the column's position in the cell order, not in the sorted header
    // list. Index 9 sets mask 0x40 in the second bitmap byte.
    var bitIndex = geordnet.Select((t, i) => (t, i)).ToDictionary(x => x.t, x => x.i);

    var heap = new PstHeapBau(0x7C, knoten.Ndb.Geometrie);
    // The array starts zeroed, so absent cells and bitmap bits need no clearing.
    var zeilendaten = new byte[zeilenbreite * zeilen.Count];
    for (int z = 0; z < zeilen.Count; z++)
    {
      var zeile = zeilendaten.AsSpan(z * zeilenbreite, zeilenbreite);
      foreach (var tag in geordnet)
      {
        // RowId is written as an inline Integer32. RowVer defaults to the 1-based row position
        // when the row supplies none.
        object? wertZeile = tag switch
        {
          1743912963u => (int)zeilen[z].ZeilenId,
          1743978499u => zeilen[z].Werte.GetValueOrDefault(1743978499u) ?? (z + 1),
          _ => zeilen[z].Werte.GetValueOrDefault(tag)
        };
        // A missing value leaves its zeroed cell in place and its presence bit unset.
        if (wertZeile is null)
        {
          continue;
        }

        // A column's variable values go to its own heap when one is given, otherwise to the table
        // heap.
        var ziel = spaltenHeaps?.GetValueOrDefault(tag) ?? heap;
        Zelle(zeile.Slice(versatz[tag], Breite((ushort)tag)), new MapiProperty((ushort)(tag >> 16), (ushort)tag, wertZeile),
          d => ziel.Wert(d, knoten));
        // MS-PST 2.3.4.4.4: Existenzbits hinter den Zellen, Bit 0 (MSB) entspricht der ersten Spalte
        zeile[zellenBreite + bitIndex[tag] / 8] |= (byte)(0x80 >> (bitIndex[tag] % 8));
      }
    }

    // Stays 0 for a table without rows.
    uint zeilenNid = 0;
    if (zeilendaten.Length > 0)
    {
      // zu große Zeilendaten auf Unterknoten verteilen
      if (zeilendaten.Length <= 3580)
      {
        // Up to 3580 bytes the row matrix is a single heap allocation. Above that it moves into a
        // subnode, and the header holds that node ID instead.
        zeilenNid = heap.Neu(zeilendaten);
      }
      else
      {
        var nutzlast = knoten.Ndb.BlockNutzlast;
        // Blocks hold whole rows only. With a 1000-byte payload and 24-byte rows, 41 rows fit in
        // each block and the last 16 bytes stay zero.
        var jeBlock = nutzlast / zeilenbreite;
        var blöcke = new List<byte[]>();
        for (int z = 0; z < zeilen.Count; z += jeBlock)
        {
          var n = Math.Min(jeBlock, zeilen.Count - z);
          // Every block but the last is padded to the full payload; the last holds exactly its
          // remaining rows.
          var block = new byte[z + n < zeilen.Count ? nutzlast : n * zeilenbreite];
          zeilendaten.AsSpan(z * zeilenbreite, n * zeilenbreite).CopyTo(block);
          blöcke.Add(block);
        }

        zeilenNid = knoten.Unterknoten(knoten.Ndb.Daten(blöcke), 0, 0x1F);
      }
    }

    // The row index maps a row ID to its row position and is sorted by the numeric ID.
    var baum = heap.Baum(4, 4, zeilen.Select((zeile, i) => (BitConverter.GetBytes(zeile.ZeilenId), BitConverter.GetBytes((uint)i))).OrderBy(x => BitConverter.ToUInt32(x.Item1)).ToList());

    // Tabellenkopf (MS-PST 2.3.4.4.1)
    var kopf = new byte[0x16 + (8 * tags.Count)];
    kopf[0] = 0x7C;
    // The column count must fit in one byte.
    kopf[1] = (byte)tags.Count;
    BinaryPrimitives.WriteUInt16LittleEndian(kopf.AsSpan(2), (ushort)bitsVariabel);
    BinaryPrimitives.WriteUInt16LittleEndian(kopf.AsSpan(4), (ushort)bitsNurZelle);
    BinaryPrimitives.WriteUInt16LittleEndian(kopf.AsSpan(6), (ushort)zellenBreite);
    BinaryPrimitives.WriteUInt16LittleEndian(kopf.AsSpan(8), (ushort)zeilenbreite);
    // Bytes 18 to 21 stay zero.
    BinaryPrimitives.WriteUInt32LittleEndian(kopf.AsSpan(10), baum);
    BinaryPrimitives.WriteUInt32LittleEndian(kopf.AsSpan(14), zeilenNid);
    // Column descriptors follow sorted-tag order, while their offsets and bit indices come from
    // the cell order.
    for (int i = 0; i < tags.Count; i++)
    {
      var spalte = kopf.AsSpan(0x16 + 8 * i);
      BinaryPrimitives.WriteUInt32LittleEndian(spalte, tags[i]);
      BinaryPrimitives.WriteUInt16LittleEndian(spalte.Slice(4), (ushort)versatz[tags[i]]);
      spalte[6] = (byte)Breite((ushort)tags[i]);
      spalte[7] = (byte)bitIndex[tags[i]];
    }

    return heap.Seiten(heap.Neu(kopf));
  }

  /// <summary>
  /// Trägt den Wert einer Eigenschaft/Spalte in eine Zelle ein:
  /// Inlinewert, Achtbytewert bzw. HN-Index nach Typ (MS-PST 2.3.3.3).
  /// </summary>
  public static void Zelle(Span<byte> ziel, MapiProperty p, Func<byte[], uint> variabel)
  {
    var typ = p.PropertyType;
    if (Inline(typ))
    {
      // Only the first bytes are kept: 1 for Boolean, 2 for Integer16, on a little-endian host.
      BitConverter.GetBytes(InlineWert(p)).AsSpan(0, ziel.Length).CopyTo(ziel);
    }
    else if (Acht(typ))
    {
      Bytes(p).AsSpan(0, 8).CopyTo(ziel);
    }
    else
    {
      // variabel lange Werte: Heap-Index in der Zelle
      BinaryPrimitives.WriteUInt32LittleEndian(ziel, variabel(Bytes(p)));
    }
  }

  /// <summary>
  /// Roher Wert einer Property; ein <see cref="PstRohWert"/> wird unverändert übernommen,
  /// String8 darf auch als byte[] vorliegen.
  /// </summary>
  public static byte[] Bytes(MapiProperty p)
  {
    var typ = p.PropertyType;
    // A raw value skips every type check, including for multi-valued types.
    if (p.Value is PstRohWert roh)
    {
      return roh.Daten;
    }

    if ((typ & MapiPropertyType.MultiValueFlag) != 0)
    {
      return Mehrwertig(typ, p.Value);
    }

    return (typ, p.Value) switch
    {
      (MapiPropertyType.PtypString, string s) => Encoding.Unicode.GetBytes(s),
      (MapiPropertyType.PtypString8, string s) => Encoding.Latin1.GetBytes(s),
      (MapiPropertyType.PtypString8, byte[] d) => d,
      (MapiPropertyType.PtypBinary or MapiPropertyType.PtypObject, byte[] d) => d,
      (MapiPropertyType.PtypGuid, Guid g) => g.ToByteArray(),
      (MapiPropertyType.PtypTime, DateTime d) => BitConverter.GetBytes(Filetime(d)),
      (MapiPropertyType.PtypTime, long l) => BitConverter.GetBytes(l),
      (MapiPropertyType.PtypFloating64 or MapiPropertyType.PtypFloatingTime, double dbl) => BitConverter.GetBytes(dbl),
      (MapiPropertyType.PtypCurrency or MapiPropertyType.PtypInteger64, long l) => BitConverter.GetBytes(l),
      (MapiPropertyType.PtypCurrency or MapiPropertyType.PtypInteger64, int i) => BitConverter.GetBytes((long)i),
      _ => throw new ArgumentException($"Wert {p.Value.GetType().Name} passt nicht zu Typ 0x{typ:X4} (Eigenschaft 0x{p.PropertyId:X4}).")
    };
  }

  /// <summary>
  /// Entscheidet, ob Werte eines Typs im Schlüssel-/Zellenfeld liegen (MS-PST 2.3.3.3.2).
  /// </summary>
  public static bool Inline(ushort typ)
  {
    return typ is MapiPropertyType.PtypInteger16 or MapiPropertyType.PtypInteger32
      or MapiPropertyType.PtypFloating32 or MapiPropertyType.PtypBoolean or MapiPropertyType.PtypError;
  }

  /// <summary>
  /// Entscheidet, ob Werte eines Typs eine Achtbytezelle belegen (MS-PST 2.3.3.3.3).
  /// </summary>
  public static bool Acht(ushort typ)
  {
    return typ is MapiPropertyType.PtypFloating64 or MapiPropertyType.PtypCurrency or MapiPropertyType.PtypFloatingTime
      or MapiPropertyType.PtypInteger64 or MapiPropertyType.PtypTime;
  }

  /// <summary>
  /// Zellenbreite des Spaltentyps im Tabellenkontext (MS-PST 2.3.4.2).
  /// </summary>
  public static int Breite(ushort typ)
  {
    if (typ == MapiPropertyType.PtypBoolean)
    {
      return 1;
    }

    if (typ == MapiPropertyType.PtypInteger16)
    {
      return 2;
    }

    return Acht(typ) ? 8 : 4;
  }

  // Inlinewert gemäß Werttyp, unpassende Werte werden abgewiesen (MS-PST 2.3.3.3.2)
  private static uint InlineWert(MapiProperty p)
  {
    var wert = p.Value;
    // Integer16 is zero-extended, so -1 becomes 0xFFFF, while an Integer32 of -1 becomes
    // 0xFFFFFFFF. A raw value needs at least 4 bytes.
    return (p.Value, wert) switch
    {
      (PstRohWert roh, _) => BinaryPrimitives.ReadUInt32LittleEndian(roh.Daten),
      (_, bool b) => b ? 1u : 0u,
      (_, short s) => (ushort)s,
      (_, int i) => unchecked((uint)i),
      (_, float f) => BitConverter.SingleToUInt32Bits(f),
      _ => throw new ArgumentException($"Wert {p.Value.GetType().Name} passt nicht zu Typ 0x{p.PropertyType:X4} (Eigenschaft 0x{p.PropertyId:X4}).")
    };
  }

  // DateTime.MinValue wird als 0 geschrieben, sonst die Umrechnung in FILETIME (UTC)
  private static long Filetime(DateTime d)
  {
    // A value of Kind Unspecified is treated as local time by ToUniversalTime.
    return d == DateTime.MinValue ? 0L : d.ToUniversalTime().ToFileTimeUtc();
  }

  // Mehrwertige Werte: Zeichenketten und Binärwerte als Anzahl, Versätze und Rohwerte –
  // Länge des i. Werts ist Versatz (i + 1) − Versatz (i); feste Typen aneinandergereiht
  private static byte[] Mehrwertig(ushort typ, object wert)
  {
    // Einzeltyp (MS-OXCDATA 1.3)
    ushort einzel = (ushort)(typ & ~MapiPropertyType.MultiValueFlag);
    byte[][] rohwerte;
    bool zeichen = einzel is MapiPropertyType.PtypString or MapiPropertyType.PtypString8 or MapiPropertyType.PtypBinary;
    if (zeichen)
    {
      rohwerte = wert switch
      {
        string[] ws => ws.Select(x => einzel == MapiPropertyType.PtypString8 ? Encoding.Latin1.GetBytes(x) : Encoding.Unicode.GetBytes(x)).ToArray(),
        byte[][] raw => raw,
        _ => throw new ArgumentException($"Mehrwertiger Wert {wert.GetType().Name} passt nicht zu Typ 0x{typ:X4}.")
      };
    }
    else
    {
      // Fixed-size types have no count or offsets; the values are simply concatenated.
      return wert switch
      {
        short[] ws => ws.SelectMany(BitConverter.GetBytes).ToArray(),
        int[] ws => ws.SelectMany(BitConverter.GetBytes).ToArray(),
        float[] ws => ws.SelectMany(BitConverter.GetBytes).ToArray(),
        double[] ws => ws.SelectMany(BitConverter.GetBytes).ToArray(),
        long[] ws => ws.SelectMany(BitConverter.GetBytes).ToArray(),
        DateTime[] ws => ws.SelectMany(d => BitConverter.GetBytes(Filetime(d))).ToArray(),
        Guid[] ws => ws.SelectMany(g => g.ToByteArray()).ToArray(),
        _ => throw new ArgumentException($"Mehrwertiger Wert {wert.GetType().Name} passt nicht zu Typ 0x{typ:X4}.")
      };
    }

    var ergebnis = new MemoryStream();
    ergebnis.Write(BitConverter.GetBytes(rohwerte.Length));
    // Example: two Unicode strings "ab" and "c" give a count of 2, offsets 12 and 16, and 18 bytes
    // in total. An empty array gives only the 4-byte count.
    int versatz = 4 + (4 * rohwerte.Length);
    foreach (byte[] rohwert in rohwerte)
    {
      ergebnis.Write(BitConverter.GetBytes(versatz));
      versatz += rohwert.Length;
    }

    foreach (byte[] rohwert in rohwerte)
    {
      ergebnis.Write(rohwert);
    }

    return ergebnis.ToArray();
  }
}
