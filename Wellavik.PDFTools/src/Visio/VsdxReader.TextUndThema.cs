/*
 * Converts a Visio shape's text and the document's theme parts into the reader's structures.
 * ZerlegeText walks a text element's mixed content and splits it into raw paragraphs and pieces,
 * each tagged with the Character and Paragraph row indexes set by cp, pp and fld markers.
 * BaueLauf, BaueAbsatz and BaueBlock then turn those rows' format cells into runs, paragraphs and
 * a positioned, rotated text block, using defaults for missing cells and clamping out-of-range
 * values. LiesThema gathers the theme parts named in the document relationships, and
 * LiesThementeil reads each part's colour scheme, variations and style lists. Limits on
 * characters, paragraphs and theme parts produce report warnings and do not stop reading.
 */
using System.Globalization;
using System.IO.Compression;
using System.Xml;
using System.Xml.Linq;

namespace Wellavik.PDFTools.Visio;

public static partial class VsdxReader
{
    /// <summary>
    /// Text between markers collects in puffer and is flushed as a piece tagged with the cp in
    /// force at flush time. Each marker therefore flushes before it changes state, so text already
    /// read keeps its earlier row.
    /// </summary>
    private static List<RohAbsatz> ZerlegeText(XmlElement knoten, VsdxReadReport bericht)
    {
        var absaetze = new List<RohAbsatz>();
        // Both indexes start at 0, so text before the first marker uses row 0 of each section.
        int cp = 0, pp = 0;
        var aktuell = new RohAbsatz(pp, cp);
        var puffer = new System.Text.StringBuilder();

        // gelesen counts every character handed to Haenge, including dropped control characters.
        // gekappt only records that some limit was hit, so at most one warning is added at the
        // end.
        int gelesen = 0;
        bool gekappt = false;

        void Schliesse()
        {
            if (puffer.Length > 0)
            {
                aktuell.Stuecke.Add(new RohStueck(cp, puffer.ToString()));
                puffer.Clear();
            }
        }

        // Same as Schliesse, but the piece remembers the field's own format row, so a field keeps
        // its formatting apart from the surrounding Character row.
        void FeldSchliessen(int feldzeile)
        {
            if (puffer.Length > 0)
            {
                aktuell.Stuecke.Add(new RohStueck(cp, puffer.ToString()) { Feldzeile = feldzeile });
                puffer.Clear();
            }
        }

        // Once AbsatzDeckel paragraphs are stored, further paragraphs are discarded but parsing
        // goes on. The next paragraph starts with the current pp and cp, so the Character row
        // carries across a paragraph break. Here a paragraph without pieces is stored as well, so
        // two separators in a row give an empty paragraph.
        void NeuerAbsatz()
        {
            Schliesse();
            if (absaetze.Count < AbsatzDeckel)
            {
                absaetze.Add(aktuell);
            }
            else
            {
                gekappt = true;
            }
            aktuell = new RohAbsatz(pp, cp);
        }

        void Haenge(string text)
        {
            foreach (char ch in text)
            {
                // The test uses the count before the increment, so exactly TextZeichenDeckel
                // characters are processed. With a cap of 3 and "abcd", a, b and c are read and d
                // stops. Any later text node also returns at once, because gelesen stays above the
                // cap.
                if (gelesen++ >= TextZeichenDeckel)
                {
                    gekappt = true;
                    return;
                }
                if (ch >= '\u007F' && ch <= '\u009F')
                {
                    continue;
                }
                // This check and the tab check run before the general control filter below;
                // otherwise '\n' and '\t' would be dropped there. A soft break stays inside the
                // paragraph as '\n', while a real '\n' in the source starts a new paragraph.
                if (ch == AbsatzTrenner || ch == '\n')
                {
                    NeuerAbsatz();
                    continue;
                }
                if (ch == WeicherUmbruch)
                {
                    puffer.Append('\n');
                    // HatZeichen marks the paragraph as having content, which stops later pp
                    // markers from changing its Absatzzeile.
                    aktuell.HatZeichen = true;
                    continue;
                }
                if (ch == '\t')
                {
                    puffer.Append('\t');
                    aktuell.HatZeichen = true;
                    continue;
                }
                // The remaining C0 controls and the byte-order mark are dropped without setting
                // HatZeichen.
                if (ch < ' ' || ch == '\uFEFF')
                {
                    continue;
                }
                puffer.Append(ch);
                aktuell.HatZeichen = true;
            }
        }

        // Only text-bearing nodes contribute characters. Comments and processing instructions are
        // skipped, and so are elements other than cp, pp and fld, together with their content.
        foreach (XmlNode knotenKind in knoten.ChildNodes)
        {
            if (knotenKind is not XmlElement element)
            {
                if (knotenKind is XmlCharacterData rohdaten && (rohdaten is XmlText or XmlWhitespace or XmlSignificantWhitespace or XmlCDataSection))
                {
                    Haenge(rohdaten.Value ?? string.Empty);
                }
                continue;
            }

            switch (element.LocalName)
            {
                case "cp":
                    Schliesse();
                    cp = IndexVon(element);
                    aktuell.LetzteZeichenZeile = cp;
                    break;
                case "pp":
                    // A pp marker changes the current paragraph's row only while it has no
                    // content. Otherwise it takes effect with the next paragraph through
                    // NeuerAbsatz. With "<pp IX=2/>Hi" the paragraph gets row 2; with "Hi<pp
                    // IX=2/>" only the following paragraph does.
                    pp = IndexVon(element);
                    if (!aktuell.HatZeichen)
                    {
                        aktuell.Absatzzeile = pp;
                    }
                    break;
                case "fld":
                    // Ein Feld ist ein eigenes Stueck des Absatzes und behaelt seine Formatzeile.
                    Schliesse();
                    // The field text passes through Haenge, so the caps and character filters
                    // apply to it too. A separator inside the field splits the paragraph, and only
                    // the text after it is tagged with the field row.
                    Haenge(element.InnerText);
                    FeldSchliessen(IndexVon(element));
                    break;
            }
        }

        Schliesse();
        // The last paragraph is kept only if it has pieces, so a trailing separator does not leave
        // an empty paragraph at the end.
        if (aktuell.Stuecke.Count > 0 && absaetze.Count < AbsatzDeckel)
        {
            absaetze.Add(aktuell);
        }
        else if (aktuell.Stuecke.Count > 0)
        {
            gekappt = true;
        }
        if (gekappt)
        {
            bericht.Add(
                VsdxFindingSeverity.Warning,
                "VSDX_TEXT_GEKAPPT",
                $"Ein Text ist laenger als {TextZeichenDeckel} Zeichen oder {AbsatzDeckel} Absaetze; der Rest wurde uebergangen.");
        }
        return absaetze;
    }

