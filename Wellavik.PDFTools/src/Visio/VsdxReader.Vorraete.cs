/*
 * Supporting types and helpers that the VSDX reader uses while turning a Visio package into
 * drawing data. They cover a per-path image cache over the zip archive with a size cap, an ID
 * index of master shapes, and an affine frame built from a shape's position, size, angle and flip
 * cells. They also include a cell lookup that falls back from the shape to its first master shape,
 * and a style store that resolves numbers, colours, gradients and effects. Values come from the
 * shape first, then from the chain of style sheets named by its FillStyle, LineStyle or TextStyle
 * attribute, and 'Themed' values are routed to the theme through QuickStyle cells. The style store
 * keeps per-page state, so WaehleSeite must run for a page before style lengths are scaled for it.
 * Unreadable values are mostly reported as findings on the VsdxReadReport and come back as null.
 */
using System.Globalization;
using System.IO.Compression;
using System.Xml;
using AlnoTo.Layout.Office.DrawingMl;
using AlnoTo.Pdf.Rendering;

namespace Wellavik.PDFTools.Visio;

public static partial class VsdxReader
{
    /// <summary>
    /// Adds a warning only when the glued-to shape is known in kontext.formen and has a parent ID
    /// in Item2; an unknown target or a top-level shape adds nothing.
    /// </summary>
    private static void PruefeKlebungAnGruppenmitglied(string vonId, string zielId, string wie, ref VsdxReader.KlebungsPruefung kontext)
    {
        if (kontext.formen.TryGetValue(zielId, out var t) && t.Item2 is { } elternId)
            kontext.ziel.Add(new VsdxInspectionFinding(kontext.seitenName, vonId, FormName(vonId, ref kontext), VsdxFindingSeverity.Warning,
                "VSDX_KLEBUNG_AN_GRUPPENMITGLIED",
                $"{wie} zeigt auf das Shape {zielId} ('{FormName(zielId, ref kontext)}'), ein Mitglied der Gruppe {elternId} "
                + $"('{FormName(elternId, ref kontext)}') - verschiebt man die Gruppe, bleibt die Linie stehen. Auf die Gruppe kleben."));
    }
    /// <summary>
    /// Flushes the collected text into a piece tagged with the current cp and empties the buffer;
    /// with an empty buffer nothing is added, so a second call in a row is harmless.
    /// </summary>
    private static void SchliesseStueck(ref VsdxReader.TextSammlung kontext)
    {
        if (kontext.puffer.Length > 0) { kontext.aktuell.Stuecke.Add(new VsdxReader.RohStueck(kontext.cp, kontext.puffer.ToString())); kontext.puffer.Clear(); }
    }
    /// <summary>
    /// Caches embedded image bytes by part path for one package, so each image is read and
    /// decompressed at most once.
    /// </summary>
    private sealed class Bildvorrat
    {
        private ZipArchive _paket;
        /// <summary>
        /// Keys are compared ordinally, so paths differing only in case are separate entries; a
        /// null value records a missing, failed or oversized part.
        /// </summary>
        private readonly Dictionary<string, byte[]?> _gelesen;

        public Bildvorrat(ZipArchive paket) { _paket = paket; _gelesen = new Dictionary<string, byte[]?>(StringComparer.Ordinal); }

        public byte[]? Lies(string pfad, VsdxReadReport bericht)
        {
            // A cached null is returned as well, so a missing or oversized image is neither
            // retried nor reported a second time.
            if (_gelesen.TryGetValue(pfad, out var fruehere))
                return fruehere;
            byte[]? daten = null;
            try
            {
                // GetEntry yields null for a path not in the archive, which leaves daten null
                // without an exception.
                var eintrag = _paket.GetEntry(pfad);
                if (eintrag != null)
                    daten = LiesBegrenzt(eintrag, bericht);
            }
            catch (Exception fehler) when (fehler is InvalidDataException || fehler is IOException || fehler is NotSupportedException) { daten = null; }
            // Stored on every path through the method, including failures caught above; exceptions
            // of other types propagate without caching.
            _gelesen[pfad] = daten;
            return daten;
        }

