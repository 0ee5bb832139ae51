namespace AlnoTo.Imaging.Bearbeitung;

/// <summary>
///     Eine <b>Reparatur</b> einer Bildstelle: Die Stelle ist ein Kreisgradient oder eine gemalte
///     Maske. Sie wird durch die Pixel der Quelle ersetzt, die um
///     <c>(Offset-X, Offset-Y)</c> daneben liegen. <c>Heal</c> verblendet die Quelle mit der
///     Umgebung, die andere Methode mischt sie nach der Deckung ein.
/// </summary>
public sealed record class SpotRemoval
{
    /// <summary>
    ///     Die Vielfachen der Reichweite, in denen die <b>Suche nach der Quelle</b> die
    ///     Entfernung zur Referenz aendert (<see cref="WithAutomaticSource" />).
    /// </summary>
    private static readonly double[] CandidateDistances = [2.25, 2.75, 3.5, 4.5, 6];

    private readonly double _sourceX; // normiert

    private readonly double _sourceY;

    private readonly double _feather; // [0,100]

    /// <summary>
    /// If the initializer sets no Opacity, the spot replaces the area fully.
    /// </summary>
    private readonly double _opacity = 1.0;

    private readonly SpotMode mode;

    private readonly double _centerX;

    private readonly double _centerY;

    private readonly double _radius;

    private readonly IReadOnlyList<BrushStroke>? _strokes;

    private readonly bool _sourceAutomatic;

    /// <summary>
    ///     Ein Flecken vom Kreisgradient-Typ: <paramref name="radius" /> ist die horizontale
    ///     Streuung <b>in Bildbreiten</b> (<see cref="Radius" />), der Mittelpunkt
    ///     <see cref="CenterX" /> / <see cref="CenterY" /> die Referenz.
    /// </summary>
    /// <param name="centerX">
    ///     Die X-Koordinate der Referenz in <b>normierten</b> Bildkoordinaten, von <c>0</c> links
    ///     bis <c>1</c> rechts.
    /// </param>
    /// <param name="centerY">
    ///     Die Y-Koordinate des Mittelpunkts der Reparatur.
    /// </param>
    public SpotRemoval(double centerX, double centerY, double radius,
                       double sourceX, double sourceY)
    {
        this._centerX = PhotoMask.Finite(centerX, nameof(centerX));
        this._centerY = PhotoMask.Finite(centerY, nameof(centerY));
        if (!double.IsFinite(radius) || radius <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(radius), radius,
                "Der Radius muss endlich und groesser als 0 sein.");
        }