    /// <summary>
    /// Reads the run's format from the Character row zeile.
    /// </summary>
    private static VsdxTextRun BaueLauf(
        string text, int zeile, Formatzeilen zeichen, Stilvorrat stile, VsdxReadReport bericht)
    {
        string schrift = LoeseSchrift(zeichen.Text(zeile, "Font"), stile, bericht);

        // The !(groesse > 0) test also catches NaN, so a missing, zero, negative or NaN size falls
        // back to 1/6 before clamping to [1/72, 4].
        double groesse = zeichen.Zahl(zeile, "Size") ?? 1.0 / 6.0;
        if (!(groesse > 0))
        {
            groesse = 1.0 / 6.0;
        }
        groesse = Math.Clamp(groesse, 1.0 / 72.0, 4);
        // Negative or oversized Style values count as 0. A fractional value is truncated by the
        // cast, so 5.9 becomes 5, which sets Bold and Underline (bits 1 and 4).
        int style = zeichen.Zahl(zeile, "Style") is { } s && s is >= 0 and <= ushort.MaxValue ? (int)s : 0;
        string? farbe = zeichen.Text(zeile, "Color");
        // A blank Color, or one TextFarbe cannot resolve, leaves the run black.
        double[]? rgb = farbe != null && !string.IsNullOrWhiteSpace(farbe) ? stile.TextFarbe(farbe, bericht) : null;
        return new VsdxTextRun(text, schrift, groesse, rgb ?? Schwarz)
        {
            Bold = (style & 1) != 0,
            Italic = (style & 2) != 0,
            Underline = (style & 4) != 0,
            SmallCaps = (style & 8) != 0,
            Strikethrough = zeichen.Zahl(zeile, "Strikethru") is not (null or 0),
            AllCaps = zeichen.Zahl(zeile, "Case") is 1,
        };
    }

