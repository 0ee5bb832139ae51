using System.Collections.Concurrent;
using AlnoTo.Pdf.Objects;

namespace AlnoTo.Pdf.Filters;

/// <summary>
/// Ismertfilter-nyilvántartás: filter név → <see cref="IPdfFilter"/>. A globális
/// <see cref="Default"/> tárház tartalmazza a beépített filtereket (Flate, LZW,
/// ASCIIHex, Ascii85, RunLength, CCITTFax); <see cref="Register"/>rel bármelyikük felülírható
/// vagy új filter-implementáció adható hozzá.
/// </summary>
public sealed class FilterRegistry
{
    /// <summary>
    /// Keys are ordinal and case-sensitive. Only full names such as "FlateDecode" are registered,
    /// not abbreviations. The concurrent dictionary allows the shared Default to be used from
    /// several threads.
    /// </summary>
    private readonly ConcurrentDictionary<string, IPdfFilter> filters = new(StringComparer.Ordinal);

    /// <summary>Felülírja vagy felveszi a filternevéhez (<see cref="IPdfFilter.Name"/>) tartozó dekódert.</summary>
    public void Register(IPdfFilter filter)
    {
        ArgumentNullException.ThrowIfNull(filter);
        // A filter with the same name replaces the earlier one; the last registration wins.
        filters[filter.Name] = filter;
    }

    /// <summary>Lekéri a nyilvántartott filtert név szerint, hiány esetén hamissal.</summary>
    public bool TryGet(string name, [System.Diagnostics.CodeAnalysis.MaybeNullWhen(false)] out IPdfFilter filter)
        => filters.TryGetValue(name, out filter);

    /// <summary>A globális tárház: a beépített filterek már benne vannak.</summary>
    public static FilterRegistry Default { get; } = CreateDefault();

    /// <summary>
    /// This runs once, during static initialization, so Default always starts with the six built-in
    /// filters.
    /// </summary>
    private static FilterRegistry CreateDefault()
    {
        var registry = new FilterRegistry();
        registry.Register(new FlateDecodeFilter());
        registry.Register(new ASCIIHexDecodeFilter());
        registry.Register(new Ascii85DecodeFilter());
        registry.Register(new RunLengthDecodeFilter());
        registry.Register(new LzwDecodeFilter());
        registry.Register(new CcittFaxDecodeFilter());
        return registry;
    }
}
