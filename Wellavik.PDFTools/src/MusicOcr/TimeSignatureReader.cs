/*
 * Reads a time signature, either a c symbol or stacked numbers, from a staff image with its lines
 * removed. It collects ink candidates to the right of a given x position, merges closely spaced
 * ones into one horizontal span and strips a leading barline. It then tries the c symbol before
 * cropping the upper and lower halves and reading each as a one- or two-digit number. Digits are
 * matched by comparing a 10x16 ink-density grid with templates for 1 to 9, both raw and after 3x3
 * smoothing. The templates are built lazily on first use by engraving, rendering and cropping nine
 * measures with the same halving code; if that fails the set is empty and no digit is ever read.
 */
namespace Wellavik.PDFTools.MusicOcr;

using System.Linq;
using Wellavik.PDFTools.Music;
using Wellavik.PDFTools.Ocr;

/// <summary>Liest die Taktart-Ziffern (4, 3, 12) oder das c aus einem Bild ohne Notenlinien.</summary>
internal static class TimeSignatureReader {
  /// <summary>
  /// Grid size shared by Raster, Geglaettet and the templates; every grid has 160 cells laid out
  /// row by row.
  /// </summary>
  private const int RasterBreite = 10, RasterHoehe = 16;
  /// <summary>
  /// Raw RMS distance limit and required lead over the runner-up for a raw match to count as clear.
  /// </summary>
  private const double GroessterAbstand = 0.32;
  private const double Vorsprung = 0.08;
  /// <summary>
  /// Smoothed counterparts; GroessterAbstandGeglaettet is also the hard cutoff above which
  /// ZifferAus returns no digit at all.
  /// </summary>
  private const double GroessterAbstandGeglaettet = 0.27;
  private const double VorsprungGeglaettet = 0.05;
  /// <summary>
  /// Used in several roles: the minimum candidate size in staff spaces, the largest gap when
  /// merging candidates, the minimum width of a half, and the relative aspect-ratio tolerance (30
  /// %) when filtering templates.
  /// </summary>
  private const double SeitenToleranz = 0.3;

  /// <summary>Vorlagen der Ziffern 1 bis 9, aus einem selbst gesetzten Notensatz gewonnen.</summary>
  private static readonly Lazy<IReadOnlyDictionary<int, ZiffernVorlage>> Vorlagen = new(VorlagenBauen);

  /// <summary>Ziffern 1 bis 9 mit Seitenverhaeltnis und rohem Raster, erst bei Bedarf gebaut.</summary>
  internal static IReadOnlyList<(int Ziffer, ZiffernVorlage Vorlage)> TaktZiffern => //
      [.. Vorlagen.Value.Select(kv => (kv.Key, kv.Value))];

  /// <summary>Baut die Vorlage einer Ziffer aus einem Zuschnitt des Bildes; geladene und selbst gebaute Vorlagen bewerten gleich.</summary>
  internal static ZiffernVorlage VorlageAus(OcrImage bild, OcrBox box, int threshold) =>
      new(Raster(bild, box, threshold), (double)box.Width / box.Height);