    /// <summary>
    /// Loest eine Schrift auf: leer oder „Themed“ ergibt die Standardschrift, eine Zahl ist eine Kennung in
    /// <c>&lt;FaceNames&gt;</c> (unbekannt: Warnung und Standardschrift), alles andere ist bereits ein Name.
    /// </summary>
    private static string LoeseSchrift(string? roh, Stilvorrat stile, VsdxReadReport bericht)
    {
        if (string.IsNullOrWhiteSpace(roh) || roh.Trim().Equals("Themed", StringComparison.OrdinalIgnoreCase))
        {
            return StandardSchrift;
        }
        // The value is trimmed before the number test, so " 3 " looks up entry 3. A negative
        // number parses but then fails the range check and draws the warning, as does an empty
        // name entry.
        roh = roh.Trim();
        if (int.TryParse(roh, NumberStyles.Integer, CultureInfo.InvariantCulture, out int index))
        {
            if (index >= 0 && index < stile.Schriftnamen.Count && stile.Schriftnamen[index].Length > 0)
            {
                return stile.Schriftnamen[index];
            }
            bericht.Add(
                VsdxFindingSeverity.Warning,
                "VSDX_SCHRIFT_KENNUNG_UNBEKANNT",
                $"Die Schrift-Kennung '{roh}' steht nicht in <FaceNames>; es wird {StandardSchrift} angenommen.");
            return StandardSchrift;
        }
        return roh;
    }

    private static VsdxTextParagraph BaueAbsatz(
        List<VsdxTextRun> laeufe, int zeile, Formatzeilen format)
    {
        // A missing HorzAlign and any other value, including fractions such as 1.5, give Center.
        double wert = format.Zahl(zeile, "HorzAlign") ?? 1d;
        VsdxTextAlign ausrichtung = wert switch
        {
            0d => VsdxTextAlign.Left,
            1d => VsdxTextAlign.Center,
            2d => VsdxTextAlign.Right,
            3d => VsdxTextAlign.Justify,
            4d => VsdxTextAlign.Distributed,
            _ => VsdxTextAlign.Center,
        };
        double abstand = format.Zahl(zeile, "SpLine") ?? -1.2;
        // Zero and values outside ±10 are replaced by the default of -1.2.
        if (abstand == 0 || abstand is < -10 or > 10)
        {
            abstand = -1.2;
        }
        string? marker = null;
        // Any nonzero Bullet value turns the bullet on; an empty BulletStr falls back to "•".
        if ((format.Zahl(zeile, "Bullet") ?? 0) != 0)
        {
            string? str = format.Text(zeile, "BulletStr");
            marker = string.IsNullOrEmpty(str) ? "•" : str;
        }
        // Only the first-line indent may stay negative; the other indents and spacings are floored
        // at 0.
        return new VsdxTextParagraph(laeufe)
        {
            Align = ausrichtung,
            IndentFirst = Laenge(format.Zahl(zeile, "IndFirst")),
            IndentLeft = Math.Max(0, Laenge(format.Zahl(zeile, "IndLeft"))),
            IndentRight = Math.Max(0, Laenge(format.Zahl(zeile, "IndRight"))),
            SpaceBefore = Math.Max(0, Laenge(format.Zahl(zeile, "SpBefore"))),
            SpaceAfter = Math.Max(0, Laenge(format.Zahl(zeile, "SpAfter"))),
            LineSpacing = abstand,
            Bullet = marker,
        };
    }

    /// <summary>
    /// Null or NaN becomes 0, and infinities clamp to ±100. For example null gives 0 and 250 gives
    /// 100.
    /// </summary>
    private static double Laenge(double? wert) => Math.Clamp(wert is double w && !double.IsNaN(w) ? w : 0, -100, 100);

