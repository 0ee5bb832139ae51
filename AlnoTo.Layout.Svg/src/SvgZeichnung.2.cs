using AlnoTo.Fonts;
using AlnoTo.Grafik;
using AlnoTo.Imaging;
using AlnoTo.Html.Css;

namespace AlnoTo.Layout.Svg;

/// <summary>Zeichnet SVG-Grafik als Vektorgrafik in eine <see cref="IZeichenflaeche"/>.</summary>
/// <remarks>
/// <para>
/// Dieser Lauf geht den SVG-Baum mit aufgelöstem Stil nach und schickt jedes
/// Element auf die Fläche: Formen und Pfade als Pfade, <c>text</c> (mit
/// <c>tspan</c>) über <see cref="IZeichenflaeche.DrawText"/>, <c>image</c> mit
/// eingebetteten Daten über <see cref="IZeichenflaeche.DrawImage"/>. Verläufe,
/// Muster, Masken, Marker und <c>clip-path</c> werden umgesetzt, gefilterte
/// Elemente gerastert. Was nicht oder nur genähert umgesetzt wird, erscheint
/// als Befund.
/// </para>
/// </remarks>
public static class SvgZeichnung
{
  /// <summary>Zeichnet das SVG-Dokument im Innenrahmen aus <c>x,y</c> und <c>breite,hoehe</c>.</summary>
  /// <param name="svgBytes">Bytes des SVG-Dokuments.</param>
  /// <param name="flaeche">Zeichenfläche.</param>
  /// <param name="x"> x-Koordinate der oberen linken Ecke.</param>
  /// <param name="y"> y-Koordinate der oberen linken Ecke.</param>
  /// <param name="breite"> Breite des Innenraums.</param>
  /// <param name="hoehe"> Höhe des Innenraums.</param>
  /// <param name="einpassen">
  /// <see langword="true"/> passt die Eigengröße der Grafik gleichförmig und
  /// zentriert in den Innenraum ein; <see langword="false"/> füllt den
  /// Innenraum.
  /// </param>
  /// <param name="limits">Obergrenzen; <see langword="null"/> nimmt <see cref="SvgLimits"/>.</param>
  /// <returns>Die gesammelten Befunde des Laufs.</returns>
  /// <exception cref="System.ArgumentNullException">
  /// wenn <paramref name="flaeche"/> <see langword="null"/> ist.</exception>
  public static SvgConversionReport Zeichne(
    ReadOnlyMemory<byte> svgBytes,
    IZeichenflaeche flaeche,
    double x,
    double y,
    double breite,
    double hoehe,
    bool einpassen = false,
    SvgLimits? limits = null)
  {
    ArgumentNullException.ThrowIfNull(flaeche);
    var grenzen = limits ?? new SvgLimits();
    var wurzel = SvgXmlLoader.Load(svgBytes, grenzen);
    var viewBox = SvgViewport.ParseViewBox(wurzel.Attribute("viewBox"));
    var (naturlich, naturlichH) = SvgViewport.NaturalSize(wurzel, viewBox);
    var funde = new SvgFindingCollector();

    // Ohne Größe oder bei ungültigen Koordinaten rendert nichts: der
    // Aufrufer bekommt den leeren Bericht.
    if (!double.IsFinite(x) || !double.IsFinite(y) || breite <= 0 || hoehe <= 0
      || !double.IsFinite(breite) || !double.IsFinite(hoehe)) return funde.Build();

    if (einpassen)
    {
      // Uniform scale with centring: a 200×100 box and a 50×50 natural size give a scale of min(4,
      // 2) = 2, a drawn size of 100×100 and x shifted by (200 − 100) / 2 = 50.
      var skalierung = Math.Min(breite / naturlich, hoehe / naturlichH);
      // The new corner is worked out from the old breite and hoehe, so these temporaries must
      // exist before the parameters are overwritten below.
      var x1 = x + (breite - naturlich * skalierung) / 2;
      var y1 = y + (hoehe - naturlichH * skalierung) / 2;
      var b1 = naturlich * skalierung;
      hoehe = naturlichH * skalierung;
      breite = b1;
      y = y1;
      x = x1;
    }

    var fenster = SvgViewport.Create(
      naturlich, naturlichH, viewBox, wurzel.Attribute("preserveAspectRatio"));

    // Every matrix and clip of the run lives between this Save and the Restore below, so none of
    // it reaches the caller's later drawing.
    flaeche.Save();
    try
    {
    // The clip is set in page coordinates, before any scaling, so anything drawn outside the inner
    // box is cut off.
    flaeche.ClipRectangle(x, y, breite, hoehe);
    // The first matrix maps the natural size onto the box. The viewport matrix after it maps
    // viewBox units onto the natural size. Their order is fixed.
    flaeche.ConcatMatrix(breite / naturlich, 0, 0, hoehe / naturlichH, x, y);
    var matrix = fenster.Matrix;
    flaeche.ConcatMatrix(matrix.A, matrix.B, matrix.C, matrix.D, matrix.E, matrix.F);
    new Lauf(flaeche, grenzen, funde, wurzel, fenster).Zeichne(wurzel);
    }
    finally
    {
      flaeche.Restore();
    }

    return funde.Build();
  }

  /// <summary>Ein Zeichenlauf: traversiert den SVG-Baum mit aufgelöstem Stil.</summary>
  private sealed class Lauf
  {
    /// <summary>
    /// Obergrenze der gekachelten <c>pattern</c>-Positionen; der Bericht
    /// meldet das Kappen der Kacheln.
    /// </summary>
    private const int MaxKacheln = 8192;
    /// <summary>
    /// Not readonly: Maskiere swaps it for a recorder while mask content is drawn and puts it back
    /// afterwards.
    /// </summary>
    private IZeichenflaeche _f;
    private int _musterTiefe;
    private int _markerTiefe;
    private readonly SvgLimits _grenzen;
    private readonly SvgFindingCollector _funde;
    /// <summary>Breite des Sichtfensters — Bezug relativer Längen.</summary>
    private readonly double _fensterBreite;
    /// <summary>Höhe des Sichtfensters.</summary>
    private readonly double _fensterHoehe;
    /// <summary>
    /// Masks are keyed by element identity, so two masks with equal content are still told apart.
    /// </summary>
    private readonly HashSet<SvgElement> _aktiveMasken = new(ReferenceEqualityComparer.Instance);
    private readonly Dictionary<string, SvgElement> _nachId = new(StringComparer.Ordinal);
    private readonly HashSet<string> _aktiveVerweise = new(StringComparer.Ordinal);
    private readonly List<string> _stilBloecke = [];
    private CssStylesheet _stilbogen = CssStylesheet.Empty;
    /// <summary>
    /// Counts every element visit in the run, including hidden ones, each use instance, each
    /// pattern tile and each marker. The limit therefore also bounds expansion through references.
    /// </summary>
    private int _gezeichnet;

    /// <param name="flaeche"> Zeichenfläche.</param>
    /// <param name="grenzen">Obergrenzen.</param>
    /// <param name="funde">Befundfach.</param>
    /// <param name="wurzel">Inhalts-Wurzel — hier werden die Verweisziele und die <c>style</c>-Blöcke alle einmal gelistet.</param>
    /// <param name="fenster">Sichtfenster — Bezug relativer Längen.</param>
    internal Lauf(
      IZeichenflaeche flaeche, SvgLimits grenzen,
      SvgFindingCollector funde, SvgElement wurzel, SvgViewport fenster)
    {
      _f = flaeche;
      _fensterBreite = fenster.BBoxX1 - fenster.BBoxX0;
      _fensterHoehe = fenster.BBoxY1 - fenster.BBoxY0;
      _grenzen = grenzen;
      _funde = funde;
      // All ids and style blocks are listed before anything is drawn, so references and rules that
      // appear later in the document still resolve. This walk also throws first when the tree is
      // deeper than MaxDepth.
      Sammle(wurzel, 0);
      // All blocks are joined in document order and parsed once. Without blocks the empty
      // stylesheet stays in place.
      if (_stilBloecke.Count > 0)
        _stilbogen = CssParser.Parse(
          string.Join("\n", _stilBloecke), CssLimits.Default);
    }

