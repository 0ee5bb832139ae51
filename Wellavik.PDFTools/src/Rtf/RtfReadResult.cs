using AlnoTo.Layout;

namespace Wellavik.PDFTools.Rtf;

/// <summary>Das Ergebnis von <see cref="RtfReader.Read"/>: das Flussdokument und der Bericht.</summary>
public sealed record RtfReadResult(FlowDocument Document, RtfReadReport Report);

/// <summary>Was der RTF-Leser nicht umsetzt, eine Meldung je Art.</summary>
public sealed record RtfReadReport(IReadOnlyList<string> Notes);
