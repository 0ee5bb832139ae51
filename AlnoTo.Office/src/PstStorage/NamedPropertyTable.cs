/*
 * Keeps a message's named properties in allocation order, mapping each name to ID 0x8000 plus its
 * position and back. GetPropertyId appends unseen names, and GetName resolves IDs while reading.
 * BuildStreams serializes the list into four parts: a GUID stream, an entry stream of 8-byte rows,
 * a name stream of length-prefixed UTF-16 records, and hash rows per bucket. ToNodeTree wraps
 * these as a storage, and Parse rebuilds the table from the first three streams without reading
 * the hash streams. The list and the dictionary are the shared state; list position must equal the
 * mapped position for IDs to agree.
 */
using System.Buffers.Binary;
using System.IO;
using System.Text;

using AlnoTo.Office;
using AlnoTo.Office.Mail;

using Localization;

namespace PstStorage {

   /// <summary>
   /// Verzeichnis der benannten Eigenschaften einer Nachricht (Speicher
   /// <c>__nameid_version1.0</c>): vergibt Kennungen ab 0x8000 in Zuordnungsfolge und
   /// schreibt bzw. liest den GUID-, den Eintrags- und den Namensstrom samt Hash-Strömen.
   /// </summary>
   internal sealed class NamedPropertyTable {

      public const string NameIdStreamName = "__nameid_version1.0";

      /// <summary>
      /// Number of hash buckets ToNodeTree passes to BuildStreams.
      /// </summary>
      private const int cNameidFanzahl = 31;

      /// <summary>
      /// Each entry and hash row holds a 4-byte identifier, name offset or CRC, then a 4-byte GUID
      /// field.
      /// </summary>
      private const int cNameidZeilenbreite = 8;

      /// <summary>
      /// Reserved set indices for the two well-known property sets; other GUIDs are numbered from
      /// 3, one 16-byte slot each in the GUID stream.
      /// </summary>
      private const int cPsMapiIndex = 1;

      private const int cPsPublicStringsIndex = 2;

      /// <summary>
      /// Position n holds the name with ID 0x8000+n; Parse may insert placeholder names to fill
      /// gaps.
      /// </summary>
      private readonly List<NamedPropertyName> eingetrageneNamen = new();

      /// <summary>
      /// Reverse lookup that makes repeated GetPropertyId calls return the same ID; it relies on
      /// NamedPropertyName equality.
      /// </summary>
      private readonly Dictionary<NamedPropertyName, int> kennungNachName = new();

      /// <summary>
      /// Built once and shared by every ComputeCrc call.
      /// </summary>
      private static readonly uint[] CRC = Crc32Tafel();

      /// <summary>Die eingetragenen Namen, in Zuordnungsfolge.</summary>
      public IReadOnlyList<NamedPropertyName> NamedPropertyList => eingetrageneNamen;

      /// <summary>
      /// Die Kennung der Eigenschaft <paramref name="name"/> — bereits eingetragen
      /// oder neu am Ende der Zuordnungsfolge vergeben.
      /// </summary>
      public ushort GetPropertyId( NamedPropertyName name ) {

         if ( !kennungNachName.TryGetValue( name, out int laufende ) ) {

            // Caps the list at 0x7FFF entries so 0x8000 plus the position fits in 16 bits; the
            // highest ID handed out is 0xFFFE.
            if ( eingetrageneNamen.Count >= 0x7FFF ) {

               throw new InvalidOperationException( StringTable.GetString205() );
            }
            // The new position is the current count, written to both structures so list index and
            // dictionary agree.
            laufende = eingetrageneNamen.Count;
            eingetrageneNamen.Add( name );
            kennungNachName[name] = laufende;
         }

         return (ushort)( 0x8000 + laufende );
      }

      /// <summary>Der Name zu einer Kennung, sonst <c>null</c>.</summary>
      public NamedPropertyName? GetName( ushort kennung ) {

         // Rejects unnamed IDs and IDs past the list: with 3 entries, 0x8002 resolves and 0x8003
         // gives null.
         if ( kennung < 0x8000 || kennung - 0x8000 >= eingetrageneNamen.Count ) {
            return null;
         }
         return eingetrageneNamen[kennung - 0x8000];
      }

