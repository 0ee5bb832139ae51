using AlnoTo.Layout.Kdoc;
using System.Collections.Generic;
using System.IO.Compression;

namespace AlnoTo.Layout.Office.Odf;

/// <summary>Result of reading an .odg file back into a LayoutDocument.</summary>
public sealed record OdgReadResult(LayoutDocument Document, IReadOnlyList<string> Notes);
