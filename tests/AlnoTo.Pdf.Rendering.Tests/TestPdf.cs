/*
 * Writes minimal one-page PDFs straight from strings and bytes, and wraps the command-line tools
 * gs, pdftoppm, pdftotext and qpdf so tests can create or check files. Each tool call writes its
 * input into a fresh temporary directory, runs the program there, reads the fixed output file back
 * and deletes the directory even when the call fails. Run fails the test on a non-zero exit code
 * and reports the tool's error output. The comparison helpers read poppler's PPM output as packed
 * RGB rows and measure it against a RasterCanvas.
 */
using System.Diagnostics;
using System.Text;
using AlnoTo.Pdf.Rendering;

namespace AlnoTo.Pdf.Rendering.Tests;

/// <summary>Builds small PDFs in the test and runs the Debian tools (ghostscript, poppler-utils) as reference.</summary>
internal static class TestPdf
{
    /// <summary>
    /// One page of <paramref name="width"/> x <paramref name="height"/> points with the given content stream.
    /// Objects 1 to 4 are catalog, pages, page and content; <paramref name="extra"/> become objects 5, 6, ...
    /// Each extra object is either a string or a (dictionary, stream bytes) pair.
    /// </summary>
    public static byte[] Page(string content, string resources = "", int width = 200, int height = 200, params object[] extra)
        => PageWithCatalog("", content, resources, width, height, extra);

    /// <summary>Like <see cref="Page"/>, with more entries in the catalog.</summary>
    public static byte[] PageWithCatalog(string catalogEntries, string content, string resources, params object[] extra)
        => PageWithCatalog(catalogEntries, content, resources, 200, 200, extra);