    /// <summary>Zeichnet den Inhalt; die Wurzel selbst ist nur Behälter und kommt nicht mit.</summary>
    internal void Zeichne(SvgElement wurzel) => Kinder(wurzel, SvgStyle.Initial.Inherit(wurzel, _stilbogen), 1, 0);

    private void Sammle(SvgElement element, int tiefe)
    {
      if (tiefe > _grenzen.MaxDepth)
        throw new InvalidDataException($"SVG: die Elemente sind tiefer als {_grenzen.MaxDepth} geschachtelt.");
      var id = element.Attribute("id");
      // A repeated id keeps its first element, because TryAdd does not replace it.
      if (id is { Length: > 0 }) _nachId.TryAdd(id, element);
      // A style block counts as CSS when its type is absent, empty or text/css. Other types are
      // ignored.
      if (element.Name == "style"
        && element.Attribute("type")?.Trim() is "" or "text/css" or null)
        _stilBloecke.Add(element.Text);
      foreach (var kind in element.Children) Sammle(kind, tiefe + 1);
    }
    private void Fund(string code, string text)
      => _funde.Add(SvgFindingSeverity.Warning, code, text);

    private void Kinder(SvgElement eltern, SvgStyle stil, double alpha, int useTiefe)
    {
      foreach (var kind in eltern.Children) Element(kind, stil, alpha, useTiefe);
    }

    /// <summary>Zeichnet ein Element mit dem von der Eltern ererbten Stil.</summary>
    private void Element(SvgElement element, SvgStyle elternStil, double alpha, int useTiefe)
    {
      if (element.Name == "#text") return;
      // The count goes up before the visibility test, so invisible elements count toward the limit
      // as well.
      if (++_gezeichnet > _grenzen.MaxDrawnElements)
        throw new InvalidDataException(
          $"SVG: es würden mehr als {_grenzen.MaxDrawnElements} Elemente gezeichnet.");

      var stil = elternStil.Inherit(element, _stilbogen);
      if (!stil.Visible) return;
      // Ein Filter am Element nimmt dem Element seinen eigenen Zeichengang:
      // es wird gerastert und als PNG gezeigt (vgl. SvgFilter).
      var filterVerweis = element.Attribute("filter")?.Trim();
      // Only a url(…) value switches to the filter path. Any other value falls through to normal
      // drawing.
      if (filterVerweis is { Length: > 0 } and not "none"
        && filterVerweis.StartsWith("url(", StringComparison.OrdinalIgnoreCase))
      {
        var ziel = Ziel(filterVerweis);
        if (ziel is { Name: "filter" })
          Gefiltert(element, stil, alpha, ziel);
        else
          Fund("SVG_FILTER_UNRESOLVED",
            $"Ein 'filter' verweist auf '{filterVerweis}' — dazu gibt es kein <filter>; das Element wird nicht gezeichnet.");
        // Resolved or not, an element with a filter is never drawn the normal way.
        return;
      }

      switch (element.Name)
      {
        case "switch" or "a" or "g":
          // Group opacity is multiplied into the alpha passed to the children. It is not applied
          // to the group as a whole.
          MitRahmen(element, null, () => Kinder(element, stil, alpha * stil.Opacity, useTiefe));
          break;
        case "svg":
          var x = Laenge(element, "x");
          var y = Laenge(element, "y");
          MitRahmen(element, (x, y),
            () => Kinder(element, stil, alpha * stil.Opacity, useTiefe));
          break;
        case "use": Verwende(element, stil, alpha, useTiefe); break;
        case "text":
          MitRahmen(element, null, () => Text(element, stil, alpha));
          break;
        case "image": MitRahmen(element, null, () => Bild(element)); break;
        // These elements draw nothing on their own. They appear only through references, or, for
        // tspan, inside Text.
        case "symbol" or "marker" or "filter" or "script" or "set"
          or "defs" or "mask" or "stop" or "desc" or "title" or "style" or "tspan"
          or "mpath" or "clipPath" or "metadata" or "linearGradient"
          or "radialGradient" or "pattern" or "animate" or "animateTransform"
          or "animateMotion" or "animateColor":
          break;
        case "tref" or "textPath":
          Fund("SVG_TEXTPATH_SKIPPED", $"Ein <{element.Name}> wurde übergangen (Text entlang eines Pfads).");
          break;
        case "foreignObject":
          Fund("SVG_FOREIGNOBJECT_SKIPPED", "Ein <foreignObject> (Fremdinhalt) wird nicht gezeichnet.");
          break;
        default:
          var form = SvgShapes.Build(element, _grenzen);
          if (form == null)
          {
            // A known shape name whose geometry cannot be built is skipped without a finding. Only
            // unknown names are reported.
            if (element.Name is not ("rect" or "line" or "path"
              or "circle" or "ellipse" or "polygon" or "polyline"))
              Fund("SVG_ELEMENT_SKIPPED",
                $"Das Element <{element.Name}> wird nicht unterstützt und wurde übergangen.");
            return;
          }

          MitRahmen(element, null, () => Form(form.Value, stil, alpha));
          // Markers are drawn outside MitRahmen, so the element's clip-path and mask do not apply
          // to them. Marker applies the element's transform itself.
          Marker(element, form.Value, stil);
          break;
      }
    }

