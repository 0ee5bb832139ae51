using System.Buffers.Binary;
using System.Text;

namespace AlnoTo.Office.Mail.Pst;

// Stellt Nachrichten, Anhänge und Empfänger als PST-LTP-Objekte zusammen.
internal sealed class PstNachrichtBau(PstBlockSchreiber ndb, MsgNamen namen)
{
  // Spalten der Anhangstabelle in aufsteigender Reihenfolge.
  public static readonly uint[] Anhaenge = [
    0x0E20_0003, // PidTagAttachSize
    0x3704_001F, // PidTagAttachFilename
    0x3705_0003, // PidTagAttachMethod
    0x370B_0003, // PidTagRenderingPosition
  ];

  // Empfängerspalten in der vom Empfänger-HN aufsteigend geforderten Reihenfolge.
  public static readonly uint[] Empfaenger = [
    0x0C15_0003, // PidTagRecipientType
    0x0E0F_000B, // PidTagResponsibility
    0x0FF9_0102, // PidTagRecordKey
    0x0FFE_0003, // PidTagObjectType
    0x0FFF_0102, // PidTagEntryID
    0x3001_001F, // PidTagDisplayName
    0x3002_001F, // PidTagAddressType
    0x3003_001F, // PidTagEmailAddress
    0x300B_0102, // PidTagSearchKey
    0x3900_0003, // PidTagDisplayType
    0x39FF_001F, // PidTag7BitDisplayName
    0x3A40_000B, // PidTagSendRichInfo
  ];

  /// <summary>
  /// Recipient row IDs keep counting across every message built with this instance; the setter lets
  /// a caller continue from an existing count.
  /// </summary>
  private uint naechsterEmpfaenger = 1;

  // Die Nachrichtengrösse hängt von den Unterobjekten ab und enthält zunächst einen
  // Platzhalter. Nach dem Schreiben der Subnodes wird die tatsächliche Grösse in den Heap
  // gepatcht.
  private const int GroessePlatzhalter = 0x7E0E_08A5;

  public uint NaechsterEmpfaenger
  {
    get => this.naechsterEmpfaenger;
    set => this.naechsterEmpfaenger = value;
  }

  // Baut eine Nachricht samt Unterobjekten. Zurückgegeben werden Daten-BID, Unterblock-BID
  // und die geschriebenen Eigenschaften.
  public (ulong Blid, ulong Unterblid, List<MapiProperty> Eigenschaften) Baue(IMapiMessage mail)
  {
    // Everything written to the block store from here on belongs to this message and counts toward
    // its size.
    var start = ndb.Nutzdaten;
    var knoten = new PstKnotenBau(ndb);
    var eigenschaften = this.Objekt(mail, knoten);

    // Any size from the source or from the estimate in Objekt gives way to the placeholder, so
    // exactly one 0x0E08 reaches the heap.
    eigenschaften.RemoveAll(p => p.PropertyId == 0x0E08);
    eigenschaften.Add(P(0x0E08, 3, GroessePlatzhalter));
    var seiten = PstLtpSchreiber.Eigenschaften(eigenschaften, knoten);
    // Size is the bytes written since start plus the heap pages, e.g. 3000 subnode bytes and one
    // 8192-byte page give 11192, clamped to int.MaxValue.
    var rohBytes = ndb.Nutzdaten - start + seiten.Sum(static s => (long)s.Length);
    SetzeGroesse(seiten, (int)Math.Min(rohBytes, int.MaxValue));
    // The returned list carries the same final value as the patched heap.
    eigenschaften.RemoveAll(p => p.PropertyId == 0x0E08);
    eigenschaften.Add(P(0x0E08, 3, (int)Math.Min(rohBytes, int.MaxValue)));

    return (ndb.Daten(seiten), knoten.UnterBlock(), eigenschaften);
  }

