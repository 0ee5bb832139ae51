/*
 * Builds a colour lookup for PDF mesh shadings of types 4 to 7. TryBuild decodes the shading
 * stream and passes it, with the bit widths and the Decode array, to GitterZerlegung. That step
 * cuts the mesh into triangles and turns each vertex's values into RGB, going through the function
 * when there is one. The triangles are stored as Tri values with a precomputed denominator and
 * bounding box, and the constructor joins those boxes into one overall box. TryColorAt rejects
 * points outside that box, then scans the triangles in order and blends the vertex colours of the
 * first one that contains the point.
 */
using AlnoTo.Grafik;
using AlnoTo.Pdf.Filters;
using AlnoTo.Pdf.Objects;
using AlnoTo.Pdf.Structure;

namespace AlnoTo.Pdf.Rendering;

/// <summary>
/// Tastet ein Dreiecksnetz ab und mischt die Eckpunktfarben des getroffenen
/// Dreiecks baryzentrisch.
/// </summary>
internal sealed class MeshShadingSampler : IShadingSampler
{
    /// <summary>Obergrenze der Dreiecke.</summary>
    public const int MaxTriangles = 400_000;

    /// <summary>Obergrenze der Rohdatenmenge.</summary>
    private const long MaxDataBytes = 32L * 1024 * 1024;

    /// <summary>
    /// Triangles in mesh order, at most MaxTriangles of them; TryColorAt takes the first match, so
    /// this order decides which triangle wins where triangles overlap.
    /// </summary>
    private readonly Tri[] _tris;
    /// <summary>
    /// Union of all triangle boxes; with no triangles it stays at the infinities set in the
    /// constructor, so every query is rejected.
    /// </summary>
    private readonly double _minX;
    private readonly double _minY;
    private readonly double _maxX;
    private readonly double _maxY;

    /// <summary>Ein Dreieck mit Eckpunktfarben und Huellrechteck.</summary>
    private readonly struct Tri
    {
        /// <summary>
        /// Copies corners and colours and precomputes the denominator and bounding box once, so
        /// each per-point test only does the divisions.
        /// </summary>
        public Tri(GitterDreieck d)
        {
            var a = d.A;
            var b = d.B;
            var c = d.C;
            _ax = a.X;
            _ay = a.Y;
            _bx = b.X;
            _by = b.Y;
            _cx = c.X;
            _cy = c.Y;
            Ar = a.R;
            Ag = a.G;
            Ab = a.B;
            Br = b.R;
            Bg = b.G;
            Bb = b.B;
            Cr = c.R;
            Cg = c.G;
            Cb = c.B;
            // Twice the signed area; its sign follows the winding and it is zero for collinear
            // corners. Example: A(0,0), B(1,0), C(0,1) gives (-1)(0) + (-1)(-1) = 1.
            _denom = (_by - _cy) * (_ax - _cx) + (_cx - _bx) * (_ay - _cy);
            MinX = Math.Min(_ax, Math.Min(_bx, _cx));
            MinY = Math.Min(_ay, Math.Min(_by, _cy));
            MaxX = Math.Max(_ax, Math.Max(_bx, _cx));
            MaxY = Math.Max(_ay, Math.Max(_by, _cy));
        }

        private readonly double _ax;
        private readonly double _ay;
        private readonly double _bx;
        private readonly double _by;
        private readonly double _cx;
        private readonly double _cy;
        private readonly double _denom;

        public byte Ar { get; }
        public byte Ag { get; }
        public byte Ab { get; }
        public byte Br { get; }
        public byte Bg { get; }
        public byte Bb { get; }
        public byte Cr { get; }
        public byte Cg { get; }
        public byte Cb { get; }

        public double MinX { get; }
        public double MinY { get; }
        public double MaxX { get; }
        public double MaxY { get; }

        public bool TryBarycentric(double x, double y, out double wa, out double wb, out double wc)
        {
            wa = 0;
            wb = 0;
            wc = 0;
            // A near-zero denominator means a degenerate triangle; it never matches rather than
            // dividing by almost nothing.
            if (Math.Abs(_denom) < 1e-12)
            {
                return false;
            }

            // Example with the triangle above and the point (0.25,0.25): wa = (-0.25 + 0.75)/1 =
            // 0.5, wb = 0.25, so wc = 0.25, and 0.5A + 0.25B + 0.25C is the point again.
            wa = ((_by - _cy) * (x - _cx) + (_cx - _bx) * (y - _cy)) / _denom;
            wb = ((_cy - _ay) * (x - _cx) + (_ax - _cx) * (y - _cy)) / _denom;
            wc = 1 - wa - wb;
            // The small negative tolerance lets a point on an edge shared by two triangles still
            // match despite rounding.
            return wa >= -1e-6 && wb >= -1e-6 && wc >= -1e-6;
        }
    }

    /// <summary>
    /// The box starts inverted at plus and minus infinity so that the first triangle sets it.
    /// </summary>
    private MeshShadingSampler(Tri[] tris)
    {
        _tris = tris;
        _minX = double.PositiveInfinity;
        _minY = double.PositiveInfinity;
        _maxX = double.NegativeInfinity;
        _maxY = double.NegativeInfinity;
        foreach (var t in tris)
        {
            _minX = Math.Min(_minX, t.MinX);
            _minY = Math.Min(_minY, t.MinY);
            _maxX = Math.Max(_maxX, t.MaxX);
            _maxY = Math.Max(_maxY, t.MaxY);
        }
    }

