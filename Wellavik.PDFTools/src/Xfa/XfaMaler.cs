/*
 * Renders a laid-out XFA frame tree onto a PageCanvas. For each page, the template boxes are
 * painted first and the content boxes on top, and every box recurses into its children with
 * accumulated offsets. Each box first gets its own border and fill. If it carries field content,
 * it then gets a caption and a widget chosen by UI type: free drawing, check button, image,
 * barcode, comb or plain value text. Positions arrive top-down in points and are converted at each
 * drawing call as ph minus y, where ph is the page height passed down from Seite. The border
 * helpers Kanten, Fuellung and Stift are shared by boxes, widgets, lines, arcs and check buttons,
 * and the canvas state set here is bracketed by Save/Restore.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml;
using global::AlnoTo.Barcode;
using global::AlnoTo.Layout;
using global::AlnoTo.Layout.Barcode;
using global::AlnoTo.Layout.Pdf;
using global::Wellavik.PDFTools.Authoring;

namespace Wellavik.PDFTools.Xfa;

/// <summary>
/// Zeichnet den XFA-Rahmenbaum in einen <see cref="PageCanvas"/>. Die Box-Koordinaten laufen
/// von oben nach unten und sind relativ zum Elternknoten; die PDF-y-Lage ergibt sich aus der
/// Seitenhöhe.
/// </summary>
internal sealed class XfaMaler
{
    /// <summary>
    /// Font source: turns an XfaSchrift into a drawable font for Text and Kamm, and supplies the
    /// ascent and descent ratios that Kamm scales by the font size.
    /// </summary>
    private readonly XfaSchriften schriften;

    public XfaMaler(XfaSchriften schriften)
        => this.schriften = schriften;

    /// <summary>Zeichnet eine Seite. Die Vorlagen-Rahmen kommen zuerst, darüber die Inhalte.</summary>
    internal void Seite(PageCanvas c, XfaSeite seite)
    {
        // Template boxes go first so that content fills and text painted afterwards cover the
        // template frames rather than the other way round.
        foreach (var (box, x, y) in seite.Vorlageninhalt)
            Box(c, seite.Hoehe, box, x, y);
        foreach (var (box, x, y) in seite.Inhalt)
            Box(c, seite.Hoehe, box, x, y);
    }

    /// <summary>
    /// x and y are the box's absolute top-down position. Each child's kx, ky is relative to this
    /// box and is added before recursing, so a child at (5, 10) inside a box at (100, 200) is drawn
    /// at (105, 210). An invisible node returns before its children, which hides the whole subtree.
    /// </summary>
    private void Box(PageCanvas c, double ph, XfaBox box, double x, double y)
    {
        // unsichtbare Knoten zeichnen nichts
        if (box.Knoten?.Unsichtbar == true) return;
        var e = box.Element;
        var rechteck = new XfaRechteck(x, y, box.W, box.H);
        // The box's own border and fill are painted before the field content so the content lies
        // on top.
        Rahmen(c, ph, XfaVorlage.Kind(e, "border"), rechteck, XfaVorlage.Kind(e, "fill"));
        if (box.Inhalt is { } inhalt)
            Inhalt(c, ph, box, inhalt, x, y);
        foreach (var (kind, kx, ky) in box.Kinder)
            Box(c, ph, kind, x + kx, y + ky);
    }

    /// <summary>
    /// Caption, widget and text rectangles in inhalt are relative to the box, so each one is
    /// shifted by the box's x, y before it is drawn.
    /// </summary>
    private void Inhalt(PageCanvas c, double ph, XfaBox box, XfaFeldInhalt inhalt, double x, double y)
    {
        var field = box.Element;
        // Beschriftung (XFA-„caption“)
        if (inhalt.Beschriftung is { } cap && inhalt.BeschriftungsText is { } satz)
            Text(c, ph, satz, Verschoben(cap, x, y), inhalt.BeschriftungVAlign, null);
        var widget = Verschoben(inhalt.Widget, x, y);
        var text = Verschoben(inhalt.Textfeld, x, y);
        // The element below <ui> named by inhalt.Ui, such as <checkButton>, may be null. Its
        // <border> is the widget frame, which is separate from the box border drawn in Box.
        var ui = XfaVorlage.Kind(XfaVorlage.Kind(field, "ui"), inhalt.Ui);
        switch (inhalt.Ui)
        {
            case "draw": Zeichnung(c, ph, field, inhalt, widget, text); return;
            case "checkButton": Ankreuzfeld(c, ph, field, ui, widget, inhalt.Angekreuzt); return;
            case "imageEdit":
                Rahmen(c, ph, XfaVorlage.Kind(ui, "border"), widget, null);
                // das Bild steht Base64-kodiert im <value> des Knotens
                string? bild = box.Knoten?.Wert;
                // An empty value, or one that does not decode, leaves the widget with only its
                // border.
                if (bild is { Length: > 0 } && Basis64(bild) is { } bytes)
                    Bild(c, ph, bytes, text);
                return;
            case "barcode":
                Rahmen(c, ph, XfaVorlage.Kind(ui, "border"), widget, null);
                Strichcode(c, ph, ui, box.Knoten?.Wert, text);
                return;
            default:
                Rahmen(c, ph, XfaVorlage.Kind(ui, "border"), widget, null);
                // The comb layout is used only when the layout supplied a cell count, the comb
                // text and its font; otherwise the field falls back to normal value text.
                if (inhalt.Kammzellen > 0 && inhalt.KammText is { } kamm && inhalt.KammSchrift is { } ks)
                {
                    Kamm(c, ph, XfaVorlage.Kind(ui, "border"), text, inhalt.Kammzellen, kamm, ks, inhalt.VAlign);
                    return;
                }
                // Value text is clipped to the widget rectangle, whereas the caption above is
                // drawn without a clip.
                if (inhalt.WertText is { } wert)
                    Text(c, ph, wert, text, inhalt.VAlign, widget);
                return;
        }
    }

    /// <summary>
    /// The with expression returns a shifted copy, so the layout's stored rectangle stays relative
    /// to its box.
    /// </summary>
    private static XfaRechteck Verschoben(XfaRechteck r, double x, double y)
        => r with { X = r.X + x, Y = r.Y + y };

    // ---------------------------------------------------------------- Text

    /// <summary>
    /// Zeichnet einen Textsatz in die Box (vertikal nach <paramref name="vAlign"/>). <paramref name="clip"/>
    /// begrenzt die Ausgabe auf den Widget-Rand – ohne Clip liefe überlanger Text über seine Box
    /// hinaus und träfe benachbarte Felder.
    /// </summary>
    private void Text(PageCanvas c, double ph, XfaTextSatz satz, XfaRechteck r, string vAlign,
        XfaRechteck? clip)
    {
        // Returning here, before any Save, leaves the canvas state stack untouched.
        if (satz.Zeilen.Count == 0) return;
        // vertikaler Versatz, wenn der Text die Box nicht ausfüllt (Schriftabstand nach unten zählt nicht)
        double ueberhang = r.H - (satz.Hoehe - satz.Nachlauf);
        // Only spare space is distributed. For example, a 20 pt box holding text 12 pt tall with 2
        // pt of descent gives ueberhang 10, so middle shifts the text down 5 and bottom shifts it
        // 10. Text taller than the box stays top-aligned.
        double versatz = ueberhang <= 0 ? 0
            : vAlign switch { "middle" => ueberhang / 2, "bottom" => ueberhang, _ => 0 };
        // This Save is matched by the Restore after the loop, so the clip ends together with this
        // text set.
        if (clip is { } cl)
        {
            c.Save();
            // y im PDF-Pt-System; 1 Pt Puffer gegen Antialias-Kanten
            c.ClipRectangle(cl.X - 1, ph - (cl.Y + cl.H) - 1, cl.W + 2, cl.H + 2);
        }
        foreach (var zeile in satz.Zeilen)
        {
            // Grundlinie is the baseline measured from the top of the text set, so the PDF y is
            // the page height minus the box top, the vertical shift and the baseline.
            double yPdf = ph - (r.Y + versatz + zeile.Grundlinie);
            foreach (var stueck in zeile.Stuecke)
            {
                // Skipping blank pieces does not move the others, because every piece carries its
                // own X position from layout.
                if (stueck.Text.Trim().Length == 0) continue;
                var font = schriften.Schrift(stueck.Schrift);
                // nicht darstellbare Zeichen entfernen statt Ersatzglyphen zu drucken
                string anzeige = XfaSchriften.Darstellbar(stueck.Text, font);
                // Zeichenabstand der Schrift
                if (stueck.Schrift.Zeichenabstand != 0)
                {
                    // Character spacing is set inside Save/Restore so it applies to this piece
                    // only and does not carry over to the next one.
                    c.Save();
                    c.SetCharacterSpacing(stueck.Schrift.Zeichenabstand);
                    c.DrawText(anzeige, r.X + stueck.X, yPdf, font, stueck.Schrift.Groesse,
                        stueck.Schrift.Farbe);
                    c.Restore();
                }
                else
                    c.DrawText(anzeige, r.X + stueck.X, yPdf, font, stueck.Schrift.Groesse,
                        stueck.Schrift.Farbe);
                if (stueck.Schrift.Unterstrichen)
                {
                    c.Save();
                    // Underline width grows with font size and has a floor of 0.4 pt: 9 pt text
                    // gets 0.5 pt, while 6 pt text stays at 0.4 pt. A null colour keeps the
                    // current stroke colour.
                    c.SetLineWidth(Math.Max(0.4, stueck.Schrift.Groesse / 18));
                    if (stueck.Schrift.Farbe is { } farbe) c.SetStrokeColor(farbe);
                    // The underline sits 12 % of the font size below the baseline (1.2 pt for 10
                    // pt text) and spans the piece's measured width Breite.
                    double lineY = yPdf - stueck.Schrift.Groesse * 0.12;
                    c.DrawLine(r.X + stueck.X, lineY, r.X + stueck.X + stueck.Breite, lineY);
                    c.Restore();
                }
            }
        }
        if (clip is not null) c.Restore();
    }

    // ---------------------------------------------------------------- Kamm („font comb“)

    /// <summary>
    /// Kammfeld: <paramref name="zellen"/> gleich breite Zellen mit je einem Zeichen, jedes in seiner
    /// eigenen Zelle zentriert. Bei sichtbarem Rahmen werden die Zelltrennlinien gezogen.
    /// </summary>
    private void Kamm(PageCanvas c, double ph, XmlElement? rahmen, XfaRechteck r, int zellen, string text,
        XfaSchrift schrift, string vAlign)
    {
        // Cell width: a 100 pt box with 5 cells gives 20 pt per cell. zellen is positive because
        // Inhalt calls this only when Kammzellen > 0.
        double zelle = r.W / zellen;
        // Dividers use only the border's first edge, and only when the border is present and that
        // edge is visible. The outer frame has already been drawn by Inhalt.
        if (rahmen != null && rahmen.GetAttribute("presence") is not ("hidden" or "invisible")
            && Kanten(rahmen)[0] is { Sichtbar: true } k)
        {
            c.Save();
            c.SetLineWidth(k.Dicke);
            c.SetStrokeColor(k.Farbe);
            // Lines are drawn only between cells, so 5 cells of 20 pt give 4 full-height lines at
            // 20, 40, 60 and 80 pt from the left edge.
            for (int i = 1; i < zellen; i++)
            {
                double lx = r.X + i * zelle;
                c.DrawLine(lx, ph - r.Y, lx, ph - (r.Y + r.H));
            }
            c.Restore();
        }
        var font = schriften.Schrift(schrift);
        var (steigung, nachlauf) = schriften.Hoehen(schrift);
        double linienabstand = (steigung + nachlauf) * schrift.Groesse;
        // The rest height is the room left after one line. A negative rest is clamped to 0 below,
        // which top-aligns text that is taller than the box.
        double restHoehe = r.H - linienabstand;
        double vers = vAlign switch { "middle" => restHoehe / 2, "bottom" => restHoehe, _ => 0 };
        // The baseline lies one ascent below the aligned top.
        double yPdf = ph - (r.Y + Math.Max(0, vers) + steigung * schrift.Groesse);
        // Text elements are enumerated instead of chars, so a surrogate pair, or a letter with a
        // combining mark, fills one cell. Elements beyond the cell count are dropped.
        var graphemes = StringInfo.GetTextElementEnumerator(text);
        for (int i = 0; graphemes.MoveNext() && i < zellen; i++)
        {
            // A character the font cannot show becomes empty and is skipped, but i still advances,
            // so its cell stays blank.
            string zeichen = XfaSchriften.Darstellbar((string)graphemes.Current!, font);
            if (zeichen.Trim().Length == 0) continue;
            double br = font.Measure(zeichen, schrift.Groesse);
            // Centring in cell i: with 20 pt cells, a 6 pt wide glyph in the third cell (i = 2)
            // starts at r.X + 40 + 7.
            c.DrawText(zeichen, r.X + i * zelle + (zelle - br) / 2, yPdf, font, schrift.Groesse,
                schrift.Farbe);
        }
    }

    // ---------------------------------------------------------------- weitere Ui und Zeichnung

    /// <summary>
    /// Freie Zeichnung (<c>&lt;ui&gt;&lt;draw&gt;</c>): die erste Form im <c>&lt;value&gt;</c>
    /// (Rechteck, Linie, Bogen oder Bild), sonst der Werttext.
    /// </summary>
    private void Zeichnung(PageCanvas c, double ph, XmlElement feld, XfaFeldInhalt inhalt, XfaRechteck widget, XfaRechteck text)
    {
        // Only the first child element of <value> counts. With none, form is null and the switch
        // falls through to the text case.
        var form = XfaVorlage.Kinder(XfaVorlage.Kind(feld, "value")).FirstOrDefault();
        switch (form?.LocalName)
        {
            // A rectangle is drawn as a border, so its own edge, corner and fill children define
            // the stroke, the rounding and the fill.
            case "rectangle": Rahmen(c, ph, form, widget, null); break;
            case "line": Linie(c, ph, form!, widget); break;
            case "arc": Bogen(c, ph, form!, widget); break;
            case "image":
                if (Basis64(form!.InnerText) is { } bild) Bild(c, ph, bild, widget);
                break;
            default:
                if (inhalt.WertText is { } wert)
                    Text(c, ph, wert, text, inhalt.VAlign, null);
                break;
        }
    }

    private static void Linie(PageCanvas c, double ph, XmlElement linie, XfaRechteck r)
    {
        // Only the first edge defines the pen; a hidden edge draws nothing.
        var k = Kanten(linie)[0];
        if (!k.Sichtbar) return;
        c.Save();
        Stift(c, k);
        // A box with no width or no height gets a straight line along it. Otherwise slope "/" runs
        // from bottom-left to top-right, and any other slope runs from top-left to bottom-right.
        if (r.W < 0.01 || r.H < 0.01)
            c.DrawLine(r.X, ph - r.Y, r.X + r.W, ph - (r.Y + r.H));
        else if (linie.GetAttribute("slope") == "/")
            c.DrawLine(r.X, ph - (r.Y + r.H), r.X + r.W, ph - r.Y);
        else
            c.DrawLine(r.X, ph - r.Y, r.X + r.W, ph - (r.Y + r.H));
        c.Restore();
    }

    /// <summary>
    /// The arc is the ellipse inscribed in r, stroked with the first edge and filled with the
    /// element's fill. With neither present, nothing is drawn.
    /// </summary>
    private static void Bogen(PageCanvas c, double ph, XmlElement bogen, XfaRechteck r)
    {
        var k = Kanten(bogen)[0];
        var fuellung = Fuellung(bogen);
        if (!k.Sichtbar && fuellung is null) return;
        c.Save();
        Stift(c, k);
        if (fuellung is { } f) c.SetFillColor(f);
        // DrawEllipse takes the lower-left corner in PDF space, hence ph - (Y + H).
        c.DrawEllipse(r.X, ph - (r.Y + r.H), r.W, r.H, fuellung is not null, k.Sichtbar);
        c.Restore();
    }

    private static void Bild(PageCanvas c, double ph, byte[] bytes, XfaRechteck r)
    {
        // Frames with no area are skipped. The image is fitted with Contain and centred in the
        // frame.
        if (r.W <= 0 || r.H <= 0) return;
        try
        {
            // Only these three exception types are swallowed; any other error still propagates.
            c.DrawImageInFrame(bytes, r.X, ph - (r.Y + r.H), r.W, r.H,
                ImageFit.Contain, ImageAnchor.Center);
        }
        catch (Exception ex) when (ex is InvalidDataException or NotSupportedException or ArgumentException)
        {
            // Bild nicht dekodierbar: das Feld bleibt ohne Bild
        }
    }

    /// <summary>
    /// Dekodiert Base64-Inhalt ohne Leerraum; <c>null</c>, wenn er leer oder ungültig ist.
    /// </summary>
    private static byte[]? Basis64(string text)
    {
        // Stripping whitespace first makes a value that consists only of whitespace return null.
        string sauber = new string(text.Where(ch => !char.IsWhiteSpace(ch)).ToArray());
        if (sauber.Length == 0) return null;
        try { return Convert.FromBase64String(sauber); }
        catch (FormatException) { return null; }
    }

    /// <summary>
    /// Ankreuzfeld (<c>&lt;ui&gt;&lt;checkButton&gt;</c>): Kästchen oder Kreis nach dem
    /// <c>&lt;border&gt;</c> des Knopfs und, wenn angekreuzt, die Markierung nach <c>mark</c>.
    /// </summary>
    private static void Ankreuzfeld(PageCanvas c, double ph, XmlElement e, XmlElement? knopf, XfaRechteck widget, bool an)
    {
        // The mark size is the button's size attribute (10 pt when absent), capped at the widget's
        // smaller side: an 8 x 14 widget without size gives m = 8.
        double m = Math.Min(XfaVorlage.Mass(knopf?.GetAttribute("size"), 10), Math.Min(widget.W, widget.H));
        if (m <= 0) return;
        var para = XfaPara.Aus(XfaVorlage.Kind(e, "para"), // Vorgabe: left/top ohne Ränder
            new XfaPara("left", "top", 0, 0, 0, 0, 0, 0));
        // Placement follows para alignment: with widget.X 100, W 20 and m 8, center gives x = 106
        // and right gives x = 112.
        double x = para.HAlign switch { "center" => widget.X + (widget.W - m) / 2, "right" => widget.X + widget.W - m, _ => widget.X };
        double y = para.VAlign switch { "middle" => widget.Y + (widget.H - m) / 2, "bottom" => widget.Y + widget.H - m, _ => widget.Y };
        var r = new XfaRechteck(x, y, m, m);
        // A round button draws its border as an ellipse through Bogen, which reads the edges and
        // the fill but not the border's presence attribute, so presence is checked here.
        bool rund = knopf?.GetAttribute("shape") == "round";
        var rand = XfaVorlage.Kind(knopf, "border");
        if (rand is not null)
        {
            if (rund)
            {
                if (rand.GetAttribute("presence") is not ("hidden" or "invisible" or "inactive"))
                    Bogen(c, ph, rand, r);
            }
            else Rahmen(c, ph, rand, r, null);
        }
        else
        {
            // Without a <border> element, a 0.5 pt outline is drawn in the canvas's current stroke
            // colour.
            c.Save();
            c.SetLineWidth(0.5);
            if (rund) c.DrawEllipse(r.X, ph - (r.Y + r.H), r.W, r.H, fill: false, stroke: true);
            else c.DrawRectangle(r.X, ph - (r.Y + r.H), r.W, r.H, fill: false, stroke: true);
            c.Restore();
        }
        // An unchecked button ends here with its outline only.
        if (!an) return;
        string? kennzeichen = knopf?.GetAttribute("mark");
        // An empty or "default" mark picks circle for round buttons and check for square ones.
        // Unknown values reach the default branch and draw a check.
        string form = kennzeichen is { Length: > 0 } and not "default"
            ? kennzeichen : (rund ? "circle" : "check");
        // The mark colour is the field font's colour, or black when the font sets none.
        var farbe = XfaSchrift.Aus(XfaVorlage.Kind(e, "font"), XfaSchrift.Vorgabe).Farbe ?? Schwarz;
        double a = m * 0.22;          // Abstand zum Rand
        // l/o are left/right and t/u are top/bottom of the inset square in PDF space, where t > u.
        // For m = 10 the inset is 2.2 pt, leaving 5.6 pt.
        double l = r.X + a, o = r.X + m - a, t = ph - (r.Y + a), u = ph - (r.Y + m - a);
        c.Save();
        c.SetStrokeColor(farbe);
        c.SetFillColor(farbe);
        // Stroke width scales with the button and has a floor of 0.6 pt: 0.9 pt for m = 10.
        c.SetLineWidth(Math.Max(0.6, m * 0.09));
        switch (form)
        {
            case "cross":
                c.DrawLine(l, u, o, t);
                c.DrawLine(l, t, o, u);
                break;
            case "circle":
                c.DrawEllipse(l, u, o - l, t - u, fill: true, stroke: false);
                break;
            case "square":
                c.DrawRectangle(l, u, o - l, t - u, fill: true, stroke: false);
                break;
            case "diamond":
                // The diamond is a filled closed path through the midpoints of the inset square's
                // four sides.
                c.MoveTo((l + o) / 2, t).LineTo(o, (t + u) / 2).LineTo((l + o) / 2, u).LineTo(l, (t + u) / 2).ClosePath().FillPath();
                break;
            case "star":
                {
                    // Ten points alternate between the outer radius and 45 % of it. They start at
                    // π/2, which points straight up because PDF y grows upward, and step 36°,
                    // giving five tips.
                    double mx = (l + o) / 2, my = (t + u) / 2, aussen = (o - l) / 2;
                    for (int i = 0; i < 10; i++)
                    {
                        double wi = Math.PI / 2 + i * Math.PI / 5;
                        double rr = i % 2 == 0 ? aussen : aussen * 0.45;
                        double px = mx + rr * Math.Cos(wi), py = my + rr * Math.Sin(wi);
                        if (i == 0) c.MoveTo(px, py); else c.LineTo(px, py);
                    }
                    c.ClosePath().FillPath();
                    break;
                }
            default:            // Häkchen
                // The check runs from the left edge at 45 % height down to the bottom at 38 %
                // width, then up to the top-right corner.
                c.DrawLine(l, u + (t - u) * 0.45, l + (o - l) * 0.38, u);
                c.DrawLine(l + (o - l) * 0.38, u, o, t);
                break;
        }
        c.Restore();
    }

    // ---------------------------------------------------------------- Strichcode (<ui><barcode>)

    /// <summary>
    /// Strichcode-Feld (<c>&lt;ui&gt;&lt;barcode&gt;</c>): den Inhalt aus dem <c>&lt;value&gt;</c>
    /// als Symbol erzeugen und im Feld zeichnen. Lässt er sich nicht codieren, bleibt das Feld
    /// mit seinem Rahmen.
    /// </summary>
    private static void Strichcode(PageCanvas c, double ph, XmlElement? ui, string? wert, XfaRechteck r)
    {
        // Nothing is drawn for an empty value or a frame without area. If Symbol yields no
        // symbol-and-module pair, only the border drawn by Inhalt remains.
        if (string.IsNullOrEmpty(wert) || r.W <= 0 || r.H <= 0) return;
        // Symbol und Modulmaß, das die Box halten muss
        if (XfaStrichcode.Symbol(ui, wert, r.W, r.H) is not (var sym, var modul))
            return;
        try
        {
            // Sizes are in points and no quiet zone is added, so the symbol uses the frame without
            // an extra margin.
            var opt = new BarcodeRenderOptions { Unit = LengthUnit.Points, IncludeQuietZone = false };
            if (modul > 0)
            {
                // mit festem Modulmaß, im Feld zentriert
                opt.ModuleSize = modul;
                // With a fixed module, the symbol size is the module count times the module. For
                // r.H = 40 and bh = 20 the bottom sits at Y + 30, leaving 10 pt above and below. A
                // symbol taller or wider than the box starts at the box's top or left edge and
                // runs past the opposite side.
                double bw = sym.Width * modul, bh = sym.Height * modul;
                BarcodeZeichner.Zeichne(c, sym, opt, r.X + Math.Max(0, (r.W - bw) / 2), ph - (r.Y + Math.Max(bh, (r.H + bh) / 2)));
            }
            else
            {
                // Without a module size, the symbol is scaled to the box width and anchored at the
                // box's bottom-left corner.
                opt.TargetSize = r.W;
                BarcodeZeichner.Zeichne(c, sym, opt, r.X, ph - (r.Y + r.H));
            }
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or NotSupportedException)
        {
            // nicht codierbar – das Feld bleibt mit seinem Rahmen
        }
    }

    // ---------------------------------------------------------------- Ränder

    private readonly record struct Kante(bool Sichtbar, double Dicke, double[] Farbe, string Strich);

    /// <summary>
    /// Black is used for edges without &lt;color&gt; and for check marks whose font has no colour.
    /// </summary>
    private static readonly double[] Schwarz = [0.0, 0.0, 0.0];
    /// <summary>
    /// White is used for fills without &lt;color&gt;.
    /// </summary>
    private static readonly double[] Weiss = [1.0, 1.0, 1.0];

    /// <summary>
    /// Always returns four entries in the order top, right, bottom, left, which is the order of the
    /// side table in Rahmen.
    /// </summary>
    private static Kante[] Kanten(XmlElement rahmen)
    {
        Kante Lies(XmlElement edge)
        {
            var presence = edge.GetAttribute("presence");
            bool sichtbar = presence is not ("hidden" or "invisible" or "inactive");
            // Defaults: thickness 0.5 pt, black colour and a solid stroke.
            double dicke = XfaVorlage.Mass(edge.GetAttribute("thickness"), 0.5);
            double[] farbe = XfaVorlage.Farbe(XfaVorlage.Kind(edge, "color")) ?? Schwarz;
            var strich = edge.GetAttribute("stroke");
            return new Kante(sichtbar, dicke, farbe, strich is { Length: > 0 } ? strich : "solid");
        }
        var liste = XfaVorlage.Kinder(rahmen, "edge").Select(Lies).ToList();
        // A border without any <edge> acts as one visible 0.5 pt black solid edge.
        if (liste.Count == 0) liste.Add(new Kante(true, 0.5, Schwarz, "solid"));
        var vier = new Kante[4];
        // Missing edges repeat the last one given: one edge fills all four, two give e0, e1, e1,
        // e1, and three give e0, e1, e2, e2.
        for (int i = 0; i < 4; i++) vier[i] = liste[Math.Min(i, liste.Count - 1)];
        return vier;
    }

    private static double[]? Fuellung(XmlElement rahmen)
    {
        var fill = XfaVorlage.Kind(rahmen, "fill");
        var presence = fill?.GetAttribute("presence");
        // Only a fill that exists and is not hidden or invisible counts. A fill without <color> is
        // white.
        if (fill is null || presence is "hidden" or "invisible") return null;
        return XfaVorlage.Farbe(XfaVorlage.Kind(fill, "color")) ?? Weiss;
    }

    private static void Stift(PageCanvas c, Kante k)
    {
        // Line width has a 0.1 pt floor. Dash lengths scale with thickness, so dashed at 0.5 pt
        // gives 3.5 on and 2.5 off. Solid and unknown strokes set no pattern, which is why callers
        // wrap Stift in Save/Restore.
        c.SetLineWidth(Math.Max(0.1, k.Dicke));
        c.SetStrokeColor(k.Farbe);
        switch (k.Strich)
        {
            case "dashed": c.SetDashPattern([3 * k.Dicke + 2, 2 * k.Dicke + 1.5], 0); break;
            case "dotted": c.SetDashPattern([k.Dicke, k.Dicke + 1], 0); break;
            case "dashDot": c.SetDashPattern([3 * k.Dicke + 2, k.Dicke + 1, k.Dicke, k.Dicke + 1], 0); break;
            case "dashDotDot": c.SetDashPattern([3 * k.Dicke + 2, k.Dicke + 1, k.Dicke, k.Dicke + 1, k.Dicke, k.Dicke + 1], 0); break;
        }
    }

    private static void Rahmen(PageCanvas c, double ph, XmlElement? rahmen, XfaRechteck r, XmlElement? direkteFuellung)
    {
        // Returns only when both width and height are zero or less, so a zero-height box can still
        // get a top edge.
        if (r.W <= 0 && r.H <= 0) return;
        // The direct fill is painted only when it names a colour; unlike Fuellung, it has no white
        // default.
        if (direkteFuellung is { } df && df.GetAttribute("presence") is not ("hidden" or "invisible"))
            // direkte Füllung des Knotens („fill“)
            if (XfaVorlage.Farbe(XfaVorlage.Kind(df, "color")) is { } farbe)
            {
                c.Save();
                c.SetFillColor(farbe);
                c.DrawRectangle(r.X, ph - (r.Y + r.H), r.W, r.H, fill: true, stroke: false);
                c.Restore();
            }
        // If the border is absent or not shown, only the direct fill remains.
        if (rahmen is null || rahmen.GetAttribute("presence") is "hidden" or "invisible" or "inactive") return;
        // Eckenradius: die erste sichtbare runde Ecke
        double radius = XfaVorlage.Kinder(rahmen, "corner")
            .Where(k => k.GetAttribute("join") == "round" && k.GetAttribute("presence") is not ("hidden" or "invisible"))
            .Select(k => XfaVorlage.Mass(k.GetAttribute("radius"), 0)).FirstOrDefault();
        // The radius is capped at half the shorter side, so 8 on a 20 x 10 box becomes 5. Without
        // a round corner it stays 0.
        radius = Math.Min(radius, Math.Min(r.W, r.H) / 2);
        // Füllung als eigener Pfad
        double[]? fuellung = Fuellung(rahmen);
        if (fuellung is { } farbe1)
        {
            c.Save();
            c.SetFillColor(farbe1);
            if (radius > 0.01) { Gerundet(c, ph, r, radius); c.FillPath(); }
            else c.DrawRectangle(r.X, ph - (r.Y + r.H), r.W, r.H, fill: true, stroke: false);
            c.Restore();
        }
        var kanten = Kanten(rahmen);
        // Kante is a record struct, so == compares its fields. If every side matches the top edge,
        // the frame is drawn as one rectangle or rounded path.
        if (kanten.All(k => k == kanten[0]))
        {
            // alle Ränder gleich
            if (!kanten[0].Sichtbar) return;
            c.Save();
            Stift(c, kanten[0]);
            // Rounded corners appear only in this uniform case; with differing edges, the sides
            // below are plain lines.
            if (radius > 0.01) { Gerundet(c, ph, r, radius); c.StrokePath(); }
            else c.DrawRectangle(r.X, ph - (r.Y + r.H), r.W, r.H, fill: false, stroke: true);
            c.Restore();
            return;
        }
        // With mixed edges, each side is stroked separately with its own pen, indexed in the order
        // Kanten returns.
        double oben = ph - r.Y, unten = ph - (r.Y + r.H), links = r.X, rechts = r.X + r.W;
        var seiten = new (double X1, double Y1, double X2, double Y2)[]
        {
            (links, oben, rechts, oben), // oben
            (rechts, oben, rechts, unten), // rechts
            (links, unten, rechts, unten), // unten
            (links, oben, links, unten), // links
        };
        for (int i = 0; i < 4; i++)
        {
            if (!kanten[i].Sichtbar) continue;
            c.Save();
            Stift(c, kanten[i]);
            var (x1, y1, x2, y2) = seiten[i];
            c.DrawLine(x1, y1, x2, y2);
            c.Restore();
        }
    }

    /// <summary>Pfad des Kastens mit gerundeten Ecken (Kreissegment-Approximation, k = 4/3·(√2−1)).</summary>
    private static void Gerundet(PageCanvas c, double ph, XfaRechteck r, double radius)
    {
        double x1 = r.X, x2 = r.X + r.W, yo = ph - r.Y, yu = ph - (r.Y + r.H);
        // For example, radius 4 gives a control offset of about 2.21. The path runs clockwise from
        // the end of the top-left corner.
        double k = radius * 0.5523;
        c.MoveTo(x1 + radius, yo).LineTo(x2 - radius, yo).CurveTo(x2 - radius + k, yo, x2, yo - radius + k, x2, yo - radius)
         .LineTo(x2, yu + radius).CurveTo(x2, yu + radius - k, x2 - radius + k, yu, x2 - radius, yu)
         .LineTo(x1 + radius, yu).CurveTo(x1 + radius - k, yu, x1, yu + radius - k, x1, yu + radius)
         .LineTo(x1, yo - radius).CurveTo(x1, yo - radius + k, x1 + radius - k, yo, x1 + radius, yo).ClosePath();
    }
}
