using System.Collections.Generic;
using System.Xml.Linq;
using AlnoTo.Grafik;

namespace AlnoTo.Layout.Office.DrawingMl;

/// <summary>
/// Effektive Darstellungs-Eigenschaften einer Shape, aufgelost aus <c>p:spPr</c>.
/// </summary>
/// <remarks>
/// <para>
/// Das Modell ist viewer-neutral. Alle Farben liegen als uppercase-Hex (<c>"RRGGBB"</c>) vor –
/// Theme-/Schema-Farben sind bereits aufgelost.
/// </para>
/// </remarks>
/// <param name="Preset">Vordefinierte Geometrie; <see cref="DrawingMlPreset.CustomGeometry"/> falls <c>a:custGeom</c>.</param>
/// <param name="PresetName">Roher DrawingML-Presetname aus <c>a:prstGeom prst</c>; auch unbekannte Names bleiben erhalten.</param>
/// <param name="Adjustments">Effektive Formelwerte (Shape-Override oder Preset-Default).</param>
/// <param name="CustomPath">Aufgelostes Pfadkommando (falls <see cref="Preset"/> = <see cref="DrawingMlPreset.CustomGeometry"/> oder das Preset explizit eins ist).</param>
/// <param name="CustomGeometry">Custom-Geometrie als XML-Element für renderer-seitige Shape-Outlines.</param>
/// <param name="FillHex">Solid-Fill-Hex ohne Farb-Transformationen (<c>null</c> wenn kein <c>a:solidFill</c> im <c>spPr</c>).</param>
/// <param name="GradientStartHex">Erste <c>a:gs pos="0"</c>-Farbe eines <c>a:gradFill</c>-Gradients oder <c>null</c>.</param>
/// <param name="GradientEndHex">Farbe der <c>a:gs</c> mit dem groessten <c>pos</c> des Gradient-Stops.</param>
/// <param name="GradientAngleDeg"><c>a:lin ang</c> in Grad (60000 = 1°), <c>null</c> wenn kein linearer Gradient.</param>
/// <param name="FillSchemeColor">Roher <c>a:schemeClr val</c>-Wert (z.B. <c>"accent1"</c>, <c>"bg1"</c>, <c>"tx1"</c>) wenn der Solid-Fill kein Literal-Hex ist; sonst <c>null</c>. <see cref="FillHex"/> ist dann auf einen Default-Dark/Light-Theme-Aufloesung gesetzt.</param>
/// <param name="FillSchemeModifiers">Alle <c>a:schemeClr</c>-Modifier (lumMod, lumOff, tint, shade, satMod …) als flache Liste in Element-Reihenfolge. Leer wenn der Solid-Fill eine Literal-Farbe ist.</param>
/// <param name="StrokeHex"><c>a:ln</c>-Solid-Fill-Hex oder <c>null</c> wenn <c>a:ln</c> fehlt bzw. <c>a:noFill</c> ist.</param>
/// <param name="StrokeSchemeColor">Roher <c>a:schemeClr</c> für <see cref="StrokeHex"/>, <c>null</c> bei Literal-Farbe.</param>
/// <param name="StrokeSchemeModifiers">Alle <c>a:schemeClr</c>-Modifier für die Linie, in Element-Reihenfolge.</param>
/// <param name="StrokeWidthPt"><c>a:ln w</c> in Punkt; <c>0</c> wenn keine Linie oder <c>a:noFill</c>.</param>
/// <param name="HasShadow"><c>true</c> wenn <c>a:effectLst</c> einen aussenliegenden Schatten (<c>a:outerShdw</c>) hat. Unkonfigurierte Schatten spiegeln die ECMA-376-Defaults ab.</param>
/// <param name="FillAlpha"><c>a:solidFill/a:&lt;color&gt;/a:alpha</c>-Wert in <c>[0, 1]</c> (1 = deckend). Nur gesetzt wenn <see cref="FillHex"/> eine Literal-Farbe ist – bei Theme-Farben bleibt 1.0.</param>
/// <param name="StrokeAlpha">Analoges <c>a:alpha</c> für die Linienfarbe.</param>
/// <param name="DashPattern"><c>a:prstDash</c> als Dash/Gap-Sequenz in Einheiten von <see cref="StrokeWidthPt"/>. Leer bei durchgehender Linie.</param>
/// <param name="LineCap"><c>a:ln cap</c> – <c>Round</c>, <c>Square</c> oder <c>Flat</c>.</param>
/// <param name="LineJoin"><c>a:ln</c> Kinder <c>a:round</c> / <c>a:bevel</c> / <c>a:miter</c>.</param>
/// <param name="CompoundLine"><c>a:ln cmpd</c> – Doppel-Strich-Typ. <c>DrawingMlCompoundLine.Single</c> = normaler einzelner Strich.</param>
/// <param name="PatternPreset">Pattern-Fill-Preset-Name (z.B. <c>"dotGrid"</c>, <c>"wdDnDiag"</c>, <c>"lgCheck"</c>). Wird nur gesetzt, wenn der Shape keinen Solid-Fill hat – Pattern gewinnt bei Konflikt mit <c>a:solidFill</c>.</param>
/// <param name="PatternBackgroundHex">Optionaler Pattern-Hintergrund als uppercase-Hex, wenn <c>a:bgClr</c> gesetzt ist.</param>
/// <param name="ImageFill">Fotografische <c>a:blipFill</c>-Fuellung. Gewinnt gegen Solid-, Gradient- und Pattern-Fill, weil sie in DrawingML die prominenteste Medienquelle ist.</param>
/// <param name="GradientStops">Alle aufgeloesten Gradient-Stops als <c>(position, rgbHex)</c>-Paare in Dokumentreihenfolge. Theme-/Scheme-Farben sind bereits aufgeloest; Literal-Farben bleiben erhalten.</param>
/// <param name="GradientPath">ECMA-376 Gradient path: <c>"linear"</c>, <c>"circle"</c> or <c>"rect"</c>. Defaults to <c>"linear"</c> when the XML omits <c>a:path</c>.</param>
/// <param name="GradientCenter">Normiertes Zentrum fuer path gradients aus <c>a:fillToRect</c>, bezogen auf die Shape-Bounding-Box. Default: Mitte.</param>
/// <param name="GradientRotatesWithShape"><c>rotWithShape</c> aus DrawingML; aktuell nur modelliert und nicht renderwirksam.</param>
/// <param name="GradientScaled"><c>scaled</c> aus DrawingML; aktuell nur modelliert und nicht renderwirksam.</param>
/// <param name="Effects">Nicht-Shadow-Effektliste, die der Layouter fuer PDF-Annotationen anwenden kann.</param>
/// <param name="HeadEnd"><c>a:headEnd</c> – Pfeilspitze am Anfang einer Linie/eines Connectors. <c>null</c> wenn keiner.</param>
/// <param name="TailEnd"><c>a:tailEnd</c> – Pfeilspitze am Ende.</param>
/// <param name="UnsupportedFeatures">Informative Feature-Marker, die ein Renderer nicht 1:1 darstellt (z. B. unsupporteter CustomPath oder exotischer <c>prstDash</c>-Wert). PDF/HTML-Ausgaben koennen hier einen selbst-heilenden Fallback anmelden (grauer X-Marker, &hellip;).</param>
public sealed record DrawingMlShapeProperties
{
    /// <summary>
    /// Vordefinierte Geometrie; <see cref="DrawingMlPreset.CustomGeometry"/> falls <c>a:custGeom</c>.
    /// </summary>
    public DrawingMlPreset Preset { get; init; }