  // Ersetzt den Platzhalter der Nachrichtengrösse (0x0E08, PtypInteger32) in den bereits
  // geschriebenen Heap-Seiten durch die endgültige Grösse.
  private static void SetzeGroesse(List<byte[]> seiten, int groesse)
  {
    // This is the little-endian tag 0x0E080003 followed by the placeholder value, which starts 4
    // bytes in. Only the first match is patched.
    ReadOnlySpan<byte> muster = [0x08, 0x0E, 0x03, 0x00, 0xA5, 0x08, 0x0E, 0x7E];
    foreach (var seite in seiten)
    {
      var i = seite.AsSpan().IndexOf(muster);
      if (i < 0)
        continue;
      BinaryPrimitives.WriteInt32LittleEndian(seite.AsSpan(i + 4), groesse);
      return;
    }
    throw new InvalidOperationException("Die Grösse 0x0E08 fehlt im Heap der Mail.");
  }

  // Bereitet die Eigenschaften einer Nachricht vor und legt Empfänger- und Anhangstabelle
  // als Unterknoten an; eingebettete Nachrichten werden rekursiv gebaut.
  private List<MapiProperty> Objekt(IMapiMessage mail, PstKnotenBau knoten)
  {
    var eigenschaften = this.Vorbereite(mail.Properties);
    if (!eigenschaften.Any(p => p.PropertyId == 0x001A))
    {
      eigenschaften.Add(P(0x001A, 31, "IPM.Note"));
    }
    // Existing flags are kept, and bit 0x10 is added whenever attachments exist.
    var flags = PstWert.Zahl(eigenschaften, 0x0E07) | (mail.Attachments.Count > 0 ? 0x00000010 : 0);
    eigenschaften.RemoveAll(static p => p.PropertyId == 0x0E07);
    eigenschaften.Add(P(0x0E07, 3, flags));

    if (mail.Recipients.Count > 0)
    {
      // Empfängertabelle als Unterknoten 0x0692.
      var zeilen = mail.Recipients.Select(r =>
        (this.naechsterEmpfaenger++, (IReadOnlyDictionary<uint, object>)this.Vorbereite(r)
          .GroupBy(static p => p.Tag)
          .ToDictionary(static g => g.Key, g => g.Last().Value))).ToList();
      var spalten = Empfaenger.Concat(zeilen.SelectMany(static z => z.Item2.Keys));
      var empfaengerKnoten = new PstKnotenBau(ndb);
      knoten.Unterknoten(0x0692, ndb.Daten(PstLtpSchreiber.Tabelle(spalten, zeilen, empfaengerKnoten)), empfaengerKnoten.UnterBlock());
    }

    if (mail.Attachments.Count > 0)
    {
      // Anhangstabelle als Unterknoten 0x0671, jeder Anhang als eigener Unterknoten.
      var zeilen = new List<(uint Knoten, IReadOnlyDictionary<uint, object?> Werte)>();
      foreach (var a in mail.Attachments)
      {
        var anhangKnoten = new PstKnotenBau(ndb);
        var eigenschaftenA = this.Vorbereite(a.Properties.Where(static p => p.PropertyType != 0x000D));
        // Size defaults to the length of the attachment data binary, or 0 without it.
        var grösse = (eigenschaftenA.FirstOrDefault(static p => p.PropertyId == 0x3701)?.Value as byte[])?.Length ?? 0;
        if (a.EmbeddedMessage is { } nachricht)
        {
          var kinderknoten = new PstKnotenBau(ndb);
          var kindEigenschaften = this.Objekt(nachricht, kinderknoten);
          var kindSeiten = PstLtpSchreiber.Eigenschaften(kindEigenschaften, kinderknoten);
          var kindNid = anhangKnoten.Unterknoten(ndb.Daten(kindSeiten), kinderknoten.UnterBlock(), 0x04);
          var kindGrösse = PstWert.Zahl(kindEigenschaften, 0x0E08);
          // The object value is the child's NID followed by its size, both 4-byte little-endian.
          var blob = new byte[8];
          BinaryPrimitives.WriteUInt32LittleEndian(blob, kindNid);
          BinaryPrimitives.WriteUInt32LittleEndian(blob.AsSpan(4), (uint)kindGrösse);
          eigenschaftenA.RemoveAll(static p => p.PropertyId == 0x3701);
          eigenschaftenA.Add(P(0x3701, 0x000D, blob));
          grösse = kindGrösse;
        }
        // A size or render position from the source wins over these defaults.
        if (!eigenschaftenA.Any(static p => p.PropertyId == 0x0E20))
        {
          eigenschaftenA.Add(P(0x0E20, 3, grösse));
        }
        if (!eigenschaftenA.Any(static p => p.PropertyId == 0x370B))
        {
          // Renderposition -1: der Anhang wird nicht im Text dargestellt.
          eigenschaftenA.Add(P(0x370B, 3, -1));
        }
        var anhangNid = ndb.Daten(PstLtpSchreiber.Eigenschaften(eigenschaftenA, anhangKnoten));
        var unterblock = anhangKnoten.UnterBlock();
        var subnodeNid = knoten.Unterknoten(anhangNid, unterblock, 0x05);
        zeilen.Add((subnodeNid, eigenschaftenA
          .GroupBy(static p => p.Tag)
          .ToDictionary(static g => g.Key, g => g.Last().Value)));
      }
      var anhangTabelle = new PstKnotenBau(ndb);
      knoten.Unterknoten(0x0671, ndb.Daten(PstLtpSchreiber.Tabelle(Anhaenge, zeilen, anhangTabelle)), anhangTabelle.UnterBlock());
    }


    // This is only an estimate: inline types count 4 bytes and others their encoded length,
    // attachment binaries their length and other attachment values 4. Baue overwrites it for
    // top-level messages; embedded messages keep it.
    if (!eigenschaften.Any(static p => p.PropertyId == 0x0E08))
    {
      var groesse = eigenschaften.Sum(static p => PstLtpSchreiber.Inline(p.PropertyType) ? 4 : (long)PstLtpSchreiber.Bytes(p).Length)
        + mail.Attachments.Sum(static a => a.Properties.Sum(static p => p.Value is byte[] b ? (long)b.Length : 4));
      eigenschaften.Add(P(0x0E08, 3, (int)Math.Min(groesse, int.MaxValue)));
    }
    return eigenschaften;
  }

