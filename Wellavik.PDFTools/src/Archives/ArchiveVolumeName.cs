namespace Wellavik.PDFTools.Archives;

/// <summary>Der Name eines Teils eines Verbundes — der Name, unter dem er gelesen wird ── er wird <b>gelesen</b>, nicht aufgeschrieben.</summary>
public readonly record struct ArchiveVolumeName(ArchiveVolumeScheme Scheme, string Basis, int Nummer, int Stellen);
