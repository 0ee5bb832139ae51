using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace AlnoTo.Fonts;

/// <summary>
/// Deserialises FontForge <c>.sfd</c> text bytes into a typed <see cref="SfdFont"/>.
/// Performs per-glyph body parsing in a single pass. Text is decoded as Latin-1
/// (ISO-8859-1). Float parse uses <see cref="CultureInfo.InvariantCulture"/>.
/// </summary>
public static class SfdReader
{
  /// <summary>
  /// Upper bound on the byte length of the SFD text accepted by <see cref="Read(byte[])"/>.
  /// </summary>
  private const int MaxInputSfdTextBytes = 32 * 1024 * 1024;

  /// <summary>
  /// Parses <paramref name="bytes"/> as an SFD text document (Latin-1 / ISO-8859-1)
  /// and returns the corresponding <see cref="SfdFont"/>.
  /// </summary>
  /// <param name="bytes">Raw bytes of an <c>.sfd</c> file.</param>
  /// <returns>Populated <see cref="SfdFont"/> with zero or more <see cref="SfdGlyph"/> entries.</returns>
  /// <exception cref="ArgumentNullException"><paramref name="bytes"/> is <see langword="null"/>.</exception>
  /// <exception cref="InvalidDataException">
  /// The byte stream is empty, exceeds the 32 MiB ceiling, cannot be decoded, or its first
  /// line does not start with the expected SFD header.
  /// </exception>
  public static SfdFont Read(byte[] bytes)
  {
    ArgumentNullException.ThrowIfNull(bytes, Resources.Messages.ad());

    // Both checks run before decoding; the largest accepted input is 33,554,432 bytes.
    if (bytes.Length == 0 || bytes.Length > MaxInputSfdTextBytes)
      throw new InvalidDataException(Resources.Messages.NQ());

    string text;
    ReaderCulture readerCulture;
    try
    {
      // Latin-1 maps each byte to one char, so any byte sequence decodes to text of the same
      // length.
      text = Encoding.Latin1.GetString(bytes);
    }
    catch (Exception e) when (e is DecoderFallbackException || e is ArgumentException)
    {
      throw new InvalidDataException(Resources.Messages.Nq(), e);
    }

    // Splits on '\n' only; each line's trailing '\r' is stripped later, so CRLF files parse too.
    string[] lines = text.Split('\n');
    // TrimStart allows leading whitespace before the header marker.
    if (lines.Length == 0 || !lines[0].TrimStart().StartsWith(Resources.Messages.NR(), StringComparison.Ordinal))
      throw new InvalidDataException(Resources.Messages.Nr());

    readerCulture.Culture = CultureInfo.InvariantCulture;
    string fontName = string.Empty;
    string familyName = string.Empty;
    string fullName = string.Empty;
    // These defaults apply when a key is missing, e.g. UnitsPerEm 1000, Ascent 800, Descent 200.
    string weight = Resources.Messages.fm();
    string version = Resources.Messages.n();
    double italicAngle = 0.0;
    double unitsPerEm = 1000.0;
    double ascent = 800.0;
    double descent = 200.0;
    List<SfdGlyph> glyphs = new List<SfdGlyph>();
    int index = 0;
    // Header parsing stops at the first line with the NS prefix, and index moves past it. Without
    // that line every line is read as header and no glyphs result.
    for (; index < lines.Length; index++)
    {
      string line = lines[index].TrimEnd('\r');
      if (line.StartsWith(Resources.Messages.NS(), StringComparison.Ordinal))
      {
        index++;
        break;
      }

      (string key, string value) = ParsePair(line);
      if (key == Resources.Messages.aj())
        fontName = value;
      else if (key == Resources.Messages.ak())
        fullName = value;
      else if (key == Resources.Messages.al())
        familyName = value;
      else if (key == Resources.Messages.Ns())
        unitsPerEm = ParseNumber(value, ref readerCulture);
      else if (key == Resources.Messages.NT())
        ascent = ParseNumber(value, ref readerCulture);
      else if (key == Resources.Messages.aM())
        weight = value;
      else if (key == Resources.Messages.Nt())
        descent = ParseNumber(value, ref readerCulture);
      else if (key == Resources.Messages.am())
        version = value;
      else if (key == Resources.Messages.an())
        italicAngle = ParseNumber(value, ref readerCulture);
    }

    // Glyph scanning ends at a line with the NU prefix or at the end of the text.
    while (index < lines.Length)
    {
      string line = lines[index].TrimEnd('\r');
      if (line.StartsWith(Resources.Messages.NU(), StringComparison.Ordinal))
        break;

      // Only lines with the Nu prefix start a glyph; anything between glyphs is skipped.
      if (!line.StartsWith(Resources.Messages.Nu(), StringComparison.Ordinal))
      {
        index++;
        continue;
      }

      string name = line.Substring(Resources.Messages.Nu().Length).Trim();
      index++;
      // Stays -1 when the encoding line is missing or its first field is not an integer.
      int unicode = -1;
      double width = 0.0;
      List<UfoContour> contours = new List<UfoContour>();
      List<UfoPoint>? points = null;
      bool inSplineSet = false;
      // The body runs until a line with the NV prefix. If that line never appears, the rest of the
      // text is consumed and the glyph is still added.
      for (; index < lines.Length; index++)
      {
        string glyphLine = lines[index].TrimEnd('\r');
        if (glyphLine.StartsWith(Resources.Messages.NV(), StringComparison.Ordinal))
        {
          index++;
          break;
        }

        if (glyphLine.StartsWith(Resources.Messages.Nv(), StringComparison.Ordinal))
        {
          string[] fields = glyphLine.Substring(Resources.Messages.Nv().Length).Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
          if (fields.Length != 0 && int.TryParse(fields[0], NumberStyles.Integer, readerCulture.Culture, out int result))
            unicode = result;
        }
        else if (glyphLine.StartsWith(Resources.Messages.NW(), StringComparison.Ordinal))
        {
          // A malformed width parses as 0.
          width = ParseNumber(glyphLine.Substring(Resources.Messages.NW().Length), ref readerCulture);
        }
        else if (glyphLine.StartsWith(Resources.Messages.Nw(), StringComparison.Ordinal))
        {
          inSplineSet = true;
          // Points gathered since the last flush are discarded, not turned into a contour.
          points = null;
        }
        else if (glyphLine.StartsWith(Resources.Messages.NX(), StringComparison.Ordinal))
        {
          inSplineSet = false;
          // Ending the set closes the open contour; an empty point list adds nothing.
          if (points != null && points.Count > 0)
            contours.Add(new UfoContour(points));

          points = null;
        }
        else if (inSplineSet)
        {
          string trimmed = glyphLine.Trim();
          if (trimmed.Length == 0)
            continue;
          string[] parts = trimmed.Split(' ', StringSplitOptions.RemoveEmptyEntries);
          // Lines with fewer than two fields are skipped.
          if (parts.Length < 2)
            continue;
          double x = ParseNumber(parts[0], ref readerCulture);
          double y = ParseNumber(parts[1], ref readerCulture);
          // A curve line carries three coordinate pairs before its marker: two control points and
          // the end point.
          if (parts.Length >= 7 && parts[6] == Resources.Messages.ck())
          {
            if (points == null)
              points = new List<UfoPoint>();
            points.Add(new UfoPoint(x, y, UfoPointType.OffCurve, false));
            points.Add(new UfoPoint(ParseNumber(parts[2], ref readerCulture), ParseNumber(parts[3], ref readerCulture), UfoPointType.OffCurve, false));
            points.Add(new UfoPoint(ParseNumber(parts[4], ref readerCulture), ParseNumber(parts[5], ref readerCulture), UfoPointType.Curve, false));
            continue;
          }
          UfoPointType type;
          // A missing or unrecognised marker makes the point OffCurve.
          if (parts.Length >= 3)
          {
            string marker = parts[2];
            if (marker == Resources.Messages.cP())
              type = UfoPointType.Move;
            else if (marker == Resources.Messages.co())
              type = UfoPointType.Line;
            else if (marker == Resources.Messages.ck())
              type = UfoPointType.Curve;
            else
              type = UfoPointType.OffCurve;
          }
          else
          {
            type = UfoPointType.OffCurve;
          }

          // A Move point closes the previous contour and begins a new one.
          if (type == UfoPointType.Move)
          {
            if (points != null && points.Count > 0)
              contours.Add(new UfoContour(points));

            points = new List<UfoPoint>();
          }

          // Points before any Move still collect into a contour.
          if (points == null)
            points = new List<UfoPoint>();

          points.Add(new UfoPoint(x, y, type, false));
        }
      }

      // A contour still open when the glyph ends without the spline-set end line is not added.
      glyphs.Add(new SfdGlyph(name, unicode, width, contours));
    }

    return new SfdFont(fontName, familyName, fullName, weight, version, italicAngle, unitsPerEm, ascent, descent, glyphs);
  }