  // Übernimmt Eigenschaften für die PST: Objekt-Eigenschaften und LTP-Zeilenkennungen
  // entfallen, benannte Eigenschaften erhalten ihre Nummer aus der Namenstabelle und
  // 8-Bit-Strings werden zu Unicode gewandelt.
  private List<MapiProperty> Vorbereite(IEnumerable<MapiProperty> quelle)
  {
    var liste = quelle.ToList();
    var codepage = PstWert.Zahl(liste, 0x3FFD);
    var uebernommen = new List<MapiProperty>(liste.Count);
    foreach (var p in liste)
    {
      if (p.PropertyType == 0x000D || p.PropertyId is 0x67F2 or 0x67F3)
      {
        continue;
      }
      var id = p.PropertyId;
      if (id >= 0x8000)
      {
        // Named properties without a name cannot be mapped and are dropped.
        if (p.Name is null)
          continue;
        id = namen.Nummer(p.Name);
      }
      switch (p.PropertyType)
      {
        case 0x001E:
          // Der 8-Bit-String wird mit der Codepage der Nachricht gelesen.
          uebernommen.Add(new MapiProperty(id, 0x001F, PstWert.Text([p with { PropertyId = 1 }, P(0x3FFD, 3, codepage)], 1) ?? ""));
          continue;
        case 0x101E when p.Value is byte[][] b:
          // Multi-valued 8-bit strings are decoded as Latin-1, not with the message codepage.
          uebernommen.Add(new MapiProperty(id, 0x101F, b.Select(static t => Encoding.Latin1.GetString(t)).ToArray()));
          continue;
      }
      // The name is dropped because the ID now refers to the name table.
      uebernommen.Add(p with { PropertyId = id, Name = null });
    }

    return uebernommen;
  }

  // Kurzform für eine Eigenschaft ohne Namen.
  private static MapiProperty P(ushort id, ushort typ, object? wert) => new(id, typ, wert);
}