        this._radius = radius;
        this._sourceX = PhotoMask.Finite(sourceX, nameof(sourceX));
        this._sourceY = PhotoMask.Finite(sourceY, nameof(sourceY));
    }

    /// <summary>
    ///     Ein Flecken vom Maltyp: <paramref name="strokes">die Reparaturbereiche, gemalt</paramref>,
    ///     die Referenz ist die erste Stelle ihres ersten Strichs.
    /// </summary>
    /// <param name="strokes">
    ///     Die gemalten Reparaturbereiche; mindestens einer.
    /// </param>
    public SpotRemoval(IReadOnlyList<BrushStroke> strokes, double sourceX, double sourceY)
    {
        ArgumentNullException.ThrowIfNull(strokes);
        if (strokes.Count == 0)
        {
            throw new ArgumentException(
                "Ein gemalter Reparaturbereich braucht mindestens einen Strich.",
                nameof(strokes));
        }

        foreach (BrushStroke stroke in strokes)
        {
            // A single null stroke rejects the whole list.
            ArgumentNullException.ThrowIfNull(stroke, nameof(strokes));
        }

        // This is a copy, so later changes to the caller's list do not reach the mask.
        this._strokes = [.. strokes];
        // The reference is the first point of the first stroke, not the centre of the painted
        // area.
        this._centerX = strokes[0].Points[0].X;
        this._centerY = strokes[0].Points[0].Y;
        this._sourceX = PhotoMask.Finite(sourceX, nameof(sourceX));
        this._sourceY = PhotoMask.Finite(sourceY, nameof(sourceY));
    }

    /// <summary>
    ///     Die <b>Reparatur-Methode</b>; ohne Standardwert, jede Erzeugung benennt sie.
    /// </summary>
    public SpotMode Mode
    {
        get => this.mode;
        init => this.mode = value;
    }

    /// <summary>
    ///     Die X-Koordinate des Mittelpunkts der Reparatur.
    /// </summary>
    public double CenterX => this._centerX;

    /// <summary>
    ///     Die Y-Koordinate des Mittelpunkts der Reparatur.
    /// </summary>
    public double CenterY => this._centerY;

    /// <summary>
    ///     Der Radius als horizontale Streuung <b>in Bildbreiten</b>.
    /// </summary>
    public double Radius => this._radius;

    /// <summary>
    ///     Die gemalten Reparaturbereiche; <c>null</c> bei einem Kreisgradienten.
    /// </summary>
    public IReadOnlyList<BrushStroke>? Strokes => this._strokes;

    /// <summary>
    ///     Die X-Koordinate der Referenz — <see cref="CenterX" />.
    /// </summary>
    public double ReferenceX => this.CenterX;

    /// <summary>
    ///     Die Y-Koordinate der Referenz — <see cref="CenterY" />.
    /// </summary>
    public double ReferenceY => this.CenterY;

    /// <summary>
    ///     Die X-Koordinate der Quelle in <b>normierten</b> Bildkoordinaten, von <c>0</c> links
    ///     bis <c>1</c> rechts.
    /// </summary>
    public double SourceX {
        get => this._sourceX;
        // The init accessors check finiteness as well, so a with expression cannot bring in NaN or
        // infinity.
        init => this._sourceX = PhotoMask.Finite(value, nameof(this.SourceX));
    }

    /// <summary>
    ///     Die Y-Koordinate der Quelle in <b>normierten</b> Bildkoordinaten.
    /// </summary>
    public double SourceY {
        get => this._sourceY;
        init => this._sourceY = PhotoMask.Finite(value, nameof(this.SourceY));
    }

    /// <summary>
    ///     Ob die <b>Quelle</b> von der Suche gerechnet ist (<see cref="WithAutomaticSource" />),
    ///     sonst handangelegt.
    /// </summary>
    public bool SourceAutomatic {
        get => this._sourceAutomatic;
        init => this._sourceAutomatic = value;
    }

    /// <summary>
    ///     Die Weichheit des Kreisgradienten, zwischen <c>0</c> und <c>100</c>.
    /// </summary>
    public double Feather {
        get => this._feather;
        init {
            if (!double.IsFinite(value) || value < 0 || value > 100) {
                throw new ArgumentOutOfRangeException(nameof(Feather), value,
                    "Die Weichheit muss zwischen 0 und 100 liegen.");
            }

            this._feather = value;
        }
    }

    /// <summary>
    ///     Der Anteil, zu dem der Flecken die Stelle ersetzt, zwischen <c>0</c> und <c>1</c>.
    /// </summary>
    public double Opacity {
        get => this._opacity;
        init {
            if (!double.IsFinite(value) || value < 0 || value > 1) {
                throw new ArgumentOutOfRangeException(nameof(Opacity), value,
                    "Die Deckkraft muss zwischen 0 und 1 liegen.");
            }

            this._opacity = value;
        }
    }

    /// <summary>
    ///     Die <b>Deckung</b> jedes Bildpixels in <c>[0, 1]</c> (Deckkraft × Maskendeckung);
    ///     ausserhalb des Rechtecks der Maske bleibt sie <c>0</c>.
    /// </summary>
    public double[] Coverage(int width, int height) {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(width);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(height);
        // checked makes an oversized width × height throw OverflowException instead of wrapping to
        // a wrong length. The index y · width + x below then stays under this length.
        double[] cover = new double[checked(width * height)];

        (int lowX, int lowY, int highX, int highY) = this.Bounds(width, height);
        // The aspect ratio turns the radius, given in image widths, into a vertical spread in
        // image heights. Example: radius 0.1 on a 4000 × 2000 image gives 400 pixels across and
        // 0.2 of the height, which is again 400 pixels.
        PhotoMask effective = this.Mask((double)width / height);
        for (int y = lowY; y <= highY; y++) {
            for (int x = lowX; x <= highX; x++) {
                // If the mask rectangle is empty, both loops are skipped and every value stays 0.
                cover[(y * width) + x] = this.Cover(effective, x, y, width, height);
            }
        }
        return cover;
    }

    /// <summary>
    ///     Anwendung: jeder Pixel unter der Maske wird aus der Quelle ersetzt, der ganze Rest
    ///     <b>bleibt unveraendert</b>.
    /// </summary>
    public RgbaImage Apply(RgbaImage image)
    {
        ArgumentNullException.ThrowIfNull(image);
        int width = image.Width;
        int height = image.Height;

        // 1. Versatz vom Bezugspunkt zur Quelle in ganzen Pixeln — ohne Versatz oder ohne Deckkraft
        //    bleibt das Bild stehen.
        (int offsetX, int offsetY) = this.Offset(width, height);
        // Both early returns hand back the same instance, not a copy.
        if ((offsetX == 0 && offsetY == 0) || this.Opacity == 0) {
            return image;
        }

        // 2. das Rechteck, in dem die Maske liegen kann — ist es leer, geht das Bild unveraendert
        //    hinaus; sonst wird es um einen Pixel erweitert.
        (int lowX, int lowY, int highX, int highY) = this.Bounds(width, height);
        if (lowX > highX || lowY > highY) {
            return image;
        }
        // This adds one pixel of border around the mask rectangle, clipped to the image. Its cover
        // stays 0, so the blend sees unchanged pixels around the spot.
        int originX = Math.Max(0, lowX - 1);
        int originY = Math.Max(0, lowY - 1);
        int right = Math.Min(width - 1, highX + 1);
        int bottom = Math.Min(height - 1, highY + 1);
        int patchWidth = right - originX + 1;
        int patchHeight = bottom - originY + 1;
        PhotoMask effective = this.Mask((double)width / height);

        // 3. die Deckung nur im Rechteck der Maske.
        double[] cover = new double[patchWidth * patchHeight];
        bool any = false;
        for (int y = lowY; y <= highY; y++) {
            for (int x = lowX; x <= highX; x++) {
                double value = this.Cover(effective, x, y, width, height);
                cover[((y - originY) * patchWidth) + (x - originX)] = value;
                any |= value > 0;
            }
        }
        // If no pixel has positive cover, there is nothing to replace.
        if (!any) {
            return image;
        }

        // 4. Vorlage und Quelle aus demselben Bild:
        ReadOnlySpan<byte> source = image.Pixels;
        byte[] patch = new byte[patchWidth * patchHeight * 4];
        byte[] donor = new byte[patchWidth * patchHeight * 4];
        for (int y = 0; y < patchHeight; y++) {
            for (int x = 0; x < patchWidth; x++) {
                // Die Quelle liegt um den Versatz daneben, am Bildrand festgehalten.
                int at = (((y * patchWidth) + x) * 4);
                int from = (((y + originY) * width) + x + originX) * 4;
                // When the shifted source runs off the image, clamping repeats the edge pixel, so
                // the reads stay inside the pixel buffer.
                int sourceX = Math.Clamp(x + originX + offsetX, 0, width - 1);
                int sourceY = Math.Clamp(y + originY + offsetY, 0, height - 1);
                int donorAt = ((sourceY * width) + sourceX) * 4;

                for (int channel = 0; channel < 4; channel++) {
                    patch[at + channel] = source[from + channel];
                    donor[at + channel] = source[donorAt + channel];
                }
                // Die Quelle traegt den Alpha-Wert der Vorlage.
                donor[at + 3] = source[from + 3];
            }
        }
        RgbaImage result = this.Mode == SpotMode.Heal
            ? PoissonHealing.Blend(new(patchWidth, patchHeight, patch),
                new(patchWidth, patchHeight, donor), cover)
            : LocalAdjustment.Blend(new(patchWidth, patchHeight, patch),
                new(patchWidth, patchHeight, donor), cover);

        // 5. das Ergebnis zurueck in eine Kopie des Bildes.
        byte[] pixels = source.ToArray();
        ReadOnlySpan<byte> corrected = result.Pixels;
        for (int y = 0; y < patchHeight; y++) {
            // Patch rows are contiguous in both buffers, so each row goes back with one copy.
            // Pixels outside the patch keep their original bytes.
            corrected.Slice(y * patchWidth * 4, patchWidth * 4)
                .CopyTo(pixels.AsSpan(((y + originY) * width + originX) * 4, patchWidth * 4));
        }

        return new(width, height, pixels);
    }

    /// <summary>
    ///     Dieselbe Reparatur mit einer <b>errechneten Quelle</b>: die Verschiebung, bei der die
    ///     Umgebung des Flecks am besten (kleinste mittlere quadratische Abweichung in Rot, Gruen
    ///     und Blau) zur verschobenen Umgebung passt. Das Ergebnis kommt in normierten Koordinaten.
    /// </summary>
    public SpotRemoval WithAutomaticSource(RgbaImage image)
    {
        ArgumentNullException.ThrowIfNull(image);
        int width = image.Width;
        int height = image.Height;
        double reach = this.Reach(width, height);
        // The step is half the reach, rounded away from zero, and at least 2. Example: reach 25
        // gives 13, reach 3 gives 2, and reach 1 is raised to 2.
        int step = Math.Max(2, (int)Math.Round(reach / 2, MidpointRounding.AwayFromZero));
        (int lowX, int lowY, int highX, int highY) = this.Bounds(width, height);
        if (lowX > highX || lowY > highY) {
            throw new InvalidOperationException(
                "Der Reparaturbereich liegt nicht im Bild; es gibt keine Quelle zu suchen.");
        }

        // 1. die Pixel, die der Flecken ersetzt, in einem um die Schrittweite erweiterten und am
        //    Bild abgeschnittenen Fenster.
        int originX = Math.Max(0, lowX - step);
        int originY = Math.Max(0, lowY - step);
        int right = Math.Min(width - 1, highX + step);
        int bottom = Math.Min(height - 1, highY + step);
        int windowWidth = right - originX + 1;
        int windowHeight = bottom - originY + 1;
        PhotoMask effective = this.Mask((double)width / height);
        var replaced = new bool[windowWidth * windowHeight];
        for (int y = lowY; y <= highY; y++) {
            for (int x = lowX; x <= highX; x++) {
                // Only the mask rectangle is tested; the margin stays false.
                replaced[(((y - originY) * windowWidth) + (x - originX))]
                    = this.Cover(effective, x, y, width, height) > 0;
            }
        }

        // 2. die <b>Umgebung</b>, die verglichen wird: Pixel, die selbst nicht ersetzt werden, aber
        //    hoechstens eine Schrittweite von einem ersetzten Pixel entfernt liegen.
        var source = new List<int>();
        for (int windowY = 0; windowY < windowHeight; windowY++) {
            for (int windowX = 0; windowX < windowWidth; windowX++) {
                if (!replaced[(windowY * windowWidth) + windowX]) {
                    bool neighbour = false;
                    // The neighbour test looks at a square of side 2 · step + 1 around the pixel,
                    // clipped to the window. Both loops stop at the first replaced pixel they
                    // find.
                    for (int near = Math.Max(0, windowY - step);
                         near <= Math.Min(windowHeight - 1,
                                     windowY + step) && !neighbour;
                         near++) {
                        for (int target = Math.Max(0, windowX - step);
                             target <= Math.Min(windowWidth - 1, windowX + step) && !neighbour; target++) {
                            neighbour = replaced[(near * windowWidth) + target];
                        }
                    }
                    if (neighbour) {
                        // These are stored as full-image pixel indices, so the comparison can
                        // shift all of them by one byte offset.
                        source.Add(((windowY + originY) * width) + windowX + originX);
                    }
                }
            }
        }
        if (source.Count == 0) {
            throw new InvalidOperationException(
                "Der Reparaturbereich deckt das ganze Bild; es gibt keine Quelle zu suchen.");
        }

        // 3. alle Kandidaten auf Kreisen um die Referenz, je 15 Grad; ein Kandidat zaehlt nur,
        //    wenn das ganze verschobene Fenster im Bild liegt.
        ReadOnlySpan<byte> pixels = image.Pixels;
        double bestError = double.PositiveInfinity;
        (int, int)? bestSource = null;
        var tried = new HashSet<(int offsetX, int offsetY)>();
        // 5 distances × 24 angles give at most 120 candidates. Rounding can make several of them
        // coincide, and the set skips the repeats.
        foreach (double scale in CandidateDistances) {
            for (int angle = 0; angle < 24; angle++) {
                double radians = angle * 15 * Math.PI / 180;
                // Example: reach 20 at scale 2.25 and 15° gives 45 · cos 15° ≈ 43.47 and 45 · sin
                // 15° ≈ 11.65, so the offset is (43, 12).
                int offsetX = (int)Math.Round(scale * reach * Math.Cos(radians), MidpointRounding.AwayFromZero);
                int offsetY = (int)Math.Round(scale * reach * Math.Sin(radians), MidpointRounding.AwayFromZero);
                if (offsetX != 0 || offsetY != 0) {
                    // The test covers the whole shifted window, and every surrounding pixel lies
                    // inside that window. So each shifted read stays in the image and cannot wrap
                    // into another row.
                    if (tried.Add((offsetX, offsetY))
                        && originX + offsetX >= 0 && originY + offsetY >= 0
                        && right + offsetX < width
                        && bottom + offsetY < height) {
                        // Adding offsetY · width + offsetX to a pixel index moves it by (offsetX,
                        // offsetY). This holds because the shifted window lies inside the image.
                        int donor = ((offsetY * width) + offsetX) * 4;
                        double square = 0;
                        foreach (int sourcePixel in source) {
                            int targetPixel = sourcePixel * 4;
                            // Only red, green and blue are compared; alpha plays no part.
                            for (int channel = 0; channel < 3; channel++) {
                                double channelDifference = pixels[targetPixel + channel] - pixels[targetPixel + donor + channel];
                                square += channelDifference * channelDifference;
                            }
                        }
                        square /= source.Count;
                        // The strict comparison keeps the first of equal errors, which means the
                        // smaller distance and then the smaller angle.
                        if (square < bestError) {
                            bestError = square;
                            bestSource = (offsetX, offsetY);
                        }
                    }
                }
            }
        }

        // 4. der beste Versatz als normierte Quelle.
        if (bestSource.HasValue) {
            (int offsetX, int offsetY) = bestSource.Value;
            // with keeps mode, feather, opacity and strokes; only the source and the flag change.
            // Offset later turns the normalized difference back into the same whole-pixel offset
            // after rounding.
            return this with {
                SourceX = this.ReferenceX + ((double)offsetX / width),
                SourceY = this.ReferenceY + ((double)offsetY / height),
                SourceAutomatic = true,
            };
        }
        throw new InvalidOperationException(
            "Fuer diesen Reparaturbereich liegt keine Quelle ganz im Bild; die Quelle muss von Hand gesetzt werden.");
    }

    /// <summary>
    ///     <b>Versatz vom Bezugspunkt zur Quelle in ganzen Pixeln</b> (<c>Offset = (Source −
    ///     Reference) × Bildbreite</c>, bzw. mit der Bildhoehe fuer Y).
    /// </summary>
    private (int OffsetX, int OffsetY) Offset(int width, int height) =>
        (ToPixels((this.SourceX - this.ReferenceX) * width),
         ToPixels((this.SourceY - this.ReferenceY) * height));

    /// <summary>
    ///     Der auf ganze Pixel gerundete, auf <c>±1e9</c> begrenzte Wert.
    /// </summary>
    private static int ToPixels(double value) =>
        (int)double.Round(Math.Clamp(value, -1e9, 1e9), MidpointRounding.AwayFromZero);

    /// <summary>
    ///     Die wirksame Maske im gegebenen Seitenverhaeltnis.
    /// </summary>
    private PhotoMask Mask(double aspect) => this._strokes is { } strokes
        ? new BrushMask(strokes)
        : new RadialGradientMask(this.CenterX, this.CenterY, this.Radius, this.Radius * aspect, 0,
            this.Feather);

    /// <summary>
    ///     Die Deckung an einem Pixel — Maskendeckung in seiner Mitte mal Deckkraft.
    /// </summary>
    private double Cover(PhotoMask mask, int x, int y, int width, int height) =>
        mask.CoverageAt((x + 0.5) / width, (y + 0.5) / height, (double)width / height) * this.Opacity;

    /// <summary>
    ///     Die Reichweite des Flecks in Pixeln: der Radius, bei gemalter Maske der groesste
    ///     Abstand eines Strichrands von der Referenz.
    /// </summary>
    private double Reach(int width, int height)
    {
        if (this._strokes is not { } strokes)
        {
            return this.Radius * width;
        }

        double reach = 0;
        foreach (BrushStroke stroke in strokes)
        {
            foreach (BrushPoint point in stroke.Points)
            {
                double distance = Math.Sqrt(Math.Pow((point.X - this.ReferenceX) * width, 2)
                                            + Math.Pow((point.Y - this.ReferenceY) * height, 2));
                // Stroke radii are in image widths, like Radius, so both terms are in pixels.
                reach = Math.Max(reach, distance + (stroke.Radius * width));
            }
        }
        return reach;
    }

    /// <summary>
    ///     Das achsparallele Ganzzahl-Rechteck der Maske (Pixelkoordinate =
    ///     <c>Normiert × Ausdehnung − 0.5</c>), am Bild begrenzt: beim Kreisgradienten sein
    ///     Umkreis, bei einer gemalten Maske die Huelle aller Strichkreise.
    /// </summary>
    private (int LowX, int LowY, int HighX, int HighY) Bounds(int width, int height)
    {
        // Lo may reach size and Hi may reach -1. A mask lying wholly off one side of the image
        // therefore yields low > high, which is the empty rectangle the callers test for.
        static int Lo(double value, int size) =>
            (int)Math.Clamp(Math.Floor((value * size) - .5), 0d, size);
        static int Hi(double value, int size) =>
            (int)Math.Clamp(Math.Ceiling((value * size) - .5), -1d, size - 1);

        double minX, maxX, minY, maxY;
        if (this._strokes is not { } strokes)
        {
            minX = this.CenterX - this.Radius;
            maxX = this.CenterX + this.Radius;
            // This is the same vertical spread that Mask uses.
            double spreadY = this.Radius * width / height;
            minY = this.CenterY - spreadY;
            maxY = this.CenterY + spreadY;
        }
        else
        {
            minX = minY = double.PositiveInfinity;
            maxX = maxY = double.NegativeInfinity;
            foreach (BrushStroke stroke in strokes)
            {
                double strokeSpreadY = stroke.Radius * width / height;
                foreach (BrushPoint point in stroke.Points)
                {
                    minX = Math.Min(minX, point.X - stroke.Radius);
                    maxX = Math.Max(maxX, point.X + stroke.Radius);
                    minY = Math.Min(minY, point.Y - strokeSpreadY);
                    maxY = Math.Max(maxY, point.Y + strokeSpreadY);
                }
            }
        }

        // Example: on a width of 100, the range 0.1 to 0.2 becomes 9.5 to 19.5, which widens to
        // pixels 9 through 20.
        return (Lo(minX, width), Lo(minY, height), Hi(maxX, width), Hi(maxY, height));
    }
}

