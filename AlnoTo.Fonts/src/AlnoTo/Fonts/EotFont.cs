namespace AlnoTo.Fonts;

using System.Runtime.CompilerServices;

/// <summary>
/// Represents a parsed EOT (Embedded OpenType) font file.
/// </summary>
/// <param name="FontData">Raw SFNT (TrueType or CFF) data embedded inside the EOT container.</param>
/// <param name="FamilyName">The font family name.</param>
/// <param name="SubfamilyName">The font subfamily name (e.g. "Bold", "Italic", "Regular").</param>
/// <param name="FullName">The font full name (e.g. "Open Sans Bold").</param>
/// <param name="VersionName">The version string, if present.</param>
/// <param name="Italic">Whether the italic flag of the EOT header is set.</param>
/// <param name="Weight">The font weight (typically 100-900).</param>
public sealed record EotFont(byte[] FontData, string FamilyName, string SubfamilyName, string FullName, string VersionName, bool Italic, int Weight);
