/*
 * Turns gradient descriptions into PDF shading objects of type 1 (function-based), 2 (axial), 3
 * (radial) or 4 to 7 (mesh), each as a private subclass of PdfShading built by a static factory.
 * The factories Aus, Axial, Radial, Function and Mesh check their input and then create the
 * matching subclass. Afterwards a shading is used through three members: ResourceKey gives a text
 * key that treats equal content as one resource, MapCoordinates moves the geometry into another
 * coordinate system, and BuildObject writes the PDF dictionary or stream. Any objects that must be
 * indirect are created through the addIndirect callback that BuildObject receives.
 */
using System.Globalization;

using AlnoTo.Grafik;
using AlnoTo.Pdf.Objects;

namespace AlnoTo.Pdf.Colors;

/// <summary>Eine in eine PDF-Datei eingebettete Schattierung (ISO 32000-1 §8.7.4) — Typ 2 (axial), Typ 3 (radial), Typ 4 bis 7 (Gitter)
/// oder Typ 1 (funktionsbasiert).</summary>
public abstract class PdfShading
{
    /// <summary>Die Schattierungsart (§8.7.4.3 Tabelle 76) — 1 = funktionsbasiert, 2 = axial, 3 = radial, 4−7 = Gitter.</summary>
    public abstract int        ShadingType { get; }

    /// <summary>Die Werte des <c>/Coords</c>-Eintrags — Anfangs- und Endpunkt eines axialen, Mittelpunkte und Radien eines
    /// radialen Verlaufs. Fuer ein Gitter und eine funktionsbasierte Schattierung ist es leer.</summary>
    public abstract double[]   Coords { get; }

    /// <summary>Bildet die Punkte mit <paramref name="mapPoint"/> und die Radien mit <paramref name="mapLength"/> ab und liefert
    /// eine neue Schattierung mit diesen Werten. Gitter und funktionsbasierte Schattierungen liefern <c>this</c>.</summary>
    public abstract PdfShading MapCoordinates(Func<double, double, (double X, double Y)> mapPoint, Func<double, double> mapLength);

    /// <summary>
    /// Used by the axial and radial shadings; the stops array is stored as passed, and
    /// MapCoordinates hands the same array on to the new instance.
    /// </summary>
    private protected PdfShading(PdfColorSpace colorSpace, ColorStop[] stops, bool extendStart, bool extendEnd)
    {
        this.ColorSpace = colorSpace;
        this.Stops      = stops;
        this.ExtendStart = extendStart;
        this.ExtendEnd   = extendEnd;
    }

    /// <summary>Fuer eine Schattierung ohne Stuetzstellen.</summary>
    private protected PdfShading(PdfColorSpace colorSpace)
    {
        // Function and mesh shadings use this form, so their base Stops are empty and both Extend
        // flags are false; they override BuildObject and ResourceKey and do not use these values.
        this.ColorSpace  = colorSpace;
        this.Stops       = [];
        this.ExtendStart = false;
        this.ExtendEnd   = false;
    }

    /// <summary>Der Farbraum der <c>Color</c>-Komponenten des Schattierungswoerterbuchs (§8.7.4.2 Tabelle 72).</summary>
    public PdfColorSpace   ColorSpace   { get; }

    /// <summary>Vom ersten Stützpunkt aus in Richtung des Anfangs des Vektors fortsetzen.</summary>
    public bool            ExtendStart  { get; }

    /// <summary>Vom letzten Stützpunkt aus in Richtung des Endes des Vektors fortsetzen.</summary>
    public bool            ExtendEnd    { get; }

	/// <summary>Die Stützstellen des Farbverlaufs, aus denen <see cref="ShadingFunction"/> die Funktion der Schattierung baut.</summary>
	public ColorStop[]     Stops        { get; }

	/// <summary>Der Schluessel der Ressource: Art, Koordinaten, Farbraum, Fortsetzung und Stuetzstellen. Zwei Schattierungen mit
	/// demselben Schluessel sind dieselbe Ressource.</summary>
    public virtual string ResourceKey
        => $"SH{ShadingType}:{string.Join(",", Coords.Select(Format))}:{ColorSpace.ResourceKey}:{(ExtendStart ? 1 : 0)}{(ExtendEnd ? 1 : 0)}:{string.Join("|", Stops.Select(s => Format(s.Position) + ">" + string.Join(",", s.Components.Select(Format))))}";

