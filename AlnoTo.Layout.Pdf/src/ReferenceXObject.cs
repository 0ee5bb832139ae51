namespace AlnoTo.Layout.Pdf
{
    /// <summary>
    /// Describes one PDF Reference XObject (PDF 1.7 Section 8.10.4) placed on a page: a
    /// cross-document reference to <see cref="TargetPage">a page</see> of another PDF.
    /// </summary>
    /// <param name="ResourceName">The resource name, e.g. "Ref1".</param>
    /// <param name="FileName">The path of the target document as given (file name only).</param>
    /// <param name="TargetPage">The 1-based page number within the target document.</param>
    /// <param name="X">The left edge of the bounding box on the current page.</param>
    /// <param name="Y">The bottom edge (origin bottom-left).</param>
    /// <param name="Width">The width.</param>
    /// <param name="Height">The height.</param>
    /// <param name="PageIndex">The 0-based index of the page this element lies on.</param>
    public readonly record struct ReferenceXObject(string ResourceName, string FileName, int TargetPage, double X, double Y, double Width, double Height,
        int PageIndex);
}
