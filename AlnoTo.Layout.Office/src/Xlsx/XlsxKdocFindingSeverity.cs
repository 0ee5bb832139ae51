/*
 * Declares the two finding severity levels, Info and Warning, for XLSX.
 */
using System.IO.Compression;
using AlnoTo.Layout.Kdoc;

namespace AlnoTo.Layout.Office.Xlsx;

public enum XlsxKdocFindingSeverity
{
    Info,
    Warning
}
