using System.Buffers.Binary;

namespace AlnoTo.Office.Mail.Pst;

/// <summary>Der LTP-Schreibweg for vorhandene Knoten: Unterknoten-Bäume und Spalten-Heap in <see cref="PstKnotenBau"/>, Werte in <see cref="PstLtpSchreiber"/>.</summary>
internal static class PstLtpAenderung
{
   /// <summary>Schreibt die Eigenschaften eines vorhandenen LTP-Knotens neu, Unterknoten bleiben an ihrem Knoten.</summary>
   public static NbtEintrag SchreibeEigenschaften(PstAenderung a, NbtEintrag alt, IReadOnlyList<MapiProperty> neu)
   {
      // The kept sub-nodes must be in the builder before the values are written, because large
      // values add more sub-nodes to it.
      PstKnotenBau knoten = Behalte(a, alt);
      List<byte[]> seiten = PstLtpSchreiber.Eigenschaften(neu, knoten);
      return Ersetze(a, alt, seiten, knoten);
   }

   /// <summary>Schreibt die Inhaltszeilen eines vorhandenen Tabellenknotens neu.</summary>
   public static NbtEintrag SchreibeTabelle(PstAenderung a, NbtEintrag alt, IReadOnlyList<uint> spalten,
         IReadOnlyList<(uint Nid, IReadOnlyDictionary<uint, object?> Zeile)> zeilen, bool? spaltenHeaps = null)
   {
      // When no choice is given, column heaps are used only if the existing table already has
      // some. There is one heap for each fixed column that is among the written columns.
      Dictionary<uint,PstHeapBau> spaltenHeap = (spaltenHeaps ?? PstSpaltenHeaps.Von(new PstKnoten(a.Lesen,alt),spalten).Count>0) ?
            PstSpaltenHeaps.Feste.Where(f => spalten.Contains(f.Key)).ToDictionary(f=>f.Key,
                  _ => new PstHeapBau(0xA5,a.Geometrie)) :
            [];
      PstKnotenBau knoten = new PstKnotenBau(a);
      List<byte[]> seiten = PstLtpSchreiber.Tabelle(spalten,zeilen,knoten,spaltenHeap);
      foreach ((uint türCell, PstHeapBau heap) in spaltenHeap)
         knoten.Unterknoten(PstSpaltenHeaps.Feste[türCell],a.Daten(heap.Seiten(0)),0UL);
      a.Gib(alt.BidDaten);
      a.GibUnterknoten(alt.BidUnter,_=>false); // Alle alten Unterknoten fallen weg.
      return alt with { BidDaten = a.Daten(seiten),BidUnter = knoten.UnterBlock() };
   }

   /// <summary>Die Spalten einer vorhandenen Tabelle, ohne Zeilen-ID und Zeilenversion.</summary>
   public static List<uint> Spalten(PstKnoten tabelle)
   {
      PstHeap heap = new PstHeap(tabelle);
      ReadOnlySpan<byte> kopf = heap.Hole(heap.Wurzel);
      List<uint> uris = new List<uint>();
      for (int i = 0; i < kopf[1]; i++)
      {
         uint türCell = BinaryPrimitives.ReadUInt32LittleEndian(kopf.Slice(22 + 8 * i));
         // These two columns are skipped. Column descriptors start at offset 22 and are 8 bytes
         // each.
         if (!(türCell == 0x67F20003 || türCell == 0x67F30003))
            uris.Add(türCell);
      }
      return uris;
   }

   /// <summary>Die alten Unterknoten, ohne Unterknoten vom Typ 0x1F.</summary>
   private static PstKnotenBau Behalte(PstAenderung a, NbtEintrag alt)
   {
      PstKnotenBau knoten = new PstKnotenBau(a);
      foreach (NbtEintrag u in a.Lesen.Unterknoten(alt.BidUnter).Values.Where(u => (u.Nid&0x1F)!=0x1F))
         knoten.Unterknoten(u.Nid,u.BidDaten,u.BidUnter);
      return knoten;
   }

   /// <summary>Gibt den alten Knoten frei und liefert ihn mit den neuen Blöcken.</summary>
   private static NbtEintrag Ersetze(PstAenderung a, NbtEintrag alt, List<byte[]> seiten, PstKnotenBau knoten)
   {
      a.Gib(alt.BidDaten);
      // Only the old sub-nodes of type 0x1F are freed. Behalte has re-attached the others with
      // their existing blocks.
      a.GibUnterknoten(alt.BidUnter,nid=>(nid&0x1F)!=0x1F);
      return alt with { BidDaten = a.Daten(seiten),BidUnter = knoten.UnterBlock() };
   }
}

/// <summary>Schreibt einen neuen Unterknoten-Baum [MS-PST] 2.2.2.8.2 über NDB-Blöcke.</summary>
internal sealed class PstKnotenBau
{
   private readonly List<NbtEintrag> _unter;
   private uint _naechster;