/// <summary>
///     Eine <b>Stuetzstelle</b> einer <see cref="ToneCurve" /> — Eingabe- und Ausgabe-Tonwert,
///     je von <c>0</c> (schwarz) bis <c>1</c> (weiss).
/// </summary>
public readonly struct ToneCurvePoint
{
    /// <param name="input">Der Tonwert vor der Kurve (<c>0</c> bis <c>1</c>).</param>
    /// <param name="output">Der Tonwert nach der Kurve (<c>0</c> bis <c>1</c>).</param>
    public ToneCurvePoint(double input, double output)
    {
        if (input is < 0 or > 1)
        {
            throw new ArgumentOutOfRangeException(nameof(input), input,
                "Der Eingabe-Tonwert muss zwischen 0 und 1 liegen.");
        }
        if (output is < 0 or > 1)
        {
            throw new ArgumentOutOfRangeException(nameof(output), output,
                "Der Ausgabe-Tonwert muss zwischen 0 und 1 liegen.");
        }

        this.Input = input;
        this.Output = output;
    }

    /// <summary>Der Tonwert vor der Kurve.</summary>
    public double Input { get; }

    /// <summary>Der Tonwert nach der Kurve.</summary>
    public double Output { get; }
}

/// <summary>
///     Eine <b>Tonwertkurve</b>: 256 <see cref="byte" />-Ausgabewerte, auf die jeder
///     Eingabe-Tonwert im Bild <see cref="Apply(RgbaImage,ToneCurve,ColorChannel)">abgebildet</see>
///     wird, monoton kubisch zwischen den Stuetzstellen interpoliert.
/// </summary>
public sealed class ToneCurve
{
    private readonly byte[] _lut;
    private readonly ToneCurvePoint[] _points;