  /// <summary>
  /// Splits a raw SFD line at the first <c>:</c> into a trimmed key and a trimmed value.
  /// Returns <c>(Empty, Empty)</c> when no <c>:</c> is present.
  /// </summary>
  /// <param name="line">Raw SFD line, typically with trailing <c>\r</c> already stripped.</param>
  /// <returns>
  /// A tuple whose <c>Item1</c> is the trimmed key (header keyword) and <c>Item2</c> is
  /// the trimmed value. Returns <c>(string.Empty, string.Empty)</c> when the line does
  /// not contain a <c>:</c>.
  /// </returns>
  private static (string Key, string Value) ParsePair(string line)
  {
    // Splitting at the first ':' keeps any later colons inside the value.
    int separator = line.IndexOf(':');
    if (separator < 0)
      return (Key: string.Empty, Value: string.Empty);

    return (Key: line.Substring(0, separator).Trim(), Value: line.Substring(separator + 1).Trim());
  }

  /// <summary>
  /// Parses a trimmed SFD numeric value using <c>Float</c> syntax under the reader's culture.
  /// Returns <c>0.0</c> when the input is not a valid floating-point literal.
  /// </summary>
  /// <param name="input">Decimal literal, e.g.<c>"1500.5"</c>, <c>"-1200"</c>.</param>
  /// <param name="culture">Culture used for parsing.</param>
  /// <returns>The parsed value, or <c>0.0</c> on parse failure.</returns>
  private static double ParseNumber(string input, ref ReaderCulture culture)
  {
    // Float allows surrounding whitespace, a sign, a decimal point and an exponent, but no
    // thousands separator. "1e3" gives 1000, while "1,000" fails and gives 0.0.
    if (!double.TryParse(input.Trim(), NumberStyles.Float, culture.Culture, out double result))
      return 0.0;

    return result;
  }

  [StructLayout(LayoutKind.Auto)]
  private struct ReaderCulture
  {
    public CultureInfo Culture;
  }
}
