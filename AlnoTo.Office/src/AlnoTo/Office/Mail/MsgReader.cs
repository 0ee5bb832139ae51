/*
 * Turns the bytes of a compound file into a MapiMessage. Read opens the file, loads the
 * named-property table from one root child, and hands the root to LeseNachricht with the top-level
 * header size. LeseNachricht reads the node's own properties through LeseEigenschaften. It then
 * reads child storages under two name prefixes, each sorted by name: one prefix gives the table,
 * the other gives attachments. An attachment whose embedded storage has its own property stream is
 * read recursively one level deeper. LeseEigenschaften walks 16-byte rows and sends each either to
 * LeseFesterWert for values held inline or to LeseStromWert for values kept in separate child
 * streams. The single NamedPropertyTable is shared by every level to name IDs from 0x8000 upward.
 */
using System.Buffers.Binary;
using System.IO;
using System.Text;

using AlnoTo.Office;

using Localization;

using PstStorage;

namespace AlnoTo.Office.Mail {

   /// <summary>
   /// Liest eine klassische Outlook-<c>.msg</c>-Datei (Verbunddatei) in eine
   /// <see cref="MapiMessage"/> mit Eigenschaften, Empfängern und Anhängen;
   /// benannte Eigenschaften werden über das <c>__nameid</c>-Verzeichnis der Datei
   /// aufgelöst, eingebettete Nachrichten bis zu einer Tiefe von 32 mitgelesen.
   /// </summary>
   public static class MsgReader {

      /// <summary>
      /// Bytes skipped before the first property row in a top-level message's property stream;
      /// embedded messages and sub-objects use the smaller headers below.
      /// </summary>
      private const int cKopfNachricht = 32;

      /// <summary>
      /// Header size for a message embedded in an attachment, passed as bagAnfang when
      /// LeseNachricht recurses.
      /// </summary>
      private const int cKopfEingebettet = 24;

      /// <summary>
      /// Header size used for every table entry and attachment storage.
      /// </summary>
      private const int cKopfUnterobjekt = 8;

      /// <summary>
      /// Each property row holds a 4-byte tag (type in the low 16 bits, ID in the high 16 bits),
      /// then 4 bytes that are not read, then an 8-byte field. That field is decoded as the inline
      /// value, or for streamed types its first 4 bytes are passed to LeseStromWert.
      /// </summary>
      private const int cZeilenbreite = 16;

      /// <summary>
      /// Depth starts at 0 for the top message, so levels 0 through 32 are read and depth 33
      /// throws.
      /// </summary>
      private const int cMaxTiefe = 32;

      /// <summary>Liest die <c>.msg</c>-Bytes.</summary>
      public static MapiMessage Read( byte[] daten ) {

         // Opens the compound file and takes its root storage; every further read navigates
         // children of this node.
         VerbundKnoten wurzel = VerbundDatei.Oeffne( daten ).Root;
         // The table is loaded once from a root child under the same name ToNodeTree writes. Load
         // returns an empty table when the lookup yields null, so named IDs then get no name.
         NamedPropertyTable zuordnung = NamedPropertyTable.Load( wurzel.Kind( StringTable.GetString209() ) );

         // Depth 0 marks the top-level message.
         return LeseNachricht( wurzel, cKopfNachricht, zuordnung, 0 );
      }