    /// <summary>Zeichnet ein Element mit <c>filter</c>: das Element wird im
    /// Filterbereich gerastert, durch den Filter geschickt und als PNG über
    /// <c>DrawImage</c> gezeigt. Ohne messbare Objektbox wird es nicht gezeigt.</summary>
    private void Gefiltert(
      SvgElement element, SvgStyle stil, double alpha, SvgElement filter)
    {
      var transform = SvgTransformParser.Parse(element.Attribute("transform"));
      // The box is in the element's own coordinates. The element's transform is applied to its
      // corners below.
      var box = Objektbox(element, 0);
      if (box is not ({ } bx, _, { } bw, { } bh) || bw <= 0 || bh <= 0)
      {
        Fund("SVG_FILTER_PREVIEW",
          "Ein gefiltertes Element ohne messbare Ausdehnung (etwa Text oder use) wird nicht gezeigt.");
        return;
      }

      // Die Hülle der vier durch das transform abgebildeten Ecken der Objektbox.
      var points = new (double, double)[4]
      {
        (bx, box.Value.Item2),
        (bx + bw, box.Value.Item2),
        (bx, box.Value.Item2 + bh),
        (bx + bw, box.Value.Item2 + bh),
      };
      var xMin = double.PositiveInfinity;
      var yMin = double.PositiveInfinity;
      var xMax = double.NegativeInfinity;
      var yMax = double.NegativeInfinity;
      foreach (var (px, py) in points)
      {
        var (tx, ty) = transform.Apply(px, py);
        xMin = Math.Min(xMin, tx);
        yMin = Math.Min(yMin, ty);
        xMax = Math.Max(xMax, tx);
        yMax = Math.Max(yMax, ty);
      }

      // Der Filterbereich um diese Hülle (vgl. SvgFilter.Region).
      var (filterX, filterY, filterBreite, filterHoehe)
        = SvgFilter.Region(filter, (xMin, yMin, xMax - xMin, yMax - yMin),
          _fensterBreite, _fensterHoehe);
      // An empty filter region draws nothing and reports nothing.
      if (filterBreite <= 0 || filterHoehe <= 0)
        return;
      // Auflösung: etwa 480 Pixel auf der längeren Kante (Faktor 1,5 bis 5),
      // höchstens 1024 Pixel je Kante.
      var performance = Math.Min(
        Math.Clamp(480 / Math.Max(filterBreite, filterHoehe), 1.5, 5),
        Math.Min(1024 / filterBreite, 1024 / filterHoehe));
      // The clamp keeps at least one pixel per edge and absorbs rounding past 1024.
      var wpx = Math.Clamp((int)Math.Round(filterBreite * performance), 1, 1024);
      var hpx = Math.Clamp((int)Math.Round(filterHoehe * performance), 1, 1024);
      var kontext = new SvgRasterizer.RasterContext(
        _grenzen, _nachId, _stilbogen, _fensterBreite, _fensterHoehe);
      // Moves the corner of the filter region to pixel (0,0) at the chosen scale.
      var zuPixel = new SvgMatrix(performance, 0, 0, performance,
        -filterX * performance, -filterY * performance);
      var quelle = SvgRasterizer.RasterizeSubtree(element, stil, zuPixel, wpx, hpx, kontext);
      // Elements the filter asks for by id are rasterised in the same pixel grid as the source. An
      // unknown id yields null.
      var kanal = SvgFilter.Apply(filter, quelle, performance, id =>
      {
        if (!_nachId.TryGetValue(id, out var ziel)) return null;
        return SvgRasterizer.RasterizeSubtree(ziel,
          SvgStyle.Initial.Inherit(ziel, _stilbogen),
          zuPixel, wpx, hpx, kontext);
      }, filterX, filterY);
      // Group alpha is baked into the PNG instead of being set as surface opacity.
      var png = kanal.AlsPng((float)Math.Clamp(alpha, 0, 1));

      _f.Save();
      // y-abwärts → y-aufwärts für das Bild.
      _f.ConcatMatrix(1, 0, 0, -1, 0, 2 * filterY + filterHoehe);
      _f.DrawImage(png, filterX, filterY, filterBreite, filterHoehe);
      _f.Restore();
    }

    /// <summary>Zeichnet die Markierungen eines Pfad-, Linien-, Polylinien- oder
    /// Polygon-Elements (<c>marker</c>, <c>marker-start</c>/<c>-mid</c>/<c>-end</c>)
    /// an seine Ecken: die erste Ecke bekommt den Start-, die letzte den End-
    /// und die übrigen den Mitte-Marker.</summary>
    private void Marker(SvgElement element, SvgShape form, SvgStyle stil)
    {
      // Markers inside markers stop at a nesting depth of four.
      if (element.Name is not ("path" or "line" or "polyline" or "polygon")
        || _markerTiefe >= 4) return;
      var allgemein = element.Attribute("marker");
      // A specific marker-start, marker-mid or marker-end attribute overrides the general marker
      // attribute.
      var start = element.Attribute("marker-start") ?? allgemein;
      var mitte = element.Attribute("marker-mid") ?? allgemein;
      var ende = element.Attribute("marker-end") ?? allgemein;
      if (start == null && mitte == null && ende == null) return;

      var ecken = SvgMarker.Ecken(form);
      var punkteingang = SvgTransformParser.Parse(element.Attribute("transform"));
      _f.Save();
      // The element's transform is applied here because markers are drawn outside MitRahmen.
      if (punkteingang != SvgMatrix.Identity)
        _f.ConcatMatrix(punkteingang.A, punkteingang.B, punkteingang.C, punkteingang.D,
          punkteingang.E, punkteingang.F);
      _markerTiefe++;
      try
      {
        for (var k = 0; k < ecken.Count; k++)
        {
          // With a single corner only the start marker is drawn. With two corners the element gets
          // a start and an end marker but no mid marker.
          var bezug = k == 0 ? start : k == ecken.Count - 1 ? ende : mitte;
          if (bezug is null || bezug.Trim() is "" or "none") continue;
          if (Ziel(bezug) is not { Name: "marker" } marker)
          {
            Fund("SVG_MARKER_UNRESOLVED", $"Ein Marker verweist auf '{bezug}' — dazu gibt es kein <marker>.");
            continue;
          }

          // A marker for which no matrix can be built is skipped without a finding.
          if (SvgMarker.Matrix(marker, ecken[k], k == 0, stil.StrokeWidth) is not { } m) continue;
          _f.Save();
          _f.ConcatMatrix(m.A, m.B, m.C, m.D, m.E, m.F);
          // Marker content starts from the marker's own style, not the referencing element's, with
          // full alpha and a fresh use depth.
          Kinder(marker, SvgStyle.Initial.Inherit(marker, _stilbogen), 1, 0);
          _f.Restore();
        }
      }
      finally { _markerTiefe--; }

      // Pairs with the Save taken before the transform.
      _f.Restore();
    }

    /// <summary>Wickelt <paramref name="zeichne"/> in die Behälter-Geometrie eines
    /// Elements: <c>transform</c>, danach <paramref name="verschiebung"/>
    /// (<c>x</c>-/<c>y</c>-Attribute von <c>svg</c> und <c>use</c>), dazu
    /// <c>clip-path</c> und <c>mask</c>. Der Zustand wird nur gesichert, wenn
    /// überhaupt etwas davon anliegt.</summary>
    private void MitRahmen(SvgElement element, (double X, double Y)? verschiebung,
      Action zeichne)
    {
      var transform = SvgTransformParser.Parse(element.Attribute("transform"));
      // A zero x/y shift adds nothing, so it alone does not force a Save.
      if (verschiebung is (var vx, var vy) && (vx != 0 || vy != 0))
        transform = transform.Concat(SvgMatrix.Translate(vx, vy));
      var beschnitt = Beschneidung(element);
      var maskenVerweis = element.Attribute("mask");
      var maske = maskenVerweis != null && maskenVerweis.Trim() is not ("" or "none")
        ? maskenVerweis : null;
      // State is saved only when something applies. The Restore at the end must mirror this
      // condition exactly.
      var nachzeichnung = transform != SvgMatrix.Identity
        || beschnitt != null || maske != null;
      if (nachzeichnung)
      {
        _f.Save();
        if (transform != SvgMatrix.Identity)
          _f.ConcatMatrix(
            transform.A, transform.B, transform.C,
            transform.D, transform.E, transform.F);
        if (beschnitt != null)
        {
          var mischung = false;
          foreach (var (shape, matrix, evenOdd) in beschnitt)
          {
            Geometrie(shape, matrix);
            // A single even-odd child switches the whole clip to even-odd, because one rule
            // applies to all clip shapes together.
            mischung |= evenOdd;
          }

          // A clipPath with no buildable shapes gives an empty path, and clipping to it hides the
          // element completely.
          if (beschnitt.Count == 0) _f.MoveTo(0, 0); // leerer Ausschnitt blendet aus
          if (!mischung) _f.ClipPath();
          else _f.ClipPathEvenOdd();
        }

        // The mask is set after transform and clip, so its region is in the element's coordinate
        // space.
        if (maske != null) Maskiere(element, maske);
      }

      try { zeichne(); }
      finally { if (nachzeichnung) _f.Restore(); }
    }