  /// <summary>Liest die Taktart rechts von <paramref name="ab"/>; mit <paramref name="auchUngelesen"/> gibt es auch ohne gueltige Lesung ein Ergebnis, wenn beide Haelften sauber zugeschnitten sind.</summary>
  public static ReadTimeSignature? LiesBei(
      OcrImage withoutLines,
      DetectedStaff staff,
      IReadOnlyList<MusicSymbolCandidate> kandidaten,
      double ab,
      int threshold,
      bool auchUngelesen = false) {
    var space = staff.StaffSpace;
    // Nur was rechts von ab liegt, die Notenzeile schneidet und nicht in beiden Richtungen winzig ist.
    List<MusicSymbolCandidate> ziffern = // 
        [.. kandidaten.Where(c => c.Box.X + c.Box.Width - 1 > ab
            && c.Box.Y + c.Box.Height - 1 >= staff.TopLineY - space * 0.6
            && c.Box.Y <= staff.BottomLineY + space * 0.6
            && (c.WidthInSpaces >= SeitenToleranz || c.HeightInSpaces >= SeitenToleranz))
            .OrderBy(c => c.Box.X)];
    // The first candidate must start within 1.5 spaces of ab; with space 10 and ab 100 its X may
    // be at most 115, otherwise nothing is read.
    if (ziffern.Count == 0 || ziffern[0].Box.X > ab + space * 1.5) {
      return null;
    }
    var links = ziffern[0].Box.X;
    var rechts = ziffern[0].Box.X + ziffern[0].Box.Width - 1;
    // Dicht folgende Kandidaten gehoeren zur selben Taktart.
    foreach (var z in ziffern.Skip(1)) {
      // Candidates are sorted by X, so the first one starting more than 0.3 space past the current
      // right edge ends the group; with rechts 130 and space 10 the next must start at or before x
      // 133.
      if (z.Box.X > rechts + space * SeitenToleranz) {
        break;
      }
      rechts = Math.Max(rechts, z.Box.X + z.Box.Width - 1);
    }
    // Ohne den eigenen Taktstrich.
    links = OhneTaktstrich(withoutLines, staff, links, rechts, threshold);
    // A span wider than 4.2 spaces is rejected, e.g. 43 pixels at space 10 gives 4.3.
    if ((rechts - links + 1) / space > 4.2) {
      return null;
    }
    // The c check runs before digit reading; a c result passes null as the fourth argument, while
    // a valid digit reading passes the same time twice.
    switch (AlsC(withoutLines, staff, links, rechts, threshold)) {
      case { } time:
        return new(time, links, rechts, null);
      case null:
        break;
    }
    // Each half yields a confirmed number, a best-ranked number that may be unconfirmed, and
    // whether its crop passed the size checks.
    var (zaehler, zaehlerSpalte, zaehlerSauber) = Zahl(withoutLines, staff, links, rechts, true, threshold);
    var (nenner, nennerSpalte, nennerSauber) = Zahl(withoutLines, staff, links, rechts, false, threshold);
    switch (Gueltig(zaehler, nenner)) {
      case { } time:
        return new(time, links, rechts, time);
    }
    // A fallback result requires auchUngelesen and clean crops for both halves; its time is null
    // and its last value is built from the best-ranked numbers, which may itself be null.
    if (!(auchUngelesen && zaehlerSauber && nennerSauber)) {
      return null;
    }
    // Ungelesen, aber mit der wahrscheinlichsten Taktart aus den knappen Wertungen.
    return new(null, links, rechts, Gueltig(zaehlerSpalte, nennerSpalte));
  }

  /// <summary>Gueltige Taktart: Zaehler von 1 bis 32, Nenner eine Zweierpotenz bis 32.</summary>
  private static TimeSignature? Gueltig(int? zaehler, int? nenner) =>
      zaehler is { } z && nenner is { } n && z is >= 1 and <= 32 && n is 1 or 2 or 4 or 8 or 16 or 32 ? new(z, n) : null;