    /// <summary>
    /// Der Textrahmen einer Form: die Mitte entsteht aus <c>TxtPinX/TxtPinY</c> gegen die
    /// <c>TxtLocPinX/TxtLocPinY</c>-Mitte, gedreht um <c>TxtAngle</c> und in den Rahmen gewandelt.
    /// </summary>
    private static VsdxTextBlock BaueBlock(
        List<VsdxTextParagraph> absaetze,
        XmlElement shape,
        List<XmlElement> masterShape,
        Zellenvorrat zellen,
        Rahmen rahmen,
        Rahmen eigen,
        Stilvorrat stile,
        VsdxReadReport bericht)
    {
        // Margins follow the text style inheritance through stile.Zahl. A missing or non-finite
        // margin uses StandardRand, and the result is clamped to [0, 100].
        double DieRand(string zelle) => Math.Clamp(Endlich(stile.Zahl(zellen, shape, zelle, "TextStyle") ?? StandardRand, StandardRand), 0, 100);
        double breite = Endlich(zellen.Zahl("Width") ?? eigen.Width);
        double hoehe = Endlich(zellen.Zahl("Height") ?? eigen.Height);
        // The text box defaults to the shape size and is clamped to [0, 1000]; the pins default to
        // the centres of the shape and of the text box.
        double txtBreite = Math.Clamp(Endlich(zellen.Zahl("TxtWidth") ?? breite, breite), 0, 1000);
        double txtHoehe = Math.Clamp(Endlich(zellen.Zahl("TxtHeight") ?? hoehe, hoehe), 0, 1000);
        double pinX = Endlich(zellen.Zahl("TxtPinX") ?? (breite / 2), breite / 2);
        double pinY = Endlich(zellen.Zahl("TxtPinY") ?? (hoehe / 2), hoehe / 2);
        double lpinX = Endlich(zellen.Zahl("TxtLocPinX") ?? (txtBreite / 2), txtBreite / 2);
        double lpinY = Endlich(zellen.Zahl("TxtLocPinY") ?? (txtHoehe / 2), txtHoehe / 2);
        double winkel = Endlich(zellen.Zahl("TxtAngle") ?? 0);

        // Versatz der Textmitte gegen den lokalen Pin, um den Textwinkel gedreht.
        double xHv = txtBreite / 2 - lpinX;
        // With TxtLocPinX = 0 and a text width of 2, xHv is 1, so at angle 0 the centre lies 1 to
        // the right of TxtPinX. Math.Cos and Math.Sin read TxtAngle as radians.
        double yHv = txtHoehe / 2 - lpinY;
        double cos = Math.Cos(winkel), sin = Math.Sin(winkel);
        VsdxPoint mitte = rahmen.Wandle(pinX + (xHv * cos) - (yHv * sin), pinY + (xHv * sin) + (yHv * cos));

        // Der Winkel des Rahmens aus seinen Einheitsvektoren; bei gespiegeltem Rahmen zaehlt die senkrechte Achse.
        double hx = rahmen.Wandle(1, 0).X - rahmen.Wandle(0, 0).X, hy = rahmen.Wandle(1, 0).Y - rahmen.Wandle(0, 0).Y;
        double vx = rahmen.Wandle(0, 1).X - rahmen.Wandle(0, 0).X, vy = rahmen.Wandle(0, 1).Y - rahmen.Wandle(0, 0).Y;
        // A negative cross product means the frame is mirrored; the angle is then taken from the
        // vertical axis less π/2.
        double wink = (hx * vy) - (hy * vx) < 0 ? Math.Atan2(vy, vx) - (Math.PI / 2) : Math.Atan2(hy, hx);
        // IEEERemainder folds the sum into [-π, π], so 3π/2 becomes -π/2. Values near zero are
        // snapped to 0 so that rounding noise does not produce a tiny rotation.
        wink = Math.IEEERemainder(Endlich(wink + winkel), 2 * Math.PI);
        if (Math.Abs(wink) < 1e-12)
        {
            wink = 0;
        }

        // A missing VerticalAlign and any value other than 0 or 2 give Middle.
        VsdxTextVerticalAlign vertAusrichtung = (stile.Zahl(zellen, shape, "VerticalAlign", "TextStyle") ?? 1) switch
            {
                0d => VsdxTextVerticalAlign.Top,
                2d => VsdxTextVerticalAlign.Bottom,
                _ => VsdxTextVerticalAlign.Middle,
            };
        return new VsdxTextBlock(absaetze, mitte, txtBreite, txtHoehe, wink)
        {
            MarginLeft = DieRand("LeftMargin"),
            MarginRight = DieRand("RightMargin"),
            MarginTop = DieRand("TopMargin"),
            MarginBottom = DieRand("BottomMargin"),
            VerticalAlign = vertAusrichtung,
            Background = stile.TextHintergrund(zellen, shape, masterShape, bericht),
        };
    }