    private ToneCurve(byte[] lut, ToneCurvePoint[] points)
    {
        this._lut = lut;
        this._points = points;
    }

    /// <summary>
    ///     Die 256 Ausgabewerte.
    /// </summary>
    public IReadOnlyList<byte> Lut => Array.AsReadOnly(this._lut);

    /// <summary>
    ///     Die nach Eingabewert sortierten Stuetzstellen.
    /// </summary>
    public IReadOnlyList<ToneCurvePoint> Points => Array.AsReadOnly(this._points);

    /// <summary>
    ///     Der Ausgabe-Tonwert fuer einen Eingabe-Tonwert (<c>0</c> bis <c>255</c>).
    /// </summary>
    public byte Map(byte value) => this._lut[value];

    /// <summary>
    ///     Eine frei gezeichnete Kurve aus ihren Stuetzstellen. Mindestens zwei Punkte mit <b>echt
    ///     verschiedenem Eingabewert</b>; die Ausgabewerte duerfen nicht abnehmen, flach duerfen sie sein.
    /// </summary>
    public static ToneCurve FromPoints(params ToneCurvePoint[] points) => FromPoints((IReadOnlyList<ToneCurvePoint>)points);

    /// <summary>
    ///     Eine frei gezeichnete Kurve aus ihren Stuetzstellen (<see cref="FromPoints(ToneCurvePoint[])" />).
    /// </summary>
    public static ToneCurve FromPoints(IReadOnlyList<ToneCurvePoint> points)
    {
        ArgumentNullException.ThrowIfNull(points);
        if (points.Count < 2)
        {
            throw new ArgumentException(
                "Eine Tonwertkurve braucht mindestens zwei Stuetzpunkte.", nameof(points));
        }

        // OrderBy sorts a copy, so the caller's list keeps its order.
        ToneCurvePoint[] sorted = points.OrderBy(static p => p.Input).ToArray();
        for (int at = 1; at < sorted.Length; at++)
        {
            // Equal inputs would make a zero-width segment.
            if (sorted[at].Input == sorted[at - 1].Input)
            {
                throw new ArgumentException(
                    "Zwei Stuetzpunkte duerfen keinen gleichen Eingabewert tragen.",
                    nameof(points));
            }
            if (sorted[at].Output < sorted[at - 1].Output)
            {
                throw new ArgumentException(
                    "Die Ausgabewerte muessen entlang steigender Eingabe monoton nicht fallend sein.",
                    nameof(points));
            }
        }
        return new(BuildLut(sorted), sorted);
    }

