namespace AlnoTo.Barcode;

/// <summary>
/// Describes the linear-barcode modules produced by an encoder. Width is expressed in
/// module units — renderers multiply by their own X-dimension to compute pixel widths.
/// Bars drawn taller than the data bars are <see langword="true"/> in
/// <see cref="ExtendedBars"/>; standard data bars are <see langword="false"/>.
/// </summary>
public sealed class LinearBarcodeSymbol
{
    private readonly bool[] _modules;
    private readonly bool[] _extended;
    /// <summary>
    /// Quiet zones are kept apart from _modules: a two-digit ITF symbol is 27 modules wide plus 10
    /// on each side, 47 in all.
    /// </summary>
    private readonly int _quietLeft;
    private readonly int _quietRight;
    private readonly string _text;
    private readonly string _encodedCharacters;
    private readonly IReadOnlyList<BarcodeTextSegment> _caption;

    /// <summary>
    /// Internal, so only encoders in this assembly build symbols.
    /// </summary>
    internal LinearBarcodeSymbol(
        bool[] modules,
        bool[] extendedBars,
        int quietZoneLeftModules,
        int quietZoneRightModules,
        string text,
        string encodedCharacters,
        IReadOnlyList<BarcodeTextSegment> caption)
    {
        // Arrays are kept by reference, not copied, and extendedBars is never compared with
        // modules in length, so callers must pass equal lengths and not change either array
        // afterwards.
        _modules = modules;
        _extended = extendedBars;
        _quietLeft = quietZoneLeftModules;
        _quietRight = quietZoneRightModules;
        _text = text;
        _encodedCharacters = encodedCharacters;
        _caption = caption;
    }

    /// <summary>The bar/space pattern, one entry per module, set to <see langword="true"/> for dark.</summary>
    public IReadOnlyList<bool> Modules => _modules;

    /// <summary>
    /// Same length as <see cref="Modules"/>; <see langword="true"/> where a bar is drawn taller
    /// than the data bars.
    /// </summary>
    public IReadOnlyList<bool> ExtendedBars => _extended;

    /// <summary>Left quiet zone in modules.</summary>
    public int QuietZoneLeftModules => _quietLeft;

    /// <summary>Right quiet zone in modules.</summary>
    public int QuietZoneRightModules => _quietRight;

    /// <summary>
    /// Canonical human-readable form of the payload.
    /// </summary>
    public string Text => _text;

    /// <summary>
    /// The characters actually encoded in the symbol; for many encoders equal to <see cref="Text"/>.
    /// </summary>
    public string EncodedCharacters => _encodedCharacters;

    /// <summary>Human-readable caption segments.</summary>
    public IReadOnlyList<BarcodeTextSegment> Caption => _caption;

    /// <summary>Number of modules in <see cref="Modules"/>.</summary>
    public int WidthInModules => _modules.Length;
}