    /// <summary>
    /// Baut den Abtaster fuer ein Gitter-Shading (Typ 4 bis 7) aus seinem Datenstrom. Mit /Function
    /// traegt jeder Eckpunkt nur den Parameter t, die Funktion bildet daraus die Farbe. Ein nicht
    /// lesbares Shading ergibt null.
    /// </summary>
    public static MeshShadingSampler? TryBuild(ObjectResolver resolver, PdfObject? shadingObj, PdfDictionary dict, int type)
    {
        // The mesh data is in the stream body, so a shading that is not a stream cannot be
        // sampled.
        if (shadingObj is not PdfStream stream)
        {
            return null;
        }

        var colorKind = ShadingColor.ReadKind(resolver, dict["ColorSpace"]);
        if (colorKind is null)
        {
            return null;
        }

        var colorComponents = ShadingColor.Components(colorKind.Value);
        PdfFunction? function = null;
        if (dict["Function"] is not null)
        {
            // Builds the function for colorComponents outputs; a Function entry that cannot be
            // built rejects the whole shading.
            function = PdfFunction.TryBuild(resolver, resolver.Resolve(dict["Function"]), colorComponents);
            if (function is null)
            {
                return null;
            }
        }

        var bitsPerCoordinate = ToInt(resolver.Resolve(dict["BitsPerCoordinate"]));
        var bitsPerComponent = ToInt(resolver.Resolve(dict["BitsPerComponent"]));
        // A missing BitsPerFlag counts as 0, and VerticesPerRow may stay null; ToInt truncates
        // real values.
        var bitsPerFlag = ToInt(resolver.Resolve(dict["BitsPerFlag"])) ?? 0;
        var verticesPerRow = ToInt(resolver.Resolve(dict["VerticesPerRow"]));
        if (bitsPerCoordinate is null || bitsPerComponent is null)
        {
            return null;
        }

        byte[] data;
        try
        {
            // Decoding stops at MaxDataBytes; only these two exception kinds become null.
            data = PdfStreamDecoder.Decode(stream, resolver.Resolve, resolver.Options.Filters, MaxDataBytes);
        }
        catch (Exception e) when (e is InvalidDataException or NotSupportedException)
        {
            return null;
        }

        // With a function each vertex carries only t, so one component is read, and the callback
        // evaluates values[0]; without one, all colour components are read.
        var triangles = GitterZerlegung.Dreiecke(
            type,
            function is null ? colorComponents : 1,
            bitsPerCoordinate.Value,
            bitsPerComponent.Value,
            bitsPerFlag,
            ReadNumbers(resolver, dict["Decode"]),
            verticesPerRow,
            data,
            values => ShadingColor.ToRgb(colorKind.Value, function is null ? values : function.Evaluate(values[0])));
        // Triangles beyond MaxTriangles are dropped, so only the first ones can be sampled.
        var tris = new Tri[Math.Min(triangles.Count, MaxTriangles)];
        for (var i = 0; i < tris.Length; i++)
        {
            tris[i] = new Tri(triangles[i]);
        }

        return new MeshShadingSampler(tris);
    }

    public bool TryColorAt(double x, double y, out (byte R, byte G, byte B) rgb)
    {
        rgb = default;
        if (x < _minX || x > _maxX || y < _minY || y > _maxY)
        {
            return false;
        }

        foreach (var t in _tris)
        {
            // The per-triangle box test skips the divisions for most triangles.
            if (x < t.MinX || x > t.MaxX || y < t.MinY || y > t.MaxY)
            {
                continue;
            }

            if (t.TryBarycentric(x, y, out var wa, out var wb, out var wc))
            {
                rgb = Blend(t, wa, wb, wc);
                return true;
            }
        }

        return false;
    }

    private static (byte R, byte G, byte B) Blend(in Tri t, double wa, double wb, double wc)
    {
        // Example: weights 0.5, 0.25 and 0.25 on 200, 100 and 0 give 125. The edge tolerance can
        // push a weight slightly below zero, and the clamp keeps the result within a byte.
        byte Mix(byte a, byte b, byte c) =>
            (byte)Math.Clamp(Math.Round(wa * a + wb * b + wc * c), 0d, 255d);
        return (Mix(t.Ar, t.Br, t.Cr), Mix(t.Ag, t.Bg, t.Cg), Mix(t.Ab, t.Bb, t.Cb));
    }

    /// <summary>
    /// Real values are truncated toward zero, so 8.9 becomes 8; any other object gives null.
    /// </summary>
    private static int? ToInt(PdfObject? o) => o switch
    {
        PdfInteger n => (int)n.Value,
        PdfReal r => (int)r.Value,
        _ => null,
    };

    /// <summary>
    /// A missing or non-array Decode gives an empty array; non-numeric entries are skipped without
    /// a placeholder, so later values move forward.
    /// </summary>
    private static double[] ReadNumbers(ObjectResolver resolver, PdfObject? raw)
    {
        if (resolver.Resolve(raw) is not PdfArray a)
        {
            return Array.Empty<double>();
        }

        var list = new List<double>(a.Count);
        foreach (var item in a)
        {
            var v = resolver.Resolve(item);
            switch (v)
            {
                case PdfInteger n:
                    list.Add(n.Value);
                    break;
                case PdfReal r:
                    list.Add(r.Value);
                    break;
            }
        }

        return list.ToArray();
    }

}