      /// <summary>
      /// Eine Nachricht aus ihrem Speicher: Eigenschaften, Empfänger- und
      /// Anhangsspeicher, jeweils nach Namen geordnet.
      /// </summary>
      private static MapiMessage LeseNachricht( VerbundKnoten speicher, int bagAnfang, NamedPropertyTable zuordnung, int tiefe ) {

         // Bounds the recursion through embedded attachments, so a deeply nested file raises
         // InvalidDataException instead of recursing without limit.
         if ( tiefe > cMaxTiefe ) {

            throw new InvalidDataException( StringTable.GetString213() );
         }

         // Throws if this storage has no property stream.
         List<MapiProperty> eigenschaften = LeseEigenschaften( speicher, bagAnfang, zuordnung );

         // Table entries are ordered by name ignoring case, giving a sequence independent of
         // directory order; each entry is read with the 8-byte sub-object header.
         List<IReadOnlyList<MapiProperty>> tabelle = speicher.Kinder
            .Where( k => k.IstSpeicher && k.Name.StartsWith( StringTable.GetString222(), StringComparison.OrdinalIgnoreCase ) )
            .OrderBy( k => k.Name, StringComparer.OrdinalIgnoreCase )
            .Select( k => (IReadOnlyList<MapiProperty>)LeseEigenschaften( k, cKopfUnterobjekt, zuordnung ) )
            .ToList();

         // Attachments use a second prefix and the same ordering, but each may also carry an
         // embedded message.
         List<IMapiAttachment> anhaenge = new();
         foreach ( VerbundKnoten anhang in speicher.Kinder
                     .Where( k => k.IstSpeicher && k.Name.StartsWith( StringTable.GetString223(), StringComparison.OrdinalIgnoreCase ) )
                     .OrderBy( k => k.Name, StringComparer.OrdinalIgnoreCase ) ) {

            List<MapiProperty> ankEigenschaften = LeseEigenschaften( anhang, cKopfUnterobjekt, zuordnung );

            // Only a child that is a storage, not a plain stream, counts as embedded content.
            VerbundKnoten? eingebettet = anhang.Kind( StringTable.GetString214() );
            IMapiMessage? eingang = null;
            if ( eingebettet is { IstSpeicher: true } ) {

               // Recursion needs the embedded storage to have the property stream
               // LeseEigenschaften requires, which keeps that method from throwing. An attach
               // method of 6 is also excluded, so such storages are never parsed as messages.
               if ( eingebettet.Kind( StringTable.GetString215() ) != null && AnhangMethode( ankEigenschaften ) != 6 ) {

                  // The embedded message uses the 24-byte header and the same named-property
                  // table, one level deeper.
                  eingang = LeseNachricht( eingebettet, cKopfEingebettet, zuordnung, tiefe + 1 );
               }
               else {

                  // Kein lesbarer Nachrichtenspeicher: der Speicher bleibt roh als Objekt-Eigenschaft erhalten.
                  ankEigenschaften.Add( new MapiProperty( 0x3701, MapiTyp.Object, VerbundSchreiber.Bytes( eingebettet ), null ) );
               }
            }

            // eingang stays null both for plain attachments and for embedded storages kept as raw
            // bytes.
            anhaenge.Add( new MapiAttachment( ankEigenschaften, eingang ) );
         }

         return new MapiMessage( eigenschaften, tabelle, anhaenge );
      }

      /// <summary>
      /// Die Anhangsart (<c>PidTagAttachMethod</c>) als ganze Zahl, sonst 0;
      /// 6 steht für einen OLE-Anhang.
      /// </summary>
      private static int AnhangMethode( List<MapiProperty> eigenschaften )
         => eigenschaften.FirstOrDefault( z => z.PropertyId == 0x3705 )?.Value
               is int methode
            ? methode
            : 0;

      /// <summary>
      /// Die Eigenschaften aus dem Eigenschaftsstrom des Speichers ab
      /// <paramref name="bagAnfang"/>, je Eigenschaft eine Zeile von 16 Bytes;
      /// Objekt-Eigenschaften werden übergangen.
      /// </summary>
      private static List<MapiProperty> LeseEigenschaften( VerbundKnoten wagen, int bagAnfang, NamedPropertyTable zuordnung ) {

         // A storage without a property stream aborts the whole read with InvalidDataException,
         // naming that storage.
         byte[] properties = wagen.Kind( StringTable.GetString215() )?.Daten
            ?? throw new InvalidDataException( $"{StringTable.GetString216()}{wagen.Name}{StringTable.GetString217()}" );

         List<MapiProperty> liste = new();

         // Rows run from bagAnfang in 16-byte steps while a full row fits; a trailing partial row
         // is ignored, and a stream no longer than its header yields an empty list. Example: a
         // 64-byte stream with bagAnfang 32 gives rows at 32 and 48.
         for ( int offset = bagAnfang; offset + cZeilenbreite <= properties.Length; offset += cZeilenbreite ) {

            // The full tag is kept because LeseStromWert builds the stream name from it.
            uint tarnnummer = BinaryPrimitives.ReadUInt32LittleEndian( properties.AsSpan( offset ) );
            // Tag 0x0037001F gives ID 0x0037 and type 0x001F (Unicode).
            ushort kennung = (ushort)( tarnnummer >> 16 );
            ushort typ = (ushort)tarnnummer;
            Span<byte> längenfeld = properties.AsSpan( offset + 8, 8 );

            // Object rows are skipped here; LeseNachricht adds an object property itself only for
            // embedded storages it does not parse.
            if ( typ == MapiTyp.Object ) {

               continue;
            }

            // Streamed types take their value from a separate child stream; all other types decode
            // the 8-byte field in place.
            object? wert = MapiTyp.ImStrom( typ )
               ? LeseStromWert( wagen, tarnnummer, typ, BinaryPrimitives.ReadUInt32LittleEndian( längenfeld ) )
               : LeseFesterWert( typ, längenfeld );
            // Types neither reader knows yield null and are dropped rather than stored.
            if ( wert is not null ) {

               // Only IDs from 0x8000 up are named; GetName maps 0x8000+n to the nth table entry,
               // or to null past the table's end.
               liste.Add( new MapiProperty( kennung, typ, wert, kennung >= 0x8000 ? zuordnung.GetName( kennung ) : null ) );
            }
         }

         return liste;
      }