    /// <summary>Baut das Schattierungswörterbuch (<c>ShadingType</c>/<c>ColorSpace</c>/<c>Coords</c>/<c>Domain</c>/<c>Function</c>/<c>Extend</c>) und legt nachgeordnete Objekte über <paramref name="addIndirect"/> an.</summary>
    public virtual PdfObject BuildObject(Func<PdfObject, PdfReference> addIndirect)
    {
        // addIndirect is also passed on to ColorSpace.BuildObject, so the colour space can create
        // its own indirect objects.
        ArgumentNullException.ThrowIfNull(addIndirect);

        // Only the axial (4 values) and radial (6 values) subclasses reach this base
        // implementation, because the other two override BuildObject.
        var coords = new PdfArray();
        foreach (var value in Coords) coords.Add(new PdfReal(value));

        // The dictionary is returned directly and not registered through addIndirect; the caller
        // decides how to embed it.
        var dictionary = new PdfDictionary
        {
            ["ShadingType"] = new PdfInteger(ShadingType),
            ["ColorSpace"]  = ColorSpace.BuildObject(addIndirect),
            ["Coords"]      = coords,

            // Ueber der ganzen Wertespanne abtasten — 0 bis 1 ist der Normalfall einer normalisierten Stuetzstellenfunktion.
            ["Domain"]      = new PdfArray([new PdfInteger(0), new PdfInteger(1)]),

            ["Function"]    = ShadingFunction.Build(Stops),
            ["Extend"]      = new PdfArray([PdfBoolean.Of(ExtendStart), PdfBoolean.Of(ExtendEnd)]),
        };

        return dictionary;
    }

    /// <summary>Setzt einen <see cref="Verlauf"/> in die passende Schattierung um — axial, radial oder Gitter.</summary>
    public static PdfShading Aus(Verlauf verlauf)
    {
        // The colour space is converted once and shared by all three branches.
        ArgumentNullException.ThrowIfNull(verlauf);
        var raum = PdfColorSpace.Aus(verlauf.Farbraum);

        // Axial, circle and mesh gradients go through the public factories, so they get the same
        // checks as direct calls; any other Verlauf subtype throws NotSupportedException.
        return verlauf switch
        {
            AchsenVerlauf  a => Axial (a.X0, a.Y0, a.X1, a.Y1,                   raum, a.Stopps, a.ErweiterungAnfang, a.ErweiterungEnde),
            KreisVerlauf   k => Radial(k.X0, k.Y0, k.R0, k.X1, k.Y1, k.R1,       raum, k.Stopps, k.ErweiterungAnfang, k.ErweiterungEnde),
            GitterVerlauf  g => Mesh  (g.Typ, raum, g.BitsJeKoordinate, g.BitsJeKomponente, g.BitsJeKennung, g.Decode, g.PunkteJeZeile, g.Daten),
            _ => throw new NotSupportedException("Der Verlauf " + verlauf.GetType().Name + " hat keine PDF-Entsprechung."),
        };
    }

    public static PdfShading Axial(double x0, double y0, double x1, double y1, PdfColorSpace colorSpace, IReadOnlyList<ColorStop> stops, bool extendStart = true, bool extendEnd = true)
    {
		// Builds the generic gradient first, and the stops stored in the shading come from the
		// Verlauf this call returns, not directly from the caller's list.
		var verlauf = AlnoTo.Grafik.Verlauf.Achse(x0, y0, x1, y1, colorSpace, stops, extendStart, extendEnd);

        return new AxialShading(x0, y0, x1, y1, colorSpace, verlauf.Stopps.ToArray(), extendStart, extendEnd);
    }

    /// <summary>
    /// Builds a Verlauf in the same way as Axial does and takes its stops from it; the radii are
    /// passed through unchanged.
    /// </summary>
    public static PdfShading Radial(double x0, double y0, double r0, double x1, double y1, double r1, PdfColorSpace colorSpace, IReadOnlyList<ColorStop> stops, bool extendStart = true, bool extendEnd = true)
    {
		var verlauf = AlnoTo.Grafik.Verlauf.Kreis(x0, y0, r0, x1, y1, r1, colorSpace, stops, extendStart, extendEnd);

        return new RadialShading(x0, y0, r0, x1, y1, r1, colorSpace, verlauf.Stopps.ToArray(), extendStart, extendEnd);
    }

