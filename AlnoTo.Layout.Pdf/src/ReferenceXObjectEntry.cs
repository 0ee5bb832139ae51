namespace AlnoTo.Layout.Pdf
{
    /// <summary>
    /// A deferred (lazily built) REF XObject - see
    /// <see cref="ReferenceXObjectRegistry.BuildFormXObject"/>.
    /// </summary>
    public sealed record ReferenceXObjectEntry(string ResourceName, string FileName, int TargetPage, double Width, double Height);
}
