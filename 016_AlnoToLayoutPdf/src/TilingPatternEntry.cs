namespace AlnoTo.Layout.Pdf
{
    using AlnoTo.Layout.Formel.Zeichnung;

    /// <summary>
    /// A registered tiling pattern and its resource name.
    /// </summary>
    public sealed record TilingPatternEntry(string ResourceName, TilingPattern Pattern);
}