    /// <summary>Eine funktionsbasierte Schattierung (Typ 1) — die Farbe <paramref name="colorAt"/>(u, v) wird auf der Flaeche von
    /// <paramref name="x0"/> bis <paramref name="x1"/> und <paramref name="y0"/> bis <paramref name="y1"/> mit <paramref name="columns"/>
    /// mal <paramref name="rows"/> Stichproben abgetastet. <paramref name="matrix"/> ist die optionale <c>/Matrix</c> der Schattierung.</summary>
    public static PdfShading Function(double x0, double y0, double x1, double y1, PdfColorSpace colorSpace, int columns, int rows, Func<double, double, IReadOnlyList<double>> colorAt, IReadOnlyList<double>? matrix = null)
    {
        // All four corners must be finite, because they are written as the /Domain of both the
        // shading and its sampled function.
        ArgumentNullException.ThrowIfNull(colorSpace);
        ArgumentNullException.ThrowIfNull(colorAt);
        RequireFinite(x0, nameof(x0));
        RequireFinite(y0, nameof(y0));
        RequireFinite(x1, nameof(x1));
        RequireFinite(y1, nameof(y1));

        // An indexed colour space is rejected before any sampling, so colorAt is never called for
        // it.
        if (colorSpace.IsIndexed)
        {
            throw new ArgumentException("Eine funktionsbasierte Schattierung kann nicht in einem /Indexed-Farbraum liegen (ISO 32000-1 §8.7.4.5.1).", nameof(colorSpace));
        }
        // With at least two columns and rows, the divisors columns - 1 and rows - 1 below are
        // never zero.
        if (columns < 2) throw new ArgumentException($"Eine funktionsbasierte Schattierung braucht mindestens 2 Spalten; angegeben sind {columns}.", nameof(columns));
        if (rows < 2)    throw new ArgumentException($"Eine funktionsbasierte Schattierung braucht mindestens 2 Zeilen; angegeben sind {rows}.", nameof(rows));

		// A null matrix is allowed and is later written as the identity; any other matrix needs
		// exactly six finite entries.
		if (matrix is not null && (matrix.Count != 6 || matrix.Any(v => !double.IsFinite(v))))
        {
            throw new ArgumentException("Die /Matrix einer Schattierung sind genau 6 endliche Werte.", nameof(matrix));
        }

        // The copy decouples the stored matrix from the caller's list.
        var matrizenLeer = matrix?.ToArray();

		// One byte per component and sample, e.g. 3 columns × 2 rows in a three-component space
		// gives 18 bytes.
		var baustein = colorSpace.ComponentCount;
        var proben   = new byte[columns * rows * baustein];
        var j     = 0;

        // Rows form the outer loop and columns the inner one, so u changes fastest within the byte
        // array, which matches the Size order [columns rows] written later.
        for (var zeile = 0; zeile < rows; zeile++)
        {
            var v = rows == 1 ? y0 : y0 + (y1 - y0) * zeile / (rows - 1);

            for (var spalte = 0; spalte < columns; spalte++)
            {
                // Evenly spaced over the whole range including both ends, e.g. x0 = 0, x1 = 10,
                // columns = 3 gives u = 0, 5, 10.
                var u        = columns == 1 ? x0 : x0 + (x1 - x0) * spalte / (columns - 1);
                var gelieferteProbe = colorAt(u, v);

                // Each sample must give exactly one value per component; a null or wrong-length
                // result stops the whole build with the count it got.
                if (gelieferteProbe is null || gelieferteProbe.Count != baustein)
                {
                    throw new ArgumentException($"Der Farbraum hat {baustein} Komponenten, f(x,y) liefert aber {(gelieferteProbe is null ? 0 : gelieferteProbe.Count)}.", nameof(colorAt));
                }

                foreach (var anteil in gelieferteProbe)
                {
                    // A component is passed through ColorMath.Clamp, scaled to 255 and rounded; if
                    // Clamp leaves 0.5 unchanged, Math.Round(127.5) gives 128 by rounding to even.
                    proben[j++] = (byte)Math.Round(ColorMath.Clamp(anteil) * 255.0);
                }
            }
        }

        // The constructor takes the corners in /Domain order x0, x1, y0, y1, which differs from
        // the order of the factory's parameters.
        return new FunctionShading(x0, x1, y0, y1, colorSpace, columns, rows, proben, matrizenLeer);
    }

