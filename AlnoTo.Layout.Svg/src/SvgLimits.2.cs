namespace AlnoTo.Layout.Svg;

/// <summary>
/// Ressourcengrenzen gegen uebergrosse oder boesartige Dokumente (Elementmenge, Schachtelungstiefe, Segmentmenge,
/// <c>use</c>-Tiefe, gezeichnete Elemente). Die Vorgaben lassen sich per Initialisierer ersetzen.
/// </summary>
public sealed class SvgLimits
{
    /// <summary>Maximale Schachtelungstiefe der Elemente. Default: 100.</summary>
    public int MaxDepth
    {
        // These properties are init-only, so the values are fixed once the object is constructed.
        get;
        init;
    } = 100;

    /// <summary>Maximale Element-Gesamtzahl. Default: 100.000.</summary>
    public int MaxElements
    {
        get;
        init;
    } = 100_000;

    /// <summary>Maximale Zeichenzahl im Quelltext. Default: 64 MiB.</summary>
    public long MaxCharacters
    {
        // This counts characters, not bytes. The default is 67,108,864.
        get;
        init;
    } = 64L * 1024 * 1024;

    /// <summary>Maximale Segmentanzahl einer Form. Default: 200.000.</summary>
    public int MaxPathSegments
    {
        get;
        init;
    } = 200_000;

    /// <summary>
    /// Maximale Verschachtelung von <c>use</c>-Verweisen (nicht die Element-Tiefe). Default: 10.
    /// </summary>
    public int MaxUseDepth
    {
        get;
        init;
    } = 10;

    /// <summary>
    /// Maximale Zahl tatsaechlich gezeichneter Elemente, einschliesslich der durch <c>use</c> erzeugten Kopien.
    /// Anders als <see cref="MaxElements"/>, das nur das Dokument zaehlt, erfasst diese Grenze die Vervielfachung
    /// durch verschachtelte <c>use</c>-Verweise. Default: 200.000.
    /// </summary>
    public int MaxDrawnElements
    {
        get;
        init;
    } = 200_000;
}