    /// <summary>
    /// Roher DrawingML-Presetname aus <c>a:prstGeom prst</c>; auch unbekannte Names bleiben erhalten.
    /// </summary>
    public string? PresetName { get; init; }

    /// <summary>
    /// Effektive Formelwerte (Shape-Override oder Preset-Default).
    /// </summary>
    public IReadOnlyDictionary<string, double> Adjustments { get; init; } = new Dictionary<string, double>();

    /// <summary>
    /// Aufgelostes Pfadkommando (falls <see cref="Preset"/> = <see cref="DrawingMlPreset.CustomGeometry"/>
    /// oder das Preset explizit eins ist).
    /// </summary>
    public DrawingMlPath? CustomPath { get; init; }

    /// <summary>
    /// Custom-Geometrie als XML-Element für renderer-seitige
    /// Shape-Outlines.
    /// </summary>
    public XElement? CustomGeometry { get; init; }

    /// <summary>
    /// Solid-Fill-Hex ohne Farb-Transformationen (<c>null</c> wenn kein <c>a:solidFill</c> im <c>spPr</c>).
    /// </summary>
    public string? FillHex { get; init; }

    /// <summary>
    /// Erste <c>a:gs pos="0"</c>-Farbe eines <c>a:gradFill</c>-Gradients oder <c>null</c>.
    /// </summary>
    public string? GradientStartHex { get; init; }

