/*
 * Serialises an SfdFont to Latin-1 bytes in a single pass: header lines, then the metric lines,
 * then a glyph count and one block per glyph holding its name, encoding, width and, when it has
 * contours, one line per point. Numbers go through the local Format helper with the invariant
 * culture, the same culture SfdReader parses with. Except for the font argument, no input is
 * checked.
 */
using System;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;

namespace AlnoTo.Fonts;

/// <summary>
/// Serialises an <see cref="SfdFont"/> into FontForge <c>.sfd</c> text.
/// Output is encoded as Latin-1 (ISO-8859-1).
/// Float values use <see cref="CultureInfo.InvariantCulture"/>.
/// Paired inverse: <see cref="SfdReader"/>.
/// </summary>
public static class SfdWriter
{
  /// <summary>
  /// Serialises <paramref name="font"/> to SFD text encoded as Latin-1 (ISO-8859-1).
  /// </summary>
  /// <param name="font">Source font to serialise.</param>
  /// <returns>A byte array containing the SFD file text.</returns>
  /// <exception cref="ArgumentNullException"><paramref name="font"/> is <see langword="null"/>.</exception>
  public static byte[] Write(SfdFont font)
  {
    ArgumentNullException.ThrowIfNull(font, Resources.Messages.O());
    WriterCulture writerCulture;

    // The culture is set once here and passed by reference to every Format call below.
    writerCulture.Culture = CultureInfo.InvariantCulture;
    StringBuilder builder = new StringBuilder();
    builder.Append(Resources.Messages.NE());
    builder.Append(Resources.Messages.Ne())
      .Append(font.FontName)
      .Append('\n');

    builder.Append(Resources.Messages.NF())
      .Append(font.FullName)
      .Append('\n');

    builder.Append(Resources.Messages.Nf())
      .Append(font.FamilyName)
      .Append('\n');

    builder.Append(Resources.Messages.NG())
      .Append(font.Weight)
      .Append('\n');

    builder.Append(Resources.Messages.Ng())
      .Append(font.Version)
      .Append('\n');

    builder.Append(Resources.Messages.NH())
      .Append(Format(font.ItalicAngle, ref writerCulture))
      .Append('\n');

    builder.Append(Resources.Messages.Nh());
    builder.Append(Resources.Messages.NI());
    builder.Append(Resources.Messages.Ni())
      .Append(Format(font.Ascent, ref writerCulture))
      .Append('\n');

    builder.Append(Resources.Messages.NJ())
      .Append(Format(font.Descent, ref writerCulture))
      .Append('\n');

    builder.Append(Resources.Messages.Nj())
      .Append(Format(font.UnitsPerEm, ref writerCulture))
      .Append('\n');

    builder.Append(Resources.Messages.NK());
    // The count written is taken from Glyphs.Count, so it always matches the number of glyph
    // blocks that follow.
    builder.Append(Resources.Messages.Nk())
      .Append(font.Glyphs.Count)
      .Append('\n');

    foreach (SfdGlyph glyph in font.Glyphs)
    {
      builder.Append(Resources.Messages.NL())
        .Append(glyph.Name)
        .Append('\n');

      // The encoding value is written twice. SfdReader keeps only the first field of this line and
      // ignores the rest.
      builder.Append(Resources.Messages.Nl())
        .Append(glyph.Encoding)
        .Append(' ')
        .Append(glyph.Encoding)
        .Append(Resources.Messages.BN());

      builder.Append(Resources.Messages.NM())
        .Append(Format(glyph.Width, ref writerCulture))
        .Append('\n');

      // A glyph with no contours gets neither the opening nor the closing spline lines, only its
      // other lines.
      if (glyph.Contours.Count > 0)
      {
        builder.Append(Resources.Messages.Nm());
        builder.Append(Resources.Messages.NN());

        foreach (UfoContour contour in glyph.Contours)
        {
          // The first point of each contour, when on-curve, gets the Move marker so that
          // SfdReader starts a new contour there.
          bool first = true;
          foreach (UfoPoint point in contour.Points)
          {
            builder.Append(' ')
              .Append(Format(point.X, ref writerCulture))
              .Append(' ')
              .Append(Format(point.Y, ref writerCulture));

            string? marker;

            // Any point type other than Move, Line or Curve ends with a null marker, so its line
            // carries only the two coordinates.
            switch (point.Type)
            {
              case UfoPointType.Move:
                marker = Resources.Messages.cP();
                break;
              case UfoPointType.Line:
                marker = Resources.Messages.co();
                break;
              case UfoPointType.Curve:
                marker = Resources.Messages.ck();
                break;
              default:
                marker = null;
                break;
            }

            // Only an on-curve first point is turned into a Move. An off-curve first point keeps
            // its null marker, and first is still cleared, so no later point in that contour
            // becomes a Move.
            if (marker != null && first)
              marker = Resources.Messages.cP();
            first = false;

            if (marker != null)
            {
              builder.Append(' ')
                .Append(marker)
                .Append(Resources.Messages.Nn());
            }

            builder.Append('\n');
          }
        }

        builder.Append(Resources.Messages.NO());
      }

      // This ends the glyph block; the reader's inner loop stops on the matching line.
      builder.Append(Resources.Messages.No());
    }

    builder.Append(Resources.Messages.NP());
    builder.Append(Resources.Messages.Np());

    // Latin-1 maps each char to one byte, so this byte array is what SfdReader decodes back with
    // Latin-1.
    return Encoding.Latin1.GetBytes(builder.ToString());

    // Formats with the given culture, so 0.5 is written as "0.5" even when the current culture
    // uses a comma decimal separator.
    static string Format(double value, ref WriterCulture culture)
    {
      return value.ToString(culture.Culture);
    }
  }

  [StructLayout(LayoutKind.Auto)]
  private struct WriterCulture
  {
    public CultureInfo Culture;
  }
}