  /// <summary>Liest eine ein- oder zweistellige Zahl aus einer Haelfte; zweistellige werden an der hellsten Spalte geteilt.</summary>
  private static (int? Zahl, int? Spalte, bool Sauber) Zahl(
      OcrImage bild,
      DetectedStaff staff,
      int links,
      int rechts,
      bool obenHaelfte,
      int threshold) {
    var space = staff.StaffSpace;
    // A failed half crop is reported as not clean, so LiesBei cannot return a fallback for it.
    if (!Haelfte(bild, staff, links, rechts, obenHaelfte, threshold, out var box)) {
      return (null, null, false);
    }
    var breite = box.Width / space;
    // Halves narrower than 0.3 or wider than 4.2 spaces are also reported as not clean.
    if (breite is < SeitenToleranz or > 4.2) {
      return (null, null, false);
    }
    // Up to 2.2 spaces is read as a single digit, e.g. 18 pixels at space 10 gives 1.8; both
    // results of Ziffer pass straight through.
    if (breite <= 2.2) {
      var (zehner, einer) = Ziffer(bild, box, threshold);
      return (zehner, einer, true);
    }
    // The split column itself is excluded from both sides; if either side holds no ink the half
    // still counts as clean but yields no number.
    var spalt = TeilungsSpalte(bild, box, threshold);
    if (!Zuschnitt(bild, box.X, spalt - 1, box.Y, box.Y + box.Height - 1, threshold, out var zehnerBox)
        || !Zuschnitt(bild, spalt + 1, box.X + box.Width - 1, box.Y, box.Y + box.Height - 1, threshold, out var einerBox)) {
      return (null, null, true);
    }
    var (z1, z2) = Ziffer(bild, zehnerBox, threshold);
    var (e1, e2) = Ziffer(bild, einerBox, threshold);
    // A two-digit value needs both digits; confirmed 1 and 2 give 12, and a missing digit on
    // either side gives null.
    int? zahl = z1 is { } x1 && e1 is { } y1 ? x1 * 10 + y1 : null;
    int? zaehlerSpalte = z2 is { } x2 && e2 is { } y2 ? x2 * 10 + y2 : null;
    return (zahl, zaehlerSpalte, true);
  }

  /// <summary>Zuschnitt der oberen oder unteren Haelfte der Taktart zwischen Aussenlinie und Mittellinie.</summary>
  private static bool Haelfte(OcrImage bild, DetectedStaff staff, int links, int rechts, bool obenHaelfte, int threshold, out OcrBox box) {
    var space = staff.StaffSpace;
    // LineY[2] serves as the middle line separating numerator from denominator.
    var mitte = staff.LineY[2];
    var oben = obenHaelfte ? staff.TopLineY : mitte;
    var unten = obenHaelfte ? mitte : staff.BottomLineY;
    // The upper window starts 0.35 space above the top line and ends at the rounded middle line;
    // the lower one starts one pixel below it, so no row belongs to both halves.
    var y0 = obenHaelfte ? (int)Math.Round(oben - space * 0.35)
        : (int)Math.Round(mitte) + 1;
    var y1 = obenHaelfte ? (int)Math.Round(mitte) : (int)Math.Round(unten + space * 0.35);
    if (!Zuschnitt(bild, links, rechts, y0, y1, threshold, out box)) {
      return false;
    }
    // The crop must be 1.5 to 2.6 spaces tall and its edges within half a space of the outer and
    // middle lines; with space 10, top 100 and middle 120 the upper box must start in 95..105 and
    // end in 115..125.
    var hoehe = box.Height / space;
    return hoehe is >= 1.5 and <= 2.6
        && Math.Abs(box.Y - oben) <= space * 0.5
        && Math.Abs(box.Y + box.Height - 1 - unten) <= space * 0.5;
  }

  /// <summary>Schneidet links einen fast durchgehend gefuellten Taktstrich ab;
  /// ist er zu breit oder bleibt nichts uebrig, bleibt der Rand unveraendert.</summary>
  private static int OhneTaktstrich(OcrImage bild, DetectedStaff staff, int links, int rechts, int threshold) {
    var space = staff.StaffSpace;
    var y0 = (int)Math.Round(staff.TopLineY);
    var y1 = (int)Math.Round(staff.BottomLineY);
    var x = links;
    // At most a third of a space of columns is examined; a column counts as barline when at least
    // 90 % of the rows from top to bottom line are inked.
    while (x <= rechts && x - links < space / 3d) {
      var tinte = 0;
      for (var y = y0; y <= y1; y++) {
        if (bild.At(x, y) >= threshold) {
          tinte++;
        }
      }
      if (tinte < (y1 - y0 + 1) * 0.9) {
        break;
      }
      x++;
    }
    // The left edge stays unchanged when the first column is not full, when every column up to
    // rechts is full, or when the full run reaches the limit; with space 12 the limit is 4
    // columns, so two full columns move the edge to links + 2.
    return x == links || x > rechts || x - links >= space / 3d ? links : x;
  }