    /// <summary>
    /// Farbe der <c>a:gs</c> mit dem groessten <c>pos</c> des Gradient-Stops.
    /// </summary>
    public string? GradientEndHex { get; init; }

    /// <summary>
    /// <c>a:lin ang</c> in Grad (60000 = 1°), <c>null</c> wenn kein linearer Gradient.
    /// </summary>
    public double? GradientAngleDeg { get; init; }

    /// <summary>
    /// Roher <c>a:schemeClr val</c>-Wert (z.B. <c>"accent1"</c>, <c>"bg1"</c>, <c>"tx1"</c>) wenn der
    /// Solid-Fill kein Literal-Hex ist; sonst <c>null</c>. <see cref="FillHex"/> ist dann auf einen
    /// Default-Dark/Light-Theme-Aufloesung gesetzt.
    /// </summary>
    public string? FillSchemeColor { get; init; }

    /// <summary>
    /// Alle <c>a:schemeClr</c>-Modifier (lumMod, lumOff, tint, shade, satMod …) als flache Liste in
    /// Element-Reihenfolge. Leer wenn der Solid-Fill eine Literal-Farbe ist.
    /// </summary>
    public IReadOnlyList<DrawingMlColorModifier> FillSchemeModifiers { get; init; } = [];

    /// <summary>
    /// <c>a:ln</c>-Solid-Fill-Hex oder <c>null</c> wenn <c>a:ln</c> fehlt bzw. <c>a:noFill</c> ist.
    /// </summary>
    public string? StrokeHex { get; init; }

    /// <summary>
    /// Roher <c>a:schemeClr</c> für <see cref="StrokeHex"/>, <c>null</c> bei Literal-Farbe.
    /// </summary>
    public string? StrokeSchemeColor { get; init; }

    /// <summary>
    /// Alle <c>a:schemeClr</c>-Modifier für die Linie, in Element-Reihenfolge.
    /// </summary>
    public IReadOnlyList<DrawingMlColorModifier> StrokeSchemeModifiers { get; init; } = [];

    /// <summary>
    /// <c>a:ln w</c> in Punkt; <c>0</c> wenn keine Linie oder <c>a:noFill</c>.
    /// </summary>
    public double StrokeWidthPt { get; init; }

    /// <summary>
    /// <c>true</c> wenn <c>a:effectLst</c> einen aussenliegenden Schatten (<c>a:outerShdw</c>)
    /// hat. Unkonfigurierte Schatten spiegeln die ECMA-376-Defaults ab.
    /// </summary>
    public bool HasShadow { get; init; }

    /// <summary>
    /// <c>a:solidFill/a:&lt;color&gt;/a:alpha</c>-Wert in <c>[0, 1]</c> (1 = deckend). Nur gesetzt wenn <see cref="FillHex"/>
    /// eine Literal-Farbe ist – bei Theme-Farben bleibt 1.0.
    /// </summary>
    public double FillAlpha { get; init; } = 1.0;

    /// <summary>
    /// Analoges <c>a:alpha</c> für die Linienfarbe.
    /// </summary>
    public double StrokeAlpha { get; init; } = 1.0;

    /// <summary>
    /// <c>a:prstDash</c> als Dash/Gap-Sequenz in Einheiten von <see cref="StrokeWidthPt"/>. Leer bei
    /// durchgehender Linie.
    /// </summary>
    public IReadOnlyList<double> DashPattern { get; init; } = [];

    /// <summary>
    /// <c>a:ln cap</c> – <c>Round</c>, <c>Square</c> oder <c>Flat</c>.
    /// </summary>
    public LineCap LineCap { get; init; }

    /// <summary>
    /// <c>a:ln</c> Kinder <c>a:round</c> / <c>a:bevel</c> / <c>a:miter</c>.
    /// </summary>
    public LineJoin LineJoin { get; init; }

