using System.Collections.Generic;
using System.Text;

namespace AlnoTo.Fonts;

/// <summary>
/// In-memory representation of a FontForge source document (<c>.sfd</c> text format).
/// Produced by <see cref="SfdReader.Read"/> and consumed by <see cref="SfdWriter.Write"/>.
/// </summary>
/// <param name="FontName">PostScript font name for the font name SFD key.</param>
/// <param name="FamilyName">Human-readable family name.</param>
/// <param name="FullName">Full descriptive name.</param>
/// <param name="Weight">Weight string.</param>
/// <param name="Version">Font version string.</param>
/// <param name="ItalicAngle">Italic angle in degrees.</param>
/// <param name="UnitsPerEm">Em size in design units.</param>
/// <param name="Ascent">Ascent in design units.</param>
/// <param name="Descent">Descent in design units.</param>
/// <param name="Glyphs">Ordered glyph list.</param>
public sealed record SfdFont(
  string FontName,
  string FamilyName,
  string FullName,
  string Weight,
  string Version,
  double ItalicAngle,
  double UnitsPerEm,
  double Ascent,
  double Descent,
  IReadOnlyList<SfdGlyph> Glyphs)
{
  /// <summary>
  /// Returns a flat diagnostic string listing every property of the font,
  /// including the <see cref="Glyphs"/> list reference.
  /// </summary>
  /// <returns>A formatted diagnostic string.</returns>
  public override string ToString()
  {
    StringBuilder builder = new StringBuilder();
    builder.Append(Resources.Messages.Nc());
    builder.Append(Resources.Messages.a());
    // PrintMembers always returns true, so a space is always written before the closing brace.
    if (PrintMembers(builder))
      builder.Append(' ');

    builder.Append('}');

    return builder.ToString();
  }

  /// <summary>
  /// Emits <c>FontName</c>, <c>FamilyName</c>, <c>FullName</c>, <c>Weight</c>,
  /// <c>Version</c>, <c>ItalicAngle</c>, <c>UnitsPerEm</c>, <c>Ascent</c>,
  /// <c>Descent</c>, and <c>Glyphs</c> in declaration order into
  /// <paramref name="builder"/>. Always returns <see langword="true"/>.
  /// </summary>
  /// <param name="builder">String builder that receives the diagnostic output.</param>
  /// <returns><see langword="true"/> always; the return is consumed by <see cref="ToString"/>.</returns>
  private bool PrintMembers(StringBuilder builder)
  {
    // Throws InsufficientExecutionStackException instead of overflowing the stack when ToString
    // calls nest deeply.
    System.Runtime.CompilerServices.RuntimeHelpers.EnsureSufficientExecutionStack();
    builder.Append(Resources.Messages.F());
    builder.Append((object?) FontName);
    builder.Append(Resources.Messages.G());
    builder.Append((object?) FamilyName);
    builder.Append(Resources.Messages.f());
    builder.Append((object?) FullName);
    builder.Append(Resources.Messages.g());
    builder.Append((object?) Weight);
    builder.Append(Resources.Messages.i());
    builder.Append((object?) Version);
    builder.Append(Resources.Messages.H());
    // These numbers use the current culture, so the decimal separator can differ between machines;
    // only SfdWriter output is culture-invariant.
    builder.Append(ItalicAngle.ToString());
    builder.Append(Resources.Messages.ND());
    builder.Append(UnitsPerEm.ToString());
    builder.Append(Resources.Messages.mH());
    builder.Append(Ascent.ToString());
    builder.Append(Resources.Messages.Nd());
    builder.Append(Descent.ToString());
    builder.Append(Resources.Messages.gc());
    // Appends the list object's own ToString, not the individual glyphs.
    builder.Append((object?) Glyphs);

    return true;
  }
}