    /// <summary>Eine funktionsbasierte Schattierung (Typ 1) — eine abgetastete Funktion (<c>FunctionType 0</c>) mit
    /// <c>columns × rows</c> Stichproben zu 8 Bit je Komponente ueber der <c>/Domain</c>.</summary>
    private sealed class FunctionShading : PdfShading
    {
        /// <summary>
        /// The /Domain corners, the sample grid, the packed 8-bit samples and the optional /Matrix,
        /// all fixed at construction.
        /// </summary>
        private readonly double    x0;
        private readonly double    x1;
        private readonly double    y0;
        private readonly double    y1;
        private readonly int       columns;
        private readonly int       rows;
        private readonly byte[]    samples;
        private readonly double[]? matrix;

        public FunctionShading(double x0, double x1, double y0, double y1, PdfColorSpace colorSpace, int columns, int rows, byte[] samples, double[]? matrix)
            : base(colorSpace)
        {
            this.x0      = x0;
            this.x1      = x1;
            this.y0      = y0;
            this.y1      = y1;
            this.columns = columns;
            this.rows    = rows;
            this.samples = samples;
            this.matrix  = matrix;
        }

        public override int              ShadingType => 1;

        // Die Abbildung der (u, v)-Ebene steckt vollstaendig in /Domain und /Matrix.
        public override double[]        Coords      => [];

        /// <summary>
        /// Both mapping callbacks are ignored and the same instance is returned.
        /// </summary>
        public override PdfShading      MapCoordinates(Func<double, double, (double X, double Y)> mapPoint, Func<double, double> mapLength) => this;

        /// <summary>
        /// The samples enter the key as a 32-bit hash, not as bytes; a null matrix appears as "I",
        /// so it differs from an explicitly given identity.
        /// </summary>
        public override string          ResourceKey => $"SH1:{Format(x0)},{Format(x1)},{Format(y0)},{Format(y1)}:{ColorSpace.ResourceKey}:{columns}x{rows}:{(matrix is null ? "I" : string.Join(",", matrix.Select(Format)))}:{HashSamples()}";

		/// <summary>FNV-1a-Pruefsumme der Abtastwerte.</summary>
		private uint HashSamples()
        {
            // FNV-1a with the usual 32-bit offset basis and prime; the multiplication relies on
            // uint wrapping modulo 2^32.
            uint sum = 2166136261;
            foreach (var b in samples) { sum = (sum ^ b) * 16777619; }

            return sum;
        }

        public override PdfObject BuildObject(Func<PdfObject, PdfReference> addIndirect)
        {
            ArgumentNullException.ThrowIfNull(addIndirect);

            var baustein = ColorSpace.ComponentCount;

            // One 0 1 pair per component, e.g. [0 1 0 1 0 1] for three components, which fits the
            // 0 to 1 values sampled above.
            var range = new PdfArray();
            for (var i = 0; i < baustein; i++) { range.Add(new PdfInteger(0)); range.Add(new PdfInteger(1)); }

			// The sampled function is a stream, so it must be added as an indirect object; only
			// the returned reference goes into the shading.
			var funktion = addIndirect(new PdfStream(new PdfDictionary
            {
                ["FunctionType"] = new PdfInteger(0),
                ["Domain"]       = new PdfArray([new PdfReal(x0), new PdfReal(x1), new PdfReal(y0), new PdfReal(y1)]),
                ["Range"]        = range,
                ["Size"]         = new PdfArray([new PdfInteger(columns), new PdfInteger(rows)]),
                ["BitsPerSample"] = new PdfInteger(8),
            }, samples));

            var matrix = new PdfArray();
            // A missing matrix is written as the identity [1 0 0 1 0 0].
            foreach (var m in this.matrix ?? new double[] { 1, 0, 0, 1, 0, 0 }) matrix.Add(new PdfReal(m));

            // The shading /Domain repeats the function's domain, so the function is sampled over
            // exactly the grid that was filled.
            return new PdfDictionary
            {
                ["ShadingType"] = new PdfInteger(1),
                ["ColorSpace"]  = ColorSpace.BuildObject(addIndirect),
                ["Domain"]      = new PdfArray([new PdfReal(x0), new PdfReal(x1), new PdfReal(y0), new PdfReal(y1)]),
				["Matrix"]       = matrix,
                ["Function"]     = funktion,
            };
        }
    }

