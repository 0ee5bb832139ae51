using System.Collections.Concurrent;
using Encryption;

using AlnoTo.Pdf.Filters;
using AlnoTo.Pdf.Objects;
using AlnoTo.Pdf.Syntax;

namespace AlnoTo.Pdf.Structure;

/// <summary>
/// Löst PDF-Objekte anhand der XRef-Tabelle auf: normale Objekte im Dokumentdatenstrom, komprimierte
/// aus Objektstreams (PDF 1.5, ISO 32000-1:2008, 7.5.7).
/// <para>
/// Verzweigung je Eintragstyp:
/// <list type="table">
/// <item><term>Typ 0</term><description>frei → <c>null</c></description></item>
/// <item><term>Typ 1</term><description>Offset-Eintrag → Objekt am Byte-Offset im Dokumentstrom; Strings und Streams werden mit dem gesetzten Entschlüssler entschlüsselt</description></item>
/// <item><term>Typ 2</term><description>komprimierter Eintrag → Objekt aus einem Objektstream; es wird nicht separat entschlüsselt</description></item>
/// </list>
/// </para>
/// </summary>
public sealed class ObjectResolver
    {
private readonly ReadOnlyMemory<byte> data;
private readonly XRefTable table;
private readonly PdfLoadOptions options;
private readonly ObjectStreamCache objectStreams;
private readonly ConcurrentDictionary<int, PdfObject> cache = new();

// Entschlüssler für Strings und Streams; das Objekt mit der Nummer currentObjectNumber bleibt unverändert.
private IStreamCipher? cryptFilter;
private int currentObjectNumber = -1;

/// <summary>Erstellt einen Resolver über den bereits geparsten XRef-Tabellen-Daten.</summary>
public ObjectResolver( ReadOnlyMemory<byte> data, XRefTable table, PdfLoadOptions options )
    {
    this.data = data;
    this.table = table;
    this.options = options;
    objectStreams = new ObjectStreamCache( this, options );
    }

/// <summary>Verwendete Ladeoptionen.</summary>
public PdfLoadOptions Options => options;

/// <summary>Höchste im XRef-Eintrag vorhandene Objektnummer.</summary>
public int MaxObjectNumber
    {
    get
        {
        // Starting at 0 means an empty table reports 0.
        int max = 0;
        foreach ( int number in table.ObjectNumbers )
            {
            if ( number > max )
                {
                max = number;
                }
            }
        return max;
        }
    }

/// <summary>Löst eine Referenz (oder Indirektionskette) auf. Freie oder unbekannte Objekte werden zu <c>null</c>.</summary>
public PdfObject? Resolve( PdfObject? value ) => Resolve( value, pending: null );

private PdfObject? Resolve( PdfObject? value, ResolveState? pending )
    {
    int depth = 0;
    while ( value is PdfReference reference )
        {
        // A chain of more than 64 references gives null instead of looping, e.g. for an object
        // that refers to itself.
        if ( ++depth > 64 )
            {
            return null;
            }
        value = GetObject( reference.Id, pending );
        }
    // PdfNull is mapped to null, so callers see a single absent value.
    return value is PdfNull ? null : value;
    }

/// <summary>Löst eine Referenz auf das angegebene Objekt-Typ auf.</summary>
public T? Resolve<T>( PdfObject? value ) where T : PdfObject
    => Resolve( value ) as T;

/// <summary>Setzt den Entschlüssler und die Nummer des Objekts, das nicht entschlüsselt wird.</summary>
internal void SetDecryptor( IStreamCipher filter, int objectNumber )
    {
    // Objects already cached before this call are returned as they were cached and are not
    // decrypted afterwards.
    cryptFilter = filter;
    currentObjectNumber = objectNumber;
    }

/// <summary>Löst das angegebene indirekte Objekt auf.</summary>
public PdfObject? GetObject( PdfObjectId id ) => GetObject( id, pending: null );

/// <returns><c>null</c> bei freien/unbekannten Einträgen; Strings und Streams sind dabei bereits entschlüsselt.</returns>
private PdfObject? GetObject( PdfObjectId id, ResolveState? pending )
    {
    // The cache is keyed by object number only, so the generation of the requested id plays no
    // part in a hit.
    if ( cache.TryGetValue( id.Number, out PdfObject? cached ) )
        {
        return cached;
        }

    // One pending set is shared along the whole path, including object stream loading; a number
    // met again there is a cycle.
    pending ??= new ResolveState();
    if ( !pending.GetPendingNumbers().Add( id.Number ) )
        {
        // Zyklus, z. B. ein Objektstream, der auf sich selbst verweist: null zurückgeben.
        return null;
        }
    try
        {
        PdfObject? resolved = LoadObject( id, pending );
        // Null results are cached too, so free or broken objects are not loaded again; if another
        // thread stored first, its value is returned.
        return cache.GetOrAdd( id.Number, resolved );
        }
    finally
        {
        // Removal in finally keeps a failed load from being reported as a cycle on the next
        // attempt.
        pending.GetPendingNumbers().Remove( id.Number );
        }
    }

private PdfObject? LoadObject( PdfObjectId id, ResolveState pending )
    {
    if ( !table.TryGet( id.Number, out XRefEntry entry ) )
        {
        return null;
        }

    switch ( entry.Type )
        {
        case XRefEntryType.Normal:
            // Offsets outside the data give null before parsing, which also makes the int cast
            // below lossless.
            if ( entry.Offset < 0 || entry.Offset >= data.Length )
                {
                return null;
                }
            try
                {
                var parser = new PdfParser( data, options.MaxNestingDepth );
                (PdfObjectId actual, PdfObject value) = parser.ParseIndirectObjectAt( (int)entry.Offset );
                // Veraltete XRef-Daten: an diesem Byte-Offset steht ein anderes Objekt; wie eine fehlende Referenz behandeln.
                return actual.Number == id.Number ? this.Decrypted( value, id.Number, id.Generation ) : null;
                }
            catch ( Exception ex ) when ( ex is PdfSyntaxException or InvalidDataException or NotSupportedException )
                {
                // Defektes oder nicht unterstütztes Objekt: wie ein nicht vorhandenes Objekt behandeln.
                return null;
                }
        case XRefEntryType.Compressed:
            try
                {
                // Objekte aus Objektstreams werden nicht separat entschlüsselt.
                return objectStreams.GetStoredObject( entry.ObjectStreamNumber, id.Number, pending );
                }
            catch ( Exception ex ) when ( ex is PdfSyntaxException or InvalidDataException or NotSupportedException )
                {
                return null;
                }
        default: // frei
            return null;
        }
    }

private PdfObject? Decrypted( PdfObject? value, int objectNumber, int generation )
    {
    // The object numbered currentObjectNumber keeps its strings and streams as read.
    if ( cryptFilter is null || objectNumber == currentObjectNumber )
        {
        return value;
        }
    return DecryptObject( value, objectNumber, generation );
    }

private PdfObject? DecryptObject( PdfObject? value, int objectNumber, int generation )
    {
    switch ( value )
        {
        case PdfString str:
            return new PdfString( cryptFilter.Transform( str.Bytes.Span, objectNumber, generation, true ), str.IsHex );
        case PdfArray arr:
            // A new array is built so the parsed object is left unchanged; the copy is what gets
            // cached.
            var newArray = new PdfArray();
            foreach (PdfObject item in arr)
                {
                newArray.Add( DecryptObject( item, objectNumber, generation ) );
                }
            return newArray;
        case PdfDictionary dict:
            return DecryptDictionary( dict, objectNumber, generation );
        case PdfStream stream:
            // Dictionary values and raw stream data both use the number and generation of the
            // enclosing indirect object.
            PdfDictionary dictionary = DecryptDictionary( stream.Dictionary, objectNumber, generation );
            byte[] rawData = cryptFilter.Transform( stream.RawData.Span, objectNumber, generation, false );
            return new PdfStream( dictionary, rawData );
        default:
            return value;
        }
    }

private PdfDictionary DecryptDictionary( PdfDictionary source, int objectNumber, int generation )
    {
    var copy = new PdfDictionary();
    foreach (KeyValuePair<string, PdfObject?> entry in source.Entries)
        {
        string key;
        PdfObject? entryValue;
        entry.Deconstruct( out key, out entryValue );
        copy[key] = DecryptObject( entryValue, objectNumber, generation );
        }
    return copy;
    }

internal PdfObject? ResolveWithState( PdfObject? value, ResolveState pending ) => Resolve( value, pending );

internal PdfObject? ResolveObjectWithState( PdfObjectId id, ResolveState pending ) => GetObject( id, pending );

/// <summary>
/// Holds the object numbers being loaded on one resolution path; a new set is made for each
/// top-level call without one.
/// </summary>
internal sealed class ResolveState
    {
    private readonly HashSet<int> pendingNumbers = [];

    public HashSet<int> GetPendingNumbers() => pendingNumbers;
    }
}