        /// <summary>
        /// Decompresses in 80 KB chunks and checks the running total before each write, so the
        /// buffer never grows past BildDeckel even when the entry declares a smaller size.
        /// </summary>
        private static byte[]? LiesBegrenzt(ZipArchiveEntry eintrag, VsdxReadReport bericht)
        {
            using var dech = eintrag.Open();
            using var mem = new MemoryStream();
            var streuen = new byte[81920];
            int v;
            while ((v = dech.Read(streuen, 0, streuen.Length)) > 0)
            {
                // The test uses the bytes already buffered plus the new chunk, so a part exactly
                // BildDeckel long is still accepted, and one byte more is rejected.
                if (mem.Length + v > BildDeckel)
                {
                    bericht.Add(VsdxFindingSeverity.Warning, "VSDX_BILD_ZU_GROSS",
                        $"Ein eingebettetes Bild ist groesser als {BildDeckel / (1024 * 1024)} MB; es wird nicht gelesen.");
                    return null;
                }
                mem.Write(streuen, 0, v);
            }
            // Returns a copy sized to the bytes actually read; an empty entry gives an empty
            // array, not null.
            return mem.ToArray();
        }
    }

    /// <summary>
    /// Indexes a master's shapes by their ID attribute, including group members down to
    /// GruppenTiefe levels.
    /// </summary>
    private sealed class MasterInhalt
    {
        // Zeiger auf die Shape-Knoten des Masters; Besitzer bleibt der Dokumentbaum
        public Dictionary<string, XmlElement> NachKennung { get; } = new Dictionary<string, XmlElement>(StringComparer.Ordinal);

        public MasterInhalt(List<XmlElement> oben, string name)
        {
            Oben = oben;
            Name = name;
            foreach (var shape in oben)
                Sammle(shape, GruppenTiefe);
        }

        public List<XmlElement> Oben { get; }

        public string Name { get; }

        /// <summary>
        /// Records the shape itself before checking the depth, so at depth 0 a group is indexed but
        /// its members are not.
        /// </summary>
        private void Sammle(XmlElement shape, int tiefe)
        {
            var id = shape.GetAttribute("ID");
            // TryAdd keeps the first shape seen for an ID, so a top-level shape wins over a nested
            // one with the same ID; shapes without an ID are skipped but their members are still
            // visited.
            if (id.Length > 0)
                NachKennung.TryAdd(id, shape);
            if (tiefe <= 0)
                return;
            // Only the first Shapes child is followed; a shape with none yields no children here.
            foreach (var kind in KinderMitNamen(KinderMitNamen(shape, "Shapes").FirstOrDefault(), "Shape"))
                Sammle(kind, tiefe - 1);
        }
    }