      /// <summary>
      /// Der Wert eines einfachen (einstelligen) Eigenschaftstyps aus dem Wertfeld.
      /// </summary>
      private static object? LeseFesterWert( ushort typ, ReadOnlySpan<byte> längenfeld )
         => typ switch {
            MapiTyp.Short => BinaryPrimitives.ReadInt16LittleEndian( längenfeld ),
            MapiTyp.Long or MapiTyp.Error => BinaryPrimitives.ReadInt32LittleEndian( längenfeld ),
            MapiTyp.Float => BinaryPrimitives.ReadSingleLittleEndian( längenfeld ),
            MapiTyp.Double or MapiTyp.AppTime => BinaryPrimitives.ReadDoubleLittleEndian( längenfeld ),
            MapiTyp.Currency or MapiTyp.LongLong => BinaryPrimitives.ReadInt64LittleEndian( längenfeld ),
            MapiTyp.Boolean => BinaryPrimitives.ReadUInt16LittleEndian( längenfeld ) != 0,
            MapiTyp.SysTime => ZuDatum( BinaryPrimitives.ReadInt64LittleEndian( längenfeld ) ),
            _ => null
         };

      /// <summary>
      /// Eine FILETIME als UTC-Zeitpunkt; Werte bis 0 und jenseits des darstellbaren
      /// Bereichs ergeben <see cref="DateTime.MinValue"/>.
      /// </summary>
      private static DateTime ZuDatum( long filetime )
         => filetime > 0 && filetime <= DateTime.MaxValue.ToFileTimeUtc()
            ? DateTime.FromFileTimeUtc( filetime )
            : DateTime.MinValue;

      /// <summary>
      /// Der Wert einer Eigenschaft aus ihrem Strom <c>__substg1.0_&lt;Kennung&gt;</c>;
      /// mehrwertige Zeichenketten und Binärdaten liegen je Element in einem eigenen
      /// Unterstrom, mehrwertige feste Typen als Folge im Strom selbst.
      /// </summary>
      private static object? LeseStromWert( VerbundKnoten speicher, uint kennungIdFormat, ushort besonders, uint laenge ) {

         // The stream name is a fixed prefix plus the full 32-bit tag in a fixed format, so ID and
         // type together select the stream.
         string id = $"{StringTable.GetString218()}{kennungIdFormat.ToString( StringTable.GetString219() )}";
         // A missing stream reads as empty, giving an empty string or array, Guid.Empty for a
         // CLSID, or empty multi-valued arrays.
         byte[] gesamt = speicher.Kind( id )?.Daten ?? [];

         if ( ( besonders & MapiTyp.Mehrwertig ) == 0 ) {

            // String8 is returned as raw bytes with trailing zero bytes cut, not decoded to text;
            // Unicode drops trailing zero 2-byte units before UTF-16LE decoding. A CLSID stream
            // shorter than 16 bytes gives Guid.Empty.
            return besonders switch {
               MapiTyp.Unicode => Encoding.Unicode.GetString( OhneEndnullen( gesamt, 2 ) ),
               MapiTyp.String8 => OhneEndnullen( gesamt, 1 ),
               MapiTyp.Binary => gesamt,
               MapiTyp.Clsid => gesamt.Length >= 16 ? new Guid( gesamt.AsSpan( 0, 16 ) ) : Guid.Empty,
               _ => null
            };
         }

         // Clearing the multi-value flag leaves the element type, e.g. 0x101F becomes 0x001F.
         ushort elementtyp = (ushort)( besonders & ~MapiTyp.Mehrwertig );

