/*
 * Turns one laid-out page into an inline SVG element appended to an HTML builder. The static entry
 * point plays the page scene into a display list, adds its finding counts to the shared page set,
 * then writes content, jump targets and clickable links over a paper rectangle. Rendering takes
 * two passes over one instance. The first walks all elements, pattern cells and mask contents
 * included, in Folge order and fixes clip ids, image files and geometry, and font families; the
 * second writes markup into one buffer. Clip paths, masks, patterns and gradients are written
 * inline just before the element using them, with ids carrying the page number, and every
 * bottom-up input coordinate is flipped through the page height.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using AlnoTo.Grafik;

namespace AlnoTo.Layout.Web;

/// <summary>Reicht die Anzeigeliste einer Seite als eigenes SVG-Dokument weiter.</summary>
internal sealed class SvgSeite
{
    /// <summary>
    /// Output buffer for the page content; every drawing method appends here, and Inhalt reads it
    /// at the end.
    /// </summary>
    private readonly StringBuilder _ziel = new();
    /// <summary>
    /// Clip id per Folge of a clipping element, filled by Ablegen before drawing; the drawing pass
    /// reads it by indexer, so a clip without an entry would throw.
    /// </summary>
    private readonly Dictionary<int, string> _schnitte = [];
    /// <summary>
    /// Per Folge the stored image file, its page rectangle and a clip id when the image overhangs
    /// its frame; embedded SVG entries carry only the file, with zero geometry.
    /// </summary>
    private readonly Dictionary<int, (string Datei, double X, double Y, double Breite, double Hoehe, string? Schnitt)> _bildLagen = [];
    /// <summary>
    /// Font family per text Folge, present only for texts with their own Schrift; the others fall
    /// back to standard font stacks in Lauf.
    /// </summary>
    private readonly Dictionary<int, string> _familien = [];
    /// <summary>
    /// Keyed by instance identity, so a mask shared by several elements is defined once per page.
    /// </summary>
    private readonly Dictionary<AnzeigeMaske, string> _masken = new(ReferenceEqualityComparer.Instance);
    private readonly double _hoehe;
    private readonly int _nummer;
    private readonly Export.ImageAssetCache _bilder;
    private readonly SchriftAblage _schriften;
    private readonly IDictionary<string, int> _funde;
    /// <summary>
    /// Running id counters; masks and patterns share _muster, so their "m" ids never collide.
    /// </summary>
    private int _schnitt;
    private int _verlauf;
    private int _muster;
    /// <summary>
    /// Display list width, set through the initializer after construction; masks and gradient areas
    /// span 0 to this width.
    /// </summary>
    private double _breite;

    private SvgSeite(double hoehe, int nummer, Export.ImageAssetCache bilder, SchriftAblage schriften, IDictionary<string, int> funde)
    { _hoehe = hoehe; _nummer = nummer; _bilder = bilder; _schriften = schriften; _funde = funde; }

    /// <summary>Schreibt den Inhalt und die anklickbaren Verweise einer Seite.</summary>
    internal static void Schreibe(StringBuilder html, Seitenszene szene, int nummer, SeitenSatz satz, bool neuesFenster)
    {
        // Page size in points; the viewBox uses it unscaled, so one SVG unit is one point.
        double breite = szene.Groesse.WidthPoints;
        double hoehe = szene.Groesse.HeightPoints;
        string sn = nummer.ToString(CultureInfo.InvariantCulture);
        Sprungziele ziele = satz.Ziele;
        html.Append("<svg xmlns=\"http://www.w3.org/2000/svg\" viewBox=\"0 0 ")
            .Append(Svg.Zahl(breite)).Append(' ').Append(Svg.Zahl(hoehe))
            .Append("\" aria-label=\"Seite ").Append(sn).Append("\">\n")
            .Append("<g id=\"inhalt-").Append(sn).Append("\">\n")
            .Append("<rect class=\"papier\" width=\"").Append(Svg.Zahl(breite)).Append("\" height=\"").Append(Svg.Zahl(hoehe)).Append("\"/>\n");
        // Plays the scene into a display list and adds its per-key counts to satz.Funde, summing
        // with counts already there.
        Anzeigeliste liste = SzenenAbspieler.Spiele(szene);
        foreach (KeyValuePair<string, int> fund in liste.Funde)
            satz.Funde[fund.Key] = satz.Funde.TryGetValue(fund.Key, out int bisher) ? bisher + fund.Value : fund.Value;
        var svg = new SvgSeite(hoehe, nummer, satz.Bilder, satz.Schriften, satz.Funde) { _breite = liste.Breite };
        // Ablegen must run before Inhalt: it assigns the clip ids, image files and font families
        // the drawing pass looks up.
        svg.Ablegen(liste.Elemente);
        html.Append(svg.Inhalt(liste.Elemente)).Append("</g>\n");
        // Jump targets become 1x1 rectangles whose id a link can point to; only names ziele.Ziel
        // accepts are written, and y is flipped, e.g. untenY 700 on an 842-point page gives y 142.
        foreach (SzenenBefehl befehl in szene.Befehle)
            if (befehl is { Befehl: "Sprungziel", Argumente: [string name, double x, double untenY] }
                && ziele.Ziel(name))
                html.Append("<rect class=\"ziel\" id=\"").Append(Svg.Attr(Sprungziele.Id(name)))
                    .Append("\" x=\"").Append(Svg.Zahl(x)).Append("\" y=\"").Append(Svg.Zahl(hoehe - untenY))
                    .Append("\" width=\"1\" height=\"1\"/>\n");
        // Marks are asked for by zero-based page index, hence nummer - 1.
        foreach ((string name, double x, double y) in satz.Marken(nummer - 1))
            html.Append("<rect class=\"ziel\" id=\"").Append(name)
                .Append("\" x=\"").Append(Svg.Zahl(x)).Append("\" y=\"").Append(Svg.Zahl(hoehe - y))
                .Append("\" width=\"1\" height=\"1\"/>\n");
        foreach (SzenenVerweis verweis in szene.Verweise)
        {
            // Addresses starting with '#' are internal, mailto: in any case is mail, everything
            // else external; the kind becomes a CSS class on the hit rectangle.
            string art = verweis.Adresse switch
            {
                [ '#', ..] => "intern",
                _ when verweis.Adresse.StartsWith("mailto:", StringComparison.OrdinalIgnoreCase) => "mail",
                _ => "extern",
            };
            html.Append("<a href=\"").Append(Svg.Attr(ziele.Adresse(verweis.Adresse))).Append('"');
            // Only external links open a new window, and only when neuesFenster is set.
            if (art == "extern" && neuesFenster) html.Append(" target=\"_blank\" rel=\"noopener\"");
            // The link's Y is its bottom edge, so its SVG top is hoehe − Y − Hoehe.
            html.Append("><rect class=\"verweis ").Append(art)
                .Append("\" x=\"").Append(Svg.Zahl(verweis.X))
                .Append("\" y=\"").Append(Svg.Zahl(hoehe - verweis.Y - verweis.Hoehe))
                .Append("\" width=\"").Append(Svg.Zahl(verweis.Breite))
                .Append("\" height=\"").Append(Svg.Zahl(verweis.Hoehe)).Append("\"/></a>\n");
        }
        html.Append("</svg>\n");
    }

    private void Ablegen(IReadOnlyList<AnzeigeElement> elemente)
    {
        // Walks elements and all sub-lists sorted by Folge with a stable sort, so clip ids are
        // numbered and images imported in Folge order regardless of nesting; kinds not listed need
        // no preparation.
        foreach (AnzeigeElement element in MitUnterlisten(elemente).OrderBy(e => e.Folge))
            switch (element)
            {
                case AnzeigeBeschneidung b: _schnitte[b.Folge] = NaechsterSchnitt(); break;
                case AnzeigeBild b: BildAblegen(b); break;
                case AnzeigeSvg s: _bildLagen[s.Folge] = (_bilder.StoreBytes(s.Bytes), 0, 0, 0, 0, null); break;
                case AnzeigeText { Schrift: { } schrift } text: _familien[text.Folge] = _schriften.Familie(schrift, text.Text); break;
            }
    }

    /// <summary>Die Anzeigeliste der Seite, in der die Unterlisten —
    /// Inhalte von Flächenmustern und Masken — gleichrangig stehen.
    /// Jede Unterliste wird einmal durchsucht — auch wenn sie von mehreren
    /// Elementen mitbenutzt wird.</summary>
    private static List<AnzeigeElement> MitUnterlisten(IReadOnlyList<AnzeigeElement> elemente)
    {
        var alle = new List<AnzeigeElement>();
        // Reference identity, so a shared pattern or mask is descended into once, which also stops
        // a list that leads back to itself from recursing forever.
        var gesehen = new HashSet<object>(ReferenceEqualityComparer.Instance);
        Sammle(elemente);
        return alle;
        void Sammle(IReadOnlyList<AnzeigeElement> liste)
        {
            foreach (AnzeigeElement element in liste)
            {
                alle.Add(element);
                if (element.Stil.FuellMuster is { } muster && gesehen.Add(muster)) Sammle(muster.Zelle);
                if (element.Stil.Maske is { } maske && gesehen.Add(maske)) Sammle(maske.Inhalt);
            }
        }
    }

    private void BildAblegen(AnzeigeBild bild)
    {
        // A non-null first result is recorded as a finding and the image gets no placement, so the
        // drawing pass writes nothing for it.
        string? doppelt = _bilder.ImportRaster(bild.Bytes, out string? belegt, out int pixelBreite, out int pixelHoehe);
        if (doppelt is not null)
        {
            Fund(doppelt);
            return;
        }
        ImagePlacement platz = bild.Platzierung;
        // Without a pixel size or a positive frame there is no aspect ratio or area; the image
        // stays unplaced and is not drawn.
        if (pixelBreite <= 0 || pixelHoehe <= 0 || platz.FrameWidth <= 0 || platz.FrameHeight <= 0) return;
        (double x, double y, double breite, double hoehe) = ImageGeometry.Compute(platz, (double)pixelBreite / pixelHoehe);
        // A tolerance of a thousandth point keeps rounding from forcing a clip. Example: a frame
        // starting at x 0 and an image at x −10 overhangs, so it gets a clip id.
        const double Eps = 1e-3;
        bool ragt = x < platz.FrameX - Eps || y < platz.FrameY - Eps
            || x + breite > platz.FrameX + platz.FrameWidth + Eps
            || y + hoehe > platz.FrameY + platz.FrameHeight + Eps;
        _bildLagen[bild.Folge] = (belegt!, x, y, breite, hoehe, ragt ? NaechsterSchnitt() : null);
    }

    /// <summary>
    /// Ids look like s3k1, s3k2 on page 3; the pre-increment makes the first one k1.
    /// </summary>
    private string NaechsterSchnitt() => "s" + _nummer + "k" + ++_schnitt;

    private string Inhalt(IReadOnlyList<AnzeigeElement> elemente)
    {
        Schreibe(elemente);
        return _ziel.ToString();
    }

    private void Schreibe(IReadOnlyList<AnzeigeElement> elemente)
    {
        foreach (AnzeigeElement element in elemente)
        {
            // Clip starts and group ends are never wrapped: they open and close a <g> spanning
            // later elements, and a mask group around them would break that nesting.
            AnzeigeMaske? maske = element is AnzeigeBeschneidung or AnzeigeGruppenEnde ? null : element.Stil.Maske;
            if (maske is not null)
            {
                string id = Maske(maske);
                _ziel.Append("<g mask=\"url(#").Append(id).Append(")\">\n");
            }
            Schreibe(element);
            if (maske is not null) _ziel.Append("</g>\n");
        }
    }

    private string Maske(AnzeigeMaske maske)
    {
        if (_masken.TryGetValue(maske, out string? vorhanden)) return vorhanden;
        // Same counter as patterns: s2m1, then s2m2 for the next mask or pattern on page 2.
        string id = $"s{_nummer}m{++_muster}";
        _masken[maske] = id;
        // The mask region is the whole page in user units; luminance is SVG's default mask type,
        // so only alpha masks need the style.
        _ziel.Append("<mask id=\"").Append(id).Append("\" maskUnits=\"userSpaceOnUse\" x=\"0\" y=\"0\" width=\"")
            .Append(Svg.Zahl(_breite)).Append("\" height=\"").Append(Svg.Zahl(_hoehe)).Append('"')
            .Append(maske.Luminanz ? string.Empty : " style=\"mask-type:alpha\"").Append(">\n");
        // Mask content goes through the normal drawing path, so masks nested in it are defined
        // inside this mask.
        Schreibe(maske.Inhalt);
        _ziel.Append("</mask>\n");
        return id;
    }

    private void Schreibe(AnzeigeElement element)
    {
        switch (element)
        {
            case AnzeigeForm form: Form(form); break;
            case AnzeigeBeschneidung clip:
                // Rectangle clips reuse Rechteck, other kinds the path. After the clipPath a <g
                // clip-path> opens and stays open until the matching AnzeigeGruppenEnde writes
                // </g>.
                string clipPath = clip.Art == AnzeigeFormArt.Rechteck
                    ? "<rect" + Rechteck(clip.Werte[0], clip.Werte[1], clip.Werte[2], clip.Werte[3])
                    : Pfad(clip.Pfad);
                _ziel.Append("<clipPath id=\"").Append(_schnitte[clip.Folge]).Append("\">")
                    .Append(clipPath)
                    .Append(clip.GeradeUngerade ? " clip-rule=\"evenodd\"" : string.Empty)
                    .Append(Transform(clip.Stil))
                    .Append("/></clipPath>\n<g clip-path=\"url(#").Append(_schnitte[clip.Folge]).Append(")\">\n");
                break;
            case AnzeigeGruppenEnde: _ziel.Append("</g>\n"); break;
            case AnzeigeVerlaufsFlaeche flaechen:
                // Flips y into SVG space, (x, y) to (x, hoehe − y); this matrix is its own
                // inverse.
                var zuOben = new AnzeigeMatrix(1, 0, 0, -1, 0, _hoehe);
                // A page-sized rectangle carries the gradient; the area's matrix already sits in
                // the gradient transform, so Gemeinsam gets the identity to avoid applying it
                // twice while opacity and blend mode still apply. A null gradient draws nothing.
                if (Verlauf(flaechen.Verlauf, flaechen.Stil.Matrix.Dann(zuOben)) is { } mitFuellung)
                    _ziel.Append("<rect x=\"0\" y=\"0\" width=\"").Append(Svg.Zahl(_breite))
                        .Append("\" height=\"").Append(Svg.Zahl(_hoehe))
                        .Append("\" fill=\"url(#").Append(mitFuellung).Append(")\"")
                        .Append(Gemeinsam(flaechen.Stil with { Matrix = AnzeigeMatrix.Einheit }))
                        .Append("/>\n");
                break;
            case AnzeigeText text: Lauf(text); break;
            // Images that BildAblegen left unplaced fall through and write nothing.
            case AnzeigeBild bild when _bildLagen.TryGetValue(bild.Folge, out var lage): Bild(bild, lage); break;
            case AnzeigeSvg svg:
                // With Einpassen the embedded SVG keeps its aspect ratio, centred; otherwise it is
                // stretched to the box.
                _ziel.Append("<image href=\"").Append(Svg.Attr(_bildLagen[svg.Folge].Datei)).Append('"')
                    .Append(Rechteck(svg.X, svg.Y, svg.Breite, svg.Hoehe))
                    .Append(" preserveAspectRatio=\"").Append(svg.Einpassen ? "xMidYMid meet" : "none").Append('"')
                    .Append(Gemeinsam(svg.Stil)).Append("/>\n");
                break;
        }
    }

    /// <summary>Zeichnet die Musterkachel einmal und gibt ihre Kennung zurück,
    /// oder null bei einem Schritt, der nicht positiv ist.</summary>
    private string? Muster(AnzeigeMuster muster, AnzeigeMatrix abbildung)
    {
        // Written as !(x > 0) so NaN steps are rejected as well.
        if (!(muster.SchrittX > 0) || !(muster.SchrittY > 0)) return null;
        string id = "s" + _nummer + 'm' + ++_muster;
        // The tile is anchored at y = hoehe − SchrittY: cell content is drawn with the usual flip,
        // so a cell between PDF y 0 and SchrittY fills the tile exactly, e.g. hoehe 800 and step
        // 20 give 780 to 800.
        _ziel.Append("<pattern id=\"").Append(id)
            .Append("\" patternUnits=\"userSpaceOnUse\" x=\"0\" y=\"").Append(Svg.Zahl(_hoehe - muster.SchrittY))
            .Append("\" width=\"").Append(Svg.Zahl(muster.SchrittX))
            .Append("\" height=\"").Append(Svg.Zahl(muster.SchrittY)).Append('"');
        if (!abbildung.IstEinheit)
            _ziel.Append(" patternTransform=\"matrix(").Append(Svg.Zahl(abbildung.A)).Append(' ')
                .Append(Svg.Zahl(abbildung.B)).Append(' ').Append(Svg.Zahl(abbildung.C)).Append(' ')
                .Append(Svg.Zahl(abbildung.D)).Append(' ').Append(Svg.Zahl(abbildung.E)).Append(' ')
                .Append(Svg.Zahl(abbildung.F)).Append(")\"");
        _ziel.Append(">\n");
        // Each call writes a new pattern with a new id; the cell goes through the normal element
        // path.
        Schreibe(muster.Zelle);
        _ziel.Append("</pattern>\n");
        return id;
    }

    private string Transform(AnzeigeStil stil)
    {
        // Matrices are in bottom-up page space; conjugating with the flip moves them to SVG space.
        // Example, page 800: a PDF shift of 100 up takes SVG y 700 (PDF 100) to PDF 200, which is
        // SVG 600.
        if (stil.Matrix.IstEinheit) return string.Empty;
        var ZuOben = new AnzeigeMatrix(1, 0, 0, -1, 0, _hoehe);
        AnzeigeMatrix s = ZuOben.Dann(stil.Matrix).Dann(ZuOben);
        return " transform=\"matrix(" + Svg.Zahl(s.A) + " " + Svg.Zahl(s.B) + " " + Svg.Zahl(s.C) + " " + Svg.Zahl(s.D) + " " + Svg.Zahl(s.E) + " " + Svg.Zahl(s.F) + ")\"";
    }

    private string Gemeinsam(AnzeigeStil stil)
    {
        string eintrag = Transform(stil);
        // Opacity 1 is SVG's default and is left out; blend modes Mischmodus does not map add no
        // style.
        if (stil.Deckkraft < 1) eintrag += " opacity=\"" + Svg.Zahl(stil.Deckkraft) + "\"";
        if (Mischmodus(stil.Mischmodus) is { } modus)
            eintrag += " style=\"mix-blend-mode:" + modus + "\"";
        return eintrag;
    }

    private string Punkt(double x, double y) => Svg.Zahl(x) + ' ' + Svg.Zahl(_hoehe - y);

    private string Rechteck(double x, double y, double w, double h)
    {
        // Negative sizes are normalised so SVG gets non-negative width and height: x 10, w −4
        // becomes x 6, w 4.
        if (w < 0) { x += w; w = -w; }
        if (h < 0) { y += h; h = -h; }
        // y is the bottom edge in page space, so the SVG top is hoehe − y − h.
        return " x=\"" + Svg.Zahl(x) + "\" y=\"" + Svg.Zahl(_hoehe - y - h)
            + "\" width=\"" + Svg.Zahl(w) + "\" height=\"" + Svg.Zahl(h) + "\"";
    }

    private string Pfad(IReadOnlyList<PfadSchritt> schritte)
    {
        var weg = new StringBuilder("<path d=\"");
        foreach (PfadSchritt schritt in schritte)
            switch (schritt.Art)
            {
                // A step's end point is X3/Y3; curves add their two control points before it.
                case PfadSchrittArt.MoveTo: weg.Append('M').Append(Punkt(schritt.X3, schritt.Y3)); break;
                case PfadSchrittArt.LineTo: weg.Append('L').Append(Punkt(schritt.X3, schritt.Y3)); break;
                case PfadSchrittArt.CurveTo: weg.Append('C').Append(Punkt(schritt.X1, schritt.Y1)).Append(' ').Append(Punkt(schritt.X2, schritt.Y2)).Append(' ').Append(Punkt(schritt.X3, schritt.Y3)); break;
                // Any other step kind closes the subpath.
                default: weg.Append('Z'); break;
            }
        return weg.Append('"').ToString();
    }

    private void Form(AnzeigeForm form)
    {
        IReadOnlyList<double> werte = form.Werte;
        // Rectangle and ellipse read werte as x, y, width, height of the box, a line as two end
        // points; other kinds use the path. Ellipse (10, 20, 40, 30) on an 800-point page gives cx
        // 30, cy 765, rx 20, ry 15.
        string element = form.Art switch
        {
            AnzeigeFormArt.Rechteck => "<rect" + Rechteck(werte[0], werte[1], werte[2], werte[3]),
            AnzeigeFormArt.Ellipse => "<ellipse cx=\"" + Svg.Zahl(werte[0] + werte[2] / 2)
                + "\" cy=\"" + Svg.Zahl(_hoehe - werte[1] - werte[3] / 2)
                + "\" rx=\"" + Svg.Zahl(Math.Abs(werte[2]) / 2) + "\" ry=\"" + Svg.Zahl(Math.Abs(werte[3]) / 2) + '"',
            AnzeigeFormArt.Linie => "<line x1=\"" + Svg.Zahl(werte[0]) + "\" y1=\"" + Svg.Zahl(_hoehe - werte[1]) + "\" x2=\"" + Svg.Zahl(werte[2]) + "\" y2=\"" + Svg.Zahl(_hoehe - werte[3]) + '"',
            _ => Pfad(form.Pfad) + (form.GeradeUngerade ? " fill-rule=\"evenodd\"" : string.Empty),
        };
        AnzeigeStil stil = form.Stil;
        // Unfilled shapes need an explicit none, since SVG fills black by default.
        string fill = form.Fuellen ? Svg.Farbe(stil.Fuellung) : "none";
        var zuOben = new AnzeigeMatrix(1, 0, 0, -1, 0, _hoehe);
        // Pattern and gradient fills are laid out in page space, but the shape carries its own
        // transform from Gemeinsam; combining with the inverse of that transform cancels it. A
        // singular matrix or a rejected pattern or gradient leaves the shape unfilled.
        if (form.Fuellen && stil.FuellMuster is { } muster)
            fill = Umkehrung(zuOben.Dann(stil.Matrix).Dann(zuOben)) is { } vonOben
                && Muster(muster, vonOben) is { } mitMuster
                ? "url(#" + mitMuster + ')' : "none";
        else if (form.Fuellen && stil.FuellVerlauf is { } verlauf)
            fill = Umkehrung(zuOben.Dann(stil.Matrix).Dann(zuOben)) is { } von
                && Verlauf(verlauf, zuOben.Dann(von)) is { } mit
                ? "url(#" + mit + ')' : "none";
        _ziel.Append(element).Append(" fill=\"").Append(fill).Append('"');
        if (form.Konturieren)
        {
            // Miter limit 10 is always written; butt caps and miter joins are SVG defaults and are
            // omitted.
            _ziel.Append(" stroke=\"").Append(Svg.Farbe(stil.Kontur))
                .Append("\" stroke-width=\"").Append(Svg.Zahl(stil.Linienbreite))
                .Append("\" stroke-miterlimit=\"10\"");
            if (stil.Strichelung is { } strichelung)
            {
                _ziel.Append(" stroke-dasharray=\"").Append(string.Join(' ', strichelung.Select(Svg.Zahl))).Append('"');
                if (stil.StrichPhase != 0) _ziel.Append(" stroke-dashoffset=\"").Append(Svg.Zahl(stil.StrichPhase)).Append('"');
            }
            if (stil.Linienende != LineCap.Butt)
                _ziel.Append(" stroke-linecap=\"").Append(stil.Linienende == LineCap.Round ? "round" : "square").Append('"');
            if (stil.Linienstoss != LineJoin.Miter)
                _ziel.Append(" stroke-linejoin=\"").Append(stil.Linienstoss == LineJoin.Round ? "round" : "bevel").Append('"');
        }
        _ziel.Append(Gemeinsam(stil)).Append("/>\n");
    }

    /// <summary>Verlauf als userSpaceOnUse-Farbverlauf; <c>abbildung</c> stellt
    /// den Verlaufsraum auf die Seite.</summary>
    private string? Verlauf(AnzeigeVerlauf verlauf, AnzeigeMatrix abbildung)
    {
        // Meshes become a pattern of coloured triangles rather than an SVG gradient.
        if (verlauf is AnzeigeGitterVerlauf gitter) return Gitter(gitter, abbildung);
        // PDF denkt vom Kreis zum Nebenkreis, SVG vom Innenkreis nach außen.
        bool verkehrt = verlauf is AnzeigeKreisVerlauf { R1: <= 0 };
        // With both radii zero or less there is no circle to paint, so the caller draws nothing.
        if (verlauf is AnzeigeKreisVerlauf { R1: <= 0, R0: <= 0 }) return null;
        string id = "s" + _nummer + 'v' + ++_verlauf;
        (bool anfang, bool ende) = verkehrt ? (verlauf.ErweiterungEnde, verlauf.ErweiterungAnfang) : (verlauf.ErweiterungAnfang, verlauf.ErweiterungEnde);
        // Normal radial case: circle 1 is outer and circle 0 the focal circle with fr = R0; when
        // R1 is not positive, circle 0 becomes outer and circle 1 the focal point.
        _ziel.Append(verlauf switch
        {
            AnzeigeAchsenVerlauf a => "<linearGradient id=\"" + id + "\" x1=\"" + Svg.Zahl(a.X0) + "\" y1=\"" + Svg.Zahl(a.Y0) + "\" x2=\"" + Svg.Zahl(a.X1) + "\" y2=\"" + Svg.Zahl(a.Y1) + '"',
            AnzeigeKreisVerlauf k when verkehrt => "<radialGradient id=\"" + id + "\" cx=\"" + Svg.Zahl(k.X0) + "\" cy=\"" + Svg.Zahl(k.Y0) + "\" r=\"" + Svg.Zahl(k.R0) + "\" fx=\"" + Svg.Zahl(k.X1) + "\" fy=\"" + Svg.Zahl(k.Y1) + '"',
            AnzeigeKreisVerlauf k => "<radialGradient id=\"" + id + "\" cx=\"" + Svg.Zahl(k.X1) + "\" cy=\"" + Svg.Zahl(k.Y1) + "\" r=\"" + Svg.Zahl(k.R1) + "\" fx=\"" + Svg.Zahl(k.X0) + "\" fy=\"" + Svg.Zahl(k.Y0) + "\" fr=\"" + Svg.Zahl(k.R0) + '"',
            _ => throw new ArgumentOutOfRangeException(nameof(verlauf)),
        })
            .Append(" gradientUnits=\"userSpaceOnUse\" gradientTransform=\"matrix(")
            .Append(Svg.Zahl(abbildung.A)).Append(' ').Append(Svg.Zahl(abbildung.B)).Append(' ')
            .Append(Svg.Zahl(abbildung.C)).Append(' ').Append(Svg.Zahl(abbildung.D)).Append(' ')
            .Append(Svg.Zahl(abbildung.E)).Append(' ').Append(Svg.Zahl(abbildung.F)).Append(")\">");
        // Die Kreisumkehr spiegelt zugleich die Haltepositionen; die Erweiterung zählt
        // erst auf der SVG-Seite, wo der erste Halt der Innenkreis ist.
        List<AnzeigeHalt> halte = verkehrt
            ? [.. verlauf.Halte.Reverse().Select(h => h with { Position = 1 - h.Position })]
            : [.. verlauf.Halte];
        // An unextended end gets a fully transparent stop at 0 or 1, except no start stop when
        // circle 0 has no positive radius. Reversal example: stops 0.2 red, 0.7 blue become 0.3
        // blue, 0.8 red.
        if (!anfang && verlauf is not AnzeigeKreisVerlauf { R0: <= 0 }) _ziel.Append("<stop offset=\"0\" stop-opacity=\"0\"/>");
        foreach (AnzeigeHalt halt in halte)
            _ziel.Append("<stop offset=\"").Append(Svg.Zahl(halt.Position))
                .Append("\" stop-color=\"").Append(Svg.Farbe(halt.Farbe)).Append("\"/>");
        if (!ende) _ziel.Append("<stop offset=\"1\" stop-opacity=\"0\"/>");
        _ziel.Append(verlauf is AnzeigeAchsenVerlauf ? "</linearGradient>\n" : "</radialGradient>\n");
        return id;
    }

    /// <summary>Dreiecksgitter als Muster: ein sehr großer Schritt verhindert, dass
    /// sich die Kachel wiederholt. Jedes Dreieck wird in Stufen geteilt, und jedes
    /// Teildreieck erhält die nach seiner Lage gemischte Farbe der Ecken.</summary>
    private string? Gitter(AnzeigeGitterVerlauf gitter, AnzeigeMatrix abbildung)
    {
        IReadOnlyList<GitterDreieck> dreiecke = gitter.Dreiecke;
        // An empty mesh gives no fill.
        if (dreiecke.Count == 0) return null;
        // The origin sits one unit below the smallest mesh coordinate and the tile is a million
        // units each way, so the mesh fits one tile that never repeats visibly; the flip to the
        // page comes from the pattern transform.
        double rückX = dreiecke.Min(d => Math.Min(d.A.X, Math.Min(d.B.X, d.C.X)) - 1);
        double rückY = dreiecke.Min(d => Math.Min(d.A.Y, Math.Min(d.B.Y, d.C.Y)) - 1);
        string id = "s" + _nummer + 'v' + ++_verlauf;
        _ziel.Append("<pattern id=\"").Append(id)
            .Append("\" patternUnits=\"userSpaceOnUse\" x=\"").Append(Svg.Zahl(rückX))
            .Append("\" y=\"").Append(Svg.Zahl(rückY))
            .Append("\" width=\"1000000\" height=\"1000000\" patternTransform=\"matrix(")
            .Append(Svg.Zahl(abbildung.A)).Append(' ').Append(Svg.Zahl(abbildung.B)).Append(' ')
            .Append(Svg.Zahl(abbildung.C)).Append(' ').Append(Svg.Zahl(abbildung.D)).Append(' ')
            .Append(Svg.Zahl(abbildung.E)).Append(' ').Append(Svg.Zahl(abbildung.F)).Append(")\">");
        // Each triangle splits into stufen² pieces: 16 at 4 steps, but only the triangle itself
        // above 5000 triangles to keep output small.
        int stufen = dreiecke.Count > 5000 ? 1 : 4;
        foreach (GitterDreieck d in dreiecke)
            for (int i = 0; i < stufen; i++)
                for (int j = 0; i + j < stufen; j++)
                {
                    // Upright piece (i,j), (i+1,j), (i,j+1), then the inverted one beside it where
                    // it fits inside: 10 plus 6 pieces at 4 steps.
                    Teil(d, stufen, (i, j), (i + 1, j), (i, j + 1));
                    if (i + j + 1 < stufen) Teil(d, stufen, (i + 1, j), (i + 1, j + 1), (i, j + 1));
                }
        _ziel.Append("</pattern>\n");
        return id;
    }

    private void Teil(GitterDreieck d, int stufen, (int I, int J) p, (int I, int J) q, (int I, int J) r)
    {
        // Colour weights are the barycentric coordinates of the piece's centroid: at 4 steps,
        // corners (0,0), (1,0), (0,1) give B and C 1/12 each and A 10/12.
        double mb = (p.I + q.I + r.I) / (3.0 * stufen), mc = (p.J + q.J + r.J) / (3.0 * stufen), ma = 1 - mb - mc;
        string farbe = Svg.Farbe(new AnzeigeFarbe(
            Bg(d.A.R, d.B.R, d.C.R), Bg(d.A.G, d.B.G, d.C.G), Bg(d.A.B, d.B.B, d.C.B)));
        byte Bg(byte a, byte b, byte c) => (byte)Math.Clamp(Math.Round(ma * a + mb * b + mc * c), 0, 255);
        (double X, double Y) ZuSeite((int I, int J) s) { double u = s.I / (double)stufen, v = s.J / (double)stufen, w = 1 - u - v; return (w * d.A.X + u * d.B.X + v * d.C.X, w * d.A.Y + u * d.B.Y + v * d.C.Y); }
        (double X, double Y) a1 = ZuSeite(p), b1 = ZuSeite(q), c1 = ZuSeite(r);
        // Fill and stroke share the colour; the 0.25 stroke makes neighbouring pieces overlap
        // slightly so no hairline gaps appear.
        _ziel.Append("<path d=\"M").Append(Svg.Zahl(a1.X)).Append(' ').Append(Svg.Zahl(a1.Y))
            .Append('L').Append(Svg.Zahl(b1.X)).Append(' ').Append(Svg.Zahl(b1.Y))
            .Append('L').Append(Svg.Zahl(c1.X)).Append(' ').Append(Svg.Zahl(c1.Y))
            .Append("Z\" fill=\"").Append(farbe).Append("\" stroke=\"").Append(farbe)
            .Append("\" stroke-width=\"0.25\" stroke-linejoin=\"round\"/>");
    }

    /// <summary>Die Umkehrung einer affinen Matrix, oder null bei keiner.</summary>
    private static AnzeigeMatrix? Umkehrung(AnzeigeMatrix m)
    {
        // Inverse of x' = A·x + C·y + E, y' = B·x + D·y + F. Example: (2, 0, 0, 2, 10, 20) has det
        // 4 and inverse (0.5, 0, 0, 0.5, −5, −10).
        double det = m.A * m.D - m.B * m.C;
        // Zero, infinite or NaN determinants yield null.
        if (det == 0 || !double.IsFinite(det)) return null;
        return new AnzeigeMatrix(m.D / det, -m.B / det, -m.C / det, m.A / det,
            (m.C * m.F - m.D * m.E) / det, (m.B * m.E - m.A * m.F) / det);
    }

    private void Lauf(AnzeigeText text)
    {
        string? familie;
        (bool fett, bool schraeg) f = default;

        // Texts with their own Schrift got a family in Ablegen and no bold or italic flags; the
        // others map the standard font to a system stack with style flags.
        if (!_familien.TryGetValue(text.Folge, out familie)) (familie, f.fett, f.schraeg) = Familie(text.Standard);

        string farbe = Svg.Farbe(text.Farbe);
        _ziel.Append("<text x=\"").Append(Svg.Zahl(text.X)).Append("\" y=\"").Append(Svg.Zahl(_hoehe - text.Grundlinie))
            .Append("\" font-family=\"").Append(familie).Append("\" font-size=\"").Append(Svg.Zahl(text.Groesse)).Append('"');
        if (f.fett) _ziel.Append(" font-weight=\"bold\"");
        if (f.schraeg) _ziel.Append(" font-style=\"italic\"");
        switch (text.Darstellung)
        {
            case TextRenderMode.Stroke:
                _ziel.Append(" fill=\"none\" stroke=\"").Append(farbe).Append('"');
                break;
            case TextRenderMode.FillStroke:
                _ziel.Append(" fill=\"").Append(farbe).Append("\" stroke=\"").Append(farbe).Append('"');
                break;
            // Invisible text keeps its element and colour but is painted with fill-opacity 0.
            case TextRenderMode.Invisible:
                _ziel.Append(" fill=\"").Append(farbe).Append("\" fill-opacity=\"0\"");
                break;
            default:
                // Black is SVG's default fill and is left out.
                if (farbe != "#000000")
                    _ziel.Append(" fill=\"").Append(farbe).Append('"');
                break;
        }
        // A positive finite width forces the run to that length, stretching spacing and glyphs,
        // whatever font the browser uses.
        if (text.Breite > 0 && double.IsFinite(text.Breite))
            _ziel.Append(" textLength=\"").Append(Svg.Zahl(text.Breite))
                .Append("\" lengthAdjust=\"spacingAndGlyphs\"");
        _ziel.Append(Gemeinsam(text.Stil)).Append('>').Append(Svg.Text(text.Text)).Append("</text>\n");
    }

    private void Bild(AnzeigeBild bild, (string Datei, double X, double Y, double Breite, double Hoehe, string? Schnitt) lage)
    {
        ImagePlacement platz = bild.Platzierung;
        // An overhanging image gets its own clipPath of the frame rectangle, written just before
        // the image that refers to it.
        if (lage.Schnitt is { } schnitt)
            _ziel.Append("<clipPath id=\"").Append(schnitt).Append("\"><rect")
                .Append(Rechteck(platz.FrameX, platz.FrameY, platz.FrameWidth, platz.FrameHeight))
                .Append("/></clipPath>\n");
        // preserveAspectRatio none because BildAblegen already fitted the box to the image's
        // aspect ratio.
        _ziel.Append("<image href=\"").Append(Svg.Attr(lage.Datei)).Append("\" x=\"").Append(Svg.Zahl(lage.X)).Append("\" y=\"").Append(Svg.Zahl(_hoehe - lage.Y - lage.Hoehe))
            .Append("\" width=\"").Append(Svg.Zahl(lage.Breite)).Append("\" height=\"").Append(Svg.Zahl(lage.Hoehe)).Append("\" preserveAspectRatio=\"none\"");
        if (lage.Schnitt is { } geschnitten)
            _ziel.Append(" clip-path=\"url(#").Append(geschnitten).Append(")\"");
        _ziel.Append(Gemeinsam(bild.Stil)).Append("/>\n");
    }

    /// <summary>Der Kompositionsmodus im CSS-Namen des SVG-Attributs.</summary>
    private static string? Mischmodus(string? pdfName) => pdfName switch
    {
        "Multiply" => "multiply", "Screen" => "screen", "Overlay" => "overlay", "Darken" => "darken",
        "Lighten" => "lighten", "ColorDodge" => "color-dodge", "ColorBurn" => "color-burn",
        "HardLight" => "hard-light", "SoftLight" => "soft-light", "Difference" => "difference",
        "Exclusion" => "exclusion", "Hue" => "hue", "Saturation" => "saturation",
        "Color" => "color", "Luminosity" => "luminosity",
        _ => null
    };

    /// <summary>Systemschriftstapel und Stilschalter der Standardschriften.</summary>
    private static (string Familie, bool Fett, bool Schraeg) Familie(AlnoTo.Fonts.StandardFont schrift)
    {
        // The enum value's name decides family and style: a name starting with Courier and
        // containing Oblique gives the Courier stack, italic, not bold; no matching prefix falls
        // back to Helvetica.
        string name = schrift.ToString();
        bool fett = name.Contains("Bold", StringComparison.Ordinal);
        bool schraeg = name.Contains("Oblique", StringComparison.Ordinal) || name.Contains("Italic", StringComparison.Ordinal);
        string familie = name.StartsWith("Times", StringComparison.Ordinal) ? "'Times New Roman', Times, serif"
            : name.StartsWith("Courier", StringComparison.Ordinal) ? "'Courier New', Courier, monospace"
            : name.StartsWith("Symbol", StringComparison.Ordinal) ? "Symbol, serif"
            : name.StartsWith("Zapf", StringComparison.Ordinal) ? "'Zapf Dingbats', sans-serif"
            : "Helvetica, Arial, sans-serif";
        return (familie, fett, schraeg);
    }

    /// <summary>
    /// Counts a finding key in the shared dictionary, starting at 1.
    /// </summary>
    private void Fund(string fund)
    { _funde[fund] = _funde.TryGetValue(fund, out int n) ? n + 1 : 1; }
}