   public PstKnotenBau(PstBlockSchreiber ndb)
   {
      Ndb = ndb;
      _unter = new List<NbtEintrag>();
      _naechster = 1024;
   }

   public PstBlockSchreiber Ndb { get; }

   /// <summary>Legt <paramref name="daten"/> als Unterknoten ab.</summary>
   public uint Unterknoten(ReadOnlySpan<byte> daten, uint art = 0x1F)
   {
      return Unterknoten(Ndb.Daten(daten),0,art);
   }

   /// <summary>Legt einen Unterknoten aus bereits geschriebenen Datenblöcken ab.</summary>
   public uint Unterknoten(ulong bidDaten, ulong bidUnter, uint art)
   {
      // NIDs count up from 1024 with the type in the low five bits, so the first one with the
      // default type is (1024<<5)|0x1F = 0x801F.
      uint nid = (_naechster++<<5)|art;
      _unter.Add(new NbtEintrag(nid,bidDaten,bidUnter,0));
      return nid;
   }

   /// <summary>Hängt einen fertig geschriebenen Unterknoten unter der gewählten NID an.</summary>
   public void Unterknoten(uint nid, ulong bidDaten, ulong bidUnter)
   {
      _unter.Add(new NbtEintrag(nid,bidDaten,bidUnter,0));
   }

   /// <summary>Schreibt den Unterknoten-Baum, liefert den Block des Wurzelknotens.</summary>
   public ulong UnterBlock()
   {
      return Ndb.Unterknoten(_unter);
   }
}

/// <summary>Schreibt einen neuen Heap-on-Node [MS-PST] 2.3.1 mit serververwalteter Karte, Stufe wird gewählt.</summary>
internal sealed class PstHeapBau
{
   public const int GroessteZuteilung = 3580; // [MS-PST] 2.3.1

   private readonly byte _art;
   private readonly PstGeometrie _geometrie;
   private readonly List<List<byte[]>> _seiten;
   private readonly List<int> _fuellung;

   public PstHeapBau(byte art, PstGeometrie g)
   {
      _art = art;
      _geometrie = g;
      _seiten = [new List<byte[]>()];
      _fuellung = [12];
   }

   /// <summary>Legt <paramref name="daten"/> ab und liefert die HID.</summary>
   public uint Neu(ReadOnlySpan<byte> daten)
   {
      if (daten.Length>GroessteZuteilung)
         throw new ArgumentException("Eine Heap-Zuteilung hat höchstens 3580 Bytes.",nameof(daten));
      int letzte = _seiten.Count-1;
      // The fit test counts the map as it would be with one more allocation. With 3 allocations
      // already on the page, Karte(4) = 4+2*5+1 = 15 bytes.
      if (_fuellung[letzte]+daten.Length+Karte(_seiten[letzte].Count+1)>_geometrie.BlockNutzlast ||
            _seiten[letzte].Count>=_geometrie.MeisteZuteilungen)
      {
         // Jede 128. Heap-Seite ist eine serververwaltete Karte (66 Bytes Kopf).
         letzte = _seiten.Count;
         _seiten.Add(new List<byte[]>());
         _fuellung.Add(letzte%128==8 ? 66 : 2);
      }
      _seiten[letzte].Add(daten.ToArray());
      _fuellung[letzte] += daten.Length;
      // The allocation index in the HID starts at 1 on each page.
      return _geometrie.Hid(letzte,_seiten[letzte].Count);
   }

   /// <summary>Legt große Werte ausgelagert als eigenen Datenblock unter <paramref name="knoten"/>, sonst im Heap.</summary>
   public uint Wert(ReadOnlySpan<byte> daten, PstKnotenBau knoten)
   {
      if (!daten.IsEmpty)
      {
         if (daten.Length<=GroessteZuteilung)
            return Neu(daten);
         return knoten.Unterknoten(daten);
      }
      // An empty value allocates nothing and yields HID 0.
      return 0;
   }

   /// <summary>Schreibt die Sätze [Schlüssel][Wert] als B-Baum und liefert die HID der Wurzelseite.</summary>
   public uint Baum(int schluessel, int daten, IReadOnlyList<(byte[] Schluessel,byte[] Wert)> saetze)
   {
      uint wurzel = 0;
      int stufe = 0;
      if (saetze.Count>0)
      {
         List<(byte[] Schlüssel,uint Hid)> ebene = [];
         // With 4-byte keys and 4-byte data, each leaf allocation takes 3580/8 = 447 records.
         int jeDatenseite = GroessteZuteilung/(schluessel+daten);
         foreach ((byte[] Schlüssel,byte[] Wert)[] seite in saetze.Chunk(jeDatenseite))
            ebene.Add((seite[0].Schlüssel,Neu(seite.SelectMany(t=>t.Schlüssel.Concat(t.Wert)).ToArray())));
         int jeSchlüsselseite = GroessteZuteilung/(schluessel+4);
         while (ebene.Count>1)
         {
            stufe++;
            List<(byte[] Schlüssel,uint Hid)> nächste = [];
            foreach ((byte[] Schlüssel,uint Hid)[] seite in ebene.Chunk(jeSchlüsselseite))
               nächste.Add((seite[0].Schlüssel,Neu(seite.SelectMany(t=>t.Schlüssel.Concat(BitConverter.GetBytes(t.Hid))).ToArray())));
            ebene = nächste;
         }
         wurzel = ebene[0].Hid;
      }
      // With no records, the root is 0 and the level is 0. The 8-byte header is allocated last.
      byte[] kopf = [0xB5,(byte)schluessel,(byte)daten,(byte)stufe,0,0,0,0];
      BinaryPrimitives.WriteUInt32LittleEndian(kopf.AsSpan(4),wurzel);
      return Neu(kopf);
   }

