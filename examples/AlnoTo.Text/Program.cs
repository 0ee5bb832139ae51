// Runs each job of AlnoTo.Text on a file or text named on the command line.
using System.Text;
using AlnoTo.Text;
using AlnoTo.Text.Hyphenation;
using AlnoTo.Text.Normalisierung;
using AlnoTo.Text.PlainText;

// UTF-8 output lets characters outside the console's default code page print, which matters for
// the jobs that echo text.
Console.OutputEncoding = Encoding.UTF8;
// Every job needs at least one argument after its name.
if (args.Length < 2)
{
    Console.Error.WriteLine("""
        usage: JOB ARGS...
          bidi TEXT | script TEXT | joining TEXT | indic TEXT
          hyphenate LANG TEXT | hyphenate-dic FILE.dic TEXT
          nfc TEXT | nfd TEXT
          detect FILE | convert FILE OUT ENCODING [LINEENDING] | convert-folder DIR OUTDIR ENCODING
          line-endings FILE | find FILE PATTERN | replace FILE PATTERN REPLACEMENT | location FILE INDEX
          large-line FILE LINE | large-search FILE PATTERN
          highlight FILE | bracket FILE INDEX LANGUAGE
          distance A B | similar WORD KNOWN...
        """);
    return 2;
}

// Text is split into Unicode scalar values, so a character such as U+1F600 counts as one code
// point, not two UTF-16 units.
static int[] Cps(string text) => [.. text.EnumerateRunes().Select(r => r.Value)];
// Each code point prints as U+ with at least four hex digits: é in NFD shows as U+0065 U+0301.
static string Hex(string text) => string.Join(" ", Cps(text).Select(c => $"U+{c:X4}"));
// An unknown encoding name throws instead of falling back to a default.
static TextEncodingKind Kind(string name) =>
    TextEncodingConverter.TryParseEncoding(name, out var kind) ? kind : throw new ArgumentException($"unknown encoding {name}");