    /// <summary>Setzt die <c>mask</c> hinter <paramref name="verweis"/> als weiche
    /// Maske für das folgende Zeichnen: der Inhalt der Maske wird in eine
    /// Aufzeichnung über dem Maskenbereich gezeichnet und daraus eine
    /// Leuchtkraft- oder (bei <c>mask-type: alpha</c>) Alpha-Maske gebaut.
    /// Was im Maskeninhalt nicht umgesetzt werden kann, wird als Befund gemeldet.</summary>
    private void Maskiere(SvgElement element, string verweis)
    {
      if (Ziel(verweis) is not { Name: "mask" } maske)
      {
        Fund("SVG_MASK_UNRESOLVED",
          $"Ein 'mask' verweist auf '{verweis}' — dazu gibt es keine <mask>; nicht maskiert.");
        return;
      }

      var box = Objektbox(element, 0);
      // Add fails while this mask is already being drawn, which happens with self or cyclic
      // references. Add is reached only when a region exists, so the finally block never removes
      // an entry it did not add.
      if (Maskenbereich(maske, box) is not { } bereich || !_aktiveMasken.Add(maske))
      {
        Fund("SVG_MASK_APPROXIMATED",
          "Eine <mask> hat keinen messbaren Bereich (oder verweist auf sich selbst); nicht maskiert.");
        return;
      }

      try
      {
        // Bei maskContentUnits="objectBoundingBox" liegt der Inhalt in
        // Koordinaten der Objektbox des maskierten Elements.
        var objekt = SvgMatrix.Identity;
        if (maske.Attribute("maskContentUnits") == "objectBoundingBox")
        {
          if (box is not ({ } ox, { } oy, { } ow, { } oh) || ow <= 0 || oh <= 0)
          {
            Fund("SVG_MASK_APPROXIMATED",
              "Eine <mask> in Objekt-Einheiten ohne messbare Objekt-Box; nicht maskiert.");
            return;
          }

          // The unit square of the mask content is stretched onto the object box.
          objekt = SvgMatrix.Translate(ox, oy).Concat(SvgMatrix.Scale(ow, oh));
        }

        var zuMaske = SvgTransformParser.Parse(maske.Attribute("transform")).Concat(objekt);
        // Die Aufzeichnung hat den Maskenbereich als Seite, mindestens 1×1.
        var aufnahme = new AufzeichnendeZeichenflaeche(
          new PageSize(Math.Max(1, bereich.Item3), Math.Max(1, bereich.Item4)));
        ((IZeichenflaeche)aufnahme).ConcatMatrix(
          1, 0, 0, 1, -bereich.Item1, -bereich.Item2);
        ((IZeichenflaeche)aufnahme).ConcatMatrix(
          zuMaske.A, zuMaske.B, zuMaske.C, zuMaske.D, zuMaske.E, zuMaske.F);
        var stil = SvgStyle.Initial.Inherit(maske, _stilbogen);
        // While the content is drawn, _f points to the recorder. Everything reached from here,
        // nested masks included, goes there. The finally block restores _f even when drawing
        // throws.
        var vorher = _f;
        _f = aufnahme;
        try { Kinder(maske, stil, 1, 0); }
        finally { _f = vorher; }

        // mask-type: alpha nimmt die Deckkraft statt der Leuchtkraft.
        var alphaMaske = maske.Attribute("mask-type") == "alpha"
          || Stilangaben(maske.Attribute("style"))
            .GetValueOrDefault("mask-type") == "alpha";
        // Names of commands the mask cell could not write are gathered here. They are sorted
        // ordinally so the finding text is the same on every run.
        var ausgelassen = new HashSet<string>(StringComparer.Ordinal);
        var weich = SoftMask.Luminosity(
          bereich.Item3, bereich.Item4, z
            => SvgMaskenzelle.Schreibe(aufnahme.Szene.Befehle, z, alphaMaske, b => ausgelassen.Add(b)));
        if (ausgelassen.Count > 0)
          Fund("SVG_MASK_APPROXIMATED",
            $"Im Inhalt einer <mask> fehlen in dieser Ausgabe: "
            + $"{string.Join(", ", ausgelassen.Order(StringComparer.Ordinal))}.");
        // The soft mask is set while the origin sits at the region's corner. Translating back
        // keeps the coordinates of the drawing that follows.
        _f.Translate(bereich.Item1, bereich.Item2);
        _f.SetSoftMask(weich);
        _f.Translate(-bereich.Item1, -bereich.Item2);
      }
      finally { _aktiveMasken.Remove(maske); }
    }

    /// <summary>Der Maskenbereich aus <c>maskUnits</c>/<c>x</c>/<c>y</c>/<c>width</c>/<c>height</c>,
    /// bezogen auf die <paramref name="box">Objektbox</paramref> des maskierten Elements:
    /// Standard ist <c>objectBoundingBox</c> mit −10 %/−10 %/120 %/120 %, bei
    /// <c>userSpaceOnUse</c> absolute Koordinaten. Ohne Box oder mit leerem
    /// Bereich <see langword="null"/>.</summary>
    private static (double X, double Y, double Breite, double Hoehe)?
      Maskenbereich(SvgElement maske, (double X, double Y, double Breite, double Hoehe)? box)
    {
      // Both unit modes need a positive object box.
      if (box is not (var bx, var by, var bw, var bh) || bw <= 0 || bh <= 0) return null;
      if (maske.Attribute("maskUnits") == "userSpaceOnUse")
      {
        // Defaults follow the object box: a box of (0,0,100,50) gives the region (−10,−5,120,60).
        var wert = SvgLength.ParseUserUnitsOrDefault(maske.Attribute("width"), 0, 1.2 * bw);
        var hoch = SvgLength.ParseUserUnitsOrDefault(maske.Attribute("height"), 0, 1.2 * bh);
        var bereich = (
          SvgLength.ParseUserUnitsOrDefault(maske.Attribute("x"), 0, bx - 0.1 * bw),
          SvgLength.ParseUserUnitsOrDefault(maske.Attribute("y"), 0, by - 0.1 * bh),
          wert, hoch);
        // A non-positive width or height means no mask.
        return wert > 0 && hoch > 0 ? bereich : null;
      }

      // In this mode the values are fractions of the box: x=0 and width=1 cover the box exactly.
      var links = SvgLength.ParseUserUnitsOrDefault(maske.Attribute("x"), 1, -0.1);
      var oben = SvgLength.ParseUserUnitsOrDefault(maske.Attribute("y"), 1, -0.1);
      var breit = SvgLength.ParseUserUnitsOrDefault(maske.Attribute("width"), 1, 1.2);
      var hoch2 = SvgLength.ParseUserUnitsOrDefault(maske.Attribute("height"), 1, 1.2);
      return breit > 0 && hoch2 > 0
        ? (bx + links * bw, by + oben * bh, breit * bw, hoch2 * bh)
        : null;
    }

    /// <summary>Die Objektbox eines Elements: für eine Form <see cref="SvgBoundingBox.Of"/>,
    /// für einen Behälter die Hülle der mit ihrem <c>transform</c> abgebildeten
    /// Boxen der Kinder; ohne messbaren Inhalt <see langword="null"/>.</summary>
    private (double X, double Y, double Breite, double Hoehe)? Objektbox(
      SvgElement element, int tiefe)
    {
      // Beyond the depth limit the box is unknown. Unlike Sammle, this does not throw.
      if (tiefe > _grenzen.MaxDepth) return null;
      // A shape returns its own geometry without its transform. Callers apply the element's own
      // transform. Only the children's transforms are applied here.
      if (SvgShapes.Build(element, _grenzen) is { } form)
        return SvgBoundingBox.Of(form);

      var x0 = double.PositiveInfinity;
      var y0 = double.PositiveInfinity;
      var x1 = double.NegativeInfinity;
      var y1 = double.NegativeInfinity;
      foreach (var kind in element.Children)
      {
        if (Objektbox(kind, tiefe + 1) is not (var kx, var ky, var kw, var kh)) continue;
        var transform = SvgTransformParser.Parse(kind.Attribute("transform"));
        (double X, double Y)[] ecken =
        [
          (kx, ky), (kx + kw, ky), (kx, ky + kh), (kx + kw, ky + kh)
        ];
        foreach (var (cx, cy) in ecken)
        {
          var (tx, ty) = transform.Apply(cx, cy);
          x0 = Math.Min(x0, tx); y0 = Math.Min(y0, ty);
          x1 = Math.Max(x1, tx); y1 = Math.Max(y1, ty);
        }
      }

      // The negated comparisons also return null when no child contributed (the start values are
      // still infinite) and when a value is NaN.
      return !(x1 >= x0) || !(y1 >= y0) ? null : (x0, y0, x1 - x0, y1 - y0);
    }

