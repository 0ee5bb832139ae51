using System;
using System.Linq;

namespace Wellavik.PDFTools.Xfa;

internal sealed partial class XfaSatz
{
    /// <summary>
    /// Teilt ein Feld ohne feste Höhe zwischen den Zeilen seines Werts: die Zeilen, die in den Platz
    /// passen, bleiben im ersten Teil samt Beschriftung, der Rest folgt im zweiten Teil ohne
    /// Beschriftung. Ein Feld mit nur einer Zeile, ohne gesetzten Wert oder mit fester Höhe bleibt ganz.
    /// </summary>
    private (XfaBox oben, XfaBox unten)? FeldTeilen(XfaBox box, double platz)
    {
        if (box.Inhalt is not { WertText: { Zeilen.Count: > 1 } satz } inhalt
            || XfaVorlage.MassOderNull(box.Element, "h") != null)
        {
            return null;
        }
        // Unter dem Textfeld liegen noch Widget- und Feldränder (und eine untere Beschriftung).
        double darunter = box.H - (inhalt.Textfeld.Y + inhalt.Textfeld.H);
        double textPlatz = platz - darunter - inhalt.Textfeld.Y;
        int passend = 0;
        while (passend < satz.Zeilen.Count && satz.Zeilen[passend].Unten <= textPlatz + Toleranz)
        {
            passend++;
        }
        if (passend == 0 || passend == satz.Zeilen.Count)
        {
            return null;
        }
        // Der Schnitt liegt an der Oberkante der ersten Zeile, die nicht mehr passt.
        double schnitt = satz.Zeilen[passend].Oben;
        var ersterSatz = new XfaTextSatz(satz.Zeilen.Take(passend).ToList(), schnitt, satz.Breite);
        var zweiterSatz = new XfaTextSatz(
            satz.Zeilen.Skip(passend)
                .Select(z => z with { Grundlinie = z.Grundlinie - schnitt, Oben = z.Oben - schnitt, Unten = z.Unten - schnitt })
                .ToList(),
            satz.Hoehe - schnitt, satz.Breite) { Nachlauf = satz.Nachlauf };
        double weg = Math.Max(0, inhalt.Textfeld.H - schnitt);

        var erster = new XfaBox(box.Element, box.Knoten) { W = box.W, H = box.H - weg };
        erster.Inhalt = Kopie(inhalt, inhalt.KopfHoehe, inhalt.Beschriftung, inhalt.BeschriftungsText,
            inhalt.Widget with { H = Math.Max(0, inhalt.Widget.H - weg) },
            inhalt.Textfeld with { H = schnitt }, ersterSatz);

        // Der zweite Teil verliert eine obere Beschriftung; Widget und Textfeld rücken um deren Höhe hinauf.
        double kopf = inhalt.KopfHoehe;
        var zweiter = new XfaBox(box.Element, box.Knoten) { W = box.W, H = Math.Max(0, box.H - schnitt - kopf) };
        zweiter.Inhalt = Kopie(inhalt, 0, null, null,
            inhalt.Widget with { Y = inhalt.Widget.Y - kopf, H = Math.Max(0, inhalt.Widget.H - schnitt) },
            inhalt.Textfeld with { Y = inhalt.Textfeld.Y - kopf, H = weg }, zweiterSatz);
        return (erster, zweiter);
    }

    /// <summary>Der Feldinhalt eines Teils: Wert oben ausgerichtet, Beschriftung und Rechtecke wie angegeben.</summary>
    private static XfaFeldInhalt Kopie(XfaFeldInhalt inhalt, double kopfHoehe, XfaRechteck? beschriftung,
        XfaTextSatz? beschriftungsText, XfaRechteck widget, XfaRechteck textfeld, XfaTextSatz wertText)
        => new()
        {
            Ui = inhalt.Ui,
            KopfHoehe = kopfHoehe,
            Beschriftung = beschriftung,
            BeschriftungsText = beschriftungsText,
            BeschriftungVAlign = inhalt.BeschriftungVAlign,
            Widget = widget,
            Textfeld = textfeld,
            WertText = wertText,
            VAlign = "top",
            Angekreuzt = inhalt.Angekreuzt,
            Kammzellen = inhalt.Kammzellen,
            KammText = inhalt.KammText,
            KammSchrift = inhalt.KammSchrift,
        };
}
