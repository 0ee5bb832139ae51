/*
 * Drives the math-formula pipeline: LaTeX is parsed into an atom tree, typeset with a font
 * carrying a MATH table, and placed as glyphs and rules. The composed formula is then handed to a
 * drawing routine, a frame, an inline box or a flow document. Font resolves "bundled" to the
 * embedded bytes and any other name to a file. The parse job prints the tree recursively through
 * Print and Parts, and drawing jobs record on a canvas and print only command counts.
 */
using System.Globalization;
using AlnoTo.Layout;
using AlnoTo.Layout.Formel;

// dotnet run --project examples/AlnoTo.Layout.Formel -- JOB INPUT...
// FONT is the path of an OpenType font with a MATH table, or "bundled" for the embedded one.
if (args.Length < 1)
{
    Console.Error.WriteLine("JOB: parse LATEX | bundled [OUT] | check FONT | compose FONT LATEX [SIZE] [display] | typeset FONT LATEX"
        + " | draw FONT LATEX | frame FONT LATEX | inline FONT LATEX | block FONT LATEX");
    return 2;
}
var inv = CultureInfo.InvariantCulture;
switch (args[0])
{
    case "parse":
    {
        // Parsing returns a list even for faulty input and collects the problems in the report.
        var list = LatexMathParser.Parse(args[1], out var report);
        Print(list, "");
        PrintReport(report);
        break;
    }
    case "bundled":
    {
        var bytes = BundledMathFont.Bytes;
        if (bytes is null)
        {
            Console.WriteLine("no bundled font");
            return 1;
        }
        if (args.Length > 1)
            File.WriteAllBytes(args[1], bytes.Value.ToArray());
        // The first four bytes of an OpenType file are its version tag, shown here as ASCII.
        Console.WriteLine($"bundled math font: {bytes.Value.Length} bytes, tag '{System.Text.Encoding.ASCII.GetString(bytes.Value.Span[..4])}'");
        break;
    }
    case "check":
        Console.WriteLine(MathFormula.IsUsableMathFont(Font(args[1])) ? "usable math font" : "no MATH table");
        break;
    case "compose":
    {
        // Size defaults to 11 pt, and a fifth argument "display" switches to display style.
        var size = args.Length > 3 ? double.Parse(args[3], inv) : 11;
        var formula = MathFormula.Compose(args[2], new FormulaOptions(Font(args[1]), size, args.Length > 4 && args[4] == "display"));
        Console.WriteLine($"width {N(formula.Metrics.Width)} height {N(formula.Metrics.Height)} depth {N(formula.Metrics.Depth)} pt; {formula.Placement.Glyphs.Count} glyphs, {formula.Placement.Rules.Count} rules");
        PrintReport(formula.Report);
        break;
    }
    case "typeset":
    {
        var font = MathFont.Load(Font(args[1]));
        // The lower-level path: parse, typeset in display style at 11 pt, then Place turns the box
        // tree into positioned glyphs and rules. The parse report is discarded.
        var box = MathTypesetter.Typeset(LatexMathParser.Parse(args[2], out _), MathStyle.Display, font, 11);
        var placement = box.Place();
        Console.WriteLine($"box {N(box.Width)} x {N(box.Height)} + {N(box.Depth)} pt");
        foreach (var g in placement.Glyphs)
            Console.WriteLine($"  glyph {g.GlyphId} at ({N(g.X)}, {N(g.Baseline)}) {N(g.SizePt)} pt");
        foreach (var r in placement.Rules)
            Console.WriteLine($"  rule at ({N(r.X)}, {N(r.Bottom)}) {N(r.Width)} x {N(r.Height)}");
        break;
    }
    case "draw":
    {
        var canvas = new AufzeichnendeZeichenflaeche();
        // The formula is drawn at x 72, y 700 with the default size of FormulaOptions.
        FormelZeichnung.Zeichne(canvas, MathFormula.Compose(args[2], new FormulaOptions(Font(args[1]))), 72, 700);
        PrintCommands(canvas);
        break;
    }
    case "frame":
    {
        // The frame is fixed at 200 wide with a height of 0 and centred, then laid out inside a
        // 500 × 500 area.
        var frame = new FormulaFrame(args[2], new FormulaOptions(Font(args[1]))) { Alignment = TextAlignment.Center, FrameSize = new Size(200, 0) };
        var result = frame.Layout(new Size(500, 500));
        Console.WriteLine($"placed {N(result.PlacedSize.Width)} x {N(result.PlacedSize.Height)}, rest: {(result.Remainder is null ? "none" : "yes")}");
        var canvas = new AufzeichnendeZeichenflaeche();
        frame.Draw(canvas, 72, 700);
        PrintCommands(canvas);
        break;
    }
    case "inline":
    {
        // An inline box measures the formula by width, ascent and descent.
        var box = new FormulaInlineBox(MathFormula.Compose(args[2], new FormulaOptions(Font(args[1]))));
        Console.WriteLine($"inline box: width {N(box.Width)} ascent {N(box.Ascent)} descent {N(box.Descent)}");
        var canvas = new AufzeichnendeZeichenflaeche();
        box.Draw(canvas, 72, 700);
        PrintCommands(canvas);
        break;
    }
    case "block":
    {
        // A new A4 flow document receives the formula as a centred block, and the job reports how
        // many content items it exports.
        var doc = new FlowDocument(PageSize.A4).Formula(args[2], new FormulaOptions(Font(args[1])), TextAlignment.Center);
        Console.WriteLine($"formula block appended; {doc.ExportContent().Count} content items");
        break;
    }
    default:
        Console.Error.WriteLine("unknown job " + args[0]);
        return 2;
}
return 0;