    /// <summary>Die Formen des <c>clipPath</c> hinter <c>clip-path</c> als Beschneidungspfade:
    /// jede Form mit ihrem <c>transform</c> hinter dem <c>transform</c> des
    /// <c>clipPath</c> und mit ihrer <see cref="SvgStyle.ClipEvenOdd"/>-Regel.
    /// <c>clipPathUnits="objectBoundingBox"</c> wird nicht angewandt.</summary>
    private List<(SvgShape Shape, SvgMatrix Matrix, bool EvenOdd)>? Beschneidung(
      SvgElement element)
    {
      // Only url(…) references are clipped. Other values are ignored without a finding.
      if (element.Attribute("clip-path")?.Trim() is not { Length: > 0 } verweis
        || !verweis.StartsWith("url(", StringComparison.OrdinalIgnoreCase)) return null;
      var ziel = Ziel(verweis);
      if (ziel == null || ziel.Name != "clipPath")
      {
        Fund("SVG_CLIPPATH_UNRESOLVED", $"Ein 'clip-path' verweist auf '{verweis}' — dazu gibt es kein <clipPath>; nicht beschnitten.");
        return null;
      }

      // With object units the element is drawn unclipped.
      if (ziel.Attribute("clipPathUnits") == "objectBoundingBox")
      {
        Fund("SVG_CLIPUNITS_PREVIEW", "Ein <clipPath> in Objekt-Einheiten wird in dieser Ausgabe nicht angewandt.");
        return null;
      }

      var transform = SvgTransformParser.Parse(ziel.Attribute("transform"));
      var stil = SvgStyle.Initial.Inherit(ziel, _stilbogen);
      var liste = new List<(SvgShape, SvgMatrix, bool)>();
      foreach (var kind in ziel.Children)
      {
        // The child style comes from the clipPath's style, so clip-rule can be inherited from it.
        var gestalt = stil.Inherit(kind, _stilbogen);
        // Children that are not buildable shapes, such as use, text or groups, do not clip.
        if (SvgShapes.Build(kind, _grenzen) is not { } form) continue;
        liste.Add((form, transform.Concat(SvgTransformParser.Parse(kind.Attribute("transform"))),
          gestalt.ClipEvenOdd));
      }

      // The list may be empty, and MitRahmen then hides the element.
      return liste;
    }

    /// <summary>Das Element hinter <c>#id</c> bzw. <c>url(#id)</c>;
    /// extern, kaputt oder unaufgelöst <see langword="null"/>.</summary>
    private SvgElement? Ziel(string verweis)
    {
      var v = verweis.Trim();
      if (v.StartsWith("url(", StringComparison.OrdinalIgnoreCase))
      {
        var ende = v.IndexOf(')', StringComparison.Ordinal);
        // A missing closing parenthesis gives an empty reference. Quotes are removed, so url('#a')
        // becomes #a.
        v = ende < 0 ? string.Empty : v[4..ende].Trim().Trim('\'', '"');
      }

      // Only local #id references resolve, and they need at least one character after the '#'.
      return v.Length > 1 && v[0] == '#' && _nachId.TryGetValue(v[1..], out var ziel)
        ? ziel : null;
    }

    private void Verwende(
      SvgElement element, SvgStyle stil, double alpha, int useTiefe)
    {
      var verweis = element.Attribute("href")?.Trim() ?? string.Empty;
      var ziel = Ziel(verweis);
      if (ziel is null)
      {
        Fund("SVG_USE_UNRESOLVED", $"Ein <use> verweist auf '{verweis}' — dazu gibt es kein Element.");
        return;
      }

      // The depth is checked only after resolution. An unresolved use is reported as a finding,
      // while too much depth aborts the whole drawing.
      if (useTiefe >= _grenzen.MaxUseDepth)
        throw new InvalidDataException(
          $"SVG: die <use>-Verweise sind tiefer als {_grenzen.MaxUseDepth} geschachtelt.");
      // The cycle guard is keyed by the trimmed href text. The finally block clears it, so sibling
      // uses of the same target are still allowed.
      if (!_aktiveVerweise.Add(verweis))
        throw new InvalidDataException($"SVG: der <use>-Verweis auf '{verweis}' ist zyklisch.");
      try
      {
        MitRahmen(element, (Laenge(element, "x"), Laenge(element, "y")),
          () =>
          {
            // A symbol is skipped by Element, so its children are drawn directly here with the
            // symbol's own style and opacity.
            if (ziel.Name == "symbol")
            {
              var stilZiel = stil.Inherit(ziel, _stilbogen);
              Kinder(ziel, stilZiel, alpha * stil.Opacity * stilZiel.Opacity, useTiefe + 1);
            }
            else Element(ziel, stil, alpha * stil.Opacity, useTiefe + 1);
          });
      }
      finally
      {
        _aktiveVerweise.Remove(verweis);
      }
    }

    /// <summary>Zeichnet die Gestalt als Form in ihrer Füllung und ihrer Linie.</summary>
    private void Form(SvgShape form, SvgStyle stil, double alpha)
    {
      // Eine Füllung mit Verweis auf einen Verlauf wird als Verlauf gemalt,
      // ein Verweis auf ein <pattern> als Kachelmuster.
      var verlauf = form.Fillable
        && stil.ResolvedFill is { Kind: SvgPaintKind.Reference, ReferenceId: { } gfId }
        && _nachId.TryGetValue(gfId, out var gfEl) && SvgGradient.IsGradient(gfEl)
        ? SvgGradient.Resolve(gfEl, _nachId) : null;
      // A gradient with a single stop colour is not shaded. It is painted below as a plain colour.
      if (verlauf is { SingleStopColor: null })
        Verlaufsfuellung(form, stil, verlauf, alpha);
      var muster = verlauf == null && form.Fillable
        && stil.ResolvedFill is { Kind: SvgPaintKind.Reference, ReferenceId: { } mfId }
        && _nachId.TryGetValue(mfId, out var mfEl) && mfEl.Name == "pattern"
          ? mfEl : null;
      if (muster != null) Musterfuellung(form, stil, muster, alpha);
      // With a pattern or a multi-stop gradient there is no plain fill. Order of painting:
      // gradient or pattern fill, then plain fill, then the stroke on top.
      var fill = form.Fillable && muster == null
        ? verlauf != null
          ? verlauf.SingleStopColor is { } stop ? Farbe(stop, "fill") : null
          : Farbe(stil.ResolvedFill, "fill")
        : null;
      // A stroke width of zero or less means no stroke.
      var stroke = stil.StrokeWidth > 0 ? Farbe(stil.ResolvedStroke, "stroke") : null;
      if (fill != null)
      {
        _f.Save();
        _f.SetFillColor(fill);
        // Opacities multiply: group alpha 0.5, opacity 0.8 and fill-opacity 0.5 give 0.2.
        Deckkraft(alpha * stil.Opacity * stil.FillOpacity);
        Geometrie(form, null);
        if (!stil.FillEvenOdd) _f.FillPath();
        else _f.FillPathEvenOdd();
        _f.Restore();
      }

      if (stroke == null) return;
      _f.Save();
      _f.SetStrokeColor(stroke);
      Deckkraft(alpha * stil.Opacity * stil.StrokeOpacity);
      _f.SetLineWidth(stil.StrokeWidth);
      _f.SetLineCap(stil.LineCap);
      _f.SetLineJoin(stil.LineJoin);
      _f.SetDashPattern(stil.DashArray, stil.DashOffset);
      Geometrie(form, null);
      _f.StrokePath();
      _f.Restore();
    }

