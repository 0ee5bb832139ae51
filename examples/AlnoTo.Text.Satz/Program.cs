// Runs the jobs of AlnoTo.Text.Satz on a font file and a text named on the command line:
//   shape FONT TEXT             FontShaping.Shape (bidi, script shapers, GSUB, kerning/GPOS)
//   visual FONT TEXT [rtl]      TextShaper.ShapeVisual, optionally with a right-to-left base
//   direction TEXT              TextShaper.ResolveParagraphBaseDirection
//   gsub FONT TAGS GID...       GsubFunktionen.ApplyGsubFeatures (TAGS comma separated)
//   arabic|devanagari|thai FONT TEXT   the script shaper alone, without bidi and itemization
//   joining TEXT                the Arabic joining forms the Arabic shaper picks glyphs by
//   reorder LEVELS              TextShaper.ReorderRuns (UAX 9 L2) on comma separated run levels
using AlnoTo.Fonts;
using AlnoTo.Text.Satz;
using FontShaping2;

if (args.Length < 2)
{
    Console.Error.WriteLine("usage: shape|visual|arabic|devanagari|thai FONT TEXT | direction|joining TEXT | reorder LEVELS | gsub FONT TAGS GID...");
    return 2;
}

static int[] Codepoints(string text) => text.EnumerateRunes().Select(r => r.Value).ToArray();
static TrueTypeFont Font(string path) => TrueTypeFont.Parse(File.ReadAllBytes(path));
static void Print(IEnumerable<ShapedGlyph> glyphs)
{
    foreach (ShapedGlyph g in glyphs)
        Console.WriteLine($"glyph {g.Glyph} advance {g.XAdvance} offset ({g.XOffset},{g.YOffset}) cluster {g.Cluster}");
}

switch (args[0])
{
    case "shape":
        foreach (ShapedGlyphInfo g in FontShaping.Shape(Font(args[1]), args[2]))
            Console.WriteLine($"glyph {g.GlyphId} advance {g.XAdvance} offset ({g.XOffset},{g.YOffset}) cluster {g.Cluster}");
        break;
    case "visual":
        Print(TextShaper.ShapeVisual(Codepoints(args[2]), Font(args[1]), args.Length > 3 && args[3] == "rtl"));
        break;
    case "direction":
        Console.WriteLine(TextShaper.ResolveParagraphBaseDirection(Codepoints(args[1])) == TextShaper.RightToLeftBase ? "rtl" : "ltr");
        break;
    case "gsub":
        TrueTypeFont font = Font(args[1]);
        List<int> gids = args.Skip(3).Select(int.Parse).ToList();
        Console.WriteLine("has GSUB: " + GsubFunktionen.HasGsub(font));
        Console.WriteLine(string.Join(" ", GsubFunktionen.ApplyGsubFeatures(font, gids, args[2].Split(','))));
        break;
    case "arabic":
        Print(ArabicShaper.Create(Font(args[1])).ShapeGlyphs(Codepoints(args[2])));
        break;
    case "devanagari":
        Print(DevanagariShaper.Create(Font(args[1])).ShapeGlyphs(Codepoints(args[2])));
        break;
    case "thai":
        Print(ThaiShaper.ForFont(Font(args[1])).Shape(Codepoints(args[2])));
        break;
    case "joining":
        Console.WriteLine(string.Join(" ", ArabicJoiner.Join(Codepoints(args[1]))));
        break;
    case "reorder":
        Console.WriteLine(string.Join(" ", TextShaper.ReorderRuns(args[1].Split(',').Select(int.Parse).ToArray())));
        break;
    default:
        Console.Error.WriteLine("unknown job " + args[0]);
        return 2;
}
return 0;