    // Eine affine Abbildung in der Konvention der Datei:
    // x = A*u + C*v + E, y = B*u + D*v + F. Gebildet aus PinX, PinY, LocPinX, LocPinY,
    // Angle, FlipX und FlipY
    private readonly struct Rahmen
    {
        private readonly double _a, _b, _c, _d, _e, _f;

        /// <summary>
        /// Width, Height and the local pin are carried along unchanged so callers can size and
        /// anchor the shape's own geometry.
        /// </summary>
        private Rahmen(double a, double b, double c, double d, double e, double f,
            double width, double height, double locPinX, double locPinY)
        {
            _a = a; _b = b; _c = c; _d = d; _e = e; _f = f;
            Width = width; Height = height; LocPinX = locPinX; LocPinY = locPinY;
        }

        public double Width { get; }

        public double Height { get; }

        public double LocPinX { get; }

        public double LocPinY { get; }

        /// <summary>
        /// Identity mapping with a unit size and the pin at the origin.
        /// </summary>
        public static Rahmen Einheit { get; } = new Rahmen(1, 0, 0, 1, 0, 0, 1, 1, 0, 0);

        /// <summary>
        /// Example: Width 2, Height 1, PinX 5, PinY 3, no LocPin, Angle 0, no flip gives LocPin (1,
        /// 0.5), a=d=1, b=c=0, e=4, f=2.5, so the local pin (1, 0.5) lands on the page pin (5, 3).
        /// </summary>
        public static Rahmen Aus(Zellenvorrat zellen)
        {
            var width = zellen.Zahl("Width") ?? 0;
            var height = zellen.Zahl("Height") ?? 0;
            var pinX = zellen.Zahl("PinX") ?? 0;
            var pinY = zellen.Zahl("PinY") ?? 0;
            // Ohne Angabe liegt der Drehpunkt in der Mitte der Form
            var locPinX = zellen.Zahl("LocPinX") ?? width / 2;
            var locPinY = zellen.Zahl("LocPinY") ?? height / 2;
            // Angle is used as radians by Math.Cos and Math.Sin; a non-finite angle is treated as
            // no rotation.
            var winkel = zellen.Zahl("Angle") ?? 0;
            var flipX = (zellen.Zahl("FlipX") ?? 0) != 0;
            var flipY = (zellen.Zahl("FlipY") ?? 0) != 0;
            if (!double.IsFinite(winkel)) winkel = 0;
            var cos = Math.Cos(winkel);
            var sin = Math.Sin(winkel);
            // A flip negates one local axis before rotation; with FlipX and angle 0, a becomes -1
            // and e becomes PinX + LocPinX, mirroring the shape about its pin.
            var x = flipX ? -1.0 : 1.0;
            var y = flipY ? -1.0 : 1.0;
            var a = cos * x;
            var b = sin * x;
            var c = -sin * y;
            var d = cos * y;
            // The offset is chosen so that the local pin maps exactly onto the parent pin.
            var e = pinX - (a * locPinX + c * locPinY);
            var f = pinY - (b * locPinX + d * locPinY);
            return new Rahmen(Sicher(a), Sicher(b), Sicher(c), Sicher(d), Sicher(e), Sicher(f),
                Sicher(width), Sicher(height), Sicher(locPinX), Sicher(locPinY));
        }

        // Erst der innere Rahmen, dann dieser
        public Rahmen Verkette(Rahmen innen)
            => // Linearer Teil: Matrixprodukt, Bemassung und Fuss des Sohns
             new Rahmen(Sicher(innen._a * _a + innen._b * _c), Sicher(innen._a * _b + innen._b * _d),
                Sicher(innen._c * _a + innen._d * _c), Sicher(innen._c * _b + innen._d * _d),
                Sicher(innen._e * _a + innen._f * _c + _e), Sicher(innen._e * _b + innen._f * _d + _f),
                innen.Width, innen.Height, innen.LocPinX, innen.LocPinY);

        /// <summary>
        /// Hands the six coefficients out in the same A to F order.
        /// </summary>
        public VsdxMatrix AlsMatrix() => new VsdxMatrix(_a, _b, _c, _d, _e, _f);

        /// <summary>
        /// Maps a local point into the parent's coordinates; a non-finite result coordinate becomes
        /// 0.
        /// </summary>
        public VsdxPoint Wandle(double x, double y)
            => new VsdxPoint(Sicher(_a * x + _c * y + _e), Sicher(_b * x + _d * y + _f));

        /// <summary>
        /// Every stored coefficient and every mapped point passes through here, so NaN or infinity
        /// from bad cells never leaves this type.
        /// </summary>
        private static double Sicher(double wert) => double.IsFinite(wert) ? wert : 0;
    }

    /// <summary>
    /// Reads a cell from the shape and falls back to the first master shape only.
    /// </summary>
    private sealed class Zellenvorrat
    {
        private readonly XmlElement _shape;
        private readonly XmlElement? _master;

        public Zellenvorrat(XmlElement shape, List<XmlElement>? masterShape)
        {
            _shape = shape;
            // A null or empty master list leaves no fallback.
            _master = masterShape is { Count: > 0 } ? masterShape[0] : null;
        }

        /// <summary>
        /// The shape's value wins whenever it parses; the master is consulted only when the shape
        /// gives null.
        /// </summary>
        public double? Zahl(string name)
        {
            var wert = ZelleAlsZahl(_shape, name);
            return wert ?? ZelleAlsZahl(_master, name);
        }

        /// <summary>
        /// Same fallback for raw text, which lets 'Themed' and similar non-numeric values through.
        /// </summary>
        public string? Text(string name) => ZelleAlsText(_shape, name) ?? ZelleAlsText(_master, name);
    }

    private sealed partial class Stilvorrat
    {
        private readonly Thema? _thema;
        /// <summary>
        /// Style sheets by ID; a repeated ID keeps the later sheet because the indexer overwrites.
        /// </summary>
        private readonly Dictionary<string, XmlElement> _stile = new Dictionary<string, XmlElement>(StringComparer.Ordinal);
        /// <summary>
        /// The file's colour table by IX; it takes precedence over the built-in palette in
        /// Aufloesen.
        /// </summary>
        private readonly Dictionary<int, string> _farben = new Dictionary<int, string>();
        /// <summary>
        /// Scale applied to lengths read from style sheets; stays 1 until WaehleSeite is called for
        /// a page.
        /// </summary>
        private double _seitenFaktor = 1;

