/*
 * Turns an SVG linear or radial gradient element, with its href chain resolved, into either a
 * vector shading for output (BuildShading) or a per-pixel sampler (BuildSampler). Resolve takes
 * the stops from the first chain member that has stop children, and each attribute from the first
 * member with a non-empty value. Geometry is kept as raw strings and parsed at build time against
 * either the unit box or the viewport. For repeat or reflect, BuildShading maps the fill box into
 * gradient space with the inverse gradientTransform and repeats the stops over a lengthened axis
 * or radius. The helpers at the end read stop offset, colour and opacity, with style declarations
 * taking precedence over attributes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using AlnoTo.Grafik;

namespace AlnoTo.Layout.Svg
{
    /// <summary>
    /// SVG-<c>linearGradient</c>/<c>radialGradient</c> — Stops, Geometrie-Attribute,
    /// <c>gradientUnits</c>, <c>gradientTransform</c> und <c>spreadMethod</c>, entlang der
    /// <c>href</c>-Kette aufgelöst —, abgeleitet auf einen <see cref="Verlauf"/>
    /// (<see cref="BuildShading"/>) oder einen <see cref="SvgGradientSampler"/>
    /// (<see cref="BuildSampler"/>).
    ///
    /// <c>repeat</c>/<c>reflect</c> werden in <see cref="BuildShading"/> durch Kachelung
    /// der Kernachse bzw. des Kernkreises abgebildet, solange höchstens
    /// <see cref="MaxTiles"/> Kopien die Füllbox überdecken; sonst fällt die Ableitung
    /// auf <c>pad</c> zurück und meldet das über <c>spreadApproximated</c>.
    /// </summary>
    public sealed partial class SvgGradient
    {
        // Schutzgrenze gegen zyklische/sehr lange href-Ketten.
        private const int MaxHrefChain = 32;

        // Obergrenze der <c>spreadMethod</c>-Kachelung:
        // Kopien der Kernachse/des Kernkreises, die die Füllbox bis zu ihrer
        // Kante vollständig überdecken.
        private const int MaxTiles = 64;

        /// <summary>
        /// All values are stored as given. The geometry strings stay unparsed because their
        /// reference size (1 or the viewport) is only known when building.
        /// </summary>
        private SvgGradient(bool radial, IReadOnlyList<SvgGradientStop> stops, bool objectBoundingBox, SvgMatrix transform, SvgSpreadMethod spread,
            string? x1, string? y1, string? x2, string? y2, string? cx, string? cy, string? r, string? fx, string? fy)
        {
            Radial = radial;
            Stops = stops;
            ObjectBoundingBox = objectBoundingBox;
            Transform = transform;
            Spread = spread;
            X1 = x1;
            Y1 = y1;
            X2 = x2;
            Y2 = y2;
            Cx = cx;
            Cy = cy;
            R = r;
            Fx = fx;
            Fy = fy;
        }

        /// <summary><c>true</c> für <c>radialGradient</c>, sonst <c>linearGradient</c>.</summary>
        public bool Radial { get; }

        /// <summary>
        /// May be empty when no chain member has stop children. ReadStops keeps the offsets
        /// non-decreasing within 0..1.
        /// </summary>
        public IReadOnlyList<SvgGradientStop> Stops { get; }

        /// <summary><c>true</c>, außer bei <c>gradientUnits="userSpaceOnUse"</c>.</summary>
        public bool ObjectBoundingBox { get; }

        /// <summary>
        /// BuildShading inverts this only to carry the fill box into gradient space, while
        /// BuildSampler combines it with the bounding-box mapping before inverting.
        /// </summary>
        public SvgMatrix Transform { get; }

        public SvgSpreadMethod Spread { get; }

        /// <summary>
        /// Null when no chain member sets the attribute, in which case the build methods fall back
        /// to their SVG defaults.
        /// </summary>
        private string? X1 { get; }

        private string? Y1 { get; }

        private string? X2 { get; }

        private string? Y2 { get; }

        private string? Cx { get; }

        private string? Cy { get; }

        private string? R { get; }

        private string? Fx { get; }

        private string? Fy { get; }

        /// <summary>
        /// <c>true</c>, wenn mindestens ein Stop eine <c>stop-opacity</c> unter 1 hat.
        /// </summary>
        public bool HasTransparentStop => Stops.Any(stop => stop.Opacity < 1d);

        /// <summary>
        /// <paramref name="element"/> (<c>linear-/radialGradient</c>) mit seiner
        /// <c>href="#id"</c>-Kette auflösen; Stops und Attribute stammen jeweils vom
        /// ersten Glied der Kette, das sie trägt.
        /// </summary>
        public static SvgGradient Resolve(SvgElement element, IReadOnlyDictionary<string, SvgElement> byId)
        {
            // The chain starts with the element itself and counts it toward MaxHrefChain, so at
            // most 31 referenced gradients follow.
            var chain = new List<SvgElement> { element };
            var seen = new HashSet<SvgElement>(ReferenceEqualityComparer.Instance) { element };
            var current = element;
            while (chain.Count < MaxHrefChain)
            {
                var href = current.Attribute("href")?.Trim();
                // The walk stops on a missing href, a bare "#", a non-fragment reference, an
                // unknown id, a target that is not a gradient, or an element already visited. The
                // reference-equality set is what breaks cycles such as A→B→A.
                if (href is null || href.Length <= 1 || !href.StartsWith('#') || !byId.TryGetValue(href[1..], out var next) || !IsGradient(next) || !seen.Add(next))
                {
                    break;
                }

                chain.Add(next);
                current = next;
            }

            // Stops are not merged across the chain; the first member with at least one stop
            // supplies all of them. If no member has any, the list stays empty.
            var stops = new List<SvgGradientStop>();
            foreach (var term in chain)
            {
                var own = ReadStops(term);
                if (own.Count > 0)
                {
                    stops = own;
                    break;
                }
            }

            // Empty values are skipped so inheritance continues down the chain. A null result
            // makes gradientUnits fall back to objectBoundingBox and spreadMethod to pad.
            string attribute(string name)
            {
                foreach (var term in chain)
                {
                    var value = term.Attribute(name);
                    if (value is not null && value.Length > 0)
                    {
                        return value;
                    }
                }

                return null!;
            }

            // The kind comes from the referencing element alone, so a radial gradient can borrow
            // stops and attributes from a linear one.
            var radial = string.Equals(element.Name, "radialGradient", StringComparison.Ordinal);
            return new SvgGradient(
                radial,
                stops,
                !string.Equals(attribute("gradientUnits"), "userSpaceOnUse", StringComparison.Ordinal),
                SvgTransformParser.Parse(attribute("gradientTransform")),
                attribute("spreadMethod") switch
                {
                    "reflect" => SvgSpreadMethod.Reflect,
                    "repeat" => SvgSpreadMethod.Repeat,
                    _ => SvgSpreadMethod.Pad,
                },
                attribute("x1"), attribute("y1"), attribute("x2"), attribute("y2"),
                attribute("cx"), attribute("cy"), attribute("r"), attribute("fx"), attribute("fy"));
        }

        public static bool IsGradient(SvgElement element)
            => string.Equals(element.Name, "linearGradient", StringComparison.Ordinal)
               || string.Equals(element.Name, "radialGradient", StringComparison.Ordinal);

        /// <summary>
        /// <c>null</c>, wenn der Verlauf weniger als zwei Stops hat oder seine
        /// Geometrie degeneriert ist (gleiche Endpunkte, Radius nicht positiv).
        /// </summary>
        /// <param name="viewportWidth">Bezugsbreite für <c>userSpaceOnUse</c>.</param>
        /// <param name="viewportHeight">Bezugshöhe für <c>userSpaceOnUse</c>.</param>
        /// <param name="fillBox">Füllbox des Elements; wird für die Kachelung bei <c>userSpaceOnUse</c> gebraucht.</param>
        /// <param name="spreadApproximated"><c>true</c>, wenn ein <c>repeat</c>/<c>reflect</c>-Verlauf nicht exakt
        /// abgebildet werden konnte und als <c>pad</c> geliefert wird.</param>
        /// <param name="alphaChannel">
        /// <c>true</c>: die Stops liefern ihre <see cref="SvgGradientStop.Opacity"/> als
        /// einzigen Kanal in <c>Farbraum.Grau</c>; sonst Rot/Grün/Blau in <c>Farbraum.Rgb</c>.</param>
        public Verlauf? BuildShading(double viewportWidth, double viewportHeight, (double X, double Y, double W, double H)? fillBox, out bool spreadApproximated,
            bool alphaChannel = false)
        {
            // With fewer than two stops there is nothing to interpolate; a single stop is exposed
            // through SingleStopColor instead.
            spreadApproximated = false;
            if (Stops.Count < 2)
            {
                return null;
            }

            // Wert in "objectBoundingBox" entspricht 1 Bruchteil der Füllbox-Kante.
            var w = ObjectBoundingBox ? 1d : viewportWidth;
            var h = ObjectBoundingBox ? 1d : viewportHeight;
            // This is the radius reference: the root of half the summed squares. For example, a
            // 300×400 viewport gives √125000 ≈ 353.55, so r="50%" becomes about 176.8.
            var diagonal = ObjectBoundingBox ? 1d : Math.Sqrt((viewportWidth * viewportWidth + viewportHeight * viewportHeight) / 2d);

            // Mutates and returns the same list. ReadStops already keeps offsets in order, so only
            // the ends need a copy. For example, stops at 0.2 and 0.8 become 0, 0.2, 0.8, 1, with
            // the end colours repeated.
            static List<(double Offset, double[] Comps)> PadStops(List<(double Offset, double[] Comps)> stops)
            {
                if (stops[0].Offset > 0d)
                {
                    stops.Insert(0, (0d, stops[0].Comps));
                }

                if (stops[^1].Offset < 1d)
                {
                    stops.Add((1d, stops[^1].Comps));
                }

                return stops;
            }

            var gray = alphaChannel;
            // In alpha mode each stop carries its opacity as its only component, matching the grey
            // colour space chosen below.
            var baseStops = PadStops(gray
                ? Stops.Select(stop => (stop.Offset, new[] { stop.Opacity })).ToList()
                : Stops.Select(stop => (stop.Offset, new[] { stop.Red, stop.Green, stop.Blue })).ToList());

            var colorSpace = alphaChannel ? Farbraum.Grau : Farbraum.Rgb;
            var colorStops = baseStops.Select(s => new ColorStop(s.Offset, s.Comps)).ToList();

            // Computed for every spread method but used only by the tiling paths; null here forces
            // the pad fallback for repeat and reflect.
            var boxInGradientSpace = FillBoxInGradientSpace(fillBox);

            double x0, y0, x1, y1;
            if (!Radial)
            {
                // The defaults follow SVG: from (0,0) to (100%,0), which is w in user units.
                x0 = SvgLength.ParseUserUnitsOrDefault(X1, w, 0d);
                y0 = SvgLength.ParseUserUnitsOrDefault(Y1, h, 0d);
                x1 = SvgLength.ParseUserUnitsOrDefault(X2, w, w);
                y1 = SvgLength.ParseUserUnitsOrDefault(Y2, h, 0d);
                // Identical end points give no direction for the axis, so no shading is produced.
                if (x0 == x1 && y0 == y1)
                {
                    return null;
                }

                if (Spread == SvgSpreadMethod.Pad)
                {
                    return Verlauf.Achse(x0, y0, x1, y1, colorSpace, colorStops, true, true);
                }

                // On success the axis is lengthened by whole axis lengths and the stops are
                // compressed onto it, so the repeated pattern fills the hull.
                if (TryTileAxis(x0, y0, x1, y1, boxInGradientSpace, baseStops, out var extendedX0, out var extendedY0, out var extendedX1, out var extendedY1, out var tiled))
                {
                    return Verlauf.Achse(extendedX0, extendedY0, extendedX1, extendedY1, colorSpace, tiled, true, true);
                }

                // Without a hull, with a zero-length axis, or with too many tiles, the output pads
                // and the caller is told through the flag.
                spreadApproximated = true;
                return Verlauf.Achse(x0, y0, x1, y1, colorSpace, colorStops, true, true);
            }
            else
            {
                // The defaults follow SVG: centre at 50% and 50%, radius at 50% of the diagonal
                // reference, and the focus at the centre.
                var cx = SvgLength.ParseUserUnitsOrDefault(Cx, w, 0.5 * w);
                var cy = SvgLength.ParseUserUnitsOrDefault(Cy, h, 0.5 * h);
                var r = SvgLength.ParseUserUnitsOrDefault(R, diagonal, 0.5 * diagonal);
                var fx = SvgLength.ParseUserUnitsOrDefault(Fx, w, cx);
                var fy = SvgLength.ParseUserUnitsOrDefault(Fy, h, cy);
                // A zero or negative radius has no end circle, so no shading is produced.
                if (r <= 0d)
                {
                    return null;
                }

                // Der Brennpunkt wird knapp in den Endkreis gezogen.
                var dx = fx - cx;
                var dy = fy - cy;
                var dist = Math.Sqrt(dx * dx + dy * dy);
                // For example, with centre x 0.5, r 0.5 and focus x 1.2, dist is 0.7 > 0.4995 and
                // scale is about 0.7136, giving focus x ≈ 0.9995 just inside the circle.
                if (dist > r * 0.999)
                {
                    var scale = r * 0.999 / dist;
                    fx = cx + dx * scale;
                    fy = cy + dy * scale;
                }

                if (Spread == SvgSpreadMethod.Pad)
                {
                    // The start circle is the focus with radius 0, and the end circle is the SVG
                    // circle.
                    return Verlauf.Kreis(fx, fy, 0d, cx, cy, r, colorSpace, colorStops, true, true);
                }

                // The focus stays put; the end radius grows by whole multiples of r, and the end
                // centre moves away from the focus by the same factor.
                if (TryTileRadius(cx, cy, r, boxInGradientSpace, baseStops, out var extendedRadius, out var tiledStops))
                {
                    // The factor equals the tile count. For example, with 3 tiles, centre x 0.5
                    // and focus x 0.3, the end centre x is 0.3 + 0.2·3 = 0.9 and the radius is 3r.
                    var factor = extendedRadius / r;
                    return Verlauf.Kreis(fx, fy, 0d, fx + (cx - fx) * factor, fy + (cy - fy) * factor, extendedRadius, colorSpace, tiledStops, true, true);
                }

                spreadApproximated = true;
                // Used when there is no hull or when more than MaxTiles rings would be needed.
                return Verlauf.Kreis(fx, fy, 0d, cx, cy, r, colorSpace, colorStops, true, true);
            }
        }

        /// <summary>
        /// Bildet die Füllbox (bei <c>objectBoundingBox</c> das Einheitsquadrat) mit der
        /// umgekehrten <c>gradientTransform</c> in den Verlaufsraum ab und liefert deren
        /// achsenausgerichtete Hülle. <c>null</c>, wenn keine Füllbox vorliegt, die
        /// <c>gradientTransform</c> nicht umkehrbar ist oder eine Ecke nicht endlich wird.
        /// </summary>
        private (double X0, double Y0, double X1, double Y1)? FillBoxInGradientSpace((double X, double Y, double W, double H)? fillBox)
        {
            (double X, double Y, double W, double H) box;
            // In bounding-box mode the gradient coordinates are fractions of the box, so the fill
            // box is the unit square before gradientTransform.
            if (ObjectBoundingBox)
            {
                box = (0d, 0d, 1d, 1d);
            }
            else if (fillBox.HasValue)
            {
                var pageBox = fillBox.Value;
                box = (pageBox.X, pageBox.Y, pageBox.W, pageBox.H);
            }
            else
            {
                return null;
            }

            // A singular gradientTransform cannot carry page points back, so tiling is abandoned.
            if (!Transform.TryInvert(out var inverse))
            {
                return null;
            }

            // All four corners are mapped because a rotation or skew can move any of them to an
            // extreme. The resulting axis-aligned hull can be larger than the mapped box.
            Span<(double X, double Y)> corners =
            [
                inverse.Apply(box.X, box.Y),
                inverse.Apply(box.X + box.W, box.Y),
                inverse.Apply(box.X + box.W, box.Y + box.H),
                inverse.Apply(box.X, box.Y + box.H),
            ];

            var minX = double.MaxValue;
            var minY = double.MaxValue;
            var maxX = double.MinValue;
            var maxY = double.MinValue;
            foreach (var (cx, cy) in corners)
            {
                // One non-finite corner would make the tile counts meaningless, so the whole hull
                // is rejected.
                if (!double.IsFinite(cx) || !double.IsFinite(cy))
                {
                    return null;
                }

                minX = Math.Min(minX, cx);
                minY = Math.Min(minY, cy);
                maxX = Math.Max(maxX, cx);
                maxY = Math.Max(maxY, cy);
            }

            return (minX, minY, maxX, maxY);
        }

        /// <summary>
        /// <c>spreadMethod="repeat"/"reflect"</c> für den linearen Verlauf: projiziert die
        /// Ecken der Hülle auf die Achse, verlängert die Achse um so viele ganze
        /// Achslängen, dass die Hülle überdeckt ist, und kachelt die Stops darauf.
        /// <c>false</c> ohne Hülle, bei Achslänge 0 oder mehr als <see cref="MaxTiles"/> Kacheln.
        /// </summary>
        private bool TryTileAxis(double x0, double y0, double x1, double y1,
            (double X0, double Y0, double X1, double Y1)? box, List<(double Offset, double[] Comps)> baseStops,
            out double extendedX0, out double extendedY0, out double extendedX1, out double extendedY1, out List<ColorStop> tiled)
        {
            // The outputs default to the untiled axis so they are defined even on failure.
            extendedX0 = x0;
            extendedY0 = y0;
            extendedX1 = x1;
            extendedY1 = y1;
            tiled = [];
            if (!box.HasValue)
            {
                return false;
            }

            var dx = x1 - x0;
            var dy = y1 - y0;
            // This is the squared length. Dividing a dot product by it gives the axis parameter: 0
            // at (x0,y0) and 1 at (x1,y1).
            var length = dx * dx + dy * dy;
            if (length <= 0d)
            {
                return false;
            }

            var minimumParameter = double.MaxValue;
            var maximumParameter = double.MinValue;
            // Each hull corner is projected onto the axis; the smallest and largest parameters
            // bound the stretch the shading must cover.
            foreach (var (px, py) in new[] { (box.Value.X0, box.Value.Y0), (box.Value.X1, box.Value.Y0), (box.Value.X1, box.Value.Y1), (box.Value.X0, box.Value.Y1) })
            {
                var c = ((px - x0) * dx + (py - y0) * dy) / length;
                minimumParameter = Math.Min(minimumParameter, c);
                maximumParameter = Math.Max(maximumParameter, c);
            }

            // kMin is the number of tiles needed before the core. For example, a minimum parameter
            // of -1.3 needs ceil(1.3) = 2 tiles. Corners at or past 0 give 0.
            var kMin = Math.Max(0, (int)Math.Ceiling(-minimumParameter));
            // kMax is the number of tiles needed after the core. For example, a maximum of 2.4
            // needs ceil(1.4) = 2, giving a total of 5 axis lengths with the core.
            var kMax = Math.Max(0, (int)Math.Ceiling(maximumParameter - 1d));
            var total = kMin + 1 + kMax;
            if (total > MaxTiles)
            {
                return false;
            }

            extendedX0 = x0 - kMin * dx;
            extendedY0 = y0 - kMin * dy;
            extendedX1 = x1 + kMax * dx;
            extendedY1 = y1 + kMax * dy;
            // Passing kMin as the count of leading tiles keeps reflection parity tied to the core
            // tile, so the core is never mirrored.
            tiled = TileStops(baseStops, total, kMin);
            return true;
        }

        private bool TryTileRadius(double cx, double cy, double r,
            (double X0, double Y0, double X1, double Y1)? box, List<(double Offset, double[] Comps)> baseStops,
            out double endRadius, out List<ColorStop> tiled)
        {
            endRadius = r;
            tiled = [];
            if (!box.HasValue || r <= 0d)
            {
                return false;
            }

            // Distances are taken from the circle centre, not the focus. The farthest hull corner
            // sets how many rings are needed.
            var maximumDistance = 0d;
            foreach (var (px, py) in new[] { (box.Value.X0, box.Value.Y0), (box.Value.X1, box.Value.Y0), (box.Value.X1, box.Value.Y1), (box.Value.X0, box.Value.Y1) })
            {
                maximumDistance = Math.Max(maximumDistance, Math.Sqrt((px - cx) * (px - cx) + (py - cy) * (py - cy)));
            }

            // The number of extra rings beyond the core. For example, a farthest corner at 2.3r
            // gives ceil(1.3) = 2 extra rings, for a total of 3 and an end radius of 3r.
            int k1 = Math.Max(0, (int)Math.Ceiling(maximumDistance / r - 1d));
            var total = 1 + k1;
            if (total > MaxTiles)
            {
                return false;
            }

            endRadius = total * r;
            // Rings only grow outward from the focus, so no tiles lie before the core.
            tiled = TileStops(baseStops, total, 0);
            return true;
        }

        /// <summary>
        /// Wiederholt <paramref name="baseStops"/> <paramref name="total"/>-mal, jede Kopie
        /// auf einen gleich breiten Abschnitt von 0..1 gestaucht. <paramref name="before"/>
        /// Kacheln liegen vor der Kernkachel; bei <c>reflect</c> werden Kacheln mit
        /// ungerader Nummer relativ zur Kernkachel gespiegelt.
        /// </summary>
        private List<ColorStop> TileStops(List<(double Offset, double[] Comps)> baseStops, int total, int before)
        {
            // Repeat copies every tile unchanged; only reflect flips alternate tiles.
            var mirror = Spread == SvgSpreadMethod.Reflect;
            var colorStops = new List<ColorStop>(total * baseStops.Count);
            for (var tile = 0; tile < total; tile++)
            {
                var index = tile - before;
                // Adding 2 before the second modulo keeps negative indices correct, since C# %
                // keeps the sign: index -1 gives -1 % 2 = -1, then (-1+2) % 2 = 1, so it is
                // flipped.
                var flipped = mirror && ((index % 2) + 2) % 2 == 1;
                // Tile t covers t/total to (t+1)/total. For example, with 3 tiles a base stop at
                // 0.2 lands at 0.0667, 0.4 and 0.7333 under repeat.
                var originOffset = (double)tile / total;
                var span = 1d / total;
                // A flipped tile walks the stops backwards and uses 1 − offset, so offsets stay
                // non-decreasing. For example, with reflect, 3 tiles and one before, a stop at 0.2
                // in tile 0 lands at (1 − 0.2)/3 ≈ 0.267.
                foreach (var stop in flipped ? Enumerable.Reverse(baseStops) : baseStops)
                {
                    var relative = flipped ? 1d - stop.Offset : stop.Offset;
                    // Boundary offsets appear twice, from the end of one tile and the start of the
                    // next. This gives a hard jump under repeat and matching colours under
                    // reflect. The clamp only absorbs rounding.
                    colorStops.Add(new ColorStop(Math.Clamp(originOffset + relative * span, 0d, 1d), stop.Comps));
                }
            }

            return colorStops;
        }

        /// <summary>
        /// The sampler handles the spread itself, so unlike BuildShading there is no tiling, no
        /// focus pull-in and no fallback flag.
        /// </summary>
        public SvgGradientSampler? BuildSampler(double viewportWidth, double viewportHeight, (double X, double Y, double W, double H) fillBox)
        {
            if (Stops.Count < 2)
            {
                return null;
            }

            var w = ObjectBoundingBox ? 1d : viewportWidth;
            var h = ObjectBoundingBox ? 1d : viewportHeight;
            var diagonal = ObjectBoundingBox ? 1d : Math.Sqrt((viewportWidth * viewportWidth + viewportHeight * viewportHeight) / 2d);

            // Effekt-Transform aus Füllbox-Einheiten und gradientTransform;
            // der Sampler arbeitet mit seiner Inversen.
            var objectBoundingBox = ObjectBoundingBox
                ? SvgMatrix.Translate(fillBox.X, fillBox.Y).Concat(SvgMatrix.Scale(fillBox.W, fillBox.H))
                : SvgMatrix.Identity;
            // Under userSpaceOnUse the bounding-box part is the identity, so only
            // gradientTransform remains.
            var effectInverse = objectBoundingBox.Concat(Transform);
            // A singular product, such as a zero-size fill box in bounding-box mode or a singular
            // gradientTransform, leaves the sampler no way back into gradient space.
            if (!effectInverse.TryInvert(out var inverse))
            {
                return null;
            }

            // The radial focus is passed through unmodified below, so it may lie outside the end
            // circle here.
            var values = PadStopsRgba();

            if (!Radial)
            {
                var x0 = SvgLength.ParseUserUnitsOrDefault(X1, w, 0d);
                var y0 = SvgLength.ParseUserUnitsOrDefault(Y1, h, 0d);
                var x1 = SvgLength.ParseUserUnitsOrDefault(X2, w, w);
                var y1 = SvgLength.ParseUserUnitsOrDefault(Y2, h, 0d);
                return SvgGradientSampler.Linear(inverse, Spread, values, x0, y0, x1, y1);
            }

            var rcx = SvgLength.ParseUserUnitsOrDefault(Cx, w, 0.5 * w);
            var rcy = SvgLength.ParseUserUnitsOrDefault(Cy, h, 0.5 * h);
            var rr = SvgLength.ParseUserUnitsOrDefault(R, diagonal, 0.5 * diagonal);
            var rfx = SvgLength.ParseUserUnitsOrDefault(Fx, w, rcx);
            var rfy = SvgLength.ParseUserUnitsOrDefault(Fy, h, rcy);
            return SvgGradientSampler.Radial(inverse, Spread, values, rcx, rcy, rr, rfx, rfy);
        }

        /// <summary>
        /// Die Stops als RGBA für den <see cref="SvgGradientSampler"/>; wie in <see cref="BuildShading"/>
        /// kommt eine Kopie des ersten an 0 und des letzten an 1 dazu, damit die Stops 0..1 überspannen.
        /// </summary>
        private (double Offset, float R, float G, float B, float A)[] PadStopsRgba()
        {
            // Only reached after the two-stop check in BuildSampler, so the first and last
            // elements exist. Opacity becomes the alpha channel.
            var values = Stops.Select(stop => (stop.Offset, (float)stop.Red, (float)stop.Green, (float)stop.Blue, (float)stop.Opacity)).ToList();
            if (values[0].Offset > 0d)
            {
                values.Insert(0, (0d, values[0].Item2, values[0].Item3, values[0].Item4, values[0].Item5));
            }

            if (values[^1].Offset < 1d)
            {
                values.Add((1d, values[^1].Item2, values[^1].Item3, values[^1].Item4, values[^1].Item5));
            }

            return values.ToArray();
        }

        /// <summary>
        /// Farbe des einzigen Stops, wenn der Verlauf genau einen hat; sonst <c>null</c>.
        /// </summary>
        public SvgPaint? SingleStopColor =>
            Stops.Count == 1 ? SvgPaint.Rgb(Stops[0].Red, Stops[0].Green, Stops[0].Blue) : null;

        /// <summary>
        /// Non-stop children are skipped. The offsets are forced non-decreasing and the opacity
        /// into 0..1.
        /// </summary>
        private static List<SvgGradientStop> ReadStops(SvgElement gradient)
        {
            var stops = new List<SvgGradientStop>();
            double running = 0d;
            foreach (var child in gradient.Children)
            {
                if (!string.Equals(child.Name, "stop", StringComparison.Ordinal))
                {
                    continue;
                }

                var style = StyleDeclarations(child);
                var offset = Number(Declaration(child, style, "offset"), 0d);
                // Each offset is clamped between the previous one and 1. For example, 0.5, 0.3 and
                // 1.2 become 0.5, 0.5 and 1.0; a negative first offset becomes 0.
                offset = Math.Clamp(offset, running, 1d);
                running = offset;
                var color = Color(Declaration(child, style, "stop-color"), child);
                // A missing or unreadable stop-opacity means fully opaque.
                var opacity = Math.Clamp(Number(Declaration(child, style, "stop-opacity"), 1d), 0d, 1d);
                stops.Add(new SvgGradientStop(offset, color.Red, color.Green, color.Blue, opacity));
            }

            return stops;
        }

        /// <summary>
        /// <c>style="…"</c>-Deklarationen; sie haben Vorrang vor gleichnamigen Attributen.
        /// </summary>
        private static Dictionary<string, string> StyleDeclarations(SvgElement element)
        {
            var dict = new Dictionary<string, string>(StringComparer.Ordinal);
            var style = element.Attribute("style");
            if (style is null)
            {
                return dict;
            }

            // Only the first colon splits name from value, so values may contain colons. A later
            // duplicate name overwrites an earlier one, and an entry without a name before the
            // colon is dropped.
            foreach (var declaration in style.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                var colon = declaration.IndexOf(':', StringComparison.Ordinal);
                if (colon > 0)
                {
                    dict[declaration[..colon].Trim()] = declaration[(colon + 1)..].Trim();
                }
            }

            return dict;
        }

        /// <summary>
        /// A style declaration wins even when the attribute is also present.
        /// </summary>
        private static string? Declaration(SvgElement element, Dictionary<string, string> style, string name)
            => style.TryGetValue(name, out var value) ? value : element.Attribute(name);

        internal static SvgPaint Color(string? text, SvgElement stop)
        {
            // "inherit" übernimmt stop-color vom jeweiligen Elternelement.
            var anchor = stop;
            // Each "inherit" moves one parent up and rereads stop-color there, for at most
            // MaxHrefChain steps. Running out of parents gives black.
            for (int chain = 0; chain < MaxHrefChain; chain++)
            {
                if (!string.Equals(text?.Trim(), "inherit", StringComparison.OrdinalIgnoreCase))
                {
                    break;
                }

                anchor = anchor.Parent;
                if (anchor is null)
                {
                    return SvgPaint.Black;
                }

                text = Declaration(anchor, StyleDeclarations(anchor), "stop-color");
            }

            // currentColor is the stop's color property, else the nearest ancestor's; none gives black.
            for (var node = stop; node is not null && string.Equals(text?.Trim(), "currentColor", StringComparison.OrdinalIgnoreCase); node = node.Parent)
            {
                text = Declaration(node, StyleDeclarations(node), "color") ?? text;
            }

            if (text is null)
            {
                return SvgPaint.Black; // der initial Wert ist Schwärze
            }

            try
            {
                var paint = SvgPaintParser.Parse(text);
                // Paints that are not plain colours cannot colour a stop and become black, as do
                // parse errors below.
                return paint.Kind == SvgPaintKind.Color ? paint : SvgPaint.Black;
            }
            catch (InvalidDataException)
            {
                return SvgPaint.Black;
            }
        }

        /// <summary>
        /// Missing, unparsable or non-finite text yields the caller's initial value, which is 0 for
        /// offset and 1 for opacity.
        /// </summary>
        private static double Number(string? text, double initial)
        {
            if (text is null)
            {
                return initial;
            }

            try
            {
                var value = SvgLength.ParseUserUnits(text, 1d);
                return double.IsFinite(value) ? value : initial;
            }
            catch (InvalidDataException)
            {
                return initial;
            }
        }
    }
}