      /// <summary>Der Speicher mit den drei festen Strömen und den Hash-Strömen.</summary>
      public VerbundKnoten ToNodeTree() {

         ( byte[] guidstrom, byte[] staemme, byte[] lblatt, SortedDictionary<int, byte[]> hash ) = BuildStreams( cNameidFanzahl );

         // The three fixed streams come first, under the names Load looks up.
         List<VerbundKnoten> kinder = [
            VerbundKnoten.Strom( StringTable.GetString206(), guidstrom ),
            VerbundKnoten.Strom( StringTable.GetString207(), staemme ),
            VerbundKnoten.Strom( StringTable.GetString208(), lblatt )
         ];
         // Each non-empty bucket becomes one stream named from 0x1000 plus the bucket number, in
         // ascending bucket order; empty buckets produce no stream.
         kinder.AddRange( hash.Select( paar => VerbundKnoten.Strom(
            $"{StringTable.GetString218()}{( 0x1000 + paar.Key ).ToString( StringTable.GetString200() )}{StringTable.GetString737()}", paar.Value ) ) );

         // The storage name is the one Read looks up at the file root.
         return VerbundKnoten.Speicher( StringTable.GetString209(), kinder );
      }

      /// <summary>
      /// Der GUID-Strom, der Eintragsstrom, der Namensstrom und je Hash-Eimer
      /// (Rest nach Division durch <paramref name="hashAnzahl"/>) die Eintragszeilen.
      /// </summary>
      internal ( byte[] Guidstrom, byte[] Staemme, byte[] Lblatt, SortedDictionary<int, byte[]> Hash ) BuildStreams( int hashAnzahl ) {

         // GUIDs outside the two reserved sets, in order of first use; index i is written as set
         // index 3+i.
         List<Guid> guids = new();
         MemoryStream staemme = new();
         MemoryStream puffer = new();
         SortedDictionary<int, MemoryStream> nachHash = new();

         // The loop index is the position, so the entry for ID 0x8000+n carries n in its GUID
         // field.
         for ( int kennung = 0; kennung < eingetrageneNamen.Count; kennung++ ) {

            NamedPropertyName name = eingetrageneNamen[kennung];
            int psIndex = name.PropertySet == NamedPropertyName.PsMapi ? cPsMapiIndex
                        : name.PropertySet == NamedPropertyName.PsPublicStrings ? cPsPublicStringsIndex
                        : 3 + GuidIndex( guids, name.PropertySet );

            bool numerisch = name.Id is not null;
            // Packs the position into the high 16 bits, the set index shifted left one, and bit 0
            // set for string names. Position 2 with a numeric name in set index 1 gives
            // 0x00020002.
            uint guidkennung = (uint)( ( kennung << 16 ) | ( psIndex << 1 ) ) | ( numerisch ? 0u : 1u );

            uint bezeichnerkennung;
            if ( name.Id is uint id ) {

               bezeichnerkennung = id;
               // Numeric names store their ID directly in the entry row.
               FügeZeileAn( staemme, bezeichnerkennung, guidkennung );
            }
            else {

               // Each name record starts on a 4-byte boundary, so zero bytes pad the name stream
               // before it.
               while ( ( puffer.Length % 4 ) != 0 ) {

                  puffer.WriteByte( 0 );
               }

               // A string name without text is written as an empty record.
               byte[] namenJeBytes = Encoding.Unicode.GetBytes( name.Name ?? "" );
               // The entry row holds the record's offset in the name stream instead of an ID;
               // Parse reads the length prefix from that offset.
               FügeZeileAn( staemme, (uint)puffer.Length, guidkennung );
               Span<byte> längenfeld = stackalloc byte[4];
               // A record is a 32-bit byte length followed by UTF-16LE bytes with no terminator,
               // so "ab" gives length 4 and 8 bytes in all.
               BinaryPrimitives.WriteInt32LittleEndian( längenfeld, namenJeBytes.Length );
               puffer.Write( längenfeld );
               puffer.Write( namenJeBytes );

               // For hashing, a string name uses the CRC of its bytes in place of an ID, and its
               // hash row stores that CRC rather than the offset.
               bezeichnerkennung = ComputeCrc( namenJeBytes );
            }

            // Bucket is the identifier XOR the set index shifted left one with the string bit,
            // modulo hashAnzahl. Numeric ID 0x8000 in set 1 with 31 buckets gives 32770 % 31 = 3.
            int bucket = (int)( ( bezeichnerkennung ^ (uint)( psIndex << 1 | ( numerisch ? 0 : 1 ) ) ) % (uint)hashAnzahl );
            if ( !nachHash.TryGetValue( bucket, out MemoryStream? hashZeilen ) ) {

               nachHash[bucket] = hashZeilen = new();
            }

            // Rows within a bucket keep allocation order.
            FügeZeileAn( hashZeilen, bezeichnerkennung, guidkennung );
         }

         SortedDictionary<int, byte[]> hash = new SortedDictionary<int, byte[]>();

         foreach ( ( int schlüssel, MemoryStream zeilen ) in nachHash ) {

            hash[schlüssel] = zeilen.ToArray();
         }

         // GUIDs are written in Guid.ToByteArray layout, 16 bytes each, matching the Guid span
         // constructor Parse uses.
         return ( guids.SelectMany( g => g.ToByteArray() ).ToArray(), staemme.ToArray(), puffer.ToArray(), hash );
      }

