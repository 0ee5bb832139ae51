/*
 * A command-line driver for AlnoTo.Imaging.Bearbeitung. Depending on the job, it draws a sample
 * picture, runs editing steps or a DevelopRecipe on an image, round-trips XMP recipes and presets,
 * writes ratings and keywords, or reads and queries catalogue entries. Images enter through Load
 * and Decode as RGBA, PNG when the container says so and JPEG otherwise. They leave through Save,
 * which picks the encoder by the output extension. The step-list jobs hand named steps to
 * RunSteps, which feeds each result into the next step and logs sizes and channel means from Mean.
 * No exceptions are caught; an empty argument list or an unknown job returns 2.
 */
using AlnoTo.Imaging;
using AlnoTo.Imaging.Bearbeitung;

// Runs one job of AlnoTo.Imaging.Bearbeitung on the files named on the command line.
// Images are PNG or JPEG (read and written through AlnoTo.Imaging).
// dotnet run --project examples/AlnoTo.Imaging.Bearbeitung -- JOB INPUT...
if (args.Length < 1)
{
    Console.Error.WriteLine("jobs: sample OUT | develop IN OUT [RECIPE.xmp] | global IN OUT | tone IN OUT | detail IN OUT |");
    Console.Error.WriteLine("      geometry IN OUT | masks IN OUT | spots IN OUT | xmp [RECIPE.xmp] | preset NAME RECIPE.xmp |");
    Console.Error.WriteLine("      sync TARGET.xmp SOURCE.xmp [GROUP,...] | export IN OUT [WATERMARK] | tag IN OUT RATING KEYWORD... |");
    Console.Error.WriteLine("      meta IN | catalog MINRATING FILE...");
    return 2;
}