        public IReadOnlyList<string> Schriftnamen { get; private set; } = Array.Empty<string>();

        public Stilvorrat(XmlDocument dokument, Thema? thema)
        {
            _thema = thema;
            // Runs before the null check on the document element.
            SetzeSchriftnamen(dokument);
            if (dokument?.DocumentElement == null)
                return;
            foreach (var stil in KinderMitNamen(KinderMitNamen(dokument.DocumentElement, "StyleSheets").FirstOrDefault(), "StyleSheet"))
            {
                var id = stil.GetAttribute("ID");
                if (id.Length > 0)
                    _stile[id] = stil;
            }
            // Entries whose IX is not an integer are skipped; a repeated IX keeps the later RGB
            // text.
            foreach (var eintrag in KinderMitNamen(KinderMitNamen(dokument.DocumentElement, "Colors").FirstOrDefault(), "ColorEntry"))
                if (int.TryParse(eintrag.GetAttribute("IX"), NumberStyles.Integer, CultureInfo.InvariantCulture, out var ix))
                    _farben[ix] = eintrag.GetAttribute("RGB");
        }

        // Die Angabe an der Form gilt unveraendert; eine Laengenangabe aus einem Stil wird
        // mit dem Faktor der Seite berichtigt
        public double? Zahl(Zellenvorrat zellen, XmlElement shape, string zelle, string stilAttribut)
        {
            // Text that does not parse, such as 'Themed', falls through to the style chain instead
            // of returning null.
            if (zellen.Text(zelle) is { } eigen && ZahlAus(eigen) is { } eigenZahl)
                return eigenZahl;
            // Example: with a page factor of 2, a length cell of 0.5 found in a style sheet is
            // returned as 1.0, while 0.5 set on the shape stays 0.5.
            var masstab = VisioMassstab.IstLaengenZelle(zelle) ? _seitenFaktor : 1;
            foreach (var link in Kette(shape, stilAttribut))
                if (ZahlAus(ZelleAlsText(link, zelle)) is { } wert)
                    return wert * masstab;
            return null;
        }

        /// <summary>
        /// Walks the shape value and then each style in the chain, returning on the first value
        /// that is neither blank nor 'Themed', or on the first 'Themed' value the theme can
        /// resolve.
        /// </summary>
        public double[]? Farbe(Zellenvorrat zellen, XmlElement shape, string zelle, string stilAttribut, string? quickStyleZelle, VsdxReadReport bericht)
        {
            var themenKonflikt = false;
            foreach (var roh in Werte(zellen, shape, zelle, stilAttribut))
            {
                if (string.IsNullOrWhiteSpace(roh)) continue;
                if (IstThemed(roh))
                {
                    // 'Themed' verweist ueber die QuickStyle-Zelle auf eine Farbe des Themas
                    if (quickStyleZelle != null)
                    {
                        // The QuickStyle index is truncated to int; without a theme or index the
                        // theme colour stays null and DurchStil decides.
                        var spalte = Zahl(zellen, shape, quickStyleZelle, stilAttribut) is { } quickStyleWert && _thema != null
                            ? _thema.Farbe((int)quickStyleWert)
                            : null;
                        // Die zugehoerige Matrix-Zelle traegt denselben Namen mit "Matrix" statt "Color"
                        var matrix = quickStyleZelle.Replace("Color", "Matrix", StringComparison.Ordinal);
                        if (DurchStil(zellen, shape, matrix, stilAttribut, spalte) is { } durchStil)
                            return durchStil;
                        // Remembers the failure and tries the next value in the chain; a 'Themed'
                        // value without a QuickStyle cell is skipped without a note.
                        themenKonflikt = true;
                    }
                    continue;
                }
                // A plain value ends the search even when it cannot be resolved; Aufloesen then
                // reports it and null is returned.
                return Aufloesen(roh, bericht);
            }
            // Warned only when a 'Themed' value failed and no later value ended the search.
            if (themenKonflikt)
                bericht.Add(VsdxFindingSeverity.Warning, "VSDX_FARBE_AUS_THEMA",
                    "Eine Farbe steht auf 'Themed', aber das Thema der Datei fuehrt die gewaehlte Farbe nicht; die Stelle bleibt ungefaerbt.");
            return null;
        }

