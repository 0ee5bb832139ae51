using System.Xml.Linq;
using Wellavik.PDFTools.Music;

namespace Wellavik.PDFTools.MusicXml;

public static partial class MusicXmlReader
{
    /// <summary>
    /// Ein <c>words</c>-Text: am Taktanfang wird er Tempo- (fett) oder Ausdruckstext des Taktes, mitten im Takt
    /// eine Beischrift am naechsten Ereignis. "accel." und "rit." setzen zudem den Tempoverlauf.
    /// </summary>
    private static void ReadWords(XElement angabe, XElement element, PendingDirections pending, bool mittenImTakt,
        ref string tempoText, ref string expressionText, int number, List<MusicXmlNote> notes)
    {
        var text = angabe.Value.Trim();
        if (text.Length == 0) return;

        var ramp = ErkenneTempoUebergang(text);
        if (ramp != TempoRamp.None) pending.TempoRamp = ramp;

        var isTempo = string.Equals(angabe.Attribute("font-weight")?.Value, "bold", StringComparison.Ordinal);
        if (!mittenImTakt)
        {
            if (isTempo) tempoText = tempoText.Length == 0 ? text : tempoText + " " + text;
            else expressionText = expressionText.Length == 0 ? text : expressionText + " " + text;
            return;
        }

        pending.Directions.Add(new MusicDirection(text)
        {
            Style = isTempo ? DirectionStyle.Tempo : DirectionStyle.Expression,
            Placement = element.Attribute("placement")?.Value switch
            {
                "above" => DirectionPlacement.Above,
                "below" => DirectionPlacement.Below,
                _ => DirectionPlacement.Default,
            },
        });
    }
}