    /// <summary>Eine Gitter-Schattierung (Typ 4 bis 7) — die Stuetzstellen liegen fertig kodiert im Strom, beschrieben durch die
    /// Bitbreiten und die <c>/Decode</c>-Werte.</summary>
    private sealed class MeshShading : PdfShading
    {
        /// <summary>
        /// The stream parameters are kept exactly as given; they describe data that is already
        /// encoded.
        /// </summary>
        private readonly int                  shadingType;
        private readonly int                  bitsPerCoordinate;
        private readonly int                  bitsPerComponent;
        private readonly int                  bitsPerFlag;
        private readonly double[]             decode;
        private readonly int?                 verticesPerRow;
        private readonly ReadOnlyMemory<byte> data;

        /// <summary>
        /// data is stored as a ReadOnlyMemory and written out without being copied here.
        /// </summary>
        public MeshShading(int shadingType, PdfColorSpace colorSpace, int bitsPerCoordinate, int bitsPerComponent, int bitsPerFlag, double[] decode, int? verticesPerRow, ReadOnlyMemory<byte> data)
            : base(colorSpace)
        {
            this.shadingType          = shadingType;
            this.bitsPerCoordinate    = bitsPerCoordinate;
            this.bitsPerComponent     = bitsPerComponent;
            this.bitsPerFlag          = bitsPerFlag;
            this.decode               = decode;
            this.verticesPerRow       = verticesPerRow;
            this.data                 = data;
        }

        public override int      ShadingType => shadingType;

        // Die Stuetzstellen liegen im Strom — nichts steht hier in den Koordinaten der Schattierung (ISO 32000-1 §8.7.4.5.5).
        public override double[] Coords      => [];

        public override PdfShading MapCoordinates(Func<double, double, (double X, double Y)> mapPoint, Func<double, double> mapLength) => this;

        /// <summary>
        /// The key includes data length and hash, so two meshes with equal parameters and equal
        /// bytes share one resource; a null verticesPerRow leaves its field empty.
        /// </summary>
        public override string   ResourceKey => $"MESH{shadingType}:{ColorSpace.ResourceKey}:{bitsPerCoordinate},{bitsPerComponent},{bitsPerFlag}:{string.Join(",", decode.Select(Format))}:{verticesPerRow}:{data.Length}:{HashData()}";

        private uint HashData()
        {
            // The same FNV-1a hash as for the function samples, computed over the span of the
            // stream data.
            var bytes = data.Span;
            uint sum = 2166136261;
            foreach (var b in bytes) { sum = (sum ^ b) * 16777619; }

            return sum;
        }

        public override PdfObject BuildObject(Func<PdfObject, PdfReference> addIndirect)
        {
            ArgumentNullException.ThrowIfNull(addIndirect);

            var decode = new PdfArray();
            foreach (var d in this.decode) decode.Add(new PdfReal(d));

            // Unlike the base implementation there is no /Coords, /Function or /Extend; the
            // colours are taken from the vertex data.
            var dictionary = new PdfDictionary
            {
                ["ShadingType"]        = new PdfInteger(shadingType),
                ["ColorSpace"]         = ColorSpace.BuildObject(addIndirect),
                ["BitsPerCoordinate"]  = new PdfInteger(bitsPerCoordinate),
                ["BitsPerComponent"]   = new PdfInteger(bitsPerComponent),
                ["Decode"]             = decode,
            };

            // Type 5 gets /VerticesPerRow instead of /BitsPerFlag; a null verticesPerRow for type
            // 5 makes .Value throw InvalidOperationException.
            if (shadingType == 5) dictionary["VerticesPerRow"] = new PdfInteger(verticesPerRow!.Value);
            else                  dictionary["BitsPerFlag"]    = new PdfInteger(bitsPerFlag);

            // The mesh is returned as a stream whose body is the given data.
            return new PdfStream(dictionary, data);
        }
    }

    private sealed class AxialShading : PdfShading
    {
        /// <summary>
        /// Start and end point of the axis; they are only assigned in the constructor.
        /// </summary>
        private double x0;
        private double y0;
        private double x1;
        private double y1;

		public AxialShading(double x0, double y0, double x1, double y1, PdfColorSpace colorSpace, ColorStop[] stops, bool extendStart, bool extendEnd)
            : base(colorSpace, stops, extendStart, extendEnd)
        {
            this.x0 = x0;
            this.y0 = y0;
            this.x1 = x1;
            this.y1 = y1;
        }