    /// <summary>
    ///     Die parametrische Kurve aus <i>Shadows</i>/<i>Darks</i>/<i>Lights</i>/<i>Highlights</i>
    ///     (jeder Wert zwischen <c>-1</c> und <c>1</c>). Stuetzstellen bei <c>0</c>,
    ///     <c>shadowSplit / 2</c>, <c>(shadowSplit + 0.5) / 2</c>, <c>(0.5 + highlightSplit) / 2</c>,
    ///     <c>(highlightSplit + 1) / 2</c> und <c>1</c>; die inneren um <c>0.25 · Wert</c>
    ///     angehoben und monoton nicht fallend gemacht.
    /// </summary>
    /// <param name="shadows">Hebt den Bereich unter der Dunkelkante; zwischen <c>-1</c> und <c>1</c>.</param>
    /// <param name="darks">Hebt den Bereich zwischen Dunkelkante und <c>0.5</c>; zwischen <c>-1</c> und <c>1</c>.</param>
    /// <param name="lights">Hebt den Bereich zwischen <c>0.5</c> und Hellkante; zwischen <c>-1</c> und <c>1</c>.</param>
    /// <param name="highlights">Hebt den Bereich oberhalb der Hellkante; zwischen <c>-1</c> und <c>1</c>.</param>
    /// <param name="shadowSplit">Die Dunkelkante in normierter Helligkeit.</param>
    /// <param name="highlightSplit">Die Hellkante in normierter Helligkeit.</param>
    public static ToneCurve Parametric(double shadows = 0, double darks = 0,
                                       double lights = 0, double highlights = 0,
                                       double shadowSplit = 0.25,
                                       double highlightSplit = 0.75)
    {
        if (shadows is < -1 or > 1)
        {
            throw new ArgumentOutOfRangeException(nameof(shadows), shadows, "Muss zwischen -1 und 1 liegen.");
        }
        if (darks is < -1 or > 1)
        {
            throw new ArgumentOutOfRangeException(nameof(darks), darks, "Muss zwischen -1 und 1 liegen.");
        }
        if (lights is < -1 or > 1)
        {
            throw new ArgumentOutOfRangeException(nameof(lights), lights, "Muss zwischen -1 und 1 liegen.");
        }
        if (highlights is < -1 or > 1)
        {
            throw new ArgumentOutOfRangeException(nameof(highlights), highlights, "Muss zwischen -1 und 1 liegen.");
        }
        if (shadowSplit is <= 0 or >= .5)
        {
            throw new ArgumentOutOfRangeException(nameof(shadowSplit), shadowSplit,
                "Muss zwischen 0 und 0.5 liegen (exklusiv).");
        }
        if (highlightSplit is <= .5 or >= 1)
        {
            throw new ArgumentOutOfRangeException(nameof(highlightSplit), highlightSplit,
                "Muss zwischen 0.5 und 1 liegen (exklusiv).");
        }

        // With the default splits, the knots sit at 0, 0.125, 0.375, 0.625, 0.875 and 1. The split
        // ranges keep them strictly increasing, so FromPoints never rejects them for equal inputs.
        double[] x = [0, shadowSplit / 2, (shadowSplit + .5) / 2, (.5 + highlightSplit) / 2, (highlightSplit + 1) / 2, 1];
        // Each inner output is the identity value raised by a quarter of its slider. Example:
        // shadows 1 lifts 0.125 to 0.375, and darks -1 lowers 0.375 to 0.125.
        var y = new double[]
        {
            0,
            Math.Clamp(x[1] + (shadows * 0.25), 0, 1),
            Math.Clamp(x[2] + (darks * 0.25), 0, 1),
            Math.Clamp(x[3] + (lights * 0.25), 0, 1),
            Math.Clamp(x[4] + (highlights * 0.25), 0, 1),
            1,
        };
        // Die Ausgabewerte duerfen nicht fallen: jeder wird mindestens auf seinen Vorgaenger gehoben.
        for (int i = 1; i < y.Length; i++)
        {
            // Continuing the example, the 0.125 that follows 0.375 is raised to 0.375. Together
            // with the clamping, this guarantees that FromPoints accepts the outputs.
            if (y[i] < y[i - 1])
            {
                y[i] = y[i - 1];
            }
        }

        var points = new ToneCurvePoint[x.Length];
        for (int i = 0; i < x.Length; i++)
        {
            points[i] = new(x[i], y[i]);
        }
        return FromPoints(points);
    }

