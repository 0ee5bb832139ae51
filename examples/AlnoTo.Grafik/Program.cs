/*
 * A command-line driver for the AlnoTo.Grafik parsers. It reads an SVG path, a number list, axial
 * or radial gradient geometry with colour stops, or raw mesh bytes, builds the library object and
 * prints it back in readable form. Numbers enter through Zahlen, which uses SvgNumberScanner, and
 * leave through Liste. Gradient stops pass through Stopps, which also picks the colour space, and
 * are printed by Zeige. No exceptions are caught, so bad input ends the program with the
 * exception.
 */
using System.Globalization;
using AlnoTo.Grafik;

// dotnet run --project examples/AlnoTo.Grafik -- JOB INPUT...
// INPUT is a text or the name of a file holding it (mesh: the raw stream bytes).
if (args.Length < 2)
{
    Console.Error.WriteLine("JOB: path D | numbers TEXT | axial \"X0 Y0 X1 Y1\" STOP... | radial \"X0 Y0 R0 X1 Y1 R1\" STOP... | mesh TYPE FILE [VERTICES_PER_ROW]");
    Console.Error.WriteLine("STOP: \"POSITION C1 [C2 C3 [C4]]\" (1 component gray, 3 RGB, 4 CMYK); mesh data: 8-bit flags, coordinates 0..255 and RGB components");
    return 2;
}
var inv = CultureInfo.InvariantCulture;
// Unlike the formula tool, the file text is used untrimmed.
string Text(string s) => File.Exists(s) ? File.ReadAllText(s) : s;
double[] Zahlen(string s)
{
    var liste = new List<double>();
    var scanner = new SvgNumberScanner(s.AsSpan());
    // Numbers are read until the scanner stops. If text is left over, the job fails instead of
    // keeping what it read, so "1 2 x" throws rather than giving 1 and 2.
    while (scanner.TryReadNumber(out double z))
        liste.Add(z);
    if (!scanner.AtEnd)
        throw new InvalidDataException($"not a number at {scanner.Position}: '{s}'");
    return liste.ToArray();
}
// Formats each value with up to four decimals and no trailing zeros: 0.5 prints as 0.5 and 1/3 as
// 0.3333.
string Liste(IEnumerable<double> werte) => string.Join(" ", werte.Select(w => w.ToString("0.####", inv)));
(Farbraum Raum, List<ColorStop> Stopps) Stopps(IEnumerable<string> texte)
{
    // In each STOP text, the first number is the position and the rest are colour components. An
    // empty STOP makes z[0] throw.
    var stopps = texte.Select(t => Zahlen(t)).Select(z => new ColorStop(z[0], z[1..])).ToList();
    // Only the first stop decides the space: 1 component means grey, 4 means CMYK, and any other
    // count, including 2, means RGB. With no STOP at all, stopps[0] throws.
    Farbraum raum = stopps[0].Components.Count switch { 1 => Farbraum.Grau, 4 => Farbraum.Cmyk, _ => Farbraum.Rgb };
    return (raum, stopps);
}
void Zeige(Farbraum raum, IReadOnlyList<ColorStop> stopps, bool anfang, bool ende)
{
    // The Farbraum is converted to GeraeteFarbraum here only to print its name.
    Console.WriteLine($"colour space {((GeraeteFarbraum)raum).Name}, extend {anfang}/{ende}");
    foreach (var stopp in stopps)
        Console.WriteLine($"  stop {stopp.Position.ToString("0.####", inv)}: {Liste(stopp.Components)}");
}

switch (args[0])
{
    case "path":
        foreach (var s in SvgPathParser.Parse(Text(args[1]), 100_000))
            Console.WriteLine(s.Kind switch
            {
                SvgSegmentKind.CurveTo => $"CurveTo {Liste([s.X1, s.Y1, s.X2, s.Y2, s.X, s.Y])}",
                SvgSegmentKind.Close => "Close",
                _ => $"{s.Kind} {Liste([s.X, s.Y])}",
            });
        break;
    case "numbers":
        Console.WriteLine(Liste(Zahlen(Text(args[1]))));
        break;
    case "axial":
    {
        var g = Zahlen(Text(args[1]));
        var (raum, stopps) = Stopps(args[2..]);
        // The geometry text must hold at least four numbers; fewer make g[3] throw.
        var v = Verlauf.Achse(g[0], g[1], g[2], g[3], raum, stopps);
        Console.WriteLine($"axial ({Liste([v.X0, v.Y0])}) -> ({Liste([v.X1, v.Y1])})");
        Zeige(v.Farbraum, v.Stopps, v.ErweiterungAnfang, v.ErweiterungEnde);
        break;
    }
    case "radial":
    {
        var g = Zahlen(Text(args[1]));
        var (raum, stopps) = Stopps(args[2..]);
        // Radial geometry needs six numbers: the start centre and radius, then the end centre and
        // radius.
        var v = Verlauf.Kreis(g[0], g[1], g[2], g[3], g[4], g[5], raum, stopps);
        Console.WriteLine($"radial ({Liste([v.X0, v.Y0])}) r {Liste([v.R0])} -> ({Liste([v.X1, v.Y1])}) r {Liste([v.R1])}");
        Zeige(v.Farbraum, v.Stopps, v.ErweiterungAnfang, v.ErweiterungEnde);
        break;
    }
    case "mesh":
    {
        int typ = int.Parse(args[1], inv);
        int? jeZeile = args.Length > 3 ? int.Parse(args[3], inv) : null;
        // The decode ranges follow the usage note: 0..255 for both coordinates and 0..1 for each
        // of the three RGB components. VERTICES_PER_ROW is passed only when it is given.
        var v = Verlauf.Gitter(typ, Farbraum.Rgb, 8, 8, 8, [0, 255, 0, 255, 0, 1, 0, 1, 0, 1], jeZeile, File.ReadAllBytes(args[2]));
        // Each component is scaled to a byte with Math.Round, which rounds halves to even: 0.5
        // gives 127.5 and then 128.
        var dreiecke = GitterZerlegung.Dreiecke(v, k => ((byte)Math.Round(k[0] * 255), (byte)Math.Round(k[1] * 255), (byte)Math.Round(k[2] * 255)));
        Console.WriteLine($"{dreiecke.Count} triangles");
        // Only the first 20 triangles are printed, each vertex as its position and hex colour,
        // with an ellipsis after them when there are more.
        foreach (var d in dreiecke.Take(20))
            Console.WriteLine(string.Join("  ", new[] { d.A, d.B, d.C }.Select(p => $"({Liste([p.X, p.Y])}) #{p.R:x2}{p.G:x2}{p.B:x2}")));
        if (dreiecke.Count > 20)
            Console.WriteLine("...");
        break;
    }
    default:
        Console.Error.WriteLine("Unknown job: " + args[0]);
        return 2;
}
return 0;
