/*
 * Appends named-property mappings to binary properties: the GUID stream 0x0002, the entry stream
 * 0x0003, the string stream 0x0004 and the bucket streams at 0x1000 plus the bucket number. Each
 * new name adds one 8-byte record to the entry stream and one to its bucket, plus a string record
 * for string names. All touched streams are then written back as PtypBinary.
 */
using System.Buffers.Binary;
using System.Text;

namespace AlnoTo.Office.Mail.Pst;

// Ergänzt GUID-, Eintrags-, String- und Bucket-Streams der Namenstabelle einer PST.
// Die Bucket-Anzahl steht in Eigenschaft 0x0001, sonst gilt 251.
internal static class PstNamen
{
  public static void Ergaenze(List<MapiProperty> eigenschaften, IEnumerable<(int Index, NamedPropertyName Name)> neu)
  {
    var guids = new List<byte>(Bytes(eigenschaften, 0x0002));
    var eintraege = new List<byte>(Bytes(eigenschaften, 0x0003));
    var strings = new List<byte>(Bytes(eigenschaften, 0x0004));
    var zahl = eigenschaften.FirstOrDefault(static p => p.PropertyId == 0x0001)?.Value switch
    {
      PstRohWert r => BinaryPrimitives.ReadInt32LittleEndian(r.Daten),
      int i => i,
      _ => 251,
    };
    var kapazitaet = zahl;
    var farmhash = new Dictionary<int, List<byte>>();
    foreach (var (index, name) in neu)
    {
      // PS_MAPI gives 1 and PS_PUBLIC_STRINGS gives 2. Any other set gives 3 plus its position in
      // the GUID stream, and a GUID not found there is appended first.
      var art = name.PropertySet == NamedPropertyName.PsMapi ? 1 : name.PropertySet == NamedPropertyName.PsPublicStrings ? 2 : 3 + GuidIndex(guids, name.PropertySet);
      // Example: index 3, kind 2 and a string name give 0x30000 | 4 | 1 = 0x30005.
      var flags = (uint)((index << 16) | (art << 1) | (name.Id is null ? 1 : 0));
      uint kennung;
      if (name.Id is { } n)
      {
        kennung = n;
        Haenge(eintraege, kennung, flags);
      }
      else
      {
        // Jeder Name beginnt an einer 4-Byte-Grenze im String-Stream.
        while (strings.Count % 4 != 0)
          strings.Add(0);
        var bytes = Encoding.Unicode.GetBytes(name.Name ?? "");
        // A string name's entry holds the offset of its 4-byte length prefix, followed by the
        // UTF-16 bytes.
        Haenge(eintraege, (uint)strings.Count, flags);
        strings.AddRange(BitConverter.GetBytes(bytes.Length));
        strings.AddRange(bytes);
        kennung = MsgNamen.Crc(bytes);
      }
      // Example: numeric id 0x8005 in PS_MAPI gives 0x8005 ^ 2 = 32775, and 32775 % 251 = 145, so
      // the stream is 0x1091.
      var bucket = (int)(((kennung ^ ((uint)art << 1 | flags & 1)) % (uint)kapazitaet));
      if (!farmhash.TryGetValue(bucket, out var container))
        farmhash[bucket] = container = [.. Bytes(eigenschaften, (ushort)(0x1000 + bucket))];
      Haenge(container, kennung, flags);
    }
    Setze(eigenschaften, 0x0002, guids);
    Setze(eigenschaften, 0x0003, eintraege);
    Setze(eigenschaften, 0x0004, strings);
    foreach (var (bucket, daten) in farmhash)
      Setze(eigenschaften, (ushort)(0x1000 + bucket), daten);
  }

  private static int GuidIndex(List<byte> guids, Guid g)
  {
    var bytes = g.ToByteArray();
    // Scans whole 16-byte records only and returns the zero-based record index.
    for (var i = 0; i + 16 <= guids.Count; i += 16)
      if (guids.Skip(i).Take(16).SequenceEqual(bytes))
        return i / 16;
    guids.AddRange(bytes);
    return guids.Count / 16 - 1;
  }

  private static byte[] Bytes(List<MapiProperty> liste, ushort id) =>
    liste.FirstOrDefault(p => p.PropertyId == id)?.Value switch
    {
      PstRohWert r => r.Daten,
      byte[] b => b,
      _ => [],
    };

  private static void Setze(List<MapiProperty> liste, ushort id, List<byte> daten)
  {
    liste.RemoveAll(p => p.PropertyId == id);
    liste.Add(new MapiProperty(id, 0x0102, daten.ToArray()));
  }

  private static void Haenge(List<byte> ziel, uint a, uint b)
  {
    ziel.AddRange(BitConverter.GetBytes(a));
    ziel.AddRange(BitConverter.GetBytes(b));
  }
}