switch (args[0])
{
    case "sample":
    {
        // A small test picture: a colour gradient with a dark spot in the middle.
        const int width = 96, height = 64;
        // Four bytes per pixel in R, G, B, A order, row by row, which matches the index i below.
        byte[] pixels = new byte[width * height * 4];
        for (int y = 0; y < height; y++)
        for (int x = 0; x < width; x++)
        {
            int i = (y * width + x) * 4;
            // Pixels whose squared distance from (48, 32) is below 16, a disc of radius under 4,
            // form the dark spot.
            bool spot = (x - 48) * (x - 48) + (y - 32) * (y - 32) < 16;
            // Red rises with x, green with y and blue falls with x, using integer division: x = 48
            // gives 48 * 255 / 95 = 128.
            pixels[i] = spot ? (byte)20 : (byte)(x * 255 / (width - 1));
            pixels[i + 1] = spot ? (byte)20 : (byte)(y * 255 / (height - 1));
            pixels[i + 2] = spot ? (byte)20 : (byte)(255 - x * 255 / (width - 1));
            pixels[i + 3] = 255;
        }
        Save(args[1], new RgbaImage(width, height, pixels));
        Console.WriteLine($"{args[1]}: {width}x{height}");
        break;
    }
    case "develop":
    {
        // A fourth argument names an XMP recipe; without one, SampleRecipe is used.
        DevelopRecipe recipe = args.Length > 3
            ? DevelopRecipeXmp.Parse(File.ReadAllText(args[3]))
            : SampleRecipe();
        RgbaImage result = recipe.Apply(Load(args[1]));
        Save(args[2], result);
        Console.WriteLine($"{args[2]}: {result.Width}x{result.Height}, mean {Mean(result)}");
        break;
    }
    case "global":
    {
        RgbaImage image = Load(args[1]);
        (string Name, Func<RgbaImage, RgbaImage> Step)[] steps =
        [
            ("WhiteBalance", i => BasicAdjustments.WhiteBalance(i, 5000, 10)),
            ("Exposure", i => BasicAdjustments.Exposure(i, 0.5)),
            ("Contrast", i => BasicAdjustments.Contrast(i, 20)),
            ("Highlights", i => BasicAdjustments.Highlights(i, -30)),
            ("Shadows", i => BasicAdjustments.Shadows(i, 30)),
            ("Whites", i => BasicAdjustments.Whites(i, 10)),
            ("Blacks", i => BasicAdjustments.Blacks(i, -10)),
            ("Clarity", i => BasicAdjustments.Clarity(i, 25)),
            ("Texture", i => BasicAdjustments.Texture(i, 20)),
            ("HueShift", i => BasicAdjustments.HueShift(i, 15)),
            ("RemoveHaze", i => BasicAdjustments.RemoveHaze(i, 20)),
            ("Vibrance", i => BasicAdjustments.Vibrance(i, 30)),
            ("Saturation", i => BasicAdjustments.Saturation(i, -10)),
            ("Toning", i => BasicAdjustments.Toning(i, 30, 15)),
        ];
        // Each step receives the output of the one before, so list order is editing order. The
        // logged means show what each step changed.
        image = RunSteps(image, steps);
        Save(args[2], image);
        break;
    }
    case "tone":
    {
        RgbaImage image = Load(args[1]);
        (string Name, Func<RgbaImage, RgbaImage> Step)[] steps =
        [
            ("ToneCurve.FromPoints", i => ToneCurve.Apply(i, ToneCurve.FromPoints(new ToneCurvePoint(0, 0), new ToneCurvePoint(0.25, 0.19), new ToneCurvePoint(0.75, 0.82), new ToneCurvePoint(1, 1)), ColorChannel.Rgb)),
            ("ToneCurve.Parametric (red)", i => ToneCurve.Apply(i, ToneCurve.Parametric(shadows: 0.2, highlights: -0.2), ColorChannel.Red)),
            ("ToneCurve.ApplyRefined", i => ToneCurve.ApplyRefined(i, ToneCurve.FromPoints(new ToneCurvePoint(0, 0.08), new ToneCurvePoint(1, 0.92)), 50)),
            ("ColorMixer", i => ColorMixer.Apply(i, new ColorMixer().With(ColorBand.Blue, new ColorBandAdjustment(0.2, -0.3, 0.1)))),
            ("ColorGrade", i => new ColorGrade { ShadowHue = 220, ShadowSaturation = 30, HighlightHue = 40, HighlightSaturation = 25 }.Apply(i)),
            ("PointColor", i => PointColor.Apply(i, [PointColor.Sample(200, 60, 40) with { HueShift = 0.3, SaturationShift = 0.2 }])),
        ];
        image = RunSteps(image, steps);
        Save(args[2], image);
        break;
    }
    case "detail":
    {
        RgbaImage image = Load(args[1]);
        (string Name, Func<RgbaImage, RgbaImage> Step)[] steps =
        [
            ("Sharpening", i => Sharpening.Apply(i, 80, 1.0, 25)),
            ("NoiseReduction.Luminance", i => NoiseReduction.Luminance(i, 40)),
            ("NoiseReduction.Color", i => NoiseReduction.Color(i, 40)),
            ("NoiseReduction.Moire", i => NoiseReduction.Moire(i, 30)),
            ("LensCorrection.Apply", i => LensCorrection.Apply(i, new LensProfile(K1: -0.05, RedScale: 1.002, BlueScale: 0.998, VignetteAmount: 30))),
            ("LensCorrection.Defringe", i => LensCorrection.Defringe(i, 50)),
            ("PhotoEffects.ApplyVignette", i => PhotoEffects.ApplyVignette(i, 0.3)),
            ("PhotoEffects.ApplyGrain", i => PhotoEffects.ApplyGrain(i, 0.05, 1)),
        ];
        image = RunSteps(image, steps);
        Save(args[2], image);
        break;
    }
    case "geometry":
    {
        RgbaImage image = Load(args[1]);
        (string Name, Func<RgbaImage, RgbaImage> Step)[] steps =
        [
            ("Rotate90", i => GeometryTransform.Rotate90(i, 1)),
            ("FlipHorizontal", GeometryTransform.FlipHorizontal),
            ("FlipVertical", GeometryTransform.FlipVertical),
            ("Crop", i => GeometryTransform.Crop(i, 4, 4, i.Width - 8, i.Height - 8)),
            ("Straighten", i => GeometryTransform.Straighten(i, 3)),
            ("CorrectPerspective", i => GeometryTransform.CorrectPerspective(i, new PhotoPoint(2, 0), new PhotoPoint(i.Width - 3, 2),
                new PhotoPoint(i.Width - 1, i.Height - 1), new PhotoPoint(0, i.Height - 3), i.Width, i.Height)),
        ];
        // Crop and CorrectPerspective compute their sizes from i, the image as it arrives after
        // the rotation and flips. The 4-pixel crop margins and the corner points therefore follow
        // the rotated dimensions.
        image = RunSteps(image, steps);
        Save(args[2], image);
        break;
    }
    case "masks":
    {
        RgbaImage image = Load(args[1]);
        // Masks are combined in list order. The linear mask subtracts from the coverage so far and
        // the luminance range intersects with it.
        PhotoMask[] masks =
        [
            new RadialGradientMask(0.5, 0.5, 0.3, 0.3),
            new LinearGradientMask(0, 0, 0, 0.5) { Mode = MaskMode.Subtract },
            new BrushMask([new BrushStroke([new BrushPoint(0.1, 0.8), new BrushPoint(0.4, 0.9)], 0.05)]),
            new LuminanceRangeMask(0.2, 0.4, 0.8, 1.0) { Mode = MaskMode.Intersect },
        ];
        // The coverage values that the masks render together are summarised by their minimum,
        // maximum and mean.
        double[] coverage = PhotoMasks.Render(masks, image);
        Console.WriteLine($"coverage: min {coverage.Min():0.###}, max {coverage.Max():0.###}, mean {coverage.Average():0.###}");
        var local = new LocalAdjustment { Masks = masks, Exposure = 1.0, Saturation = -50 };
        // A recipe holding only this local adjustment applies the exposure and saturation changes
        // through the combined masks.
        RgbaImage result = new DevelopRecipe { LocalAdjustments = [local] }.Apply(image);
        Console.WriteLine($"LocalAdjustment: mean {Mean(image)} -> {Mean(result)}");
        Save(args[2], result);
        break;
    }
    case "spots":
    {
        RgbaImage image = Load(args[1]);
        var heal = new SpotRemoval(0.5, 0.5, 0.06, 0.3, 0.5) { Mode = SpotMode.Heal };
        // WithAutomaticSource picks the clone source from the unedited image before the recipe
        // runs, and the chosen coordinates are printed.
        var clone = new SpotRemoval(0.2, 0.2, 0.05, 0.2, 0.2) { Mode = SpotMode.Clone }.WithAutomaticSource(image);
        Console.WriteLine($"automatic source for the clone spot: ({clone.SourceX:0.###}, {clone.SourceY:0.###})");
        RgbaImage result = new DevelopRecipe { SpotRemovals = [heal, clone] }.Apply(image);
        Console.WriteLine($"SpotRemoval: mean {Mean(image)} -> {Mean(result)}");
        Save(args[2], result);
        break;
    }
    case "xmp":
    {
        DevelopRecipe recipe = args.Length > 1 ? DevelopRecipeXmp.Parse(File.ReadAllText(args[1])) : SampleRecipe();
        string packet = DevelopRecipeXmp.Build(recipe);
        Console.WriteLine(packet);
        // The check goes to standard error, so standard output holds only the packet. It compares
        // the packet rebuilt after parsing with the first one.
        Console.Error.WriteLine("round trip equal: " + (DevelopRecipeXmp.Build(DevelopRecipeXmp.Parse(packet)) == packet));
        break;
    }
    case "preset":
    {
        var preset = new DevelopPreset(args[1], DevelopRecipeXmp.Parse(File.ReadAllText(args[2])), "Beispiele");
        string packet = DevelopPreset.Build(preset);
        Console.WriteLine(packet);
        // The preset is parsed back from its own packet to show that name and group survive.
        DevelopPreset back = DevelopPreset.Parse(packet);
        Console.Error.WriteLine($"parsed back: {back.Name} / {back.Group}");
        break;
    }
    case "sync":
    {
        DevelopRecipe target = DevelopRecipeXmp.Parse(File.ReadAllText(args[1]));
        DevelopRecipe source = DevelopRecipeXmp.Parse(File.ReadAllText(args[2]));
        // The GROUP argument may list several DevelopSettings names separated by commas, which
        // Enum.Parse combines into one value; without it, Global is used.
        DevelopSettings settings = args.Length > 3 ? Enum.Parse<DevelopSettings>(args[3]) : DevelopSettings.Global;
        Console.WriteLine(DevelopRecipeXmp.Build(DevelopSync.Apply(target, source, settings)));
        break;
    }
    case "export":
    {
        byte[] bytes = File.ReadAllBytes(args[1]);
        var options = new PhotoExportOptions
        {
            LongEdge = 64,
            Sharpening = OutputSharpening.Standard,
            Medium = OutputMedium.Screen,
            Watermark = args.Length > 3 ? Load(args[3]) : null,
            WatermarkCorner = WatermarkCorner.BottomRight,
            WatermarkMargin = 2,
            Metadata = ExportMetadata.Copyright,
        };
        // Decoding works on the bytes already read, so the same bytes also serve the metadata step
        // below.
        RgbaImage result = PhotoExport.Apply(Decode(bytes), options);
        Save(args[2], result);
        // Metadata comes from the input bytes, not the exported image. It is filtered by the
        // chosen setting and printed.
        ImageMetadata kept = PhotoExport.FilterMetadata(PhotoMetadataContainer.Read(bytes), options.Metadata);
        Console.WriteLine($"{args[2]}: {result.Width}x{result.Height}; kept metadata: {kept}");
        break;
    }
    case "tag":
    {
        // RATING is parsed with int.Parse, and every argument from the fifth on is a keyword. For
        // IN "beach.jpg" and keyword "Sea", the hierarchical keyword is "Motiv|Sea" and the title
        // is "beach".
        var change = new PhotoCatalogChange(Rating: int.Parse(args[3]), AddKeywords: args[4..],
            HierarchicalKeywords: [.. args[4..].Select(k => "Motiv|" + k)], Title: Path.GetFileNameWithoutExtension(args[1]));
        File.WriteAllBytes(args[2], PhotoCatalogWriter.Write(File.ReadAllBytes(args[1]), change));
        // The sidecar receives the same change with Label replaced; its first argument is null.
        File.WriteAllText(args[2] + ".xmp", PhotoCatalogWriter.WriteSidecar(null, change with { Label = "Rot" }));
        Console.WriteLine($"{args[2]} and {args[2]}.xmp written");
        break;
    }
    case "meta":
    {
        byte[] bytes = File.ReadAllBytes(args[1]);
        // Kind can return null, which prints as "-".
        Console.WriteLine($"kind: {PhotoMetadataContainer.Kind(bytes) ?? "-"} ({PhotoMetadataContainer.Beschreibe(bytes)})");
        ImageMetadata metadata = PhotoMetadataContainer.Read(bytes);
        Console.WriteLine($"exif: {metadata.Exif}");
        Console.WriteLine($"xmp: {metadata.Xmp}");
        break;
    }
    case "catalog":
    {
        int minRating = int.Parse(args[1]);
        List<PhotoCatalogEntry> entries = [];
        foreach (string file in args[2..])
        {
            var info = new FileInfo(file);
            // A sidecar named FILE.xmp is read when it exists; otherwise null is passed.
            string? sidecar = File.Exists(file + ".xmp") ? File.ReadAllText(file + ".xmp") : null;
            entries.Add(PhotoCatalogEntry.Read(file, File.ReadAllBytes(file), sidecar, info.Length, info.LastWriteTimeUtc));
        }
        foreach (PhotoCatalogEntry entry in entries)
        {
            Console.WriteLine($"{entry.FileName}: rating {entry.Rating}, label {entry.Label}, keywords [{string.Join(", ", entry.Keywords)}], title {entry.Title}{(entry.Problem is null ? "" : ", problem: " + entry.Problem)}");
        }
        // Only entries rated at least MINRATING are kept, and their file names are printed.
        IReadOnlyList<PhotoCatalogEntry> hits = PhotoQuery.Apply(entries, new PhotoQuery(MinRating: minRating));
        Console.WriteLine($"rating >= {minRating}: {string.Join(", ", hits.Select(e => e.FileName))}");
        PrintTree(PhotoKeywordTree.Build(entries), "");
        var collection = new PhotoCollection("Auswahl", []);
        foreach (PhotoCatalogEntry hit in hits)
        {
            // Add returns a new collection, so the result must be reassigned or the path is lost.
            collection = collection.Add(hit.Path);
        }
        string json = PhotoCollection.Serialize([collection]);
        Console.WriteLine(json);
        // The JSON is parsed back and the path count of its first collection is printed as a
        // check.
        Console.WriteLine($"parsed back: {PhotoCollection.Parse(json)[0].Paths.Count} paths");
        break;
    }
    default:
        Console.Error.WriteLine("unknown job: " + args[0]);
        return 2;
}

