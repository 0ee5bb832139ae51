/*
 * Models the PDF shading dictionaries and turns them into PDF objects. The static factories (Aus,
 * Axial, Radial, Mesh, Function) check the input and build one of four private subclasses. Each
 * subclass supplies ShadingType, Coords and MapCoordinates, and where the base versions don't fit
 * it also overrides ResourceKey and BuildObject. ResourceKey is built from every parameter that
 * affects output, so shadings with equal parameters get the same key. BuildObject receives an
 * addIndirect callback, which the color space and, for type 1, the sampled function use to place
 * indirect objects in the file.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

using AlnoTo.Grafik;
using AlnoTo.Pdf.Objects;

namespace AlnoTo.Pdf.Colors;

/// <summary>Modellklasse eines PDF-Verlaufs.</summary>
public abstract class PdfShading
{
    /// <summary>PDF-Wert des Verlaufstyps (2 = axial, 3 = radial).</summary>
    public abstract int ShadingType { get; }

    /// <summary>Lage-Parameter des Verlaufstyps.</summary>
    public abstract double[] Coords { get; }

    /// <summary>Bildet die Lagekoordinaten mit einer (eingeschraenkten) Abbildung in neue Koordinaten ab.</summary>
    /// <param name="mapPoint">Abbildung einer Flaechenlage in eine neue Flaechenlage.</param>
    /// <param name="mapLength">Abbildung einer Laenge in eine neue Laenge.</param>
    public abstract PdfShading MapCoordinates(Func<double, double, (double X, double Y)> mapPoint,
                                              Func<double, double> mapLength);

    /// <summary>
    /// Constructor for stop-based shadings (axial, radial). It keeps the given stops array itself,
    /// so the subclasses hand over arrays they own.
    /// </summary>
    private protected PdfShading(PdfColorSpace colorSpace, ColorStop[] stops, bool extendStart, bool extendEnd)
    {
        ColorSpace = colorSpace;
        Stops = stops;
        ExtendStart = extendStart;
        ExtendEnd = extendEnd;
    }

    /// <summary>
    /// Constructor for shadings without stops (function, mesh). It sets empty stops and no
    /// extension; those subclasses override ResourceKey and BuildObject, so these defaults never
    /// reach their output.
    /// </summary>
    private protected PdfShading(PdfColorSpace colorSpace)
    {
        ColorSpace = colorSpace;
        Stops = [];
        ExtendStart = false;
        ExtendEnd = false;
    }

    /// <summary>Farbraum des Verlaufs.</summary>
    public PdfColorSpace ColorSpace { get; }

    /// <summary><see langword="true"/>, wenn der Verlauf ueber den Anfang hinaus erweitert wird.</summary>
    public bool ExtendStart { get; }

    /// <summary><see langword="true"/>, wenn der Verlauf ueber das Ende hinaus erweitert wird.</summary>
    public bool ExtendEnd { get; }

    /// <summary>Stuetzstellen des Verlaufs.</summary>
    public ColorStop[] Stops { get; }

    /// <summary>Eindeutiger Schluessel unter dem der Verlauf im Ressourcen-Dictionary <c>/Shading</c> angelegt wird.</summary>
    public virtual string ResourceKey => $"sh{ShadingType}" +
                                         $"_{string.Join(",", Coords.Select(Format))}" +
                                         $"_{ColorSpace.ResourceKey}_{(ExtendStart ? 1 : 0)}{(ExtendEnd ? 1 : 0)}" +
                                         $"_{string.Join(";", Stops.Select(d => Format(d.Position) + "," + string.Join(",", d.Components.Select(Format))))}";

    /// <summary>Baut das <c>Shading</c>-Objekt.</summary>
    /// <param name="addIndirect">Fuegt indirekte Objekte in die Datei ein und liefert ihre Referenzen.</param>
    public virtual PdfObject BuildObject(Func<PdfObject, PdfReference> addIndirect)
    {
        ArgumentNullException.ThrowIfNull(addIndirect);

        // Coords are written as reals in the order each subclass returns them: four values for
        // axial, six for radial.
        PdfArray coords = [];
        foreach (double coord in Coords)
        {
            coords.Add(new PdfReal(coord));
        }

        // Domain is fixed to [0 1], so ShadingFunction.Build has to treat the stop positions on
        // that interval; the Extend flags come straight from the properties.
        return new PdfDictionary
        {
            ["ShadingType"] = new PdfInteger(ShadingType),
            ["ColorSpace"] = ColorSpace.BuildObject(addIndirect),
            ["Coords"] = coords,
            ["Domain"] = new PdfArray([new PdfInteger(0), new PdfInteger(1)]),
            ["Function"] = ShadingFunction.Build(Stops),
            ["Extend"] = new PdfArray([PdfBoolean.Of(ExtendStart), PdfBoolean.Of(ExtendEnd)])
        };
    }

    /// <summary>Baut das PDF-Verlaufsmodell aus einem rendererneutralen <see cref="Verlauf"/>-Modell.</summary>
    /// <param name="verlauf">Der rendererneutrale Verlauf.</param>
    public static PdfShading Aus(Verlauf verlauf)
    {
        ArgumentNullException.ThrowIfNull(verlauf);

        // The color space is converted before the type switch, so this happens for every variant,
        // including the one that is then rejected.
        PdfColorSpace colorSpace = PdfColorSpace.Aus(verlauf.Farbraum);

        // Dispatches on the runtime type of the neutral model; any other Verlauf subclass ends in
        // NotSupportedException.
        return verlauf switch
        {
            AchsenVerlauf axial => Axial(axial.X0, axial.Y0, axial.X1, axial.Y1, colorSpace, axial.Stopps,
                                          axial.ErweiterungAnfang, axial.ErweiterungEnde),
            KreisVerlauf radial => Radial(radial.X0, radial.Y0, radial.R0, radial.X1, radial.Y1, radial.R1, colorSpace,
                                           radial.Stopps, radial.ErweiterungAnfang, radial.ErweiterungEnde),
            GitterVerlauf mesh => Mesh(mesh.Typ, colorSpace, mesh.BitsJeKoordinate, mesh.BitsJeKomponente,
                                       mesh.BitsJeKennung, mesh.Decode, mesh.PunkteJeZeile, mesh.Daten),
            _ => throw new NotSupportedException($"Der Verlaufstyp '{verlauf.GetType().Name}' wird nicht unterstuetzt.")
        };
    }

    /// <summary>Baut einen axialen (linearen) PDF-Verlauf.</summary>
    public static PdfShading Axial(double x0, double y0, double x1, double y1, PdfColorSpace colorSpace,
                                   IReadOnlyList<ColorStop> stops, bool extendStart = true, bool extendEnd = true)
    {
        // Verlauf.Achse builds the neutral model from the same arguments. The stops are then taken
        // from its result rather than from the parameter, so whatever that factory does to the
        // stops also applies here; ToArray gives the shading its own array.
        AchsenVerlauf shading = Verlauf.Achse(x0, y0, x1, y1, colorSpace, stops, extendStart, extendEnd);
        return new AxialShading(x0, y0, x1, y1, colorSpace, shading.Stopps.ToArray(), extendStart, extendEnd);
    }

    /// <summary>Baut einen radialen PDF-Verlauf.</summary>
    public static PdfShading Radial(double x0, double y0, double r0, double x1, double y1, double r1,
                                    PdfColorSpace colorSpace, IReadOnlyList<ColorStop> stops,
                                    bool extendStart = true, bool extendEnd = true)
    {
        // Same pattern as Axial: the stops come from the Verlauf.Kreis result, not from the raw
        // argument.
        KreisVerlauf shading = Verlauf.Kreis(x0, y0, r0, x1, y1, r1, colorSpace, stops, extendStart, extendEnd);
        return new RadialShading(x0, y0, r0, x1, y1, r1, colorSpace, shading.Stopps.ToArray(), extendStart, extendEnd);
    }

    /// <summary>
    /// Rejects NaN and both infinities; the exception names the parameter that was checked.
    /// </summary>
    private static void StreamCoordinate(double value, string paramName)
    {
        if (!double.IsFinite(value))
        {
            throw new ArgumentException("Die Koordinate muss ein endlicher Wert sein.", paramName);
        }
    }

    /// <summary>Baut einen gitterbasierten PDF-Verlauf (Shading-Typ 4, 5, 6 oder 7).</summary>
    public static PdfShading Mesh(int shadingType, PdfColorSpace colorSpace, int bitsPerCoordinate,
                                  int bitsPerComponent, int bitsPerFlag, IReadOnlyList<double> decode,
                                  int? verticesPerRow, ReadOnlyMemory<byte> data)
    {
        // Die Validierung liegt im <see cref="Verlauf.Gitter"/>.
        Verlauf.Gitter(shadingType, colorSpace, bitsPerCoordinate, bitsPerComponent, bitsPerFlag, decode,
                       verticesPerRow, data);
        // Verlauf.Gitter is called only for its checks and its result is discarded; decode is
        // copied into an array.
        return new MeshShading(shadingType, colorSpace, bitsPerCoordinate, bitsPerComponent, bitsPerFlag,
                               decode.ToArray(), verticesPerRow, data);
    }

    /// <summary>Baut einen funktionsbasierten PDF-Verlauf (Shading-Typ 1).</summary>
    /// <param name="colorAt">Liefert die Farbe an einem Punkt als Komponenten-Liste.</param>
    /// <param name="matrix">Optionale Koordinatenmatrix; ohne Angabe gilt die Einheitsmatrix.</param>
    public static PdfShading Function(double x0, double y0, double x1, double y1, PdfColorSpace colorSpace,
                                      int columns, int rows, Func<double, double, IReadOnlyList<double>> colorAt,
                                      IReadOnlyList<double>? matrix = null)
    {
        ArgumentNullException.ThrowIfNull(colorSpace);
        ArgumentNullException.ThrowIfNull(colorAt);
        StreamCoordinate(x0, nameof(x0));
        StreamCoordinate(y0, nameof(y0));
        StreamCoordinate(x1, nameof(x1));
        StreamCoordinate(y1, nameof(y1));
        // Indexed spaces are rejected because the samples below are component values scaled from
        // 0..1, not palette indices.
        if (colorSpace.IsIndexed)
        {
            throw new ArgumentException("Ein Verlauf in einem Indexed-Farbraum wird nicht unterstuetzt.",
                                        nameof(colorSpace));
        }

        // At least two columns and two rows are required, so each axis has distinct first and last
        // sample points.
        if (columns < 2)
        {
            throw new ArgumentException($"Der Verlauf muss mindestens zwei Spalten haben (angegeben: {columns}).",
                                        nameof(columns));
        }

        if (rows < 2)
        {
            throw new ArgumentException($"Der Verlauf muss mindestens zwei Zeilen haben (angegeben: {rows}).",
                                        nameof(rows));
        }

        double[]? transform = null;
        if (matrix != null)
        {
            // A matrix must hold exactly six finite values; without one, transform stays null and
            // BuildObject writes the identity.
            if (matrix.Count != 6 || matrix.Any(v => !double.IsFinite(v)))
            {
                throw new ArgumentException("Die Funktionsmatrix muss sechs endliche Werte umfassen.",
                                            nameof(matrix));
            }

            transform = matrix.ToArray();
        }

        int components = colorSpace.ComponentCount;
        // One byte per component in row order, with x varying fastest. For example, 3 columns × 2
        // rows in RGB gives 18 bytes.
        byte[] samples = new byte[columns * rows * components];
        int index = 0;
        for (int row = 0; row < rows; ++row)
        {
            // Rows are spread evenly from y0 to y1 inclusive. For example, y0 = 0, y1 = 10, rows =
            // 3 gives y = 0, 5, 10.
            double y = rows == 1 ? y0 : y0 + (y1 - y0) * row / (rows - 1);
            for (int column = 0; column < columns; ++column)
            {
                double x = columns == 1 ? x0 : x0 + (x1 - x0) * column / (columns - 1);
                IReadOnlyList<double> color = colorAt(x, y);
                // Every call must return exactly ComponentCount values; a null result is reported
                // as 0 components.
                if (color == null || color.Count != components)
                {
                    throw new ArgumentException($"Jeder Farbwert muss {components} Komponenten " +
                                                $"umfassen (angegeben: {color?.Count ?? 0}).",
                                                nameof(colorAt));
                }

                foreach (double component in color)
                {
                    // Each component is passed through ColorMath.Clamp, scaled by 255 and rounded
                    // with Math.Round's default to-even rule. For example, 0.5 gives 127.5, which
                    // rounds to 128.
                    samples[index++] = (byte)Math.Round(ColorMath.Clamp(component) * 255.0);
                }
            }
        }

        // The arguments are passed as x0, x1, y0, y1 to match the constructor, which differs from
        // this method's own parameter order.
        return new FunctionShading(x0, x1, y0, y1, colorSpace, columns, rows, samples, transform);
    }

    private static string Format(double value)
        => value.ToString("R", CultureInfo.InvariantCulture);

    /// <summary>
    /// Function-based shading (type 1). Coords is empty and MapCoordinates returns the same
    /// instance, so coordinate mapping leaves it unchanged.
    /// </summary>
    private sealed class FunctionShading : PdfShading
    {
        private readonly double x0, x1, y0, y1;
        private readonly int columns, rows;
        private readonly byte[] samples;
        private readonly double[]? matrix;

        public FunctionShading(double x0, double x1, double y0, double y1, PdfColorSpace colorSpace,
                               int columns, int rows, byte[] samples, double[]? matrix) : base(colorSpace)
        {
            this.x0 = x0; this.x1 = x1; this.y0 = y0; this.y1 = y1;
            this.columns = columns; this.rows = rows; this.samples = samples; this.matrix = matrix;
        }

        public override int ShadingType => 1;
        public override double[] Coords => [];
        public override PdfShading MapCoordinates(Func<double, double, (double X, double Y)> mapPoint,
                                                  Func<double, double> mapLength)
            => this;

        /// <summary>
        /// The key covers the domain, color space, grid size, matrix ("-" when absent) and a
        /// checksum of the samples, so two grids with the same geometry but different colors get
        /// different keys.
        /// </summary>
        public override string ResourceKey =>
            $"sh1_{Format(x0)},{Format(x1)},{Format(y0)},{Format(y1)}_{ColorSpace.ResourceKey}_" +
            $"{columns},{rows}_{(matrix == null ? "-" : string.Join(",", matrix.Select(Format)))}_{Checksum()}";

        /// <summary>
        /// 32-bit FNV-1a over the sample bytes, using offset basis 2166136261 and prime 16777619.
        /// The uint multiplication wraps around in the default unchecked context.
        /// </summary>
        private uint Checksum()
        {
            uint result = 2166136261;
            foreach (byte sample in samples)
            {
                result = (result ^ sample) * 16777619;
            }

            return result;
        }

        public override PdfObject BuildObject(Func<PdfObject, PdfReference> addIndirect)
        {
            ArgumentNullException.ThrowIfNull(addIndirect);

            // Range holds one 0/1 pair per component, matching the 0..255 bytes. For example, RGB
            // gives [0 1 0 1 0 1].
            int components = ColorSpace.ComponentCount;
            PdfArray decode = [];
            for (int i = 0; i < components; ++i)
            {
                decode.Add(new PdfInteger(0));
                decode.Add(new PdfInteger(1));
            }

            // The sampled function (type 0) goes into its own stream, added through addIndirect.
            // Its Domain is the sampled rectangle, Size is columns × rows, and 8 bits per sample
            // matches the byte array.
            PdfReference function = addIndirect(new PdfStream(new PdfDictionary
            {
                ["FunctionType"] = new PdfInteger(0),
                ["Domain"] = new PdfArray([new PdfReal(x0), new PdfReal(x1), new PdfReal(y0), new PdfReal(y1)]),
                ["Range"] = decode,
                ["Size"] = new PdfArray([new PdfInteger(columns), new PdfInteger(rows)]),
                ["BitsPerSample"] = new PdfInteger(8)
            }, samples));

            PdfArray matrixObject = [];
            // Without a matrix, the identity [1 0 0 1 0 0] is written.
            foreach (double value in matrix ?? new double[] { 1, 0, 0, 1, 0, 0 })
            {
                matrixObject.Add(new PdfReal(value));
            }

            return new PdfDictionary
            {
                ["ShadingType"] = new PdfInteger(1),
                ["ColorSpace"] = ColorSpace.BuildObject(addIndirect),
                ["Domain"] = new PdfArray([new PdfReal(x0), new PdfReal(x1), new PdfReal(y0), new PdfReal(y1)]),
                ["Matrix"] = matrixObject,
                ["Function"] = function
            };
        }
    }

    /// <summary>
    /// Axial shading (type 2). The fields are set only in the constructor; MapCoordinates returns a
    /// new instance instead of changing this one.
    /// </summary>
    private sealed class AxialShading : PdfShading
    {
        private double x0, y0, x1, y1;

        public AxialShading(double x0, double y0, double x1, double y1, PdfColorSpace colorSpace,
                            ColorStop[] stops, bool extendStart, bool extendEnd)
            : base(colorSpace, stops, extendStart, extendEnd)
        {
            this.x0 = x0; this.y0 = y0; this.x1 = x1; this.y1 = y1;
        }

        public override int ShadingType => 2;
        /// <summary>
        /// Builds a new array on each access, in the order x0, y0, x1, y1, which ResourceKey and
        /// BuildObject both rely on.
        /// </summary>
        public override double[] Coords => [x0, y0, x1, y1];

        public override PdfShading MapCoordinates(Func<double, double, (double X, double Y)> mapPoint,
                                                  Func<double, double> mapLength)
        {
            (double X, double Y) start = mapPoint(x0, y0);
            (double X, double Y) end = mapPoint(x1, y1);
            // Only the two end points are mapped; the new instance reuses the same stops array and
            // extension flags.
            return new AxialShading(start.X, start.Y, end.X, end.Y, ColorSpace, Stops, ExtendStart, ExtendEnd);
        }
    }

    /// <summary>
    /// Radial shading (type 3), with a start circle and an end circle, each given as a center and a
    /// radius.
    /// </summary>
    private sealed class RadialShading : PdfShading
    {
        private double x0, y0, r0, x1, y1, r1;

        public RadialShading(double x0, double y0, double r0, double x1, double y1, double r1,
                             PdfColorSpace colorSpace, ColorStop[] stops, bool extendStart, bool extendEnd)
            : base(colorSpace, stops, extendStart, extendEnd)
        {
            this.x0 = x0; this.y0 = y0; this.r0 = r0;
            this.x1 = x1; this.y1 = y1; this.r1 = r1;
        }

        public override int ShadingType => 3;
        public override double[] Coords => [x0, y0, r0, x1, y1, r1];

        public override PdfShading MapCoordinates(Func<double, double, (double X, double Y)> mapPoint,
                                                  Func<double, double> mapLength)
        {
            (double X, double Y) center0 = mapPoint(x0, y0);
            (double X, double Y) center1 = mapPoint(x1, y1);
            // Centers go through mapPoint and radii through mapLength. Math.Abs keeps the radii
            // non-negative when the length mapping flips sign; for example, mapLength(r) = -2r
            // turns r0 = 5 into 10.
            return new RadialShading(center0.X, center0.Y, Math.Abs(mapLength(r0)), center1.X, center1.Y,
                                     Math.Abs(mapLength(r1)), ColorSpace, Stops, ExtendStart, ExtendEnd);
        }
    }

    /// <summary>
    /// Mesh shading (types 4 to 7) stored as already packed vertex data. Coords is empty and
    /// MapCoordinates returns this instance, so coordinate mapping does not move the mesh.
    /// </summary>
    private sealed class MeshShading : PdfShading
    {
        private readonly int typ;
        private readonly int bitsPerCoordinate;
        private readonly int bitsPerComponent;
        private readonly int bitsPerFlag;
        private readonly double[] decode;
        private readonly int? verticesPerRow;
        private readonly ReadOnlyMemory<byte> data;

        public MeshShading(int typ, PdfColorSpace colorSpace, int bitsPerCoordinate, int bitsPerComponent,
                           int bitsPerFlag, double[] decode, int? verticesPerRow, ReadOnlyMemory<byte> data)
            : base(colorSpace)
        {
            this.typ = typ;
            this.bitsPerCoordinate = bitsPerCoordinate;
            this.bitsPerComponent = bitsPerComponent;
            this.bitsPerFlag = bitsPerFlag;
            this.decode = decode;
            this.verticesPerRow = verticesPerRow;
            this.data = data;
        }

        public override int ShadingType => typ;
        public override double[] Coords => [];
        public override PdfShading MapCoordinates(Func<double, double, (double X, double Y)> mapPoint,
                                                  Func<double, double> mapLength)
            => this;

        public override string ResourceKey
        {
            get
            {
                // The same FNV-1a hash as FunctionShading.Checksum, computed here over the mesh
                // data bytes.
                uint checksum = 2166136261;
                foreach (byte value in data.Span)
                {
                    checksum = (checksum ^ value) * 16777619;
                }

                // The key also includes the data length. A null verticesPerRow becomes an empty
                // segment between the underscores.
                return
                    $"sh{typ}_{ColorSpace.ResourceKey}_{bitsPerCoordinate},{bitsPerComponent},{bitsPerFlag}_" +
                    $"{string.Join(",", decode.Select(Format))}_{verticesPerRow}_{data.Length}_" +
                    $"{checksum}";
            }
        }

        public override PdfObject BuildObject(Func<PdfObject, PdfReference> addIndirect)
        {
            ArgumentNullException.ThrowIfNull(addIndirect);

            PdfArray decodeArray = [];
            foreach (double value in decode)
            {
                decodeArray.Add(new PdfReal(value));
            }

            PdfDictionary dictionary = new()
            {
                ["ShadingType"] = new PdfInteger(typ),
                ["ColorSpace"] = ColorSpace.BuildObject(addIndirect),
                ["BitsPerCoordinate"] = new PdfInteger(bitsPerCoordinate),
                ["BitsPerComponent"] = new PdfInteger(bitsPerComponent),
                ["Decode"] = decodeArray
            };
            // Type 5 writes VerticesPerRow; every other type writes BitsPerFlag instead. The
            // null-forgiving access relies on a value being present, because .Value on null throws
            // InvalidOperationException.
            if (typ == 5)
            {
                dictionary["VerticesPerRow"] = new PdfInteger(verticesPerRow!.Value);
            }
            else
            {
                dictionary["BitsPerFlag"] = new PdfInteger(bitsPerFlag);
            }

            // The mesh is returned as a stream with data as its content, not as a reference; the
            // caller decides how it is placed in the file.
            return new PdfStream(dictionary, data);
        }
    }
}