      /// <summary>
      /// Das Verzeichnis aus dem <c>__nameid_version1.0</c>-Speicher; ohne ihn ein leeres.
      /// </summary>
      public static NamedPropertyTable Load( VerbundKnoten? speicher ) {

         // A missing storage gives an empty table, so every named ID then resolves to null.
         if ( speicher is null ) {

            return new NamedPropertyTable();
         }

         // Missing streams read as empty, and an empty entry stream yields an empty table.
         return Parse( speicher.Kind( StringTable.GetString206() )?.Daten ?? [], speicher.Kind( StringTable.GetString207() )?.Daten ?? [], speicher.Kind( StringTable.GetString208() )?.Daten ?? [] );
      }

      /// <summary>
      /// Das Verzeichnis aus dem GUID-, dem Eintrags- und dem Namensstrom; Lücken in
      /// der Kennungsfolge werden mit leeren Namen aufgefüllt.
      /// </summary>
      internal static NamedPropertyTable Parse( byte[] guidstrom, byte[] staemme, byte[] lblatt ) {

         NamedPropertyTable zuordnung = new();

         // Keyed and sorted by position, so the list is rebuilt in ID order whatever order the
         // rows appear in.
         SortedDictionary<int, NamedPropertyName> nachKennung = new();
         // Trailing bytes shorter than a row are ignored.
         for ( int offset = 0; offset + cNameidZeilenbreite <= staemme.Length; offset += cNameidZeilenbreite ) {

            uint bezeichnerkennung = BinaryPrimitives.ReadUInt32LittleEndian( staemme.AsSpan( offset, 4 ) );
            uint guidkennung = BinaryPrimitives.ReadUInt32LittleEndian( staemme.AsSpan( offset + 4, 4 ) );

            // The set index is bits 1 to 15; index 0, or an index whose GUID slot lies past the
            // stream's end, aborts with InvalidDataException.
            int psIndex = (int)( guidkennung >> 1 ) & 0x7FFF;
            Guid ps = psIndex switch {
               cPsMapiIndex => NamedPropertyName.PsMapi,
               cPsPublicStringsIndex => NamedPropertyName.PsPublicStrings,
               _ when ( psIndex - 3 ) * 16 + 16 <= guidstrom.Length && psIndex >= 3 => new Guid( guidstrom.AsSpan( ( psIndex - 3 ) * 16, 16 ) ),
               _ => throw new InvalidDataException( $"{StringTable.GetString210()}{psIndex}{StringTable.GetString18()}" )
            };

            // Bit 0 clear means a numeric name whose ID is the row's first field.
            if ( ( guidkennung & 1 ) == 0 ) {

               // A later row with the same position replaces an earlier one.
               nachKennung[(int)( guidkennung >> 16 )] = new NamedPropertyName( ps, bezeichnerkennung, null );
            }
            else {

               // For string names the first field is an offset into the name stream, and the
               // 4-byte length prefix must lie inside that stream.
               if ( bezeichnerkennung + 4 > lblatt.Length ) {

                  throw new InvalidDataException( StringTable.GetString211() );
               }

               int namenJeBytes = BinaryPrimitives.ReadInt32LittleEndian( lblatt.AsSpan( (int)bezeichnerkennung ) );
               // Computed as long so a large length cannot wrap; a negative length or one running
               // past the stream fails.
               if ( namenJeBytes < 0 || bezeichnerkennung + 4 + (long)namenJeBytes > lblatt.Length ) {

                  throw new InvalidDataException( StringTable.GetString212() );
               }

               nachKennung[(int)( guidkennung >> 16 )] = new NamedPropertyName( ps, null, Encoding.Unicode.GetString( lblatt, (int)bezeichnerkennung + 4, namenJeBytes ) );
            }
         }

         // Positions are walked in ascending order, and gaps get placeholders with an empty GUID
         // and neither ID nor name. List index thus still equals position: positions 0 and 2 yield
         // three entries, the middle one a placeholder.
         foreach ( ( int kennung, NamedPropertyName name ) in nachKennung ) {

            while ( zuordnung.eingetrageneNamen.Count < kennung ) {

               zuordnung.eingetrageneNamen.Add( new NamedPropertyName( Guid.Empty, null, null ) );
            }

            zuordnung.eingetrageneNamen.Add( name );
            // TryAdd keeps the first position when a name occurs twice, so GetPropertyId returns
            // the lower ID; placeholders never enter the dictionary.
            zuordnung.kennungNachName.TryAdd( name, kennung );
         }

         return zuordnung;
      }

