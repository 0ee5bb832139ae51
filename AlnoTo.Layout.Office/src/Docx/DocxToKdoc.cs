using AlnoTo.Layout.Kdoc;

namespace AlnoTo.Layout.Office.Docx;

/// <summary>
/// Converts a .docx document into a .kdoc document: <see cref="DocxReader.Read"/> reads it into a flow, which is
/// built into a layout without rendering.
/// </summary>
public static class DocxToKdoc
{
    /// <summary>Converts an in-memory .docx document; the report is the reader's.</summary>
    public static DocxToKdocResult Convert(ReadOnlyMemory<byte> docx)
    {
        DocxReadResult read = DocxReader.Read(docx);
        return new DocxToKdocResult(new KdocDocument(read.Document.ToUnrenderedLayout(out _)), read.Report);
    }
}
