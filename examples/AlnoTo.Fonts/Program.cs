/*
 * A command-line driver for AlnoTo.Fonts. The first argument picks a job, and that job runs on the
 * files and values that follow, writing to standard output or to an output file. Most jobs read
 * the input bytes and pass them to one library entry point. The raster and type1 jobs chain
 * several steps instead: PFB unpacking, Type 1 parsing, contour drawing and, for raster, filling
 * and an ASCII shade map. Numbers are parsed and formatted with the invariant culture. Too few
 * arguments or an unknown job return 2, success returns 0, and exceptions are not caught here, so
 * they end the program.
 */
using System.Globalization;
using System.Text;
using AlnoTo.Fonts;

// dotnet run --project examples/AlnoTo.Fonts -- JOB INPUT...
if (args.Length < 2)
{
    Console.Error.WriteLine("JOB: detect FONT | parse FONT | subset FONT TEXT OUT | raster FONT CHAR PIXELS | convert FONT ttf|otf|woff|woff2|pfb|pfa OUT"
        + " | check FONT | dfont OUT FONT... | afm AFM | std14 NAME TEXT SIZE | type1 PFB | bitmapfont FILE | math FONT");
    return 2;
}
// With the invariant culture, "12.5" always means twelve and a half, whatever the machine's
// locale.
var inv = CultureInfo.InvariantCulture;
switch (args[0])
{
    case "detect":
        // Detect returns null for an unrecognised format, and the fallback word is printed in that
        // case.
        Console.WriteLine(FontConverter.Detect(File.ReadAllBytes(args[1]))?.ToString() ?? "unbekannt");
        break;
    case "parse":
    {
        var font = TrueTypeFont.Parse(File.ReadAllBytes(args[1]));
        Console.WriteLine($"{font.PostScriptName}: {font.GlyphCount} glyphs, {font.UnitsPerEm} units/em, ascent {font.Ascent}, descent {font.Descent}");
        // Without a third argument, a fixed sample text is measured.
        var text = args.Length > 2 ? args[2] : "AVAToffice";
        // MeasureText gives the width of the text set at 12 pt. The kerning value is looked up
        // between the glyph ids that the font maps A and V to.
        Console.WriteLine($"'{text}' at 12 pt: {font.MeasureText(text, 12).ToString("0.###", inv)} pt; kern(A,V) = {font.Kerning(font.GidForCodepoint('A'), font.GidForCodepoint('V'))}");
        break;
    }
    case "subset":
    {
        var font = TrueTypeFont.Parse(File.ReadAllBytes(args[1]));
        // The glyph ids of the characters in TEXT decide which glyphs the subset keeps. The
        // printed sizes compare the written subset with the original font bytes.
        var result = TrueTypeSubsetter.SubsetWithMap(font, font.GlyphIdsForText(args[2]));
        File.WriteAllBytes(args[3], result.Bytes);
        Console.WriteLine($"{args[3]}: {result.Bytes.Length} bytes (from {font.Bytes.Length})");
        break;
    }
    case "raster":
    {
        // A TrueType/OpenType font goes through GlyphRasterizer.Rasterize, a Type 1 program (.pfb)
        // through its charstrings and GlyphRasterizer.Fill.
        var data = File.ReadAllBytes(args[1]);
        // Only the first code point of CHAR is used. ConvertToUtf32 joins a surrogate pair into
        // one code point, so characters outside the Basic Multilingual Plane work too.
        var ch = char.ConvertToUtf32(args[2], 0);
        var pixels = double.Parse(args[3], inv);
        GlyphBitmap bitmap;
        if (Type1FontConverter.IsPfb(data))
        {
            // FromPfb unpacks the PFB into the program bytes and two lengths. TryParse needs all
            // three and returns null when it cannot read the program.
            var (program, l1, l2, _) = Type1FontConverter.FromPfb(data);
            var type1 = Type1FontProgram.TryParse(program, l1, l2) ?? throw new InvalidDataException("Kein lesbares Type-1-Programm.");
            // A glyph name is taken only when the code point lies inside the encoding array, the
            // entry there is not null and the program has that glyph. Otherwise an exception ends
            // the job.
            var name = ch < type1.Encoding.Length && type1.Encoding[ch] is { } n && type1.HasGlyph(n) ? n
                : throw new InvalidDataException("Zeichen nicht kodiert.");
            var sink = new GlyphContourSink();
            type1.DrawGlyph(name, sink);
            // Glyph units become pixels through the first font matrix entry. For example, with
            // 0.001 and 20 pixels the scale is 0.02, so the point (500, 700) becomes (10, -14).
            var scale = pixels * type1.FontMatrix[0];
            // Y is negated so that it grows downward, as bitmap rows do.
            var contours = sink.Contours.Select(c => c.Select(p => (X: p.X * scale, Y: -p.Y * scale)).ToArray()).ToList();
            // The bitmap box is the floor of the smallest and the ceiling of the largest
            // coordinates: x from 0.4 to 9.6 gives left 0 and width 10. Min and Max throw when the
            // glyph has no points at all.
            int left = (int)Math.Floor(contours.SelectMany(c => c).Min(p => p.X)), top = (int)Math.Floor(contours.SelectMany(c => c).Min(p => p.Y));
            int width = (int)Math.Ceiling(contours.SelectMany(c => c).Max(p => p.X)) - left, height = (int)Math.Ceiling(contours.SelectMany(c => c).Max(p => p.Y)) - top;
            // Top is passed negated, so a box starting at y = -14 reports top 14.
            bitmap = new GlyphBitmap(width, height, GlyphRasterizer.Fill(contours, width, height, left, top), left, -top);
        }
        else
        {
            // Any data that is not PFB is handed to the TrueType parser.
            var font = TrueTypeFont.Parse(data);
            bitmap = GlyphRasterizer.Rasterize(font, font.GidForCodepoint(ch), pixels);
        }
        Console.WriteLine($"{bitmap.Width}x{bitmap.Height}, left {bitmap.Left}, top {bitmap.Top}");
        for (var y = 0; y < bitmap.Height; y++)
        {
            var row = new StringBuilder();
            for (var x = 0; x < bitmap.Width; x++)
                row.Append(" .:-=+*#%@"[bitmap.At(x, y) * 9 / 255]);
            Console.WriteLine(row);
        }
        break;
    }
    case "convert":
    {
        // The format name matches FontFormat case-insensitively, so "WOFF2" and "woff2" both work.
        var target = Enum.Parse<FontFormat>(args[2], ignoreCase: true);
        var output = FontConverter.Convert(File.ReadAllBytes(args[1]), target);
        File.WriteAllBytes(args[3], output);
        Console.WriteLine($"{args[3]}: {output.Length} bytes, {FontConverter.Detect(output)}");
        break;
    }
    case "check":
    {
        var result = FontStructureChecker.Check(File.ReadAllBytes(args[1]));
        Console.WriteLine($"ok {result.Ok}, severity {result.Severity} {result.Error}");
        foreach (var f in result.Findings)
            Console.WriteLine($"  {f.Severity} {f.Code}: {f.Message}");
        break;
    }
    case "dfont":
    {
        // OUT comes first and every argument after it is a font. The written collection is read
        // back so that its resource count can be printed.
        var dfont = DfontWriter.Write(args.Skip(2).Select(File.ReadAllBytes).ToList());
        File.WriteAllBytes(args[1], dfont);
        Console.WriteLine($"{args[1]}: {dfont.Length} bytes, {DfontReader.ReadFonts(dfont).Count} sfnt resources");
        break;
    }
    case "afm":
    {
        var afm = AfmReader.Read(File.ReadAllBytes(args[1]));
        Console.WriteLine($"{afm.FontName}: {afm.CharMetrics.Count} glyphs, {afm.KernPairs.Count} kern pairs, ascender {afm.Ascender}, descender {afm.Descender}");
        break;
    }
    case "std14":
    {
        // An unknown name throws, and with no catch here, the program ends.
        if (!Standard14Fonts.TryResolve(args[1], out var font))
            throw new ArgumentException("Keine Standardschrift: " + args[1]);
        var size = double.Parse(args[3], inv);
        Console.WriteLine($"{Standard14Fonts.BaseFontName(font)} ({Standard14Fonts.ResourceName(font)}): '{args[2]}' at {size} = {Standard14Fonts.Measure(font, args[2], size).ToString("0.###", inv)}; ascent {Standard14Fonts.Ascent(font)}, descent {Standard14Fonts.Descent(font)}");
        break;
    }
    case "type1":
    {
        // The type1 job expects a PFB file and draws only the glyph named "A".
        var (program, l1, l2, _) = Type1FontConverter.FromPfb(File.ReadAllBytes(args[1]));
        var type1 = Type1FontProgram.TryParse(program, l1, l2) ?? throw new InvalidDataException("Kein lesbares Type-1-Programm.");
        var sink = new GlyphPathSink();
        var advance = type1.DrawGlyph("A", sink);
        Console.WriteLine($"A: advance {advance}, {sink.Path.Contours.Count} contours, bounds {sink.Path.Bounds()}");
        break;
    }
    case "bitmapfont":
    {
        var font = BitmapFont.Parse(File.ReadAllBytes(args[1]));
        Console.WriteLine($"{font.Name}: {font.Glyphs.Count} glyphs, {font.PixelSize} px, ascent {font.Ascent}, descent {font.Descent}");
        break;
    }
    case "math":
    {
        var font = TrueTypeFont.Parse(File.ReadAllBytes(args[1]));
        // TryRead returning true is what makes the null-forgiving access to math acceptable.
        Console.WriteLine(MathTable.TryRead(font, out var math) ? $"MATH: axis height {math!.Constants.AxisHeight.Value}" : "kein MATH");
        break;
    }
    default:
        Console.Error.WriteLine("Unbekannter Job " + args[0]);
        return 2;
}
return 0;