switch (args[0])
{
    case "bidi":
    {
        // Resolve works on the code point array, so levels and visual order positions refer to
        // code points, not UTF-16 units.
        var result = BidiAlgorithm.Resolve(Cps(args[1]));
        Console.WriteLine($"paragraph level {result.ParagraphLevel}; levels {string.Join(",", result.Levels)}; visual order {string.Join(",", result.VisualOrder)}");
        break;
    }
    case "script":
    {
        var cps = Cps(args[1]);
        // Run start and length also count code points of the same array.
        foreach (var run in ScriptItemizer.Itemize(cps))
            Console.WriteLine($"{run.Start,4} {run.Length,4} {run.Script}");
        break;
    }
    case "joining":
        foreach (var cp in Cps(args[1]))
            Console.WriteLine($"U+{cp:X4} {JoiningTypeTable.Of(cp)}");
        break;
    case "indic":
        foreach (var cp in Cps(args[1]))
            Console.WriteLine($"U+{cp:X4} {IndicCategory.Syllabic(cp)} {IndicCategory.Positional(cp)}");
        break;
    case "hyphenate":
    {
        // A null hyphenator means no patterns exist for the language, which is reported instead of
        // hyphenating.
        var hyphenator = HyphenationResolver.Resolve(new HyphenationSetting(Enabled: true, Language: args[1]));
        Console.WriteLine(hyphenator is null ? $"no patterns for {args[1]}" : hyphenator.HyphenateText(args[2], '-'));
        break;
    }
    case "hyphenate-dic":
        Console.WriteLine(Hyphenator.FromHunspellDic(File.ReadAllBytes(args[1])).HyphenateText(args[2], '-'));
        break;
    case "nfc":
        Console.WriteLine(Hex(Normalform.Nfc(args[1])));
        break;
    case "nfd":
        Console.WriteLine(Hex(Normalform.Nfd(args[1])));
        break;
    case "detect":
    {
        var detection = TextEncodingDetector.Detect(File.ReadAllBytes(args[1]));
        Console.WriteLine(detection);
        break;
    }
    case "convert":
    {
        LineEndingStyle? endings = null;
        // The line ending is optional; a fifth argument that does not parse is ignored and leaves
        // endings null.
        if (args.Length > 4 && LineEndings.TryParse(args[4], out var style)) endings = style;
        var result = TextEncodingConverter.Convert(File.ReadAllBytes(args[1]), new TextConversionOptions(Kind(args[3]), LineEndings: endings));
        // The output is written only when conversion succeeded, but the summary prints either way.
        if (result.Ok) File.WriteAllBytes(args[2], result.Data);
        Console.WriteLine($"ok {result.Ok}, from {result.Source.Kind}, {result.Data.Length} bytes, unchanged {result.Unchanged}, replaced {result.ReplacedCount}, note {result.Note}");
        break;
    }
    case "convert-folder":
    {
        // The folder job takes only the target encoding, with no line-ending option.
        var report = TextEncodingBatch.ConvertFolder(args[1], new TextConversionOptions(Kind(args[3])), targetDirectory: args[2]);
        foreach (var file in report.Files)
            Console.WriteLine($"{file.Path}: {file.Outcome} ({file.Detected})");
        Console.WriteLine($"converted {report.Converted}, unchanged {report.Unchanged}, skipped {report.Skipped}, failed {report.Failed}");
        break;
    }
    case "line-endings":
        Console.WriteLine(LineEndings.Detect(File.ReadAllText(args[1])));
        break;
    case "find":
        foreach (var match in TextSearch.FindAll(File.ReadAllText(args[1]), args[2], TextSearchOptions.Default))
            Console.WriteLine(match);
        break;
    case "replace":
    {
        var result = TextSearch.ReplaceAll(File.ReadAllText(args[1]), args[2], args[3], TextSearchOptions.Default);
        Console.WriteLine($"{result.Count} replaced");
        Console.Write(result.Text);
        break;
    }
    case "location":
        Console.WriteLine(TextLines.LocationOf(File.ReadAllText(args[1]), int.Parse(args[2])));
        break;
    case "large-line":
    {
        // The index is built from the path, and its line count and encoding print before the
        // requested line is fetched through it.
        var index = LargeTextFile.BuildIndex(args[1]);
        Console.WriteLine($"{index.LineCount} lines, {index.Encoding}");
        Console.WriteLine(LargeTextFile.GetLine(index, int.Parse(args[2])));
        break;
    }
    case "large-search":
        // A fresh index is built for each search.
        foreach (var match in LargeTextFile.Search(LargeTextFile.BuildIndex(args[1]), args[2], TextSearchOptions.Default))
            Console.WriteLine(match);
        break;
    case "highlight":
    {
        var text = File.ReadAllText(args[1]);
        // The language follows the file's extension, and an unknown extension throws.
        var language = SyntaxHighlighter.LanguageForExtension(args[1]) ?? throw new ArgumentException("unknown extension");
        foreach (var token in SyntaxHighlighter.Tokenize(text, language))
            Console.WriteLine($"{token.Kind,-12} {text.Substring(token.Index, token.Length)}");
        break;
    }
    case "bracket":
    {
        // The language name matches ignoring case, and a null pair prints "no match".
        var pair = BracketMatcher.FindMatch(File.ReadAllText(args[1]), int.Parse(args[2]), Enum.Parse<SyntaxLanguage>(args[3], ignoreCase: true));
        Console.WriteLine(pair?.ToString() ?? "no match");
        break;
    }
    case "distance":
        Console.WriteLine(TextAbstand.Levenshtein(args[1], args[2]));
        break;
    case "similar":
        // Every argument after the word becomes a known word, and grenze is passed as 2.
        Console.WriteLine(string.Join(", ", TextAbstand.Aehnlichste(args[1], args[2..], grenze: 2)));
        break;
    default:
        Console.Error.WriteLine($"unknown job {args[0]}");
        return 2;
}
return 0;
