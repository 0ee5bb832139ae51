/*
 * Reads the compressed objects stored inside a PDF object stream and caches them per stream, so
 * each stream is decoded and parsed at most once. GetStoredObject looks up the stream's member
 * table in the cache and, on a miss, has BuildMembers fetch the stream through the shared
 * ObjectResolver, decode it, read its header of object-number/offset pairs and parse every member
 * at its offset. The ResolveState passed in by the resolver travels through every nested lookup,
 * so a stream that leads back to itself ends as null instead of recursing.
 */
using System.Collections.Concurrent;

using AlnoTo.Pdf;
using AlnoTo.Pdf.Filters;
using AlnoTo.Pdf.Objects;
using AlnoTo.Pdf.Structure;
using AlnoTo.Pdf.Syntax;
using Resources;

namespace Encryption;

internal sealed class ObjectStreamCache
    {
private ObjectResolver objectResolver;
private PdfLoadOptions options;
/// <summary>
/// Keyed by object stream number; each value maps member object numbers to their parsed objects,
/// and a stream that could not be read is stored as an empty map.
/// </summary>
private readonly ConcurrentDictionary<int, Dictionary<int, PdfObject?>> cache;

public ObjectStreamCache( ObjectResolver objectResolver, PdfLoadOptions options )
    {
    this.objectResolver = objectResolver;
    this.options = options;
    cache = new ConcurrentDictionary<int, Dictionary<int, PdfObject?>>();
    }

/// <summary>Liefert das Objekt mit der angegebenen Nummer aus dem Objektstream; die Mitglieder eines Objektstreams werden einmal gelesen und zwischengespeichert.</summary>
public PdfObject? GetStoredObject( int objectStreamNumber, int compressedObjectNumber, ObjectResolver.ResolveState pending )
    {
    Dictionary<int, PdfObject?>? members;
    if ( !cache.TryGetValue( objectStreamNumber, out members ) )
        {
        // BuildMembers runs before GetOrAdd is called, so racing callers may each build a map, but
        // GetOrAdd keeps the first one stored and every caller then reads that one.
        members = cache.GetOrAdd( objectStreamNumber,
            BuildMembers( objectStreamNumber, pending ) );
        }
    // Members missing from the header, skipped or unparsable come back as null, and because even
    // an empty map is cached, a broken stream is not read again.
    return members.TryGetValue( compressedObjectNumber, out var value ) ? value : null;
    }

private Dictionary<int, PdfObject?> BuildMembers( int objectStreamNumber, ObjectResolver.ResolveState pending )
    {
    var result = new Dictionary<int, PdfObject?>();
    // Object streams are looked up with generation 0; anything that is not a stream yields an
    // empty, cached map.
    if ( objectResolver.ResolveObjectWithState( new PdfObjectId( objectStreamNumber, 0 ), pending ) is not PdfStream container )
        {
        return result;
        }

    byte[] decoded = PdfStreamDecoder.Decode( container,
        value => objectResolver.ResolveWithState( value, pending ), options.Filters, options.MaxDecodedStreamBytes );

    // N and First may be indirect and are resolved with the same pending state; if either is not
    // an integer, the stream contributes no members.
    if ( objectResolver.ResolveWithState( container.Dictionary[StringTable.KeyObjStmN()], pending ) is not PdfInteger countRef ||
         objectResolver.ResolveWithState( container.Dictionary[StringTable.KeyObjStmFirst()], pending ) is not PdfInteger firstRef )
        {
        return result;
        }
    // First may equal the decoded length; the N bound also limits the list capacity allocated
    // below.
    if ( countRef.Value < 0 || countRef.Value > options.MaxObjectCount
         || firstRef.Value < 0 || firstRef.Value > decoded.Length )
        {
        return result;
        }

    // Der Kopf besteht aus N Paaren von Ganzzahlen:
    // Objektnummer gefolgt vom Byte-Offset relativ zum Beginn der Objektdaten.
    var tokenizer = new PdfTokenizer( decoded );
    var directory = new List<(int Number, int Offset)>( (int)countRef.Value );
    for ( int i = 0; i < countRef.Value; i++ )
        {
        PdfToken number = tokenizer.ReadToken();
        PdfToken offset = tokenizer.ReadToken();
        // A short or malformed header, including one that hits end of input, drops the whole
        // stream and not just the remaining pairs.
        if ( number.Type != PdfTokenType.Integer || offset.Type != PdfTokenType.Integer )
            {
            return result;
            }
        directory.Add( ((int)number.Integer, (int)offset.Integer) );
        }

    var parser = new PdfParser( decoded, options.MaxNestingDepth );
    foreach ( (int number, int offset) in directory )
        {
        // Offsets are relative to First, e.g. First 120 and offset 35 give position 155 in the
        // decoded bytes.
        int position = (int)firstRef.Value + offset;
        if ( position < 0 || position >= decoded.Length ) // Offsets außerhalb der decodierten Daten werden übersprungen.
            {
            continue;
            }
        parser.Position = position;
        try
            {
            // If the header lists a number twice, the later member overwrites the earlier one.
            result[number] = parser.ParseObject();
            }
        catch ( PdfSyntaxException )
            {
            // Fehlerhaftes Mitglied auslassen.
            }
        }
    return result;
    }
}
