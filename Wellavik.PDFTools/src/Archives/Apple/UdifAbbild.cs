namespace Wellavik.PDFTools.Archives.Apple;

/// <summary>Ein UDIF-Abbild: die Rohdaten, die Zahl der Sektoren und die im Abbild verwendeten Block-Arten.</summary>
internal sealed record UdifAbbild(byte[] Rohdaten, long Sektoren, IReadOnlyCollection<UdifBlockArt> VerwendeteArten);