        private static bool IstThemed(string roh) => string.Equals(roh.Trim(), "Themed", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Lazy sequence in priority order: the shape or master value, then each style in the chain
        /// that holds the cell.
        /// </summary>
        private IEnumerable<string?> Werte(Zellenvorrat zellen, XmlElement shape, string zelle, string stilAttribut)
        {
            if (zellen.Text(zelle) is { } eigen)
                yield return eigen;
            foreach (var link in Kette(shape, stilAttribut))
                if (ZelleAlsText(link, zelle) is { } stilWert)
                    yield return stilWert;
        }

        public double[]? FarbeAusWert(string roh, VsdxReadReport bericht) => Aufloesen(roh, bericht);

        /// <summary>
        /// Example: "3" with no ColorEntry IX 3 falls back to StandardPalette[3] when the palette
        /// is long enough; "-1" is reported as unknown, and "red" as unreadable.
        /// </summary>
        private double[]? Aufloesen(string roh, VsdxReadReport bericht)
        {
            roh = roh.Trim();
            if (roh.StartsWith('#'))
                return AusHex(roh);
            if (int.TryParse(roh, NumberStyles.Integer, CultureInfo.InvariantCulture, out var index))
            {
                if (_farben.TryGetValue(index, out var aus))
                    return AusHex(aus);
                if (index >= 0 && index < StandardPalette.Length)
                    return AusHex(StandardPalette[index]);
                bericht.Add(VsdxFindingSeverity.Warning, "VSDX_FARBE_UNBEKANNT",
                    $"Der Farbindex '{index}' steht weder in der Farbtabelle der Datei noch in der eingebauten Palette; die Stelle bleibt ungefaerbt.");
                return null;
            }
            bericht.Add(VsdxFindingSeverity.Warning, "VSDX_FARBE_UNLESBAR",
                "Der Farbwert '" + roh + "' ist weder eine Hexfarbe noch ein Farbindex; die Stelle bleibt ungefaerbt.");
            return null;
        }

        /// <summary>
        /// Follows style IDs from sheet to sheet and stops at StilTiefe steps, an empty ID, an ID
        /// not in the table, or an ID already seen.
        /// </summary>
        private IEnumerable<XmlElement> Kette(XmlElement shape, string attribut)
        {
            var id = shape.GetAttribute(attribut);
            var gesehen = new HashSet<string>(StringComparer.Ordinal);
            // The seen-set breaks cycles: A pointing to B and B back to A yields A and B once
            // each.
            for (var i = 0; i < StilTiefe && id.Length > 0 && gesehen.Add(id); i++)
            {
                if (!_stile.TryGetValue(id, out var blatt))
                    yield break;
                yield return blatt;
                id = blatt.GetAttribute(attribut);
            }
        }

        /// <summary>
        /// Combines the theme's effect style with per-cell settings; for each effect a 'Themed'
        /// first value takes the theme's version, a usable number builds one from cells, and
        /// anything else leaves the effect off.
        /// </summary>
        public (DrawingMlEffects? Effekte, VsdxShadow? Schlagschatten) LiesEffekte(Zellenvorrat zellen, XmlElement shape, VsdxReadReport bericht)
        {
            var basis = ThemenEffekte(zellen, shape, bericht);
            // Angabe an der Form gewinnt, zelleweise; der Stil liefert den Rest
            DrawingMlGlow? schimmer = null;
            switch (Erster(zellen, shape, "GlowSize"))
            {
                // 'Themed' without a theme effect style gives no glow.
                case (var m, _, _) when m:
                    schimmer = basis?.Glow;
                    break;
                // Only a positive size builds a glow; zero, negative or unparsable sizes leave it
                // off.
                case (_, var groesse, _) when groesse is > 0 and var g:
                {
                    // A 'Themed' glow colour takes the theme glow's colour; otherwise the raw
                    // value is resolved, and black is used when neither yields one.
                    var glowFarbe = Erster(zellen, shape, "GlowColor");
                    var farbe = glowFarbe.Item1
                        ? basis?.Glow?.ColorHex
                        : glowFarbe.Item3 is { } r3 && Aufloesen(r3, bericht) is { } f ? Hex(f) : null;
                    // A 'Themed' transparency keeps the theme glow's alpha, or 1 without one; any
                    // other case derives alpha as 1 minus Anteil of the number.
                    var durchsichtig = Erster(zellen, shape, "GlowColorTrans") is (var m3, var w3, _) && !m3
                        ? 1 - Anteil(w3)
                        : basis?.Glow?.Alpha ?? 1;
                    // Laenge turns inches into points capped at 1000: a size of 0.25 gives 18 pt,
                    // and 20 inches gives 1000 rather than 1440.
                    schimmer = new DrawingMlGlow(Laenge(g), farbe ?? "000000", durchsichtig);
                    break;
                }
            }
            // Soft edges use 0 to mean none, both when absent and when the size is not positive.
            var weichzeichner1 = Erster(zellen, shape, "SoftEdgesSize");
            var weichzeichner = weichzeichner1 switch
            {
                (true, _, _) => basis?.SoftEdgePt ?? 0,
                (_, { } g2, _) when g2 > 0 => Laenge(g2),
                _ => 0
            };
            DrawingMlShape3D? dreiD = null;
            // Any numeric bevel type is rounded to a preset index; the width and height cells are
            // only read when that preset exists.
            switch (Erster(zellen, shape, "BevelTopType"))
            {
                case (var m2, _, _) when m2:
                    dreiD = basis?.Shape3D;
                    break;
                case (_, { } art, _):
                {
                    // Ein Wert ausserhalb der Tabelle ist keine Vorlage
                    if (KantenVorlage((int)Math.Round(art)) is { } vorlage)
                    {
                        // The 6.0 fallback is already in points and is not passed through Laenge.
                        var breite = Erster(zellen, shape, "BevelTopWidth") is (_, { } b2, _) && b2 > 0 ? Laenge(b2) : 6.0;
                        var hoehe = Erster(zellen, shape, "BevelTopHeight") is (_, { } h, _) && h > 0 ? Laenge(h) : 6.0;
                        dreiD = new DrawingMlShape3D("orthographicFront", new DrawingMlBevel(breite, hoehe, vorlage), null!, 0, null, 0, null);
                    }

                    break;
                }
            }
            // BevelBottom und die Kontur der 3D-Form werden nicht gelesen.
            var schimmer1 = Erster(zellen, shape, "ReflectionSize");
            DrawingMlReflection? spiegel = null;
            switch (schimmer1)
            {
                case (var m3, _, _) when m3:
                    spiegel = basis?.Reflection;
                    break;
                // The size is clamped to 0..1 and negative distance or blur to 0 before conversion
                // to points.
                case (_, { } s, _) when s > 0:
                {
                    var am = Erster(zellen, shape, "ReflectionDist").Item2 ?? 0.0;
                    var verw = Erster(zellen, shape, "ReflectionBlur").Item2 ?? 0.0;
                    spiegel = new DrawingMlReflection(Laenge(Math.Max(0, am)),
                        1 - Anteil(Erster(zellen, shape, "ReflectionTrans").Item2), 0, 0, Math.Clamp(s, 0.0, 1.0),
                        Laenge(Math.Max(0, verw)));
                    break;
                }
            }
            // Schatten kommen nur aus dem Thema; der aeussere wird von Punkt in Zoll umgerechnet
            VsdxShadow? schlagschatten = null;
            DrawingMlShadow? innen = null;
            // Shadows are built only when the first ShdwPattern value is 'Themed'; any explicit
            // pattern leaves both shadows off.
            if (Erster(zellen, shape, "ShdwPattern").Item1)
            {
                innen = basis?.InnerShadow;
                // The outer shadow is kept only if its colour converts to RGB.
                if (basis?.OuterShadow is { } outer && VsdxReader.AusRgb(DrawingMlColors.ToRgb(outer.ColorHex)) is { } rot)
                {
                    // Example: a distance of 72 pt at 90 degrees gives an offset of 0 inches
                    // across and -1 inch vertically; blur is also converted from points to inches.
                    var richtung = outer.DirectionDeg * Math.PI / 180;
                    schlagschatten = new VsdxShadow(rot,
                            outer.DistancePt * Math.Cos(richtung) / 72.0, -outer.DistancePt * Math.Sin(richtung) / 72.0)
                    {
                        Transparency = Math.Clamp(1 - outer.Alpha, 0, 1),
                        Blur = outer.BlurPt / 72.0
                    };
                }
            }
            var effekte = new DrawingMlEffects(null, innen, schimmer, weichzeichner, spiegel, dreiD);
            // An effect set equal to DrawingMlEffects.None comes back as null, so callers can test
            // for no effects directly.
            return (effekte == DrawingMlEffects.None ? null : effekte, schlagschatten);
        }

        // Der Index in QuickStyleEffectsMatrix waehlt den Effektstil des Themas; QuickStyleShadowColor
        // waehlt die Farbe des Schemas, in der er gelesen wird
        private DrawingMlEffects? ThemenEffekte(Zellenvorrat zellen, XmlElement shape, VsdxReadReport bericht)
        {
            // The QuickStyle values are looked up through the FillStyle chain and truncated to int
            // before indexing the theme.
            if (_thema == null || Zahl(zellen, shape, "QuickStyleEffectsMatrix", "FillStyle") is not { } quickStyleEffekt) return null;
            if (_thema.Effekt((int)quickStyleEffekt) is not { } block)
                return null;
            // Without a shadow colour index the schema is built with a null colour.
            var schemaFarbe = Zahl(zellen, shape, "QuickStyleShadowColor", "FillStyle") is { } sf
                ? _thema.Farbe((int)sf) : null;
            var anmerkungen = new List<string>();
            var effekte = DrawingMlReader.ReadEffectStyle(block, _thema.DrawingMlSchema(schemaFarbe), anmerkungen);
            // Approximation notes are reported once per report, with duplicates removed.
            if (anmerkungen.Count > 0 && !bericht.Has("VSDX_THEMA_EFFEKT_GENAEHERT"))
                bericht.Add(VsdxFindingSeverity.Info, "VSDX_THEMA_EFFEKT_GENAEHERT",
                    "Ein Effektstil des Themas traegt Angaben, die nur genaehert gezeichnet werden: "
                    + string.Join("; ", anmerkungen.Distinct(StringComparer.Ordinal)) + ".");
            return effekte;
        }

        // Der erste nicht leere Wert an der Form oder in der FillStyle-Kette: ob er auf 'Themed' steht,
        // seine Zahl und der Rohtext
        private (bool, double?, string?) Erster(Zellenvorrat zellen, XmlElement shape, string zelle)
        {
            foreach (var roh in Werte(zellen, shape, zelle, "FillStyle"))
            {
                if (string.IsNullOrWhiteSpace(roh)) continue;
                // The first non-blank value decides even when it does not parse; later values in
                // the chain are not consulted.
                if (IstThemed(roh)) return (true, null, roh);
                // Example: "0.25" gives (false, 0.25, "0.25"), "abc" gives (false, null, "abc"),
                // and no value at all gives (false, null, null).
                return double.TryParse(roh, NumberStyles.Float, CultureInfo.InvariantCulture, out var z)
                       && double.IsFinite(z)
                    ? (false, z, roh)
                    : (false, null, roh);
            }
            return (false, null, null);
        }

        // Eine Laenge in Zoll, in Punkt umgerechnet und begrenzt
        private static double Laenge(double zoll) => Math.Clamp(zoll * 72, 0, 1000);

        // Erst der Verlaufsabschnitt des Shapes, dann die FillStyle-Kette
        public List<VsdxGradientStop>? Verlaufsstopps(XmlElement shape, VsdxReadReport bericht) {
            // ??= keeps the first gradient section found; style sheets further down the chain
            // cannot replace it.
            var abschnitt = VerlaufsAbschnitt(shape);
            foreach (var stil in Kette(shape, "FillStyle"))
                abschnitt ??= VerlaufsAbschnitt(stil);
            var sammlung = new List<VsdxGradientStop>();
            if (abschnitt != null)
                foreach (var zeile in KinderMitNamen(abschnitt, "Row"))
                {
                    // The cap counts stops actually kept, so deleted rows and rows without a
                    // usable colour do not use it up.
                    if (sammlung.Count >= MaxVerlaufsStopps)
                    {
                        bericht.Add(VsdxFindingSeverity.Warning, "VSDX_VERLAUF_ZU_VIELE_STOPPS",
                            $"Ein Verlauf traegt mehr als {MaxVerlaufsStopps} Farbstopps; die uebrigen wurden uebergangen.");
                        break;
                    }
                    // Rows marked Del="1" are skipped.
                    if (zeile.GetAttribute("Del") == "1") continue;
                    var roh = ZelleAlsText(zeile, "GradientStopColor");
                    // Blank or 'Themed' stop colours are dropped without a warning; only other
                    // values reach Aufloesen.
                    var farbe = string.IsNullOrWhiteSpace(roh) || IstThemed(roh) ? null : Aufloesen(roh, bericht);
                    if (farbe != null)
                        sammlung.Add(new VsdxGradientStop(Math.Clamp(ZelleAlsZahl(zeile, "GradientStopPosition") ?? 0, 0, 1),
                            farbe, Anteil(ZelleAlsZahl(zeile, "GradientStopColorTrans"))));
                }
            // Positions are clamped to 0..1 before sorting; OrderBy is stable, so stops at the
            // same position keep their row order.
            return sammlung.OrderBy(s => s.Position).ToList();
        }

        private static XmlElement? VerlaufsAbschnitt(XmlElement blatt) =>
            KinderMitNamen(blatt, "Section").FirstOrDefault(s => s.GetAttribute("N") == "FillGradient");

        public IEnumerable<XmlElement> TextStilKette(XmlElement shape, List<XmlElement>? masterShape) =>
            Kette(shape, "TextStyle");

        /// <summary>
        /// A 'Themed' text colour takes the theme's first scheme colour, or an array of three zeros
        /// without a theme.
        /// </summary>
        public double[]? TextFarbe(string roh, VsdxReadReport bericht)
        {
            if (!IstThemed(roh)) return Aufloesen(roh, bericht);
            return ThemenTextfarbe();
        }

        public double[]? TextHintergrund(Zellenvorrat zellen, XmlElement shape, List<XmlElement>? masterShape, VsdxReadReport bericht)
        {
            // The shape or master value wins; otherwise the first style in the TextStyle chain
            // that carries TextBkgnd is used.
            var roh = zellen.Text("TextBkgnd");
            if (roh == null)
                foreach (var stil in Kette(shape, "TextStyle"))
                    if (ZelleAlsText(stil, "TextBkgnd") is { } kandidat) { roh = kandidat; break; }
            if (string.IsNullOrWhiteSpace(roh)) return null;
            roh = roh.Trim();
            // Example: "1" resolves colour index 0, "2.7" is truncated to 2 and resolves index 1,
            // and "0" gives no background; non-numeric text such as "#FF0000" is resolved
            // directly.
            if (double.TryParse(roh, NumberStyles.Float, CultureInfo.InvariantCulture, out var index))
                // Ein Index ab 1 steht fuer die Farbe Index - 1; alles andere ist kein Hintergrund.
                return index >= 1 && index <= 10000
                    ? Aufloesen(((int)index - 1).ToString(CultureInfo.InvariantCulture), bericht) : null;
            return Aufloesen(roh, bericht);
        }

        private void SetzeSchriftnamen(XmlDocument dokument) => Schriftnamen = LiesSchriftnamen(dokument);

        public double[] ThemenTextfarbe() => _thema?.Schema[0] ?? new double[3];

        /// <summary>
        /// Must be called for each page before its cells are read, because it switches the theme's
        /// page and sets the factor used for style lengths.
        /// </summary>
        public void WaehleSeite(XmlElement seitenBlatt)
        {
            _thema?.WaehleSeite(seitenBlatt);
            _seitenFaktor = VsdxReader.SeitenFaktor(seitenBlatt);
        }

        // Strichstaerke aus dem Linienstil des Themas, wenn die Form sie auf 'Themed' stellt; die Angabe ist in EMU
        public double? ThemenStrichstaerke(Zellenvorrat zellen, XmlElement shape)
        {
            // Null unless there is a theme, the first LineWeight value is 'Themed', a
            // QuickStyleLineMatrix index is found and the theme has a line for it; connectors may
            // get a different theme line.
            if (_thema == null || !ErsterWertIstThemed(zellen, shape, "LineWeight", "LineStyle")
                || Zahl(zellen, shape, "QuickStyleLineMatrix", "LineStyle") is not { } linie
                || _thema.Linie((int)linie, IstVerbinder(zellen, shape)) is not { } wert)
                return null;
            // EMU are converted to inches at 914400 per inch: a width of 12700 EMU gives about
            // 0.0139 inch, which is 1 pt; a missing, negative or unparsable width gives null.
            return double.TryParse(wert.Attribute("w")?.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var emu) && double.IsFinite(emu) && emu >= 0
                ? emu / 914400.0 : null;
        }
    }
}