    /// <summary>Füllt die Form mit ihrem Verlauf: die Form dient als Schnitt, der
    /// Verlauf wird mit <see cref="IZeichenflaeche.FillWithShading"/> im
    /// Bezugsrahmen gemalt — der Objektbox (<c>objectBoundingBox</c>) bzw. dem
    /// Benutzerkoordinatensystem (<c>userSpaceOnUse</c>), jeweils mit dem
    /// <c>gradientTransform</c>.</summary>
    private void Verlaufsfuellung(SvgShape form, SvgStyle stil, SvgGradient verlauf,
      double alpha)
    {
      var box = SvgBoundingBox.Of(form);
      // Object-box gradients need a box with positive size. Below, box is known whenever
      // ObjectBoundingBox is set.
      if (verlauf.ObjectBoundingBox
        && box is not (_, _, > 0, > 0)) return;
      var shading = verlauf.BuildShading(_fensterBreite, _fensterHoehe, box,
        out var versetzt, false);
      if (shading is null) return;
      if (versetzt)
        Fund("SVG_GRADIENT_SPREAD_APPROXIMATED",
          $"Ein Verlauf mit spreadMethod reflect/repeat liess sich nicht kacheln und erscheint mit pad.");
      if (verlauf.HasTransparentStop)
        Fund("SVG_GRADIENT_OPACITY_PREVIEW",
          "Die Deckkraft je Farbhalt eines Verlaufs fehlt in dieser Ausgabe; die Halte erscheinen deckend.");
      var fuellung = verlauf.ObjectBoundingBox
        ? SvgMatrix.Translate(box!.Value.Item1, box.Value.Item2)
          .Concat(SvgMatrix.Scale(box.Value.Item3, box.Value.Item4))
        : SvgMatrix.Identity;
      var wandlung = fuellung.Concat(verlauf.Transform);
      // A non-finite frame, for example from a singular gradientTransform, skips the fill without
      // a finding.
      if (!wandlung.IsFinite) return;
      _f.Save();
      Deckkraft(alpha * stil.Opacity * stil.FillOpacity);
      Geometrie(form, null);
      // The clip is set before the gradient frame, so it follows the shape's coordinates while the
      // shading uses the gradient frame.
      if (!stil.FillEvenOdd) _f.ClipPath();
      else _f.ClipPathEvenOdd();
      _f.ConcatMatrix(wandlung.A, wandlung.B, wandlung.C, wandlung.D,
        wandlung.E, wandlung.F);
      _f.FillWithShading(shading);
      _f.Restore();
    }

    /// <summary>Füllt die Form mit den Kacheln eines <c>pattern</c>: die Form dient
    /// als Schnitt, jede Kachel, die die Objektbox der Form berührt, wird mit dem
    /// Inhalt des Musters gezeichnet (höchstens <see cref="MaxKacheln"/>).</summary>
    private void Musterfuellung(SvgShape form, SvgStyle stil, SvgElement muster,
      double alpha)
    {
      // Patterns nested inside patterns stop at a depth of four.
      if (_musterTiefe >= 4
        || SvgBoundingBox.Of(form) is not ({ } bx, { } by, { } bw, { } bh) || bw <= 0 || bh <= 0)
      {
        Fund("SVG_PATTERN_SKIPPED", "Ein <pattern> ist zu tief verschachtelt oder die Form hat keine Box; die Fläche bleibt leer.");
        return;
      }

      var kx = SvgLength.ParseUserUnitsOrDefault(muster.Attribute("x"), 0, 0);
      var ky = SvgLength.ParseUserUnitsOrDefault(muster.Attribute("y"), 0, 0);
      // A missing width or height stays 0, and the pattern is then dropped at the check below
      // without a finding.
      var kw = SvgLength.ParseUserUnitsOrDefault(muster.Attribute("width"), 0, 0);
      var kh = SvgLength.ParseUserUnitsOrDefault(muster.Attribute("height"), 0, 0);
      // By default the values are fractions of the box: box (10,10,100,50) with x=0 and width=0.25
      // gives tiles 25 wide, starting at 10.
      if (muster.Attribute("patternUnits") != "userSpaceOnUse")
      {
        (kx, ky, kw, kh) = (bx + kx * bw, by + ky * bh, kw * bw, kh * bh);
      }

      // Mit viewBox wird der Inhalt auf die Kachel abgebildet, sonst liegt er in
      // Musterkoordinaten.
      SvgMatrix ansicht = SvgMatrix.Identity;
      if (SvgViewport.ParseViewBox(muster.Attribute("viewBox")) is { Length: 4 } vb
        && vb[2] > 0 && vb[3] > 0)
        ansicht = SvgMatrix.Scale(kw / vb[2], kh / vb[3])
          .Concat(SvgMatrix.Translate(-vb[0], -vb[1]));
      else if (muster.Attribute("patternContentUnits") == "objectBoundingBox")
      {
        Fund("SVG_PATTERN_SKIPPED", "Ein <pattern> mit patternContentUnits=\"objectBoundingBox\" ohne viewBox wird nicht umgesetzt.");
        return;
      }

      var patternTransform = SvgTransformParser.Parse(muster.Attribute("patternTransform"));
      // A patternTransform that cannot be inverted draws nothing.
      if (kw <= 0 || kh <= 0 || !patternTransform.TryInvert(out var umkehr)) return;
      // Die Kachelindizes aus den vier Ecken der Objektbox, zurückgerechnet in
      // Musterkoordinaten.
      var (x0, y0, x1, y1) = (double.PositiveInfinity, double.PositiveInfinity,
        double.NegativeInfinity, double.NegativeInfinity);
      (double X, double Y)[] ecken =
      [
        (bx, by), (bx + bw, by), (bx, by + bh), (bx + bw, by + bh),
      ];
      foreach (var (ecx, ecy) in ecken)
      {
        // Box corners are taken back into pattern space so the tile range covers the box after the
        // transform.
        var (ux, uy) = umkehr.Apply(ecx, ecy);
        (x0, y0, x1, y1) = (Math.Min(x0, ux), Math.Min(y0, uy),
          Math.Max(x1, ux), Math.Max(y1, uy));
      }
      // Floor and Ceiling may add a tile at each end: x from 10 to 110 with kw = 25 gives i from 0
      // to 5, six columns.
      var i0 = (long)Math.Floor((x0 - kx) / kw);
      var i1 = (long)Math.Ceiling((x1 - kx) / kw);
      var j0 = (long)Math.Floor((y0 - ky) / kh);
      var j1 = (long)Math.Ceiling((y1 - ky) / kh);
      if (i1 < i0 || j1 < j0) return;
      // Only reported here. The loop below stops at the cap.
      if ((i1 - i0 + 1) * (j1 - j0 + 1) > MaxKacheln)
        Fund(
          "SVG_PATTERN_SKIPPED",
          $"Ein <pattern> hätte über {MaxKacheln} Kacheln; gezeichnet wurden die ersten {MaxKacheln}.");
      _f.Save();
      Geometrie(form, null); // die Form begrenzt die Musterkacheln
      if (!stil.FillEvenOdd) _f.ClipPath();
      else _f.ClipPathEvenOdd();
      // The pattern transform comes after the clip, so the clip stays in the shape's space.
      if (patternTransform != SvgMatrix.Identity)
        _f.ConcatMatrix(patternTransform.A, patternTransform.B, patternTransform.C,
          patternTransform.D, patternTransform.E, patternTransform.F);
      _musterTiefe++;
      try
      {
        var gezeichnet = 0;
        var stilMuster = SvgStyle.Initial.Inherit(muster, _stilbogen);
        // Tiles go row by row. The cap keeps the first MaxKacheln tiles in that order.
        for (var j = j0; j <= j1 && gezeichnet < MaxKacheln; j++)
        for (var i = i0; i <= i1 && gezeichnet < MaxKacheln; i++, gezeichnet++)
        {
          _f.Save();
          var versatz = SvgMatrix.Translate(kx + i * kw, ky + j * kh).Concat(ansicht);
          _f.ConcatMatrix(versatz.A, versatz.B, versatz.C, versatz.D,
            versatz.E, versatz.F);
          // Tile content is drawn with group alpha × opacity × fill-opacity and a fresh use depth.
          Kinder(muster, stilMuster, alpha * stil.Opacity * stil.FillOpacity, 0);
          _f.Restore();
        }
      }
      finally { _musterTiefe--; }

      _f.Restore();
    }
    /// <summary>Stellt die Deckkraft des Zeichengangs ein, auf 0 bis 1 begrenzt;
    /// volle Deckkraft setzt nichts.</summary>
    private void Deckkraft(double alpha)
    {
      var a = Math.Clamp(alpha, 0, 1);
      // Full opacity makes no call. Each caller wraps this in Save and Restore, so a value set
      // here never outlives its drawing step.
      if (a < 1) _f.SetOpacity(a);
    }

