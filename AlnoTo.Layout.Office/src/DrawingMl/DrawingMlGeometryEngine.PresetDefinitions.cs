/*
 * Names the embedded preset resource and parses it lazily into a catalogue on first use. It also
 * maps a path's fill attribute to a fill mode, and any unknown or empty value means normal fill.
 */
using System.Collections.Frozen;
using System.Xml.Linq;

namespace AlnoTo.Layout.Office.DrawingMl;

public static partial class DrawingMlGeometryEngine
{
    private const string Resource = "AlnoTo.Layout.Office.DrawingMl.presetShapeDefinitions.xml";

    private static readonly Lazy<IReadOnlyDictionary<string, XElement>> Presets = new(Catalogue);

    private static DrawingMlPathFill PathFill(string value) => value switch {
        "none" => DrawingMlPathFill.None, "lighten" => DrawingMlPathFill.Lighten,
        "lightenLess" => DrawingMlPathFill.LightenLess, "darken" => DrawingMlPathFill.Darken,
        "darkenLess" => DrawingMlPathFill.DarkenLess, _ => DrawingMlPathFill.Normal,
    };
}