return 0;

static DevelopRecipe SampleRecipe() => new()
{
    TemperatureKelvin = 5600,
    Tint = 5,
    Exposure = 0.3,
    Contrast = 15,
    Shadows = 20,
    Vibrance = 25,
    Curve = ToneCurve.FromPoints(new ToneCurvePoint(0, 0), new ToneCurvePoint(0.5, 0.55), new ToneCurvePoint(1, 1)),
    Mixer = new ColorMixer().With(ColorBand.Red, new ColorBandAdjustment(0, 0.2, 0)),
    LocalAdjustments = [new LocalAdjustment { Masks = [new RadialGradientMask(0.5, 0.5, 0.25, 0.25)], Exposure = 0.5 }],
    SpotRemovals = [new SpotRemoval(0.5, 0.5, 0.05, 0.3, 0.5) { Mode = SpotMode.Heal }],
};

// Applies the steps in order, logging size and mean before and after each one, and returns the
// last result.
static RgbaImage RunSteps(RgbaImage image, (string Name, Func<RgbaImage, RgbaImage> Step)[] steps)
{
    foreach (var (name, step) in steps)
    {
        RgbaImage next = step(image);
        Console.WriteLine($"{name}: {image.Width}x{image.Height} mean {Mean(image)} -> {next.Width}x{next.Height} mean {Mean(next)}");
        image = next;
    }
    return image;
}