  /// <summary>Hellste Spalte im mittleren Drittel, sonst die Mitte.</summary>
  private static int TeilungsSpalte(OcrImage bild, OcrBox box, int threshold) {
    var guenstig = box.X + box.Width / 2;
    var bestSpalte = guenstig;
    var besteIntensitaet = int.MaxValue;
    // Columns from one third to two thirds of the width are scanned; with width 30 that is offsets
    // 10 to 20.
    for (var x = box.X + box.Width / 3;
        x <= box.X + box.Width * 2 / 3; x++) {
      var tinte = 0;
      for (var y = box.Y; y < box.Y + box.Height; y++) {
        if (bild.At(x, y) >= threshold) {
          tinte++;
        }
      }
      // Strict less-than keeps the leftmost of equally light columns.
      if (tinte < besteIntensitaet) {
        besteIntensitaet = tinte;
        bestSpalte = x;
      }
    }
    return bestSpalte;
  }

  /// <summary>Ziffer der Vorlage mit dem kleinsten Abstand, aus den gebauten Vorlagen.</summary>
  private static (int? Ziffer, int? Geteilt) Ziffer(OcrImage bild, OcrBox box, int threshold) =>
      ZifferAus(bild, box, threshold, TaktZiffern);

  /// <summary>Ziffer der Vorlage mit dem kleinsten Abstand; beide Wertungen muessen dieselbe Ziffer ergeben und eine davon deutlich sein.</summary>
  internal static (int? Ziffer, int? Geteilt) ZifferAus(OcrImage bild, OcrBox box, int threshold, IReadOnlyList<(int Ziffer, ZiffernVorlage Vorlage)> vorlagen) {
    // Without templates or with an empty box neither value is set.
    if (vorlagen.Count == 0 || box.Width <= 0 || box.Height <= 0) {
      return (null, null);
    }
    var seiten = (double)box.Width / box.Height;
    // A template survives only if the box ratio is within 30 % of its own ratio; a template at 0.6
    // accepts box ratios from 0.42 to 0.78.
    var geladen = vorlagen.Where(kv => Math.Abs(seiten - kv.Vorlage.Seitenverhaeltnis) <= kv.Vorlage.Seitenverhaeltnis * SeitenToleranz).ToList();
    if (geladen.Count == 0) {
      return (null, null);
    }
    var roh = Raster(bild, box, threshold);
    var glatt = Geglaettet(roh);
    // Je Ziffer der kleinste Abstand, ungeglaettet und geglaettet.
    var rang = geladen.GroupBy(kv => kv.Ziffer).Select(g => (g.Key, Wert: g.Min(kv => Abstand(roh, kv.Vorlage.Raster)))).OrderBy(t => t.Wert).ToList();
    var r = geladen.GroupBy(kv => kv.Ziffer).Select(g => (g.Key, Wert: g.Min(kv => Abstand(glatt, Geglaettet(kv.Vorlage.Raster))))).OrderBy(t => t.Wert).ToList();
    // Clear means the best distance is within the limit and the runner-up trails by at least the
    // lead, or there is no runner-up.
    var geschlossen = Deutlich(rang, GroessterAbstand, Vorsprung);
    var geglaettetGeschlossen = Deutlich(r, GroessterAbstandGeglaettet, VorsprungGeglaettet);
    // The smoothed ranking picks the digit; the raw ranking only has to agree with it.
    var besteZiffer = r[0].Key;
    var ungeglattetDieselbe = rang[0].Key == besteZiffer;
    // If raw and smoothed disagree, or neither ranking is clear, only the second value carries the
    // digit; otherwise both do.
    if (r[0].Wert > GroessterAbstandGeglaettet) {
      return (null, null);
    }
    // Uneinig oder undeutlich: nur die wahrscheinlichste Ziffer.
    return !ungeglattetDieselbe ? (null, besteZiffer) : !(geschlossen || geglaettetGeschlossen) ? (null, besteZiffer) : (besteZiffer, (int?)besteZiffer);
  }