    /// <summary>
    ///     Wendet die Kurve auf den <paramref name="channel">Kanal</paramref> an — bei
    ///     <see cref="ColorChannel.Rgb" /> auf alle drei, bei einem einzelnen Kanal bleiben die
    ///     anderen unberuehrt; der Alphakanal bleibt immer unveraendert.
    /// </summary>
    public static RgbaImage Apply(RgbaImage image, ToneCurve curve,
                                  ColorChannel channel = ColorChannel.Rgb)
    {
        ArgumentNullException.ThrowIfNull(image);
        ArgumentNullException.ThrowIfNull(curve);

        ReadOnlySpan<byte> source = image.Pixels;
        // The output is a fresh copy, so the input image stays unchanged, and unselected channels
        // and alpha carry over.
        byte[] pixels = new byte[source.Length];
        source.CopyTo(pixels);
        bool red = channel is ColorChannel.Rgb or ColorChannel.Red;
        bool green = channel is ColorChannel.Rgb or ColorChannel.Green;
        bool blue = channel is ColorChannel.Rgb or ColorChannel.Blue;
        byte[] lut = curve._lut;
        for (int at = 0; at < pixels.Length; at += 4)
        {
            if (red)
            {
                pixels[at] = lut[pixels[at]];
            }
            if (green)
            {
                pixels[at + 1] = lut[pixels[at + 1]];
            }
            if (blue)
            {
                pixels[at + 2] = lut[pixels[at + 2]];
            }
        }
        return new(image.Width, image.Height, pixels);
    }

