/*
 * Encodes TEXT once in a named symbology, then measures, lays out, draws, rasterises or captions
 * the encoded symbol. The symbology name is parsed before the job switch, so an unknown name fails
 * for every job. Any exception is caught and printed as its type name and message with exit code
 * 1. Drawing jobs record on a canvas, and PrintCommands summarises those commands instead of
 * rendering them.
 */
using AlnoTo.Barcode;
using AlnoTo.Layout;
using AlnoTo.Layout.Barcode;

// Runs the jobs of AlnoTo.Layout.Barcode on a symbology name and a text given on the command line:
//   layout NAME TEXT [MODULE_MM]      module size, symbol and total size and quiet zone in points
//   frame NAME TEXT WIDTH HEIGHT      the barcode as a layout frame: laid out in WIDTH x HEIGHT points, then drawn
//   draw NAME TEXT [swiss|round|square|circle|caption]...   draw on a recording canvas, list the commands
//   png NAME TEXT OUT.png [DPI] [caption]                    write a PNG raster
//   caption NAME TEXT                 the human-readable caption of a linear symbol
if (args.Length < 3)
{
    Console.Error.WriteLine("usage: layout NAME TEXT [MODULE_MM] | frame NAME TEXT W H | draw NAME TEXT [OPTION...] | png NAME TEXT OUT.png [DPI] [caption] | caption NAME TEXT");
    return 2;
}

try
{
    // Parse returns null for an unknown name, which is turned into an ArgumentException here.
    var source = BarcodeSource.Create(
        BarcodeSymbologyNames.Parse(args[1]) ?? throw new ArgumentException($"unknown symbology '{args[1]}'"), args[2]);
    // A module size of 0.5 applies to every job, and only layout can override it from the command
    // line.
    var options = new BarcodeRenderOptions { ModuleSize = 0.5 };
    switch (args[0])
    {
        case "layout":
        {
            // Invariant culture makes "0.33" parse the same way under every locale.
            if (args.Length > 3) { options.ModuleSize = double.Parse(args[3], System.Globalization.CultureInfo.InvariantCulture); }
            var layout = BarcodeLayout.Compute(source.Encode(), options);
            Console.WriteLine($"modules {layout.ModulesAcross} x {layout.ModulesDown}, module {layout.ModuleSize:0.###} pt, quiet zone {layout.QuietZoneModules} modules = {layout.QuietZoneSize:0.###} pt");
            Console.WriteLine($"symbol {layout.SymbolWidth:0.###} x {layout.SymbolHeight:0.###} pt, total {layout.TotalWidth:0.###} x {layout.TotalHeight:0.###} pt");
            break;
        }
        case "frame":
        {
            var frame = new BarcodeFrame(source, options);
            var available = new Size(double.Parse(args[3], System.Globalization.CultureInfo.InvariantCulture),
                double.Parse(args[4], System.Globalization.CultureInfo.InvariantCulture));
            // A non-null remainder is reported as the whole barcode left over, and nothing is then
            // drawn.
            var result = frame.Layout(available);
            Console.WriteLine($"natural size {frame.NaturalSize.Width:0.###} x {frame.NaturalSize.Height:0.###} pt");
            Console.WriteLine($"placed {result.PlacedSize.Width:0.###} x {result.PlacedSize.Height:0.###} pt, remainder: {(result.Remainder is null ? "none" : "the whole barcode")}");
            if (result.Remainder is null)
            {
                var canvas = new AufzeichnendeZeichenflaeche();
                // The position is set on the frame itself, so Draw gets zero offsets and still
                // places the symbol at 20, 20.
                frame.X = 20;
                frame.Y = 20;
                frame.Draw(canvas, 0, 0);
                PrintCommands(canvas);
            }
            break;
        }
        case "draw":
        {
            // Options apply in command-line order. "swiss" replaces the whole options object, so
            // "round swiss" loses the round modules while "swiss round" keeps them.
            foreach (var option in args.Skip(3))
            {
                switch (option)
                {
                    case "swiss": options = BarcodeRenderOptions.SwissQrBill(); break;
                    case "round": options.ModuleShape = BarcodeModuleShape.Round; break;
                    case "square": options.CenterShape = BarcodeCenterShape.Square; break;
                    case "circle": options.CenterShape = BarcodeCenterShape.Circle; break;
                    // Symbols that supply their own caption use it. When CreateCaption returns
                    // null, the raw text becomes the caption.
                    case "caption": options.Caption = source.CreateCaption() ?? new BarcodeCaption(args[2]); break;
                    default: throw new ArgumentException($"unknown option '{option}'");
                }
            }
            var canvas = new AufzeichnendeZeichenflaeche();
            var placed = BarcodeZeichner.Zeichne(canvas, source.Encode(), options, 20, 20);
            Console.WriteLine($"placed: module {placed.ModuleSize:0.###} pt, {placed.Width:0.###} x {placed.Height:0.###} pt, quiet zone {placed.HasQuietZone}, contrast {placed.Contrast:0.###}, questionable {placed.IsQuestionable}");
            PrintCommands(canvas);
            break;
        }
        case "png":
        {
            // Without a DPI argument the raster is written at 300 DPI.
            var dpi = args.Length > 4 ? double.Parse(args[4], System.Globalization.CultureInfo.InvariantCulture) : 300;
            if (args.Length > 5 && args[5] == "caption")
            {
                options.Caption = source.CreateCaption() ?? new BarcodeCaption(args[2]);
            }
            var png = BarcodePngWriter.Write(source.Encode(), options, dpi);
            File.WriteAllBytes(args[3], png);
            Console.WriteLine($"written {args[3]} ({png.Length} bytes)");
            break;
        }
        case "caption":
        {
            var caption = source.CreateCaption();
            if (caption is null)
            {
                Console.WriteLine("no caption: not a linear symbol");
                // A null caption is reported as a non-linear symbol with exit code 1 rather than
                // as a usage error.
                return 1;
            }
            Console.WriteLine($"text '{caption.Text}', placement {caption.Placement}");
            // Segments may be null, in which case no segment lines are printed.
            foreach (var segment in caption.Segments ?? [])
            {
                Console.WriteLine($"  '{segment.Text}' centred on module {segment.CenterModule}");
            }
            break;
        }
        default:
            Console.Error.WriteLine($"unknown job '{args[0]}'");
            return 2;
    }
    return 0;
}
catch (Exception e)
{
    Console.Error.WriteLine($"{e.GetType().Name}: {e.Message}");
    return 1;
}

// Prints the command total and a per-name count, for example "FillRect x40, DrawText x1". It then
// lists each DrawText with its text and its second and third arguments as the position.
static void PrintCommands(AufzeichnendeZeichenflaeche canvas)
{
    var commands = canvas.Szene.Befehle;
    Console.WriteLine($"{commands.Count} drawing commands: " +
        string.Join(", ", commands.GroupBy(c => c.Befehl).Select(g => $"{g.Key} x{g.Count()}")));
    foreach (var text in commands.Where(c => c.Befehl == "DrawText"))
    {
        Console.WriteLine($"  text '{text.Argumente[0]}' at {text.Argumente[1]:0.##}, {text.Argumente[2]:0.##}");
    }
}
