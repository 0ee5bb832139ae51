/*
 * Defines a two-level severity, Info or Warning, for IDML findings.
 */
using System.IO.Compression;

namespace Wellavik.PDFTools.Idml;

public enum IdmlFindingSeverity
{
    Info,
    Warning,
}
