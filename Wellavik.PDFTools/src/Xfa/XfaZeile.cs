namespace Wellavik.PDFTools.Xfa;

using System.Collections.Generic;



/// <summary>
/// Eine vorgesetzte Zeile des Textsatzes.  <see cref="Grundlinie"/>
/// ist die Grundlinie der Zeile, <see cref="Stuecke"/>
/// die darauf gesetzten Passagen.  <see cref="Oben"/> und <see cref="Unten"/>
/// sind die Extremalmetriken der Zeile (Standard 0).
/// </summary>
internal sealed record XfaZeile(
    double Grundlinie, IReadOnlyList<XfaStueck> Stuecke,
    double Oben = 0, double Unten = 0);
