using System;
using System.Collections.Generic;
using AlnoTo.Pdf.Objects;
using AlnoTo.Pdf.Pages;
using AlnoTo.Pdf.Structure;

namespace Wellavik.PDFTools.Signing;

/// <summary>Ein signiertes Signaturfeld: voll qualifizierter Name und das Signaturverzeichnis (<c>/V</c>).</summary>
public sealed record LocatedSignatureField(string FieldName, PdfDictionary SignatureDict);

/// <summary>Findet die Signaturfelder (<c>/FT /Sig</c>) mit Signaturverzeichnis im AcroForm-Baum.</summary>
public static class SignatureFieldLocator
{
    private const int MaxFieldDepth = 50;

    /// <summary>Die signierten Signaturfelder in Baumfolge.</summary>
    public static IReadOnlyList<LocatedSignatureField> Locate(PdfDocument document)
    {
        ArgumentNullException.ThrowIfNull(document);
        ObjectResolver resolver = document.Resolver;
        var result = new List<LocatedSignatureField>();
        if (resolver.Resolve<PdfDictionary>(document.Catalog["AcroForm"]) is not { } acroForm
            || resolver.Resolve(acroForm["Fields"]) is not PdfArray fields)
        {
            return result;
        }
        var visited = new HashSet<PdfDictionary>(ReferenceEqualityComparer.Instance);
        foreach (PdfObject field in fields)
        {
            Collect(resolver.Resolve(field) as PdfDictionary, string.Empty, null, 0);
        }
        return result;

        void Collect(PdfDictionary? node, string parentName, string? inheritedFt, int depth)
        {
            if (node is null || depth > MaxFieldDepth || !visited.Add(node))
            {
                return;
            }
            string? shortName = resolver.Resolve(node["T"]) is PdfString t ? PdfText.DecodeString(t.Bytes) : null;
            string name = shortName is null ? parentName : parentName.Length == 0 ? shortName : parentName + "." + shortName;
            string? ft = resolver.Resolve(node["FT"]) is PdfName ftName ? ftName.Value : inheritedFt;
            if (resolver.Resolve(node["Kids"]) is PdfArray kids)
            {
                bool hasChildFields = false;
                foreach (PdfObject kid in kids)
                {
                    if (resolver.Resolve(kid) is PdfDictionary child && child.ContainsKey("T"))
                    {
                        hasChildFields = true;
                        Collect(child, name, ft, depth + 1);
                    }
                }
                if (hasChildFields)
                {
                    return;
                }
            }
            if (ft == "Sig" && resolver.Resolve(node["V"]) is PdfDictionary value)
            {
                result.Add(new LocatedSignatureField(name, value));
            }
        }
    }
}