    private static double Endlich(double wert, double ersatz = 0) => double.IsFinite(wert) ? wert : ersatz;

    /// <summary>
    /// Liest die Thementeile, auf die das Dokument verweist (hoechstens <see cref="ThemenDeckel"/>, kuerzere
    /// Pfade zuerst); ohne lesbaren Thementeil gibt es kein Thema.
    /// </summary>
    private static Thema? LiesThema(ZipArchive paket, Dictionary<string, string> dokumentRels, VsdxReadReport bericht)
    {
        // Targets qualify if they contain "theme/" and end in ".xml", ignoring case. Sorting by
        // length and then by ordinal before Take keeps short paths first, so "theme/theme1.xml"
        // comes before "theme/theme10.xml".
        List<string> teile = dokumentRels.OrderBy(r => r.Key, StringComparer.Ordinal)
            .Select(r => r.Value)
            .Where(z => z.Contains("theme/", StringComparison.OrdinalIgnoreCase)
                && z.EndsWith(".xml", StringComparison.OrdinalIgnoreCase))
            .Distinct(StringComparer.Ordinal)
            .OrderBy(z => z.Length)
            .ThenBy(z => z, StringComparer.Ordinal)
            .Take(ThemenDeckel)
            .ToList();
        var thema = new Thema();
        foreach (string ziel in teile)
        {
            // Parts that cannot be loaded, or that have no clrScheme, are skipped. If none remain,
            // the method returns null.
            XmlDocument? doc = Lade(paket, ziel, bericht);
            if (doc?.DocumentElement == null)
            {
                continue;
            }
            // The DOM document is re-read as LINQ to XML; Root cannot be null because
            // DocumentElement was checked above.
            Thementeil? teil = LiesThementeil(XDocument.Load(new XmlNodeReader(doc)).Root!);
            if (teil != null)
            {
                thema.Teile.Add(teil);
            }
        }
        return thema.Teile.Count > 0 ? thema : null;
    }