  /// <summary>Bester Treffer und zweitbester mit genug Abstand dazwischen.</summary>
  private static bool Deutlich(List<(int Ziffer, double Wert)> rang, double hoechstens, double vorsprung) =>
      rang[0].Wert <= hoechstens && (rang.Count == 1 || rang[1].Wert - rang[0].Wert >= vorsprung);

  /// <summary>Einfaches 3x3-Mittel der Rasterzellen.</summary>
  private static double[] Geglaettet(double[] raster) {
    var glatt = new double[raster.Length];
    for (var y = 0; y < RasterHoehe; y++) {
      for (var x = 0; x < RasterBreite; x++) {
        var summe = 0.0;
        var anzahl = 0;
        for (var z = -1; z <= 1; z++) {
          for (var s = -1; s <= 1; s++) {
            var z1 = y + z;
            var s1 = x + s;
            // Cells outside the grid are skipped, so corners average 4 cells, edges 6 and interior
            // cells 9; the centre is always counted, so the divisor is never zero.
            if (z1 < 0 || s1 < 0 || z1 >= RasterHoehe || s1 >= RasterBreite) {
              continue;
            }
            summe += raster[z1 * RasterBreite + s1];
            anzahl++;
          }
        }
        glatt[y * RasterBreite + x] = summe / anzahl;
      }
    }
    return glatt;
  }

  /// <summary>Erkennt das c (4/4) oder das durchgestrichene c (2/2) an Lage, Breite, Bogenhoehe und einem rechts offenen Bogen.</summary>
  private static TimeSignature? AlsC(OcrImage bild, DetectedStaff staff, int links, int rechts, int threshold) {
    var space = staff.StaffSpace;
    // The window reaches 1.5 spaces beyond the outer lines so a vertical stroke through the c is
    // included.
    var oben = (int)Math.Round(staff.TopLineY - space * 1.5);
    var unten = (int)Math.Round(staff.BottomLineY + space * 1.5);
    if (!Zuschnitt(bild, links, rechts, oben, unten, threshold, out var box)) {
      return null;
    }
    // The box's vertical centre must lie within 0.8 of four steps above the bottom line, and its
    // width must be 1 to 2.4 spaces.
    var hoehe = box.Height / space;
    var breite = box.Width / space;
    // Die Mitte muss auf der Mittellinie liegen.
    if (Math.Abs(staff.StepsAboveBottomLine(box.Y + (box.Height - 1) / 2d) - 4) > 0.8
        || breite is < 1 or > 2.4) {
      return null;
    }
    // Oberste und unterste Zeile mit breiter Tinte begrenzen den Bogen.
    var y0 = box.Y + box.Height;
    var y1 = box.Y - 1;
    for (var y = box.Y; y < box.Y + box.Height; y++) {
      var tinte = 0;
      for (var x = box.X; x < box.X + box.Width; x++) {
        if (bild.At(x, y) >= threshold) {
          tinte++;
        }
      }
      // A row belongs to the arc when it has more than 0.45 space of ink, i.e. at least 5 pixels
      // at space 10.
      if (tinte > space * 0.45) {
        y0 = Math.Min(y0, y);
        y1 = Math.Max(y1, y);
      }
    }
    var bogenHoehe = (y1 - y0 + 1) / space;
    if (bogenHoehe is < 1.6 or > 2.6) {
      return null;
    }
    // Ragt ein Strich deutlich ueber den Bogen hinaus, ist es das durchgestrichene c.
    var dickerAlsZeile = hoehe - bogenHoehe >= 0.7;
    if (!dickerAlsZeile && hoehe > 2.6) {
      return null;
    }
    // Seitliche Ausdehnung des Strichs oberhalb des Bogens.
    var strichLinks = int.MaxValue;
    var strichRechts = -1;
    for (var y = box.Y; y < y0; y++) {
      for (var x = box.X; x < box.X + box.Width; x++) {
        if (bild.At(x, y) >= threshold) {
          strichLinks = Math.Min(strichLinks, x);
          strichRechts = Math.Max(strichRechts, x);
        }
      }
    }
    if (!RechtsOffen(bild, box.X, box.X + box.Width - 1, y0, y1, threshold, space, strichLinks, strichRechts)) {
      return null;
    }
    return dickerAlsZeile ? new(2, 2) : TimeSignature.CommonTime;
  }