        public override int      ShadingType => 2;

        public override double[] Coords      => [x0, y0, x1, y1];

        /// <summary>
        /// Only the two end points are moved; mapLength is not used because an axial shading has no
        /// radii.
        /// </summary>
        public override PdfShading MapCoordinates(Func<double, double, (double X, double Y)> mapPoint, Func<double, double> mapLength)
        {
            var (ausgangX, ausgangY) = mapPoint(x0, y0);
            var (zielX,    zielY   ) = mapPoint(x1, y1);

            // Stops and the Extend flags carry over unchanged, so a mapped copy shares its stops
            // array with the original.
            return new AxialShading(ausgangX, ausgangY, zielX, zielY, ColorSpace, Stops, ExtendStart, ExtendEnd);
        }
    }

    private sealed class RadialShading : PdfShading
    {
        /// <summary>
        /// Centre and radius of the start circle, then of the end circle, in /Coords order.
        /// </summary>
        private double x0;
        private double y0;
        private double r0;
        private double x1;
        private double y1;
        private double r1;

		public RadialShading(double x0, double y0, double r0, double x1, double y1, double r1, PdfColorSpace colorSpace, ColorStop[] stops, bool extendStart, bool extendEnd)
            : base(colorSpace, stops, extendStart, extendEnd)
        {
            this.x0 = x0;
            this.y0 = y0;
            this.r0 = r0;
            this.x1 = x1;
            this.y1 = y1;
            this.r1 = r1;
        }

        public override int      ShadingType => 3;

        // Die beiden Mittelpunkte mit den zugehoerigen Radien.
        public override double[] Coords      => [x0, y0, r0, x1, y1, r1];

        public override PdfShading MapCoordinates(Func<double, double, (double X, double Y)> mapPoint, Func<double, double> mapLength)
        {
            var (ausgangX, ausgangY) = mapPoint(x0, y0);
            var (zielX,    zielY   ) = mapPoint(x1, y1);

            // Math.Abs keeps each radius non-negative even if mapLength returns a negative length,
            // e.g. for a mirroring transform.
            return new RadialShading(ausgangX, ausgangY, Math.Abs(mapLength(r0)), zielX, zielY, Math.Abs(mapLength(r1)), ColorSpace, Stops, ExtendStart, ExtendEnd);
        }
    }

    /// <summary>
    /// Used only by the Function factory, for its four corner values.
    /// </summary>
    private static void RequireFinite(double value, string parameterName)
    {
        if (!double.IsFinite(value))
        {
            throw new ArgumentException("Die Geometrie eines Verlaufs muss endlich sein (weder NaN noch unendlich) — sonst stuende „NaN\" im Content-Stream.", parameterName);
        }
    }

    /// <summary>Eine Gitter-Schattierung (Typ 4 bis 7) aus fertig kodierten Stromdaten; die Angaben werden ueber
    /// <see cref="Verlauf"/> geprueft.</summary>
    public static PdfShading Mesh(int shadingType, PdfColorSpace colorSpace, int bitsPerCoordinate, int bitsPerComponent, int bitsPerFlag, IReadOnlyList<double> decode, int? verticesPerRow, ReadOnlyMemory<byte> data)
    {
        // The returned Verlauf is discarded, so only an exception thrown by this call changes the
        // outcome.
        _ = Grafik.Verlauf.Gitter(shadingType, colorSpace, bitsPerCoordinate, bitsPerComponent, bitsPerFlag, decode, verticesPerRow, data);

        // decode is copied into an array, while data is kept as passed.
        return new MeshShading(shadingType, colorSpace, bitsPerCoordinate, bitsPerComponent, bitsPerFlag, decode.ToArray(), verticesPerRow, data);
    }

    /// <summary>
    /// Formats with invariant culture and at most six decimals, e.g. 2 gives "2" and 0.1234567
    /// gives "0.123457"; an axial shading from (0,0) to (100,0) with both ends extended and stops
    /// 0&gt;1,0,0 and 1&gt;0,0,1 gets the key "SH2:0,0,100,0:&lt;colour space
    /// key&gt;:11:0&gt;1,0,0|1&gt;0,0,1".
    /// </summary>
    private static string Format(double value) => value.ToString("0.######", CultureInfo.InvariantCulture);
}