    private static Thementeil? LiesThementeil(XElement wurzel)
    {
        // The first clrScheme at any depth is used; a missing or non-numeric schemeEnum leaves
        // Nummer null.
        XElement? clrScheme = Nachfahre(wurzel, "clrScheme");
        if (clrScheme == null)
        {
            return null;
        }
        int? schemaNr = Nachfahre(clrScheme, "schemeID")?.Attribute("schemeEnum") is { } kenn
            && int.TryParse(kenn.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int roh)
            ? roh
            : null;
        var farben = new Farbschema { Nummer = schemaNr };
        // Only roles whose colour can be read are stored in Rollen, as hex text.
        foreach (string rolle in RollenNamen)
        {
            string? hex = AlnoTo.Layout.Office.DrawingMl.DrawingMlColors.ReadColor(Kind(clrScheme, rolle), null);
            if (hex != null)
            {
                farben.Rollen[rolle] = hex;
            }
        }
        // Schema holds the slots in SchemaNamen order; a missing role gives a null slot.
        for (int i = 0; i < SchemaNamen.Length; i++)
        {
            farben.Schema[i] = AusRgb(AlnoTo.Layout.Office.DrawingMl.DrawingMlColors.ToRgb(farben.Rollen.GetValueOrDefault(SchemaNamen[i])));
        }
        foreach (XElement variation in Nachfahre(clrScheme, "variationClrSchemeLst")?.Elements() ?? Enumerable.Empty<XElement>())
        {
            if (variation.Name.LocalName != "variationClrScheme")
            {
                continue;
            }
            // Each variation has seven slots: slot i reads varColor{i+1}, and a missing colour
            // leaves that slot null.
            var eintrag = new double[7][];
            for (int i = 0; i < 7; i++)
            {
                eintrag[i] = AusRgb(AlnoTo.Layout.Office.DrawingMl.DrawingMlColors.ToRgb(AlnoTo.Layout.Office.DrawingMl.DrawingMlColors.ReadColor(Kind(variation, $"varColor{i + 1}"), null)));
            }
            farben.Variationen.Add(eintrag);
        }

        // Linien-, Fuell- und Effektstile des Themas sowie die der Verbinder.
        var teil = new Thementeil { Farben = farben };
        XElement? fmt = Nachfahre(wurzel, "fmtScheme");
        // Line lists keep only ln children, while fill lists keep every child element, whatever
        // its name.
        teil.Linien.AddRange(Kind(fmt, "lnStyleLst")?.Elements().Where(e => e.Name.LocalName == "ln") ?? Enumerable.Empty<XElement>());
        teil.Fuellungen.AddRange(Kind(fmt, "fillStyleLst")?.Elements() ?? Enumerable.Empty<XElement>());
        XElement? conFmt = Nachfahre(wurzel, "fmtConnectorScheme");
        teil.VerbinderLinien.AddRange(Kind(conFmt, "lnStyleLst")?.Elements().Where(e => e.Name.LocalName == "ln") ?? Enumerable.Empty<XElement>());
        teil.VerbinderFuellungen.AddRange(Kind(conFmt, "fillStyleLst")?.Elements() ?? Enumerable.Empty<XElement>());
        var effekte = (Kind(fmt, "effectStyleLst")?.Elements() ?? Enumerable.Empty<XElement>()).Where(e => e.Name.LocalName == "effectStyle").ToList();
        teil.Effekte.AddRange(effekte);
        foreach (XElement lst in Nachfahre(wurzel, "variationStyleSchemeLst")?.Elements() ?? Enumerable.Empty<XElement>())
        {
            if (lst.Name.LocalName != "variationStyleScheme")
            {
                continue;
            }
            // At most four varStyle entries are kept, and missing or non-numeric indexes read as
            // 0. Two entries become four tuples, with the last two padded as (0, 0, 0).
            var stil = lst.Elements().Where(e => e.Name.LocalName == "varStyle")
                .Select(v => (FuellungIx: Ganz(v, "fillIdx"), LinienIx: Ganz(v, "lineIdx"), EffektIx: Ganz(v, "effectIdx")))
                .Take(4).ToList();
            while (stil.Count < 4)
            {
                stil.Add((0, 0, 0));
            }
            teil.VariationsStile.Add(stil.ToArray());
        }
        return teil;
    }

    private static int Ganz(XElement e, string attribut) => int.TryParse((string?)e.Attribute(attribut), NumberStyles.Integer, CultureInfo.InvariantCulture, out int v) ? v : 0;

    /// <summary>
    /// Kind searches direct children only and Nachfahre searches all descendants in document order;
    /// both compare local names, so namespaces are ignored.
    /// </summary>
    private static XElement? Kind(XElement? eltern, string name) => eltern?.Elements().FirstOrDefault(e => e.Name.LocalName == name);

    private static XElement? Nachfahre(XElement? eltern, string name) => eltern?.Descendants().FirstOrDefault(e => e.Name.LocalName == name);

    /// <summary>
    /// Only the first three components are kept, and any further component is dropped.
    /// </summary>
    private static double[]? AusRgb(IReadOnlyList<double>? rgb) => rgb != null ? [rgb[0], rgb[1], rgb[2]] : null;
    /// <summary>
    /// [1, 0.5, 0] gives "FF8000", because 127.5 rounds to the even 128 (hex 80).
    /// </summary>
    private static string Hex(double[] rgb) => string.Create(CultureInfo.InvariantCulture, $"{Byte(rgb[0]):X2}{Byte(rgb[1]):X2}{Byte(rgb[2]):X2}");

