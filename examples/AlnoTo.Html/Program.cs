/*
 * A command-line driver for AlnoTo.Html and its CSS support. The first argument names a job. File
 * jobs read args[1] through Read and, where they need a tree, parse it with Parse under the
 * default HTML limits. They then pick elements by tag with Elements and print nodes, rules,
 * cascades, translations or findings. The length, angle, color, easing and media jobs parse
 * args[1] itself. Print and Declaration format the output, and too few arguments or an unknown job
 * go to standard error with exit code 2.
 */
using System.Globalization;
using AlnoTo.Html;
using AlnoTo.Html.Css;

// Runs one job of AlnoTo.Html on a file (or, for the value parsers, on the text given).
// dotnet run --project examples/AlnoTo.Html -- JOB INPUT...
if (args.Length < 2)
{
    Console.Error.WriteLine("jobs: html FILE | css FILE [MEDIA [WIDTHPX]] | cascade FILE | length TEXT | angle TEXT |");
    Console.Error.WriteLine("      color TEXT | easing TEXT | media QUERY [MEDIA [WIDTHPX]] | embed FILE | fragment FILE |");
    Console.Error.WriteLine("      mathml FILE | svg FILE | findings FILE");
    return 2;
}

string job = args[0];
string Read() => File.ReadAllText(args[1]);
// When no collector is passed, a fresh one is created and its findings are dropped. The findings
// job passes its own collector so it can read them afterwards.
HtmlNode Parse(HtmlFindingCollector? findings = null) => HtmlParser.Parse(Read(), HtmlLimits.Default, findings ?? new HtmlFindingCollector());
// Matching uses exact, case-sensitive string equality on the parsed element name.
IEnumerable<HtmlNode> Elements(HtmlNode root, string name) => root.Descendants().Where(n => n.Kind == HtmlNodeKind.Element && n.Name == name);

