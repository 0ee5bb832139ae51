using Wellavik.PDFTools.Music;

namespace Wellavik.PDFTools.MusicOcr;

/// <summary>Der Rohbefund eines Notenkopfes: Stufe, Dauer, Lage zur Zeile.</summary>
internal sealed record ReadNotehead(
    double CentreX,
    int DiatonicIndex,
    NoteDuration Duration,
    bool Filled,
    Accidental Accidental = Accidental.None,
    bool VorzeichenUnklar = false,
    bool AlleStufen = false,
    byte Stimme = 0,
    VerticalStroke? Hals = null,
    bool? HalsOben = null,
    TieMode Halte = TieMode.None,
    SlurMode Binde = SlurMode.None,
    bool BogenNachRechts = false,
    bool BogenVonLinks = false);

/// <summary>Der Rohbefund einer Pause.</summary>
internal sealed record ReadRest(double CentreX, NoteDuration Duration, double Stufe = 4, int Mehrtakt = 0);