    /// <summary>Kanalanteil (0 bis 1) auf ein Byte gerundet; nicht endliche Werte zaehlen als 0.</summary>
    private static int Byte(double v) => (int)Math.Round(Math.Clamp(double.IsFinite(v) ? v : 0, 0, 1) * 255);
    /// <summary>
    /// "#FF8000" gives [1, 128/255, 0]. Any other length, such as a three-digit form, returns null.
    /// </summary>
    private static double[]? AusHex(string hex)
    {
        hex = hex.Trim().TrimStart('#');
        return hex.Length == 6 && int.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int n)
            ? [((n >> 16) & 0xFF) / 255.0, ((n >> 8) & 0xFF) / 255.0, (n & 0xFF) / 255.0]
            : null;
    }

    /// <summary>
    /// Holds 24 colour strings in the "#RRGGBB" form that AusHex accepts.
    /// </summary>
    private static readonly string[] StandardPalette = ["#000000", "#FFFFFF", "#FF0000", "#00FF00", "#0000FF", "#FFFF00", "#FF00FF", "#00FFFF", "#800000", "#008000", "#000080", "#808000", "#800080", "#008080", "#C0C0C0", "#808080", "#9999FF", "#993366", "#FFFFCC", "#CCFFFF", "#660066", "#FF8080", "#0066CC", "#CCCCFF"];

    private static readonly string[] UebergangeneAbschnitte = ["User", "Actions", "Control", "Scratch", "SmartTagDef"];

    private static readonly string[] KantenVorlagen = ["circle", "relaxedInset", "cross", "coolSlant", "angle", "softRound", "convex", "slope", "divot", "riblet", "hardEdge", "artDeco"];

    /// <summary>Die aelteren Verlaufsmuster 25 bis 40: Art, Winkel, Mittelpunkt und ob der Verlauf gespiegelt ist.</summary>
    private static readonly Dictionary<int, (VsdxGradientKind Kind, double Angle, double X, double Y, bool Rings)> AlteVerlaeufe = new()
    {
        [25] = (VsdxGradientKind.Linear, 0, .5, .5, false), [26] = (VsdxGradientKind.Linear, 0, .5, .5, true),
        [27] = (VsdxGradientKind.Linear, 180, .5, .5, false), [28] = (VsdxGradientKind.Linear, 270, .5, .5, false),
        [29] = (VsdxGradientKind.Linear, 270, .5, .5, true), [30] = (VsdxGradientKind.Linear, 90, .5, .5, false),
        [31] = (VsdxGradientKind.Linear, 315, .5, .5, false), [32] = (VsdxGradientKind.Linear, 225, .5, .5, false),
        [33] = (VsdxGradientKind.Linear, 45, .5, .5, false), [34] = (VsdxGradientKind.Linear, 135, .5, .5, false),
        [35] = (VsdxGradientKind.Rectangle, 0, .5, .5, false), [36] = (VsdxGradientKind.Radial, 0, 0, 1, false),
        [37] = (VsdxGradientKind.Radial, 0, 1, 1, false), [38] = (VsdxGradientKind.Radial, 0, 0, 0, false),
        [39] = (VsdxGradientKind.Radial, 0, 1, 0, false), [40] = (VsdxGradientKind.Radial, 0, .5, .5, false),
    };

    /// <summary>
    /// Pairs each section name with a text marker name; cp and pp are the markers ZerlegeText
    /// reads.
    /// </summary>
    private static readonly (string Abschnitt, string Zeileneigenschaft)[] VerwaisungsAbschnitte =
        [("Character", "cp"), ("Paragraph", "pp"), ("Tabs", "tp")];

    private static readonly (string Abschnitt, string Zeileneigenschaft)[] LaufAbschnitte =
        [("Character", "cp"), ("Paragraph", "pp")];

    /// <summary>
    /// Used as the run colour when no text colour can be resolved.
    /// </summary>
    private static readonly IReadOnlyList<double> Schwarz = [0, 0, 0];
    /// <summary>
    /// Its order fixes the Schema slots: 0 is dk1, 1 is lt1, and 2 to 7 are accent1 to accent6.
    /// </summary>
    private static readonly string[] SchemaNamen = ["dk1", "lt1", "accent1", "accent2", "accent3", "accent4", "accent5", "accent6"];
    /// <summary>
    /// Lists all twelve colour roles read into Rollen, including those outside the Schema slots.
    /// </summary>
    private static readonly string[] RollenNamen =
        ["dk1", "lt1", "dk2", "lt2", "accent1", "accent2", "accent3", "accent4", "accent5", "accent6", "hlink", "folHlink"];
}