  /// <summary>Oben und unten ein breiter Bogen, im mittleren Fuenftel links Tinte und rechts keine ausser im Strich.</summary>
  private static bool RechtsOffen(OcrImage bild, int x0, int x1, int y0, int y1, int threshold, double space, int strichLinks, int strichRechts) {
    var hoehe = y1 - y0 + 1;
    var breite = x1 - x0 + 1;
    // An arc narrower than one space is not taken as a c.
    if (breite < space) {
      return false;
    }
    // The top and bottom fifth (at least one row) must each have ink spanning 60 % of the width;
    // with arc height 20 each band is 4 rows.
    var streifen = Math.Max(1, hoehe / 5);
    if (Spanne(bild, x0, x1, y0, y0 + streifen - 1, threshold) < breite * 0.6
        || Spanne(bild, x0, x1, y1 - streifen + 1, y1, threshold) < breite * 0.6) {
      return false;
    }
    // Only the middle fifth is tested; with height 20 and y0 100 that is rows 108 to 112.
    var yVon = y0 + hoehe * 2 / 5;
    var yBis = y0 + hoehe * 3 / 5;
    // Every tested row needs ink in its left fifth and none right of 40 % except within one pixel
    // of the stroke; width 15 gives offsets 0..3 and 6 onward.
    var linkeGrenze = x0 + (int)Math.Floor(breite * 0.2);
    var rechteGrenze = x0 + (int)Math.Ceiling(breite * 0.4);
    for (var y = yVon; y <= yBis; y++) {
      var durchDach = false;
      for (var x = x0; x <= linkeGrenze && !durchDach; x++) {
        durchDach = bild.At(x, y) >= threshold;
      }
      if (!durchDach) {
        return false;
      }
      for (var x = rechteGrenze; x <= x1; x++) {
        if (bild.At(x, y) >= threshold && (x < strichLinks - 1 || x > strichRechts + 1)) {
          return false;
        }
      }
    }
    return true;
  }

  /// <summary>Breite der Tinte im Zuschnitt.</summary>
  private static int Spanne(OcrImage bild, int x0, int x1, int y0, int y1, int threshold) {
    var links = int.MaxValue;
    var rechts = -1;
    for (var y = y0; y <= y1; y++) {
      for (var x = x0; x <= x1; x++) {
        if (bild.At(x, y) >= threshold) {
          links = Math.Min(links, x);
          rechts = Math.Max(rechts, x);
        }
      }
    }
    // Zero when the window holds no ink.
    return rechts >= 0 ? rechts - links + 1 : 0;
  }

  /// <summary>Zuschnitt auf die Tinte im Fenster; leer, wenn nichts Dunkles gefunden wird.</summary>
  private static bool Zuschnitt(OcrImage bild, int x0, int x1, int y0, int y1, int threshold, out OcrBox box) {
    // The window is clamped to the image; a window lying wholly outside finds nothing and returns
    // false.
    x0 = Math.Max(0, x0);
    y0 = Math.Max(0, y0);
    x1 = Math.Min(bild.Width - 1, x1);
    y1 = Math.Min(bild.Height - 1, y1);
    var oben = int.MaxValue;
    var unten = -1;
    var links = int.MaxValue;
    var rechts = -1;
    for (var y = y0; y <= y1; y++) {
      for (var x = x0; x <= x1; x++) {
        if (bild.At(x, y) >= threshold) {
          oben = Math.Min(oben, y);
          unten = Math.Max(unten, y);
          links = Math.Min(links, x);
          rechts = Math.Max(rechts, x);
        }
      }
    }
    // Inclusive pixel bounds become width and height; with no ink the box is all zeros.
    box = unten < 0 ? new(0, 0, 0, 0) : new(links, oben, rechts - links + 1, unten - oben + 1);
    return unten >= 0;
  }