    /// <summary>
    /// Die RGB-Farbe einer Malerei: eine Farbe unmittelbar, ein Verweis auf einen
    /// Verlauf dessen Farbe in der Mitte (mit Befund), sonst die Rückfallfarbe des
    /// Verweises; ohne solche wird nichts gemalt (mit Befund).
    /// </summary>
    private double[]? Farbe(SvgPaint farbe, string eigenschaft)
    {
      switch (farbe.Kind)
      {
        case SvgPaintKind.Color:
          return [farbe.Red, farbe.Green, farbe.Blue];
        case SvgPaintKind.Reference:
          SvgElement? verlauf = farbe.ReferenceId is { } id
            && _nachId.TryGetValue(id, out var ziel) ? ziel : null;
          // This path serves paints that Form does not shade, such as strokes and text fills, with
          // the colour at the gradient's midpoint.
          if (verlauf is { Name: "linearGradient" or "radialGradient" }
            && Mitte(verlauf, 0) is { } rein)
          {
            Fund("SVG_GRADIENT_PREVIEW", "Ein Verlauf erscheint in dieser Ausgabe in der Farbe seiner Mitte.");
            return rein;
          }

          // The fallback is resolved the same way, recursively.
          if (farbe.Fallback is { } rueckfall) return Farbe(rueckfall, eigenschaft);
          Fund("SVG_PAINT_PREVIEW",
            $"Ein '{eigenschaft}' mit Verweis auf '{farbe.ReferenceId}' (Muster o. ä.) wird nicht gemalt.");
          return null;
        // Other paint kinds, such as none, paint nothing and report nothing.
        default:
          return null;
      }
    }

    /// <summary>Die Farbe eines Verlaufs an der Stelle 0,5: zwischen den beiden
    /// umgebenden <c>stop</c> linear gemischt. Hat der Verlauf keine <c>stop</c>,
    /// wird dem <c>href</c> gefolgt (höchstens acht Stufen).</summary>
    private double[]? Mitte(SvgElement verlauf, int tiefe)
    {
      var stops = verlauf.Children.Where(kind => kind.Name == "stop").ToList();
      if (stops.Count == 0)
      {
        // Beyond eight href steps, or at an unresolvable one, there is no colour.
        if (tiefe >= 8 || verlauf.Attribute("href") is not { } ref0 || Ziel(ref0) is not { } weiter)
          return null;
        return Mitte(weiter, tiefe + 1);
      }

      // stop-color aus style geht dem Attribut vor; die Offsets werden auf 0 bis 1
      // begrenzt und steigen nie.
      var halte = new List<(double Offset, double[] Farbe)>();
      var letzter = 0d;
      foreach (var stop in stops)
      {
        var stil = Stilangaben(stop.Attribute("style"));
        var paint = SvgPaintParser.Parse(
          stil.GetValueOrDefault("stop-color") ?? stop.Attribute("stop-color") ?? "black");
        if (paint.Kind == SvgPaintKind.CurrentColor) paint = SvgGradient.Color("currentColor", stop);
        var offset = stop.Attribute("offset")?.Trim() ?? "0";
        var nummer = offset.EndsWith('%')
          ? SvgLength.ParseUserUnitsOrDefault(offset[..^1], 0, 0) / 100
          : SvgLength.ParseUserUnitsOrDefault(offset, 0, 0);
        // Offsets never go down: 0.6 followed by 0.3 gives 0.6 and 0.6. A non-finite offset counts
        // as 0.
        letzter = Math.Max(letzter, Math.Clamp(double.IsFinite(nummer) ? nummer : 0, 0, 1));
        halte.Add((letzter,
        paint.Kind == SvgPaintKind.Color ? [paint.Red, paint.Green, paint.Blue] : [0d, 0d, 0d]));
      }

      var index = halte.FindIndex(halt => halt.Offset >= 0.5);
      // When the first stop is already at 0.5 or beyond, its colour is used. When every stop lies
      // below 0.5, the last colour is used.
      if (index <= 0) return (index == 0 ? halte[0] : halte[^1]).Farbe;
      var (bisher, bisherFarbe) = halte[index - 1];
      var (nach, nachFarbe) = halte[index];
      // Example: red at 0 and blue at 1 mix half and half into (0.5, 0, 0.5). Equal offsets take
      // the earlier colour.
      var anteil = nach > bisher ? (0.5 - bisher) / (nach - bisher) : 0;
      return bisherFarbe.Zip(nachFarbe, (x, y) => x + (y - x) * anteil).ToArray();
    }

    /// <summary>Zerlegt eine <c>style</c>-Zeichenkette in ihre Stil-Paare
    /// (Name:&#160;Wert je am ersten Doppelpunkt geteilt, beide getrimmt).</summary>
    private static Dictionary<string, string> Stilangaben(string? style)
    {
      var karte = new Dictionary<string, string>(StringComparer.Ordinal);
      // Values that contain ';' are split. A later duplicate name replaces an earlier one, and
      // entries with no name before ':' are dropped.
      foreach (var paar in (style ?? string.Empty).Split(';', StringSplitOptions.RemoveEmptyEntries))
      {
        var index = paar.IndexOf(':', StringComparison.Ordinal);
        if (index > 0) karte[paar[..index].Trim()] = paar[(index + 1)..].Trim();
      }

      return karte;
    }

