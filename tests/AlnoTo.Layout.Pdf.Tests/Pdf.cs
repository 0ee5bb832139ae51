using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;

namespace AlnoTo.Layout.Pdf.Tests;

/// <summary>Reads a written PDF back for the tests: its bytes with every Flate stream inflated.</summary>
internal static class Pdf
{
    public static string Inflated(byte[] pdf)
    {
        string raw = Encoding.Latin1.GetString(pdf);
        var all = new StringBuilder(raw);
        foreach (Match m in Regex.Matches(raw, @"stream\r?\n"))
        {
            int start = m.Index + m.Length;
            int end = raw.IndexOf("endstream", start, StringComparison.Ordinal);
            if (end < 0) continue;
            try
            {
                using var z = new ZLibStream(new MemoryStream(pdf, start, end - start), CompressionMode.Decompress);
                using var o = new MemoryStream();
                z.CopyTo(o);
                all.Append('\n').Append(Encoding.Latin1.GetString(o.ToArray()));
            }
            catch (InvalidDataException)
            {
                // Not a Flate stream.
            }
        }
        return all.ToString();
    }

    /// <summary>The strings shown with Tj, in stream order, joined by spaces.</summary>
    public static string Text(byte[] pdf) =>
        string.Join(" ", Regex.Matches(Inflated(pdf), @"\(((?:\\.|[^\\)])*)\)\s*Tj").Select(m => m.Groups[1].Value));
}