// Averages the red, green and blue bytes over all pixels and ignores alpha. An image with no
// pixels divides zero by zero and prints NaN.
static string Mean(RgbaImage image)
{
    double r = 0, g = 0, b = 0;
    ReadOnlySpan<byte> p = image.Pixels;
    for (int i = 0; i < p.Length; i += 4)
    {
        r += p[i];
        g += p[i + 1];
        b += p[i + 2];
    }
    int n = image.Width * image.Height;
    return $"({r / n:0.#}, {g / n:0.#}, {b / n:0.#})";
}

static void PrintTree(IReadOnlyList<PhotoKeywordNode> nodes, string indent)
{
    foreach (PhotoKeywordNode node in nodes)
    {
        Console.WriteLine($"{indent}{node.Name} ({node.Count})");
        PrintTree(node.Children, indent + "  ");
    }
}

static RgbaImage Load(string path) => Decode(File.ReadAllBytes(path));

static RgbaImage Decode(byte[] bytes)
{
    // Anything that is not recognised as PNG goes to the JPEG decoder.
    if (PhotoMetadataContainer.Kind(bytes) == "PNG")
    {
        return PngDecoder.Decode(bytes);
    }

    DecodedImage image = JpegDecoder.Decode(bytes);
    byte[] rgba = new byte[image.Width * image.Height * 4];
    for (int i = 0; i < image.Width * image.Height; i++)
    {
        for (int c = 0; c < 3; c++)
        {
            // Grey JPEGs with one component copy their single value into R, G and B, so 90 becomes
            // (90, 90, 90). Other images take the first three components of each pixel. Alpha is
            // set to 255.
            rgba[i * 4 + c] = image.ComponentCount == 1 ? image.Pixels[i] : image.Pixels[i * image.ComponentCount + c];
        }
        rgba[i * 4 + 3] = 255;
    }
    return new RgbaImage(image.Width, image.Height, rgba);
}

static void Save(string path, RgbaImage image)
{
    int n = image.Width * image.Height;
    byte[] rgb = new byte[n * 3];
    byte[] alpha = new byte[n];
    for (int i = 0; i < n; i++)
    {
        rgb[i * 3] = image.Pixels[i * 4];
        rgb[i * 3 + 1] = image.Pixels[i * 4 + 1];
        rgb[i * 3 + 2] = image.Pixels[i * 4 + 2];
        alpha[i] = image.Pixels[i * 4 + 3];
    }
    // .jpg or .jpeg, in any case, selects JPEG and drops alpha. Every other extension writes PNG
    // with the alpha bytes kept.
    byte[] bytes = path.EndsWith(".jpg", StringComparison.OrdinalIgnoreCase) || path.EndsWith(".jpeg", StringComparison.OrdinalIgnoreCase)
        ? JpegEncoder.Encode(new DecodedImage(image.Width, image.Height, JpegColorSpace.Rgb, rgb))
        : PngEncoder.WriteTrueColor(image.Width, image.Height, rgb, 3, alpha);
    File.WriteAllBytes(path, bytes);
}