   /// <summary>Serialisiert alle Heap-Seiten mit Kopf, Zuteilungen, Karte und Füllständen.</summary>
   public List<byte[]> Seiten(uint wurzel)
   {
      List<byte[]> seiten = new List<byte[]>();
      List<int> frei = new List<int>();
      for (int i = 0; i<_seiten.Count; i++)
      {
         MemoryStream puffer = new MemoryStream();
         // This must match the fill start chosen in Neu, or the offsets in the map would not match
         // what was counted.
         int kopf = i==0 ? 12 : i%128==8 ? 66 : 2;
         puffer.Write(new byte[kopf]);
         List<ushort> karte = [(ushort)kopf];
         foreach (byte[] zuteilung in _seiten[i])
         {
            puffer.Write(zuteilung);
            karte.Add((ushort)puffer.Length);
         }
         // The map is a run of UINT16 values, so it has to start at an even offset.
         if (puffer.Length%2==1) // UINT16 ist ausgerichtet
            puffer.WriteByte(0);
         ushort ende = (ushort)puffer.Length;
         puffer.Write(BitConverter.GetBytes((ushort)_seiten[i].Count)); // intNumEntries
         puffer.Write(BitConverter.GetBytes((ushort)0));                // intUnused
         foreach (ushort eintrag in karte)
            puffer.Write(BitConverter.GetBytes(eintrag));
         // Free space is taken before the padding, so the fill levels show the real room on each
         // page.
         frei.Add(_geometrie.BlockNutzlast-(int)puffer.Length);
         // Every page but the last is padded to the full block payload.
         if (i<_seiten.Count-1) // Füllung bis an die Blockgrenze
            puffer.Write(new byte[_geometrie.BlockNutzlast-(int)puffer.Length]);
         byte[] seite = puffer.ToArray();
         // The first UINT16 of every page points at the map. It can only be written once all
         // allocations are placed.
         BinaryPrimitives.WriteUInt16LittleEndian(seite,ende);
         if (i==0)
         {
            seite[2] = 0xEC;
            seite[3] = _art;
            BinaryPrimitives.WriteUInt32LittleEndian(seite.AsSpan(4),wurzel);
         }
         seiten.Add(seite);
      }
      // Page 0 holds four bytes of levels for pages 0–7. Each map page holds 64 bytes for the next
      // 128 pages.
      Fuellstaende(seiten[0].AsSpan(8,4),0,8,frei);
      for (int i = 8; i<seiten.Count; i += 128)
         Fuellstaende(seiten[i].AsSpan(2,64),i,128,frei);
      return seiten;
   }

   /// <summary>Größe der Heap-Karte, [MS-PST] 2.3.1.3.</summary>
   private static int Karte(int zuteilungen)
   {
      return 4+2*(zuteilungen+1)+1;
   }

   /// <summary>Vier Bit Füllstandsstufe je Seite, zwei Seiten je Byte.</summary>
   private static void Fuellstaende(Span<byte> ziel, int erste, int anzahl, List<int> frei)
   {
      ziel.Clear();
      for (int i = 0; i<anzahl&&erste+i<frei.Count; i++)
      {
         byte stufe = Stufe(frei[erste+i]);
         ziel[i/2] |= i%2==0 ? stufe : (byte)(stufe<<4);
      }
   }

   /// <summary>
   /// This maps free bytes to a level from 0 to 15. For example, 3000 free bytes gives level 1 and
   /// 100 gives level 11.
   /// </summary>
   public static byte Stufe(int frei) => frei switch
   {
      >= 3584 => 0,
      >= 2560 => 1,
      >= 2048 => 2,
      >= 1792 => 3,
      >= 1536 => 4,
      >= 1280 => 5,
      >= 1024 => 6,
      >= 768 => 7,
      >= 512 => 8,
      >= 256 => 9,
      >= 128 => 10,
      >= 64 => 11,
      >= 32 => 12,
      >= 16 => 13,
      >= 8 => 14,
      _ => 15
   };
}