    /// <summary>
    ///     Die Kurve mit <i>Saettigung verfeinern</i>: ab <c>100</c> wie
    ///     <see cref="Apply(RgbaImage,ToneCurve,ColorChannel)" />; darunter wird die neue Helligkeit
    ///     (Gewichte <c>0.299, 0.587, 0.114</c>) mit dem urspruenglichen Farbanteil des Pixels
    ///     kombiniert und mit <c>refineSaturation / 100</c> zur reinen Kurve hin gemischt.
    /// </summary>
    public static RgbaImage ApplyRefined(RgbaImage image, ToneCurve curve, double refineSaturation)
    {
        ArgumentNullException.ThrowIfNull(image);
        ArgumentNullException.ThrowIfNull(curve);
        if (!double.IsFinite(refineSaturation) || refineSaturation is < 0 or > 200)
        {
            throw new ArgumentOutOfRangeException(nameof(refineSaturation), refineSaturation,
                "Saettigung verfeinern muss zwischen 0 und 200 liegen.");
        }
        // Values from 100 to 200 are accepted, but all of them give the plain curve on all three
        // colour channels.
        if (refineSaturation >= 100)
        {
            return Apply(image, curve);
        }

        double amount = refineSaturation / 100;
        byte[] lut = curve._lut;
        ReadOnlySpan<byte> source = image.Pixels;
        byte[] pixels = new byte[source.Length];
        // These buffers are allocated once before the loop; a stackalloc inside the loop would
        // claim new stack space for every pixel until the method returns.
        Span<double> shift = stackalloc double[3];
        Span<double> adjusted = stackalloc double[3];
        for (int at = 0; at < source.Length; at += 4)
        {
            double luma = (0.299 * (source[at] / 255.0))
                          + (0.587 * (source[at + 1] / 255.0))
                          + (0.114 * (source[at + 2] / 255.0));
            for (int channel = 0; channel < 3; channel++)
            {
                adjusted[channel] = lut[source[at + channel]] / 255.0;
                // This is each channel's colour offset from the original brightness. Adding it to
                // the new brightness carries the original colour over.
                shift[channel] = (source[at + channel] / 255.0) - luma;
            }
            double adjustedLuma = (0.299 * adjusted[0]) + (0.587 * adjusted[1]) + (0.114 * adjusted[2]);

            // Ein einziger Faktor fuer alle drei Farbanteile, damit der Farbton erhalten bleibt,
            // wenn der Farbanteil den Wertebereich verlassen wuerde.
            double stay = 1;
            for (int channel = 0; channel < 3; channel++)
            {
                if (adjustedLuma + shift[channel] > 1)
                {
                    // Here adjustedLuma + shift is above 1. adjustedLuma is a weighted mean of
                    // values in [0, 1] whose weights sum to 1, so shift must be positive and the
                    // quotient lies in [0, 1), with no division by zero. Example: adjustedLuma 0.9
                    // and shift 0.2 give 0.5, and 0.9 + 0.5 · 0.2 = 1.
                    stay = Math.Min(stay, (1 - adjustedLuma) / shift[channel]);
                }
                else if (adjustedLuma + shift[channel] < 0)
                {
                    // This mirrors the case above: the sum is below 0, so shift is negative. The
                    // factor again lies in [0, 1) and pulls the channel exactly to 0.
                    stay = Math.Min(stay, -adjustedLuma / shift[channel]);
                }
            }
            for (int channel = 0; channel < 3; channel++)
            {
                double value = adjustedLuma + (stay * shift[channel]);
                // With amount 0 the pixel keeps the curve's brightness and its original colour
                // offsets. As amount moves towards 1, each channel moves towards its plain curve
                // output.
                double blended = value + (amount * (adjusted[channel] - value));
                pixels[at + channel] = (byte)double.Clamp(
                    double.Round(blended * 255, MidpointRounding.AwayFromZero), 0, 255);
            }
            // Alpha is copied unchanged; the new buffer starts out all zero.
            pixels[at + 3] = source[at + 3];
        }
        return new(image.Width, image.Height, pixels);
    }

    /// <summary>
    ///     Ob die Kurve jeden Tonwert <c>0</c> bis <c>255</c> auf sich selbst abbildet.
    /// </summary>
    internal bool IsIdentity
    {
        get
        {
            for (int value = 0; value < 256; value++)
            {
                if (this._lut[value] != value)
                {
                    return false;
                }
            }
            return true;
        }
    }