  /// <summary>Tintendichte je Rasterzelle von 0 bis 1, zeilenweise.</summary>
  private static double[] Raster(OcrImage bild, OcrBox box, int threshold) {
    var raster = new double[RasterBreite * RasterHoehe];
    for (var zeile = 0; zeile < RasterHoehe; zeile++) {
      // Cell bounds come from integer division, and each cell covers at least one pixel, so a box
      // smaller than the grid repeats pixels: with height 8, grid rows 0 and 1 both read pixel row
      // Y.
      var von = box.Y + box.Height * zeile / RasterHoehe;
      var bis = Math.Max(von + 1, box.Y + box.Height * (zeile + 1) / RasterHoehe);
      for (var spalte = 0; spalte < RasterBreite; spalte++) {
        var vonX = box.X + box.Width * spalte / RasterBreite;
        var bisX = Math.Max(vonX + 1, box.X + box.Width * (spalte + 1) / RasterBreite);
        var gesamt = 0;
        var tinte = 0;
        for (var y = von; y < bis; y++) {
          for (var x = vonX; x < bisX; x++) {
            gesamt++;
            if (bild.At(x, y) >= threshold) {
              tinte++;
            }
          }
        }
        raster[zeile * RasterBreite + spalte] = gesamt == 0 ? 0 : (double)tinte / gesamt;
      }
    }
    return raster;
  }

  /// <summary>Mittlere quadratische Abweichung.</summary>
  private static double Abstand(double[] a, double[] b) {
    // Root mean square over all cells of a; densities lie in 0..1, so the distance does too.
    var summe = 0.0;
    for (var i = 0; i < a.Length; i++) {
      summe += (a[i] - b[i]) * (a[i] - b[i]);
    }
    return Math.Sqrt(summe / a.Length);
  }

