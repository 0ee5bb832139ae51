/*
 * Chooses the fonts used to fill form fields, keyed by the font name from a field's default
 * appearance. Build gathers caller-supplied font programs by name, an optional overriding font
 * program, the AcroForm /DR /Font dictionary and a list of named fallbacks. Resolve combines these
 * into a primary font plus fallbacks and caches the result per name. The document resolver is kept
 * so that /DR entries are dereferenced only when a name is first resolved.
 */
using AlnoTo.Fonts;
using AlnoTo.Pdf.Objects;
using AlnoTo.Pdf.Structure;

namespace Wellavik.PDFTools.Forms;

public sealed class FontCatalog
{
    private readonly ObjectResolver _resolver;
    private readonly PdfDictionary _drFonts;
    private readonly IReadOnlyDictionary<string, PhysicalFont> _embeddedByName;
    private readonly PhysicalFont _fontProgram;
    private readonly IReadOnlyList<PhysicalFont> _extraFallbacks;
    /// <summary>
    /// Filled by Resolve, so each name builds its ResolvedFont once and later calls get the same
    /// instance.
    /// </summary>
    private readonly Dictionary<string, ResolvedFont> _cache = new(StringComparer.Ordinal);

    private FontCatalog(ObjectResolver resolver, PdfDictionary drFonts, IReadOnlyDictionary<string, PhysicalFont> embeddedByName, PhysicalFont fontProgram, IReadOnlyList<PhysicalFont> extraFallbacks)
    {
        _resolver = resolver;
        _drFonts = drFonts;
        _embeddedByName = embeddedByName;
        _fontProgram = fontProgram;
        _extraFallbacks = extraFallbacks;
    }
    public static FontCatalog Build(PdfDocument document, PdfDictionary acroForm, PdfFillOptions options)
    {
        if (document == null)
        {
            throw new ArgumentNullException(nameof (document));
        }
        if (acroForm == null)
        {
            throw new ArgumentNullException(nameof (acroForm));
        }
        Dictionary<string, PhysicalFont> embeddedByName = new Dictionary<string, PhysicalFont>(StringComparer.Ordinal);
        // A null options object or null Fonts map yields no named fonts. Programs that fail to
        // parse or are not embeddable are dropped.
        foreach (KeyValuePair<string, ReadOnlyMemory<byte>> fileFont in options?.Fonts ?? new Dictionary<string, ReadOnlyMemory<byte>>(StringComparer.Ordinal))
        {
            string name;
            ReadOnlyMemory<byte> program;
            fileFont.Deconstruct(out name, out program);
			if (TryParseUsable(program, out PhysicalFont parsed))
			{
				embeddedByName[name] = parsed;
			}
        }
        PhysicalFont dominant = null;
        // When present and usable, FontProgram becomes the primary for every name not found among
        // the named fonts.
        ReadOnlyMemory<byte>? programMemory = options?.FontProgram;
        if (programMemory.HasValue)
        {
            ReadOnlyMemory<byte> program2 = programMemory.GetValueOrDefault();
            if (TryParseUsable(program2, out PhysicalFont fromMemory))
            {
                dominant = fromMemory;
            }
        }
        PdfDictionary acroFormDictionary = document.Resolver.Resolve<PdfDictionary>(acroForm["DR"]);
        // If either /DR or its /Font entry is missing, _drFonts stays null, which only disables
        // the /BaseFont lookup.
        PdfDictionary resources = acroFormDictionary == null ? null : document.Resolver.Resolve<PdfDictionary>(acroFormDictionary["Font"]);
        List<PhysicalFont> extras = new List<PhysicalFont>();
        IReadOnlyList<string> fontFallbacks = options?.FontFallbacks;
        StandardFont builtIn = default;
        if (fontFallbacks != null)
        {
            // Each fallback name is matched first against the named programs, then against
            // standard-14 names. Null and unknown names are skipped, and the listed order is kept.
            for (int i = 0; i < fontFallbacks.Count; i++)
            {
                string extra = fontFallbacks[i];
                if (extra == null)
                {
                    continue;
                }
                if (embeddedByName.TryGetValue(extra, out PhysicalFont embedded))
                {
                    extras.Add(embedded);
                }
                else if (Standard14Fonts.TryResolve(extra, out builtIn))
                {
                    extras.Add(PhysicalFont.Standard(builtIn));
                }
            }
        }
        return new FontCatalog(document.Resolver, resources, embeddedByName, dominant, extras);
    }
    private static bool TryParseUsable(ReadOnlyMemory<byte> program, out PhysicalFont physical)
    {
        try
        {
            // Only InvalidDataException counts as unparseable; other exceptions propagate out of
            // Build.
            PhysicalFont parsed = PhysicalFont.Embedded(program, false);
            if (parsed.IsEmbeddable)
            {
                physical = parsed;
                return true;
            }
        }
        catch (InvalidDataException)
        {
        }
        physical = null;
        return false;
    }
    public ResolvedFont Resolve(string daFontName)
    {
        // A null name is cached under "\0" because Dictionary keys cannot be null.
        string cacheKey = daFontName ?? "\0";
        if (_cache.TryGetValue(cacheKey, out ResolvedFont cached))
        {
            return cached;
        }
        PhysicalFont primary = ResolvePrimary(daFontName);
        // Helvetica is appended after the configured fallbacks, so every font built here ends its
        // fallback list with a standard font.
        List<PhysicalFont> fallbacks = new List<PhysicalFont>(_extraFallbacks)
        {
            PhysicalFont.Standard(StandardFont.Helvetica)
        };
        ResolvedFont resolved = new ResolvedFont(primary, fallbacks, default(FallbackMode));
        _cache[cacheKey] = resolved;
        return resolved;
    }
    private PhysicalFont ResolvePrimary(string daFontName)
    {
        // Precedence is the exact-name program, then FontProgram, then a standard-14 font via /DR
        // or the name itself, then Helvetica. Because FontProgram comes second, /DR is consulted
        // only when no FontProgram was given.
        if (daFontName != null && _embeddedByName.TryGetValue(daFontName, out PhysicalFont embedded))
        {
            return embedded;
        }
        if (_fontProgram != null)
        {
            return _fontProgram;
        }
        if (TryResolveStandard14(daFontName, out PhysicalFont builtIn))
        {
            return builtIn;
        }
        return PhysicalFont.Standard(StandardFont.Helvetica);
    }
    private bool TryResolveStandard14(string daFontName, out PhysicalFont resolved)
    {
        StandardFont standard = default;
        if (daFontName == null)
        {
            resolved = null;
            return false;
        }
        bool found = false;
        if (_drFonts != null)
        {
            // A /DR entry whose /BaseFont is a standard-14 name wins. For example, a DA name "F1"
            // whose entry has such a /BaseFont resolves to that font even though "F1" itself is
            // not a standard name.
            PdfDictionary entry = _resolver.Resolve<PdfDictionary>(_drFonts[daFontName]);
            if (entry != null)
            {
                PdfName baseFont = _resolver.Resolve(entry["BaseFont"]) as PdfName;
                if (baseFont != null && Standard14Fonts.TryResolve(baseFont.Value, out standard))
                {
                    found = true;
                }
            }
        }
        // Without a usable /DR entry, the DA name itself is tried as a standard-14 name.
        if (!found && !Standard14Fonts.TryResolve(daFontName, out standard))
        {
            resolved = null;
            return false;
        }
        resolved = PhysicalFont.Standard(standard);
        return true;
    }
}