    /// <summary>
    /// <c>a:ln cmpd</c> – Doppel-Strich-Typ. <c>DrawingMlCompoundLine.Single</c> = normaler einzelner Strich.
    /// </summary>
    public DrawingMlCompoundLine CompoundLine { get; init; }

    /// <summary>
    /// Pattern-Fill-Preset-Name (z.B. <c>"dotGrid"</c>, <c>"wdDnDiag"</c>, <c>"lgCheck"</c>). Wird nur
    /// gesetzt, wenn der Shape keinen Solid-Fill hat – Pattern gewinnt bei Konflikt mit <c>a:solidFill</c>.
    /// </summary>
    public string? PatternPreset { get; init; }

    /// <summary>
    /// Optionaler Pattern-Hintergrund als uppercase-Hex, wenn <c>a:bgClr</c> gesetzt ist.
    /// </summary>
    public string? PatternBackgroundHex { get; init; }

    /// <summary>
    /// Fotografische <c>a:blipFill</c>-Fuellung. Gewinnt gegen Solid-, Gradient- und Pattern-Fill,
    /// weil sie in DrawingML die prominenteste Medienquelle ist.
    /// </summary>
    public ShapeImageFill? ImageFill { get; init; }

    /// <summary>
    /// Alle aufgeloesten Gradient-Stops als <c>(position, rgbHex)</c>-Paare in Dokumentreihenfolge.
    /// Theme-/Scheme-Farben sind bereits aufgeloest; Literal-Farben bleiben erhalten.
    /// </summary>
    public IReadOnlyList<(double Position, string RgbHex)> GradientStops { get; init; } = [];

    /// <summary>
    /// ECMA-376 Gradient path: <c>"linear"</c>, <c>"circle"</c> or <c>"rect"</c>. Defaults to
    /// <c>"linear"</c> when the XML omits <c>a:path</c>.
    /// </summary>
    public string? GradientPath { get; init; }

    /// <summary>
    /// Normiertes Zentrum fuer path gradients aus <c>a:fillToRect</c>, bezogen auf die Shape-Bounding-Box.
    /// Default: Mitte.
    /// </summary>
    public (double X, double Y) GradientCenter { get; init; } = (0.5, 0.5);

    /// <summary>
    /// <c>rotWithShape</c> aus DrawingML; aktuell nur modelliert und nicht renderwirksam.
    /// </summary>
    public bool GradientRotatesWithShape { get; init; } = true;

    /// <summary>
    /// <c>scaled</c> aus DrawingML; aktuell nur modelliert und nicht renderwirksam.
    /// </summary>
    public bool GradientScaled { get; init; }

    /// <summary>
    /// Nicht-Shadow-Effektliste, die der Layouter fuer PDF-Annotationen anwenden kann.
    /// </summary>
    public DrawingMlEffects Effects { get; init; } = DrawingMlEffects.None;

    /// <summary>
    /// <c>a:headEnd</c> – Pfeilspitze am Anfang einer Linie/eines Connectors. <c>null</c> wenn keiner.
    /// </summary>
    public DrawingMlLineEnd? HeadEnd { get; init; }

    /// <summary>
    /// <c>a:tailEnd</c> – Pfeilspitze am Ende.
    /// </summary>
    public DrawingMlLineEnd? TailEnd { get; init; }

    /// <summary>
    /// Informative Feature-Marker, die ein Renderer nicht 1:1 darstellt (z. B. unsupporteter
    /// CustomPath oder exotischer <c>prstDash</c>-Wert). PDF/HTML-Ausgaben koennen hier einen
    /// selbst-heilenden Fallback anmelden (grauer X-Marker, &hellip;).
    /// </summary>
    public IReadOnlyList<string> UnsupportedFeatures { get; init; } = [];

    /// <summary>
    /// <c>true</c> wenn die Shape wahrscheinlich optisch sichtbar ist – d.h. mindestens Fill,
    /// Gradient, Linie, Schatten, Bild oder Pattern gesetzt.
    /// </summary>
    public bool IsVisible => FillHex is not null
                             || GradientStartHex is not null
                             || StrokeHex is not null
                             || HasShadow
                             || ImageFill is not null
                             || PatternPreset is not null;
}
