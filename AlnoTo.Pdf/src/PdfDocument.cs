using System.Buffers;
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Numerics;
using AlnoTo.Pdf.Content;
using AlnoTo.Pdf.Objects;
using AlnoTo.Pdf.Security;

namespace AlnoTo.Pdf
{
    /// <summary>Severity of a diagnostic reported while processing a document.</summary>
    public enum PdfDiagnosticSeverity
    {
        /// <summary>
        /// Explicit values rise with severity, so numeric comparisons such as &gt;= Warning select
        /// warnings and errors.
        /// </summary>
        Information = 0,
        Warning = 1,
        Error = 2
    }

    /// <summary>How thoroughly a document was recovered (PDF 32000-1:2008, 7.5.2).</summary>
    public enum PdfLoadStatus
    {
        /// <summary>Open cleanly with xref tables (or streams) plus Prev chain.</summary>
        Success = 0,
        /// <summary>Opened after reconstructing missing/rejected xref data by linear recovery.</summary>
        Repaired = 1,
        /// <summary>Not openable as PDF (missing header, empty, etc.).</summary>
        Corrupt = 2,
        /// <summary>Encrypted document.</summary>
        Encrypted = 3,
        /// <summary>Encrypted and a valid password is required.</summary>
        PasswordRequired = 4
    }
}
