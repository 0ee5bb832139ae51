using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;

namespace AlnoTo.Pdf.Filters;

/// <summary>
/// Registriert PDF-Stream-Filter über ihren Filter-Namen (ohne führendes „/“) für die Dekodierung von Stream-Daten.
/// <see cref="Default"/> enthält die eingebauten Filter.
/// </summary>
public sealed class FilterRegistry
{
    /// <summary>
    /// Ordinal comparison makes names case-sensitive, so "flatedecode" is not found. The concurrent
    /// dictionary allows registration and lookup from several threads.
    /// </summary>
    private readonly ConcurrentDictionary<string, IPdfFilter> _filters = new(StringComparer.Ordinal);

    /// <summary>
    /// One shared instance: registering on Default changes filter lookup for every user of it.
    /// </summary>
    public static FilterRegistry Default { get; } = CreateDefault();

    /// <summary>Registriert ein Filter-Objekt; spätere Registrierung überschreibt frühere.</summary>
    public void Register(IPdfFilter filter)
    {
        ArgumentNullException.ThrowIfNull(filter);
        _filters[filter.Name] = filter;
    }

    /// <summary>Gibt den unter dem Filter-Namen registrierten Filter zurück; false, wenn keiner registriert ist.</summary>
    public bool TryGet(string name, [MaybeNullWhen(false)] out IPdfFilter filter) => _filters.TryGetValue(name, out filter);

    /// <summary>
    /// Only the full filter names are registered here, so an abbreviated name finds no filter
    /// unless registered separately.
    /// </summary>
    private static FilterRegistry CreateDefault()
    {
        FilterRegistry registry = new();
        registry.Register(new FlateDecodeFilter());
        registry.Register(new ASCIIHexDecodeFilter());
        registry.Register(new Ascii85DecodeFilter());
        registry.Register(new RunLengthDecodeFilter());
        registry.Register(new LzwDecodeFilter());
        registry.Register(new CcittFaxDecodeFilter());
        return registry;
    }
}