  /// <summary>Setzt neun Takte mit den Taktarten 1/4 bis 9/4, rendert sie und schneidet die Zaehler als Vorlagen zu;
  /// misslingt das, bleibt die Sammlung leer.</summary>
  private static IReadOnlyDictionary<int, ZiffernVorlage> VorlagenBauen() {
    // Only InvalidDataException and NotSupportedException turn into an empty set; other exceptions
    // propagate out of the Lazy.
    try {
      var takte = new List<Measure>();
      // Each measure holds one whole rest and time ziffer/4; only the first sets a clef.
      for (var ziffer = 1; ziffer <= 9; ziffer++) {
        takte.Add(new() {
          Number = ziffer,
          Clef = ziffer == 1 ? Clef.Treble : null,
          Time = new(ziffer, 4),
          Voices = { new Voice { Elements = { new MusicRest(new(DurationValue.Whole, 0)) } } },
        });
      }
      // Page index 0 is rendered with a 7-point staff space and neither title nor part names, so
      // the staff carries only clef, time signatures and rests.
      var canvas = AlnoTo.Pdf.Rendering.PdfRenderer.RenderPageToCanvas(
          MusicPdf.Render(new Score { Parts = { new Part { Name = string.Empty, Measures = takte } } },
              new MusicPdfOptions { DrawTitle = false, Rules = new EngravingRules { StaffSpacePoints = 7, DrawPartNames = false } }).Pdf, 0, 200, false);
      // Graustufen als Tintendichte.
      var seite = new byte[canvas.Width * canvas.Height];
      for (var i = 0; i < seite.Length; i++) {
        // Luminance with 0.299/0.587/0.114 weights is inverted so dark is high, matching the ink
        // test; black becomes 255 and white 0.
        seite[i] = (byte)(255 - (canvas.Rgba[i * 4] * 299 + canvas.Rgba[i * 4 + 1] * 587 + canvas.Rgba[i * 4 + 2] * 114) / 1000);
      }
      var einstellungen = new MusicRecognitionOptions();
      // Binarizing uses the default options' threshold, while staff detection and line removal use
      // a copy with threshold 128 and deskew off.
      var ohneDrehung = einstellungen with { InkThreshold = 128, Deskew = false };
      var bild = MusicPageBinarizer.Binarize(new(canvas.Width, canvas.Height, seite), einstellungen.InkThreshold);
      var gefundenStaves = StaffDetector.Detect(bild, ohneDrehung, out var _);
      // Without a detected staff no templates can be cut.
      if (gefundenStaves.Count == 0) {
        return new Dictionary<int, ZiffernVorlage>();
      }
      var ohneLinien = StaffLineRemover.Remove(bild, gefundenStaves, ohneDrehung);
      // Je Takt die Taktart, die von der obersten bis zur untersten Linie reicht.
      var zifferBoxen = new List<(DetectedStaff Staff, OcrBox Box)>();
      foreach (var staff in gefundenStaves) {
        var space = staff.StaffSpace;
        var kandidaten = MusicSymbolFinder.Find(ohneLinien, staff, ohneDrehung with { IgnoreTextBands = false })
            .Where(c => c.Box.Y + c.Box.Height - 1 >= staff.TopLineY - space * 0.6
                && c.Box.Y <= staff.BottomLineY + space * 0.6)
            .OrderBy(c => c.Box.X).ToList();
        // Candidates are walked in X order; each one starting at or before the current right edge
        // is absorbed into the growing box.
        for (var i = 0; i < kandidaten.Count;) {
          var box = kandidaten[i].Box;
          var j = i + 1;
          for (; j < kandidaten.Count && kandidaten[j].Box.X <= box.X + box.Width - 1; j++) {
            var anderer = kandidaten[j].Box;
            var links = Math.Min(box.X, anderer.X);
            var oben = Math.Min(box.Y, anderer.Y);
            var rechts = Math.Max(box.X + box.Width, anderer.X + anderer.Width);
            var unten = Math.Max(box.Y + box.Height, anderer.Y + anderer.Height);
            // Here rechts and unten are exclusive, so width and height come out exact.
            box = new(links, oben, rechts - links, unten - oben);
          }
          // Only groups reaching from top to bottom line within half a space and 0.4 to 2.6 spaces
          // wide count as a time signature.
          if (Math.Abs(box.Y - staff.TopLineY) <= space * 0.5 && Math.Abs(box.Y + box.Height - 1 - staff.BottomLineY) <= space * 0.5) {
            var seiten = box.Width / space;
            if (seiten is >= 0.4 and <= 2.6) {
              zifferBoxen.Add((staff, box));
            }
          }
          // The scan continues after the last absorbed candidate, so each candidate joins at most
          // one group.
          i = j;
        }
      }
      // Exactly nine signatures must be found; any other count leaves the set empty.
      if (zifferBoxen.Count != 9) {
        return new Dictionary<int, ZiffernVorlage>();
      }
      var vorlagen = new Dictionary<int, ZiffernVorlage>();
      for (var ziffer1 = 1; ziffer1 <= 9; ziffer1++) {
        // The boxes are taken in the order found, and the i-th one is treated as digit i.
        var (staff, box) = zifferBoxen[ziffer1 - 1];
        // Barline stripping and upper-half cropping are the same as when reading, with a fixed
        // threshold of 128.
        var links = OhneTaktstrich(ohneLinien, staff, box.X, box.X + box.Width - 1, 128);
        if (!Haelfte(ohneLinien, staff, links, box.X + box.Width - 1, true, 128, out var obereHaelfte)) {
          return new Dictionary<int, ZiffernVorlage>();
        }
        // Built exactly as VorlageAus builds a template, so rendered and externally built
        // templates are comparable.
        vorlagen[ziffer1] = new(Raster(ohneLinien, obereHaelfte, 128), (double)obereHaelfte.Width / obereHaelfte.Height);
      }
      return vorlagen;
    } catch (Exception ex) when (ex is InvalidDataException or NotSupportedException) {
      return new Dictionary<int, ZiffernVorlage>();
    }
  }

  /// <summary>Raster einer Ziffer mit ihrem Seitenverhaeltnis.</summary>
  internal sealed record ZiffernVorlage(double[] Raster, double Seitenverhaeltnis);
}
