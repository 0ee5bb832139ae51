/*
 * Declares a contract that writes objects into a PdfObjectStore, given a compression flag and a
 * map from names to XObject references.
 */
using System.Collections.Generic;
using AlnoTo.Pdf.Objects;
using AlnoTo.Pdf.Writer;

namespace AlnoTo.Layout.Pdf;

public interface IPdfDokumentObjekte
{
    void SchreibeObjekte(PdfObjectStore store, bool komprimieren, IDictionary<string, PdfReference> xObjects);
}
