namespace AlnoTo.Layout.Pdf
{

    /// <summary>
    /// A registered tiling pattern and its resource name.
    /// </summary>
    public sealed record TilingPatternEntry(string ResourceName, TilingPattern Pattern);
}