      /// <summary>
      /// Die CRC-32 (reflektiertes Polynom 0xEDB88320, Startwert 0, ohne Schlussumkehr)
      /// über die UTF-16LE-Bytefolge eines Namens.
      /// </summary>
      internal static uint ComputeCrc( ReadOnlySpan<byte> bytes ) {

         uint crc = 0;
         foreach ( byte b in bytes ) {

            // Table-driven step per byte: the low byte of the state XOR the input byte picks the
            // entry, which is XORed with the state shifted right by 8.
            crc = CRC[( (int)crc ^ b ) & 0xFF] ^ ( crc >> 8 );
         }

         return crc;
      }

      /// <summary>Die Tafel der reflektierten CRC-32 (Poly 0xEDB88320).</summary>
      private static uint[] Crc32Tafel() {

         // Entry i is the CRC state after shifting i through eight rounds with the reflected
         // polynomial.
         uint[] tafel = new uint[256];
         for ( uint i = 0; i < 256; i++ ) {

            uint crc = i;
            for ( int runde = 0; runde < 8; runde++ ) {

               crc = ( crc & 1 ) != 0 ? 0xEDB88320 ^ ( crc >> 1 ) : crc >> 1;
            }

            tafel[i] = crc;
         }

         return tafel;
      }

      /// <summary>
      /// Der Index der GUID in der Folge; fehlt sie, wird sie angehängt.
      /// </summary>
      private static int GuidIndex( List<Guid> guids, Guid guid ) {

         // Unseen GUIDs are appended, so each distinct GUID gets exactly one slot and a stable
         // index.
         int zumindex = guids.IndexOf( guid );
         if ( zumindex < 0 ) {

            guids.Add( guid );
            zumindex = guids.Count - 1;
         }

         return zumindex;
      }

      /// <summary>
      /// Eine Achtbytezeile aus <paramref name="bezeichnerkennung"/> und
      /// <paramref name="guidkennung"/> an den Strom anfügen.
      /// </summary>
      private static void FügeZeileAn( MemoryStream strom, uint bezeichnerkennung, uint guidkennung ) {

         // The row is built on the stack and written little-endian in the field order Parse reads
         // back.
         Span<byte> zeile = stackalloc byte[cNameidZeilenbreite];
         BinaryPrimitives.WriteUInt32LittleEndian( zeile, bezeichnerkennung );
         BinaryPrimitives.WriteUInt32LittleEndian( zeile[4..], guidkennung );
         strom.Write( zeile );
      }

   }
}
