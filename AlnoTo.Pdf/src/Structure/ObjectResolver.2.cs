/*
 * Turns indirect references into loaded objects, backed by a cross-reference table and the raw
 * file bytes. GetObject checks a per-number cache and guards against cycles with a set of numbers
 * still being loaded. Otherwise it parses the object at its recorded offset, decrypting it once
 * EnableDecryption has been called, or takes it from an object stream through ObjectStreamCache.
 * That cache calls back through the Nested methods with the same pending set, so a stream that
 * refers back to a loading object gets null. Parse and decode errors become null results, and null
 * results are cached too.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using AlnoTo.Pdf.Objects;
using AlnoTo.Pdf.Security;
using AlnoTo.Pdf.Syntax;

namespace AlnoTo.Pdf.Structure;

public sealed class ObjectResolver
{
    private readonly ReadOnlyMemory<byte> _data;
    private readonly XRefTable _table;
    private readonly PdfLoadOptions _options;
    private readonly ObjectStreamCache _objectStreams;
    /// <summary>
    /// Keyed by object number only, so the generation is not part of the key; null results are
    /// stored as well, so a failed load is not retried.
    /// </summary>
    private readonly ConcurrentDictionary<int, PdfObject?> _cache = new ConcurrentDictionary<int, PdfObject?>();
    private ISecurityDecryptor? _decryptor;
    /// <summary>
    /// -1 matches no object, so before EnableDecryption is called nothing is exempt.
    /// </summary>
    private int _encryptObjectNumber = -1;

    public ObjectResolver(ReadOnlyMemory<byte> data, XRefTable table, PdfLoadOptions options)
    {
        _data = data;
        _table = table;
        _options = options;
        _objectStreams = new ObjectStreamCache(this, options);
    }

    public PdfLoadOptions Options => _options;

    public int MaxObjectNumber
    {
        get
        {
            // Every number in the table is scanned on each call; an empty table gives 0.
            int max = 0;
            foreach (int n in _table.ObjectNumbers)
            {
                if (n > max)
                {
                    max = n;
                }
            }

            return max;
        }
    }

    public PdfObject? Resolve(PdfObject value) => Resolve(value, null);

    private PdfObject? Resolve(PdfObject? value, ResolveStack? pending)
    {
        // A chain of references stops after 64 hops and yields null; a PdfNull at the end is also
        // reported as null.
        int hops = 0;
        while (value is PdfReference r)
        {
            if (++hops > 64)
            {
                return null;
            }

            value = GetObject(r.Id, pending);
        }

        return value is PdfNull ? null : value;
    }

    public T? Resolve<T>(PdfObject value) where T : PdfObject => Resolve(value) as T;

    internal void EnableDecryption(ISecurityDecryptor handler, int encryptObjectNumber)
    {
        _decryptor = handler;
        _encryptObjectNumber = encryptObjectNumber;
    }

    public PdfObject? GetObject(PdfObjectId id) => GetObject(id, null);

    private PdfObject? GetObject(PdfObjectId id, ResolveStack? pending)
    {
        if (_cache.TryGetValue(id.Number, out PdfObject? cached))
        {
            return cached;
        }

        pending ??= new ResolveStack();
        // A number already in the set is being loaded further up the call chain, so returning null
        // breaks the cycle.
        if (!pending.Numbers.Add(id.Number))
        {
            return null;
        }

        try
        {
            PdfObject? value = Load(id, pending);
            // When two threads load the same number, GetOrAdd keeps whichever value was stored
            // first, so all callers get the same instance.
            return _cache.GetOrAdd(id.Number, value);
        }
        finally
        {
            // Removing the number in finally keeps the set accurate when Load throws, so a later
            // lookup of the same number is not taken for a cycle.
            pending.Numbers.Remove(id.Number);
        }
    }

    internal sealed class ResolveStack
    {
        public HashSet<int> Numbers { get; } = new HashSet<int>();
    }

    private PdfObject? Load(PdfObjectId id, ResolveStack pending)
    {
        if (!_table.TryGet(id.Number, out XRefEntry entry))
        {
            return null;
        }

        switch (entry.Type)
        {
            case XRefEntryType.Normal:
                if (entry.Offset < 0 || entry.Offset >= _data.Length)
                {
                    return null;
                }

                try
                {
                    PdfParser parser = new PdfParser(_data, _options.MaxNestingDepth);
                    (PdfObjectId actualId, PdfObject value) = parser.ParseIndirectObjectAt((int)entry.Offset);
                    // The object found at the offset must carry the requested number, or null is
                    // returned; the generation is not compared.
                    if (actualId.Number != id.Number)
                    {
                        return null;
                    }

                    return DecryptIfNeeded(value, id.Number, id.Generation);
                }
                catch (Exception ex) when (ex is PdfSyntaxException or InvalidDataException or NotSupportedException)
                {
                    return null;
                }
            case XRefEntryType.Compressed:
                try
                {
                    // Objects taken from an object stream skip DecryptIfNeeded; the containing
                    // stream is decrypted when it is itself loaded through the Normal case.
                    return _objectStreams.GetObject(entry.ObjectStreamNumber, id.Number, pending);
                }
                catch (Exception ex) when (ex is PdfSyntaxException or InvalidDataException or NotSupportedException)
                {
                    return null;
                }
            default:
                return null;
        }
    }

    private PdfObject DecryptIfNeeded(PdfObject value, int objectNumber, int generation)
    {
        // Values come back unchanged when no decryptor is set and for the object whose number was
        // passed to EnableDecryption.
        if (_decryptor is null || objectNumber == _encryptObjectNumber)
        {
            return value;
        }

        return Decrypt(value, objectNumber, generation);
    }

    private PdfObject Decrypt(PdfObject value, int objectNumber, int generation)
    {
        // Builds a new object tree: strings and stream data go through the decryptor, with
        // isString telling it which kind they are. Arrays and dictionaries are rebuilt from
        // decrypted children, and all other values pass through as they are.
        switch (value)
        {
            case PdfString s:
                return new PdfString(_decryptor!.Decrypt(s.Bytes.Span, objectNumber, generation, isString: true), s.IsHex);
            case PdfArray a:
                PdfArray array = new PdfArray();
                foreach (PdfObject item in a)
                {
                    array.Add(Decrypt(item, objectNumber, generation));
                }

                return array;
            case PdfDictionary d:
                return DecryptDictionary(d, objectNumber, generation);
            case PdfStream stream:
                PdfDictionary dictionary = DecryptDictionary(stream.Dictionary, objectNumber, generation);
                byte[] raw = _decryptor!.Decrypt(stream.RawData.Span, objectNumber, generation, isString: false);
                return new PdfStream(dictionary, raw);
            default:
                return value;
        }
    }

    /// <summary>
    /// Only the values are decrypted; the keys are copied as they are.
    /// </summary>
    private PdfDictionary DecryptDictionary(PdfDictionary dictionary, int objectNumber, int generation)
    {
        PdfDictionary result = new PdfDictionary();
        foreach (System.Collections.Generic.KeyValuePair<string, PdfObject> entry in dictionary.Entries)
        {
            string key = entry.Key;
            PdfObject value = entry.Value;
            result[key] = Decrypt(value, objectNumber, generation);
        }

        return result;
    }

    internal PdfObject? ResolveNested(PdfObject value, ResolveStack? pending) => Resolve(value, pending);

    internal PdfObject? GetObjectNested(PdfObjectId id, ResolveStack? pending) => GetObject(id, pending);
}

/// <summary>
/// Keeps, for each object-stream number, the objects parsed out of that stream, so each stream is
/// decoded once and its members are then served from the map.
/// </summary>
internal sealed class ObjectStreamCache
{
    private readonly ObjectResolver _resolver;
    private readonly PdfLoadOptions _options;
    private readonly ConcurrentDictionary<int, Dictionary<int, PdfObject>> _streams;

    public ObjectStreamCache(ObjectResolver resolver, PdfLoadOptions options)
    {
        _resolver = resolver;
        _options = options;
        _streams = new ConcurrentDictionary<int, Dictionary<int, PdfObject>>();
    }

    public PdfObject? GetObject(int streamNumber, int objectNumber, ObjectResolver.ResolveStack? pending)
    {
        if (!_streams.TryGetValue(streamNumber, out Dictionary<int, PdfObject>? objects))
        {
            // Load runs before GetOrAdd, so concurrent callers may each decode the stream; only
            // the first stored map is kept and returned to all of them.
            objects = _streams.GetOrAdd(streamNumber, Load(streamNumber, pending));
        }

        // A number missing from the stream's header, or whose entry failed to parse, yields null.
        return objects.TryGetValue(objectNumber, out PdfObject? value) ? value : null;
    }

    private Dictionary<int, PdfObject> Load(int streamNumber, ObjectResolver.ResolveStack? pending)
    {
        Dictionary<int, PdfObject> result = new Dictionary<int, PdfObject>();
        // The stream is looked up with generation 0 and the shared pending set; if it is not a
        // stream, the empty map is cached and later lookups in it return null.
        if (_resolver.GetObjectNested(new PdfObjectId(streamNumber, 0), pending) is not PdfStream stream)
        {
            return result;
        }

        // Filter parameters may themselves be references, so they are resolved through the same
        // pending set; MaxDecodedStreamBytes is passed as the size limit.
        byte[] decoded = Filters.PdfStreamDecoder.Decode(stream, v => _resolver.ResolveNested(v, pending), _options.Filters, _options.MaxDecodedStreamBytes);
        if (_resolver.ResolveNested(stream.Dictionary["N"], pending) is not PdfInteger n || _resolver.ResolveNested(stream.Dictionary["First"], pending) is not PdfInteger first)
        {
            return result;
        }

        // N is capped by MaxObjectCount before it sizes the header list, and First must point
        // inside the decoded bytes.
        if (n.Value < 0 || n.Value > _options.MaxObjectCount || first.Value < 0 || first.Value > decoded.Length)
        {
            return result;
        }

        PdfTokenizer tokenizer = new PdfTokenizer(decoded);
        List<(int Number, int Offset)> header = new List<(int Number, int Offset)>((int)n.Value);
        // The header is N pairs of object number and offset; a single non-integer token abandons
        // the whole stream and returns an empty map.
        for (int i = 0; i < n.Value; i++)
        {
            PdfToken numberToken = tokenizer.ReadToken();
            PdfToken offsetToken = tokenizer.ReadToken();
            if (numberToken.Type != PdfTokenType.Integer || offsetToken.Type != PdfTokenType.Integer)
            {
                return result;
            }

            header.Add(((int)numberToken.Integer, (int)offsetToken.Integer));
        }

        PdfParser parser = new PdfParser(decoded, _options.MaxNestingDepth);
        foreach ((int Number, int Offset) item in header)
        {
            // Offsets count from First: with First 20, an entry at offset 15 is parsed at byte 35.
            // Positions out of range are skipped, a syntax error skips only that entry, and a
            // repeated number keeps the last value parsed.
            int absolute = (int)first.Value + item.Offset;
            if (absolute < 0 || absolute >= decoded.Length)
            {
                continue;
            }

            parser.Position = absolute;
            try
            {
                result[item.Number] = parser.ParseObject();
            }
            catch (PdfSyntaxException)
            {
            }
        }

        return result;
    }
}