switch (job)
{
    case "html":
        Print(Parse(), 0);
        break;
    case "css":
    {
        // MEDIA and WIDTHPX are optional; when either is missing, null goes to the parser. The
        // width is parsed invariantly.
        double? width = args.Length > 3 ? double.Parse(args[3], CultureInfo.InvariantCulture) : null;
        CssStylesheet sheet = CssParser.Parse(Read(), CssLimits.Default, args.Length > 2 ? args[2] : null, width);
        foreach (CssRule rule in sheet.Rules)
        {
            // Each rule is shown with its order number and selector specificity, followed by its
            // declarations joined with semicolons.
            Console.WriteLine($"rule {rule.Order} specificity {rule.Selector.Specificity}: "
                + string.Join("; ", rule.Declarations.Select(Declaration)));
        }
        foreach (CssKeyframesRule keyframes in sheet.Keyframes.Values)
        {
            Console.WriteLine($"@keyframes {keyframes.Name}: "
                + string.Join(" | ", keyframes.Keyframes.Select(k => k.Offset.ToString(CultureInfo.InvariantCulture) + " " + string.Join("; ", k.Declarations.Select(Declaration)))));
        }
        // Whatever the sheet recorded as unsupported is listed after the rules.
        foreach (string selector in sheet.UnsupportedSelectors) Console.WriteLine("unsupported selector: " + selector);
        foreach (string media in sheet.UnsupportedMediaQueries) Console.WriteLine("unsupported at-rule: " + media);
        break;
    }
    case "cascade":
    {
        HtmlNode root = Parse();
        // The text of every style element is joined with newlines into one sheet, which is
        // evaluated for screen media at width 800.
        string css = string.Join("\n", Elements(root, "style").Select(s => s.CollectTextRaw()));
        CssStylesheet sheet = CssParser.Parse(css, CssLimits.Default, "screen", 800);
        foreach (HtmlNode element in root.Descendants().Where(n => n.Kind == HtmlNodeKind.Element))
        {
            CssCascade cascade = sheet.CascadeFor(element);
            // Elements with an empty cascade print nothing. For the rest, the important
            // declarations are appended only when there are any.
            if (!cascade.IsEmpty)
            {
                Console.WriteLine($"{element.ElementPath()}: {string.Join("; ", cascade.Normal.Select(Declaration))}"
                    + (cascade.Important.Count > 0 ? " | important: " + string.Join("; ", cascade.Important.Select(Declaration)) : ""));
            }
        }
        break;
    }
    case "length":
    {
        // The five context numbers are fixed for this job, so a given input always yields the same
        // point value.
        var context = new CssLengthContext(12, 12, 400, 600, 800);
        Console.WriteLine(CssLength.TryParse(args[1], in context, out double points) ? $"{points.ToString(CultureInfo.InvariantCulture)} pt" : "invalid length");
        break;
    }
    case "angle":
        Console.WriteLine(CssAngle.TryParse(args[1], out double radians) ? $"{radians.ToString(CultureInfo.InvariantCulture)} rad" : "invalid angle");
        break;
    case "color":
        Console.WriteLine(CssColorSpaces.TryParse(args[1], out CssColor color) ? color.ToString() : "invalid colour");
        break;
    case "easing":
        if (!CssEasing.TryParse(args[1], out CssEasing easing))
        {
            Console.WriteLine("invalid easing");
            break;
        }
        // The easing is sampled at five evenly spaced inputs from 0 to 1, and each output is
        // printed with up to four decimals.
        foreach (double t in new[] { 0, 0.25, 0.5, 0.75, 1 })
        {
            Console.WriteLine($"{t.ToString(CultureInfo.InvariantCulture)} -> {easing.Evaluate(t).ToString("0.####", CultureInfo.InvariantCulture)}");
        }
        break;
    case "media":
        // Without MEDIA, the query is evaluated for screen; without WIDTHPX, the width is null.
        Console.WriteLine(CssMediaQuery.Evaluate(args[1], args.Length > 2 ? args[2] : "screen",
            args.Length > 3 ? double.Parse(args[3], CultureInfo.InvariantCulture) : null));
        break;
    case "embed":
        Console.WriteLine(CssEinbetter.Einbetten(Read()));
        break;
    case "fragment":
        foreach (HtmlFragmentParagraph paragraph in HtmlInlineFragment.Read(Read()))
        {
            // Each run is shown in brackets, with b, i and u appended for bold, italic and
            // underline.
            Console.WriteLine(paragraph.Kind + ": " + string.Join(" ", paragraph.Runs.Select(r =>
                "[" + r.Text + "]" + (r.Bold ? "b" : "") + (r.Italic ? "i" : "") + (r.Underline ? "u" : ""))));
        }
        break;
    case "mathml":
        foreach (HtmlNode math in Elements(Parse(), "math")) Console.WriteLine(MathMlToLatex.Translate(math));
        break;
    case "svg":
        foreach (HtmlNode svg in Elements(Parse(), "svg")) Console.WriteLine(HtmlSvgSerializer.Serialize(svg));
        break;
    case "findings":
    {
        var findings = new HtmlFindingCollector();
        Parse(findings);
        // Findings print with severity, code and how often they occurred. Resources the parse
        // reported as missing print after them.
        foreach (HtmlFinding finding in findings.Findings()) Console.WriteLine($"{finding.Severity} {finding.Code} x{finding.Count}: {finding.Message}");
        foreach (HtmlMissingResource missing in findings.MissingResources) Console.WriteLine($"missing {missing.Kind} {missing.Reference}: {missing.Reason}");
        break;
    }
    default:
        Console.Error.WriteLine("unknown job " + job);
        return 2;
}
return 0;

// Formats a declaration as property: value, adding !important when the flag is set.
static string Declaration(CssDeclaration d) => d.Property + ": " + d.Value + (d.IsImportant ? " !important" : "");

// Prints a node, then recurses into its children one level deeper, indenting by two spaces per
// level.
static void Print(HtmlNode node, int depth)
{
    string indent = new(' ', depth * 2);
    switch (node.Kind)
    {
        case HtmlNodeKind.Element:
            // Attribute values go between quotes as they are, without escaping.
            Console.WriteLine(indent + "<" + node.Name + string.Concat(node.Attributes.Select(a => $" {a.Key}=\"{a.Value}\"")) + ">");
            break;
        case HtmlNodeKind.Text:
            // Text nodes that are empty after trimming print nothing; others print trimmed and
            // quoted.
            if (node.Text.Trim().Length > 0) Console.WriteLine(indent + "\"" + node.Text.Trim() + "\"");
            break;
        case HtmlNodeKind.Comment:
            Console.WriteLine(indent + "<!--" + node.Text + "-->");
            break;
        default:
            // Any kind other than element, text or comment prints as #document.
            Console.WriteLine(indent + "#document");
            break;
    }
    foreach (HtmlNode child in node.Children) Print(child, depth + 1);
}