    /// <summary>
    /// Objects are numbered from 1 in list order, so extra[0] becomes object 5.
    /// </summary>
    private static byte[] PageWithCatalog(string catalogEntries, string content, string resources, int width, int height, object[] extra)
    {
        var objects = new List<byte[]>
        {
            Ascii($"<< /Type /Catalog /Pages 2 0 R {catalogEntries}>>"),
            Ascii("<< /Type /Pages /Kids [3 0 R] /Count 1 >>"),
            Ascii($"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 {width} {height}] /Resources << {resources} >> /Contents 4 0 R >>"),
            Stream("", Ascii(content)),
        };
        foreach (var item in extra)
        {
            // Only a string or a (string, byte[]) tuple is accepted; anything else throws.
            objects.Add(item switch
            {
                string text => Ascii(text),
                (string dictionary, byte[] data) => Stream(dictionary, data),
                _ => throw new ArgumentException("extra"),
            });
        }

        var output = new MemoryStream();
        output.Write(Ascii("%PDF-1.4\n"));
        var offsets = new List<long>();
        for (var i = 0; i < objects.Count; i++)
        {
            // The offset is taken before the object header is written, because the xref entry must
            // point at "N 0 obj".
            offsets.Add(output.Position);
            output.Write(Ascii($"{i + 1} 0 obj\n"));
            output.Write(objects[i]);
            output.Write(Ascii("\nendobj\n"));
        }
        var xref = output.Position;
        // Entry 0 is the head of the free list. Each entry is 20 bytes: a 10-digit offset, the
        // generation, the type and a two-byte line end.
        var sb = new StringBuilder($"xref\n0 {objects.Count + 1}\n0000000000 65535 f \n");
        foreach (var offset in offsets) sb.Append($"{offset:D10} 00000 n \n");
        // /Size is the object count plus entry 0, and startxref holds the byte offset of the xref
        // keyword.
        sb.Append($"trailer\n<< /Size {objects.Count + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
        output.Write(Ascii(sb.ToString()));
        return output.ToArray();
    }

    /// <summary>
    /// /Length is the exact data length; the newline written before endstream is not counted.
    /// </summary>
    public static byte[] Stream(string dictionary, byte[] data)
        => [.. Ascii($"<< {dictionary} /Length {data.Length} >>\nstream\n"), .. data, .. Ascii("\nendstream")];

    /// <summary>
    /// Latin-1 maps each character up to U+00FF to a single byte, so byte values written into
    /// strings keep their values.
    /// </summary>
    public static byte[] Ascii(string text) => Encoding.Latin1.GetBytes(text);

    /// <summary>Turns PostScript into a PDF with ghostscript's pdfwrite device.</summary>
    public static byte[] FromPostScript(string postScript)
    {
        var dir = Directory.CreateTempSubdirectory("pdf020");
        try
        {
            File.WriteAllText(Path.Combine(dir.FullName, "in.ps"), postScript);
            // -dSAFER restricts the PostScript's file access, and pdfwrite writes out.pdf into the
            // temporary directory.
            Run("gs", dir.FullName, "-q", "-dNOPAUSE", "-dBATCH", "-dSAFER", "-sDEVICE=pdfwrite", "-sOutputFile=out.pdf", "in.ps");
            return File.ReadAllBytes(Path.Combine(dir.FullName, "out.pdf"));
        }
        finally { dir.Delete(true); }
    }

    /// <summary>pdftoppm's rendering of the first page at 72 dpi as (width, height, RGB).</summary>
    public static (int Width, int Height, byte[] Rgb) Poppler(byte[] pdf)
    {
        var dir = Directory.CreateTempSubdirectory("pdf020");
        try
        {
            File.WriteAllBytes(Path.Combine(dir.FullName, "in.pdf"), pdf);
            // -singlefile drops the page number from the output name, so the file is out.ppm.
            Run("pdftoppm", dir.FullName, "-r", "72", "-f", "1", "-l", "1", "-singlefile", "in.pdf", "out");
            return ReadPpm(File.ReadAllBytes(Path.Combine(dir.FullName, "out.ppm")));
        }
        finally { dir.Delete(true); }
    }

    /// <summary>qpdf's rewrite of <paramref name="pdf"/> with the given options.</summary>
    public static byte[] Qpdf(byte[] pdf, params string[] options)
    {
        var dir = Directory.CreateTempSubdirectory("pdf020");
        try
        {
            File.WriteAllBytes(Path.Combine(dir.FullName, "in.pdf"), pdf);
            Run("qpdf", dir.FullName, [.. options, "in.pdf", "out.pdf"]);
            return File.ReadAllBytes(Path.Combine(dir.FullName, "out.pdf"));
        }
        finally { dir.Delete(true); }
    }

    /// <summary>pdftotext's plain text of the whole document.</summary>
    public static string PopplerText(byte[] pdf)
    {
        var dir = Directory.CreateTempSubdirectory("pdf020");
        try
        {
            File.WriteAllBytes(Path.Combine(dir.FullName, "in.pdf"), pdf);
            Run("pdftotext", dir.FullName, "in.pdf", "out.txt");
            return File.ReadAllText(Path.Combine(dir.FullName, "out.txt"));
        }
        finally { dir.Delete(true); }
    }

    /// <summary>Mean absolute difference per channel (0..255) between our canvas and poppler's page.</summary>
    public static double MeanDifference(RasterCanvas canvas, (int Width, int Height, byte[] Rgb) reference)
    {
        Assert.Equal(reference.Width, canvas.Width);
        Assert.Equal(reference.Height, canvas.Height);
        long sum = 0;
        for (var y = 0; y < canvas.Height; y++)
        for (var x = 0; x < canvas.Width; x++)
        {
            var (r, g, b, _) = canvas.GetPixel(x, y);
            // The reference is packed RGB, three bytes per pixel, stored row by row.
            var o = (y * canvas.Width + x) * 3;
            sum += Math.Abs(r - reference.Rgb[o]) + Math.Abs(g - reference.Rgb[o + 1]) + Math.Abs(b - reference.Rgb[o + 2]);
        }
        // Example: if every pixel is off by 30 in one channel only, the result is 10.
        return sum / (3.0 * canvas.Width * canvas.Height);
    }

    public static (byte R, byte G, byte B) PixelOf((int Width, int Height, byte[] Rgb) image, int x, int y)
    {
        // Pixel (x, y) starts at byte (y * width + x) * 3, the same packing as above.
        var o = (y * image.Width + x) * 3;
        return (image.Rgb[o], image.Rgb[o + 1], image.Rgb[o + 2]);
    }

    public static void Near((byte R, byte G, byte B) expected, (byte R, byte G, byte B, byte A) actual, int tolerance)
    {
        // Alpha is not compared, and a tolerance of 0 demands exact channels.
        Assert.True(Math.Abs(expected.R - actual.R) <= tolerance && Math.Abs(expected.G - actual.G) <= tolerance
            && Math.Abs(expected.B - actual.B) <= tolerance, $"expected {expected}, got {actual}");
    }

    private static (int, int, byte[]) ReadPpm(byte[] data)
    {
        // P6 header: magic, width, height, maxval, each after white space, then one white-space byte.
        var pos = 0;
        string Token()
        {
            while (char.IsWhiteSpace((char)data[pos])) pos++;
            var start = pos;
            while (!char.IsWhiteSpace((char)data[pos])) pos++;
            return Encoding.ASCII.GetString(data, start, pos - start);
        }
        Assert.Equal("P6", Token());
        var w = int.Parse(Token());
        var h = int.Parse(Token());
        // Maxval is read and ignored; the slice below takes one byte per sample.
        Token();
        // Skips the single white-space byte that ends the header.
        pos++;
        return (w, h, data[pos..(pos + w * h * 3)]);
    }

    private static void Run(string program, string workingDirectory, params string[] arguments)
    {
        var start = new ProcessStartInfo(program) { WorkingDirectory = workingDirectory, RedirectStandardError = true, RedirectStandardOutput = true };
        foreach (var argument in arguments) start.ArgumentList.Add(argument);
        using var process = Process.Start(start)!;
        // Standard error is read asynchronously while standard output is drained, so neither pipe
        // can fill up and stall the child before WaitForExit.
        var error = process.StandardError.ReadToEndAsync();
        process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        Assert.True(process.ExitCode == 0, $"{program} failed: {error.Result}");
    }
}