    /// <summary>
    ///     Die Steigungen einer monotonen kubischen Hermite-Interpolation je Stuetzstelle.
    /// </summary>
    /// <param name="x">Die Eingabewerte, steigend.</param>
    /// <param name="y">Die Ausgabewerte, monoton nicht fallend.</param>
    private static double[] ComputeMonotoneTangents(double[] x, double[] y)
    {
        int count = x.Length;
        var secant = new double[count - 1];
        for (int at = 0; at < count - 1; at++)
        {
            double dx = x[at + 1] - x[at];
            secant[at] = dx > 0 ? (y[at + 1] - y[at]) / dx : 0;
        }

        var tangent = new double[count];
        // Each end point has only one neighbouring segment and takes that segment's secant.
        tangent[0] = secant[0];
        tangent[count - 1] = secant[count - 2];
        for (int at = 1; at < count - 1; at++)
        {
            // The outputs here are non-decreasing, so secants are never negative. The product can
            // only be 0, and only next to a flat segment.
            tangent[at] = secant[at - 1] * secant[at] <= 0 ? 0 // lokale Gipfel/Mulden: waagerecht
                : (secant[at - 1] + secant[at]) / 2;                 // sonst Durchschnitt der Sehnen
        }

        // This pass runs left to right and overwrites tangent[at + 1]. The next segment therefore
        // starts from the already reduced value, so changing the order changes the result.
        for (int at = 0; at < count - 1; at++)
        {
            // A flat segment gets zero slope at both ends, so the cubic cannot bulge above or
            // below the flat stretch. This also sets the start slope of the next segment.
            if (secant[at] == 0)
            {
                tangent[at] = tangent[at + 1] = 0;
                continue;
            }

            double a = tangent[at] / secant[at];
            double b = tangent[at + 1] / secant[at];
            // Tangents are 0 or averages of non-negative secants, so these ratios are not negative
            // for non-decreasing outputs. This clip only holds them at 0.
            if (a < 0)
            {
                tangent[at] = 0;
                a = 0;
            }
            if (b < 0)
            {
                tangent[at + 1] = 0;
                b = 0;
            }
            double radius = (a * a) + (b * b);
            // When a² + b² is above 9, the end slopes are scaled onto the circle of radius 3,
            // which keeps the cubic on this segment monotone. Example: a = b = 3 gives 18 and a
            // scale of 3/√18 ≈ 0.707, so both slopes become about 2.12 times the secant.
            if (radius > 9)
            {
                double scale = 3 / Math.Sqrt(radius);
                tangent[at] = scale * a * secant[at];
                tangent[at + 1] = scale * b * secant[at];
            }
        }
        return tangent;
    }

    /// <summary>
    ///     Die 256 Ausgabewerte der Kurve durch die sortierten Stuetzstellen, auf ganze Tonwerte
    ///     gerundet.
    /// </summary>
    private static byte[] BuildLut(ToneCurvePoint[] sortedPoints)
    {
        int count = sortedPoints.Length;
        var inputs = new double[count];
        var outputs = new double[count];
        for (int index = 0; index < count;
            index++)
        {
            inputs[index] = sortedPoints[index].Input;
            outputs[index] = sortedPoints[index].Output;
        }
        double[] tangents = ComputeMonotoneTangents(inputs, outputs);

        var lut = new byte[256];
        int segment = 0;
        for (int value = 0; value < 256; value++)
        {
            double x = value / 255.0;
            // Values rise, so the segment index only moves forward, and it stops at the last
            // segment. Because the test is strict, a value sitting exactly on a knot stays in the
            // left segment with ratio 1.
            while (segment < count - 2 && x > inputs[segment + 1])
            {
                segment++;
            }

            double width = inputs[segment + 1] - inputs[segment];
            // Before the first knot or after the last one, ratio clamps to 0 or 1, so the curve
            // continues flat at the end outputs. Example: with points (0.2, 0.1) and (1, 1), every
            // value up to 51 maps to 0.1 · 255 = 25.5, which is stored as 26.
            double ratio = width > 0 ? Math.Clamp((x - inputs[segment]) / width, 0, 1) : 0;
            double ratioSquare = ratio * ratio;
            double ratioCube = ratioSquare * ratio;
            // These are the Hermite basis functions. At ratio 0 the output is outputs[segment], at
            // ratio 1 it is outputs[segment + 1], and the tangents are scaled by the segment
            // width.
            double h00 = (2 * ratioCube) - (3 * ratioSquare) + 1;
            double h10 = ratioCube - (2 * ratioSquare) + ratio;
            double h01 = (-2 * ratioCube) + (3 * ratioSquare);
            double h11 = ratioCube - ratioSquare;
            double output = (h00 * outputs[segment]) + (h10 * width * tangents[segment])
                                                     + (h01 * outputs[segment + 1])
                                                     + (h11 * width * tangents[segment + 1]);
            // Clamping keeps the byte cast in range even if the cubic or floating error leaves [0,
            // 1].
            output = Math.Clamp(output, 0, 1);
            // double.Round without a mode rounds halves to even, unlike the away-from-zero
            // rounding in SpotRemoval. So 25.5 becomes 26, and 26.5 also becomes 26.
            lut[value] = (byte)Math.Clamp(double.Round(output * 255), 0, 255);
        }
        return lut;
    }

    /// <summary>
    ///     Die Kurve, die jeden Tonwert unveraendert laesst.
    /// </summary>
    public static ToneCurve Identity { get; } = FromPoints(new ToneCurvePoint(0, 0),
                                                                new ToneCurvePoint(1, 1));
}