// When the bundled font is missing, the null-coalescing throw ends the job with
// InvalidOperationException.
ReadOnlyMemory<byte> Font(string name) =>
    name == "bundled" ? BundledMathFont.Bytes ?? throw new InvalidOperationException("no bundled font") : File.ReadAllBytes(name);

string N(double v) => v.ToString("0.###", inv);

void Print(MathList list, string indent)
{
    foreach (var atom in list.Atoms)
    {
        // Nucleus kinds with codepoints print them as U+XXXX. Any other kind falls back to its
        // type name without "Nucleus", lowercased, so FractionNucleus prints as "fraction".
        var nucleus = atom.Nucleus switch
        {
            SymbolNucleus s => $"symbol U+{s.Codepoint:X4}",
            LargeOperatorNucleus o => $"operator U+{o.Codepoint:X4}",
            AccentNucleus a => $"accent U+{a.AccentCodepoint:X4}",
            DelimitedNucleus d => $"delimited U+{d.OpenCodepoint:X4} U+{d.CloseCodepoint:X4}",
            MatrixNucleus m => $"matrix {m.Rows.Count}x{m.ColumnCount} {m.Alignment}",
            var n => n.GetType().Name.Replace("Nucleus", "").ToLowerInvariant()
        };
        Console.WriteLine($"{indent}{atom.Type} {nucleus}");
        // Each child list is labelled and printed four spaces deeper than its parent.
        foreach (var (label, sub) in Parts(atom))
        {
            Console.WriteLine($"{indent}  {label}:");
            Print(sub, indent + "    ");
        }
    }
}

// Yields the child lists of an atom in a fixed order: nucleus parts first, then superscript and
// subscript for every kind. Matrix cells come row by row, for example "cell 1,0" after "cell 0,2"
// in a three-column matrix.
IEnumerable<(string, MathList)> Parts(MathAtom atom)
{
    switch (atom.Nucleus)
    {
        case ListNucleus l: yield return ("group", l.List); break;
        case FractionNucleus f: yield return ("numerator", f.Numerator); yield return ("denominator", f.Denominator); break;
        case RadicalNucleus r:
            // The root degree and operator limits are optional and yield nothing when null.
            if (r.Degree is not null) yield return ("degree", r.Degree);
            yield return ("radicand", r.Radicand);
            break;
        case DelimitedNucleus d: yield return ("content", d.Content); break;
        case LargeOperatorNucleus o:
            if (o.LowerLimit is not null) yield return ("lower", o.LowerLimit);
            if (o.UpperLimit is not null) yield return ("upper", o.UpperLimit);
            break;
        case AccentNucleus a: yield return ("base", a.Base); break;
        case BarNucleus b: yield return (b.Over ? "overline" : "underline", b.Base); break;
        case MatrixNucleus m:
            for (var r = 0; r < m.Rows.Count; r++)
                for (var c = 0; c < m.Rows[r].Count; c++)
                    yield return ($"cell {r},{c}", m.Rows[r][c]);
            break;
    }
    if (atom.Superscript is not null) yield return ("superscript", atom.Superscript);
    if (atom.Subscript is not null) yield return ("subscript", atom.Subscript);
}

void PrintReport(FormulaReport report)
{
    // Prints "complete", or else the issue count followed by one line per issue with its code and
    // position.
    Console.WriteLine(report.IsComplete ? "complete" : $"{report.Issues.Count} issue(s):");
    foreach (var issue in report.Issues)
        Console.WriteLine($"  {issue.Code} at {issue.Position}: {issue.Detail}");
}

void PrintCommands(AufzeichnendeZeichenflaeche canvas)
{
    var commands = canvas.Szene.Befehle;
    Console.WriteLine($"{commands.Count} drawing commands: " + string.Join(", ", commands.GroupBy(b => b.Befehl).Select(g => $"{g.Key} x{g.Count()}")));
}