         // For variable-length elements the main stream only serves as a length table; each
         // element lives in its own child stream.
         if ( elementtyp is MapiTyp.String8 or MapiTyp.Unicode or MapiTyp.Binary ) {

            // Length entries are 8 bytes per binary element and 4 per string element, and only the
            // count derived from them is used: a 24-byte binary table means 3 elements.
            int groesse = elementtyp == MapiTyp.Binary ? 8 : 4;
            int anzahl = gesamt.Length / groesse;

            List<object> stellen = new();
            for ( int i = 0; i < anzahl; i++ ) {

               // Element i is the child named from the base name, a separator and i in the same
               // format; a missing element stream reads as empty.
               byte[] eintrag = speicher.Kind( $"{id}{StringTable.GetString177()}{i.ToString( StringTable.GetString219() )}" )?.Daten ?? [];
               stellen.Add( elementtyp switch {
                  MapiTyp.Unicode => Encoding.Unicode.GetString( OhneEndnullen( eintrag, 2 ) ),
                  MapiTyp.String8 => OhneEndnullen( eintrag, 1 ),
                  _ => eintrag
               } );
            }

            // Unicode yields string[]; String8 and Binary both yield byte[][], since String8
            // elements stay undecoded.
            return elementtyp == MapiTyp.Unicode
               ? stellen.Cast<string>().ToArray()
               : stellen.Cast<byte[]>().ToArray();
         }

         // Fixed-width multi-valued types lie packed back to back in the main stream. Types not
         // listed here, including Boolean and Error, yield null, so the property is dropped.
         return elementtyp switch {
            MapiTyp.Short => LeseFeld<short>( gesamt, 2, BinaryPrimitives.ReadInt16LittleEndian ),
            MapiTyp.Long => LeseFeld<int>( gesamt, 4, BinaryPrimitives.ReadInt32LittleEndian ),
            MapiTyp.Float => LeseFeld<float>( gesamt, 4, BinaryPrimitives.ReadSingleLittleEndian ),
            MapiTyp.Double or MapiTyp.AppTime => LeseFeld<double>( gesamt, 8, BinaryPrimitives.ReadDoubleLittleEndian ),
            MapiTyp.Currency or MapiTyp.LongLong => LeseFeld<long>( gesamt, 8, BinaryPrimitives.ReadInt64LittleEndian ),
            MapiTyp.SysTime => LeseFeld<DateTime>( gesamt, 8, d => ZuDatum( BinaryPrimitives.ReadInt64LittleEndian( d ) ) ),
            MapiTyp.Clsid => LeseFeld<Guid>( gesamt, 16, d => new Guid( d ) ),
            _ => null
         };
      }

      /// <summary>Eine Folge fester Breite <paramref name="breite"/> elementweise dekodieren.</summary>
      private static T[] LeseFeld<T>( byte[] daten, int breite, SpanDecoder<T> dekodierer ) {

         // Element count rounds down: 10 bytes of 4-byte ints give 2 elements, and the last 2
         // bytes are skipped.
         T[] feld = new T[daten.Length / breite];
         for ( int i = 0; i < feld.Length; i++ ) {

            feld[i] = dekodierer( daten.AsSpan( i * breite, breite ) );
         }

         return feld;
      }

      /// <summary>Abschließende Null-Einheiten der Breite <c>abstand</c> abschneiden.</summary>
      private static byte[] OhneEndnullen( byte[] bytes, int abstand )
      {
         // Starts at the last whole unit, so a stray trailing byte is dropped too: 5 bytes at
         // width 2 start at 4.
         int ende = bytes.Length - bytes.Length % abstand;
         // Steps back one unit while that unit is all zero bytes: UTF-16 bytes 41 00 00 00 at
         // width 2 trim to 41 00.
         while ( ende >= abstand && bytes.AsSpan( ende - abstand, abstand ).IndexOfAnyExcept( (byte)0 ) < 0 )
         {
            ende -= abstand;
         }

         // Returns the input array unchanged when nothing was cut, otherwise a trimmed copy.
         return ende == bytes.Length ? bytes : bytes[..ende];
      }

      /// <summary>
      /// Decodes one element from a span exactly one element wide.
      /// </summary>
      private delegate T SpanDecoder<T>( ReadOnlySpan<byte> daten );
   }
}