    /// <summary>Baut die Form als Pfad auf der Fläche auf, ihre Punkte durch
    /// <paramref name="transform"/> abgebildet; ohne diese unverändert.</summary>
    private void Geometrie(SvgShape form, SvgMatrix? transform)
    {
      // Each rectangle corner is mapped separately, so a rotated transform still gives the correct
      // quadrilateral.
      if (form.Rectangle is var (x, y, breite, hoehe))
      {
        var (x0, y0) = Wendung(x, y);
        var (x1, y1) = Wendung(x + breite, y);
        var (x2, y2) = Wendung(x + breite, y + hoehe);
        var (x3, y3) = Wendung(x, y + hoehe);
        _f.MoveTo(x0, y0).LineTo(x1, y1).LineTo(x2, y2).LineTo(x3, y3).ClosePath();
        return;
      }

      foreach (var segment in form.Segments)
        switch (segment.Kind)
        {
          case SvgSegmentKind.MoveTo:
            var (mx, my) = Wendung(segment.X, segment.Y);
            _f.MoveTo(mx, my);
            break;
          case SvgSegmentKind.LineTo:
            var (lx, ly) = Wendung(segment.X, segment.Y);
            _f.LineTo(lx, ly);
            break;
          case SvgSegmentKind.CurveTo:
            var (ax, ay) = Wendung(segment.X1, segment.Y1);
            var (nx, ny) = Wendung(segment.X2, segment.Y2);
            var (ex, ey) = Wendung(segment.X, segment.Y);
            _f.CurveTo(ax, ay, nx, ny, ex, ey);
            break;
          // Any other segment kind closes the subpath.
          default:
            _f.ClosePath();
            break;
        }

      (double X, double Y) Wendung(double px, double py)
        => transform is { } m ? m.Apply(px, py) : (px, py);
    }

    /// <summary>Zeichnet einen SVG-<c>text</c> mit seinem aufgelösten Stil:
    /// die Textläufe (auch aus <c>tspan</c> mit <c>x</c>/<c>y</c>/<c>dx</c>/<c>dy</c>)
    /// werden hintereinander gesetzt; <c>text-anchor</c> verschiebt die Zeile,
    /// solange kein <c>tspan</c> eine eigene <c>x</c>-Lage setzt.
    /// <paramref name="alpha"/> ist die Deckkraft der umgebenden Gruppen.</summary>
    private void Text(SvgElement text, SvgStyle stil, double alpha)
    {
      var laeufe = new List<(string Text, double X, double Y, StandardFont Font, double Groesse, double[]? Farbe, double Alpha)>();
      var stift = (X: Laenge(text, "x"), Y: Laenge(text, "y"), Eigen: false);
      var anfang = stift.X;

      void Sammle(SvgElement element, SvgStyle s, double a)
      {

        foreach (var kind in element.Children)
          if (kind.Name == "#text")
          {
            // Leerraum wird zusammengefasst; zwischen zwei Läufen steht ein Leerzeichen.
            var rumpf = string.Join(' ', kind.Text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
            if (rumpf.Length == 0) continue;
            if (laeufe.Count > 0) rumpf = " " + rumpf;
            var font = SvgTextFont.Resolve(s.FontFamily, s.FontBold, s.FontItalic, out _);
            laeufe.Add((rumpf, stift.X, stift.Y,
              font, s.FontSize, Farbe(s.ResolvedFill, "fill"),
              a * s.Opacity * s.FillOpacity));
            // The pen moves by the width measured with the standard font's metrics. That sum is
            // the line width used for text-anchor.
            stift.X += PhysicalFont.Standard(font).Measure(rumpf, s.FontSize);
          }
          else if (kind.Name == "tspan")
          {
            var kindStil = s.Inherit(kind, _stilbogen);
            if (!kindStil.Visible) continue;
            if (kind.Attribute("x") != null)
            {
              // An explicit x on a tspan resets the pen absolutely and turns off anchoring for the
              // whole text.
              stift.X = Laenge(kind, "x");
              stift.Eigen = true;
            }

            if (kind.Attribute("y") != null) stift.Y = Laenge(kind, "y");
            // dx and dy are added after any absolute x or y.
            stift.X += Laenge(kind, "dx");
            stift.Y += Laenge(kind, "dy");
            Sammle(kind, kindStil, a);
          }
      }

      Sammle(text, stil, alpha);
      if (laeufe.Count == 0) return;
      // text-anchor verschiebt die ganze Zeile um ihre halbe bzw. ganze Breite.
      var versatz = 0d;
      // Example: a 60-unit line with anchor middle moves by −30.
      if (!stift.Eigen && stil.TextAnchor != SvgTextAnchor.Start)
      {
        var breite = stift.X - anfang;
        versatz = stil.TextAnchor == SvgTextAnchor.Middle ? -breite / 2 : -breite;
      }

      foreach (var (inhalt, x, y, schrift, groesse, farbe, malalpha) in laeufe) {
        // A run with no paintable fill is skipped.
        if (farbe == null) continue;
        _f.Save();
        Deckkraft(malalpha);
        // Moves to the run's baseline and mirrors y there, so the glyphs drawn at the origin stand
        // upright.
        _f.ConcatMatrix(1, 0, 0, -1, x + versatz, y); // y-abwärts → y-aufwärts
        _f.DrawText(inhalt, 0, 0,
          schrift, groesse, farbe);
        _f.Restore();
      }
    }

    private void Bild(SvgElement element)
    {
      var href = element.Attribute("href")?.Trim() ?? string.Empty;
      var komma = href.IndexOf(',', StringComparison.Ordinal);
      // Only data: URIs with ";base64" right before the first comma are accepted.
      if (!href.StartsWith("data:", StringComparison.OrdinalIgnoreCase)
        || komma < 0 || !href[..komma].EndsWith(";base64", StringComparison.OrdinalIgnoreCase))
      {
        Fund("SVG_IMAGE_SKIPPED", "Ein <image> ohne eingebettete Daten (data:…;base64) wird nicht geladen.");
        return;
      }

      byte[] bytes;
      // Only FormatException becomes a finding. Any other exception propagates.
      try { bytes = Convert.FromBase64String(href[(komma + 1)..].Trim()); }
      catch (FormatException)
      {
        Fund("SVG_IMAGE_SKIPPED", "Ein <image> hat unlesbare eingebettete Daten.");
        return;
      }

      var x = Laenge(element, "x");
      var y = Laenge(element, "y");
      var breite = Laenge(element, "width");
      var hoehe = Laenge(element, "height");
      // A missing width or height reads as 0, and the image is skipped without a finding.
      if (breite <= 0 || hoehe <= 0) return;
      // Absent means Contain. The alignment part of the value is not used, and the image is always
      // centred.
      var fit = element.Attribute("preserveAspectRatio")?.Trim() is { } fitAttr
        ? fitAttr == "none" ? ImageFit.Stretch
        : fitAttr.EndsWith("slice", StringComparison.Ordinal) ? ImageFit.Cover
        : ImageFit.Contain : ImageFit.Contain;
      _f.Save();
      // Same mirror as for filters: with y = 10 and height 20, y = 10 maps to 30 and y = 30 maps
      // to 10.
      _f.ConcatMatrix(1, 0, 0, -1, 0, 2 * y + hoehe);
      _f.DrawImage(bytes, ImagePlacement.Frame(x, y, breite, hoehe)
        .WithFit(fit).WithAnchor(ImageAnchor.Center));
      _f.Restore();
    }

    /// <summary>Ein Längenattribut in Benutzereinheiten; fehlend oder ungültig 0.</summary>
    private static double Laenge(SvgElement element, string name)
    {
      var wert = SvgLength.ParseUserUnitsOrDefault(element.Attribute(name), 0, 0);
      // Non-finite results also fall back to 0.
      return double.IsFinite(wert) ? wert : 0;
    }
  }
}
