namespace Wellavik.PDFTools.Xfa;

using System.Collections.Generic;



/// <summary>
/// Vorgesetzter Absatz aus <see cref="Zeilen"/> der Hoehe <see cref="Hoehe"/>
/// und der Breite <see cref="Breite"/>.
/// </summary>
internal sealed record XfaTextSatz(IReadOnlyList<XfaZeile> Zeilen, double Hoehe, double Breite)
{
    /// <summary>
    /// Nachlauf-Abstand der letzten Zeile: wieviel Hoehe hinter der
    /// letzten Grundlinie noch bis zum Absatz-Ende folgt.
    /// </summary>
    internal double Nachlauf { init; get; }
}
