/*
 * Builds a print-readiness report from a prepared PreflightInput and renders it as text. From runs
 * a fixed sequence of private checks, each appending PreflightIssue entries to one shared list, so
 * the report's issue order is the check order. The image list is taken from all pages before any
 * check runs, and only the image checks and the output-intent colour check read it. The severity
 * flags and Summary are recomputed from the stored issues on every access, with Summary's counts
 * and texts formatted in the invariant culture.
 */
using System.Globalization;
using System.Text;

using AlnoTo.Layout.Vorlagen;
using AlnoTo.Pdf.Content;
using AlnoTo.Pdf.Pages;

namespace AlnoTo.Layout.Pdf;

/// <summary>
/// Preflight-Befund eines Dokuments: Bildauflösung und Bildfarbräume, verwendete Gerätefarbräume,
/// Ausgabeabsicht und deren Profil, nicht eingebettete Schriften, Sonderfarben, platzierte Seiten
/// und Beschnitt an der Endformatkante.
/// </summary>
public sealed class PreflightReport
{
   /// <summary>
   /// Fraction of the trim height (left or right edge) or trim width (top or bottom edge) that a
   /// filled area must span for ErreichtKante; with an 842 pt trim height an area at the left edge
   /// needs a height of at least 210.5 pt.
   /// </summary>
   private const double Vollschwelle = 0.25;
   /// <summary>
   /// Minimum thickness in points, across the edge it touches, for a filled area to count in
   /// ErreichtKante; a 1 pt wide strip along the left edge is ignored, a 3 pt one counts.
   /// </summary>
   private const double Kantenschwelle = 3.0;

   private readonly IReadOnlyList<PreflightIssue> _issues;
   private readonly IReadOnlyList<PlacedImage> _images;

   /// <summary>
   /// Private, so instances come only from From, which passes in the lists it filled.
   /// </summary>
   private PreflightReport(IReadOnlyList<PreflightIssue> issues, IReadOnlyList<PlacedImage> images)
   {
      _issues = issues;
      _images = images;
   }

   /// <summary>
   /// Alle Befunde in der Reihenfolge, in der sie geprüft wurden.
   /// </summary>
   public IReadOnlyList<PreflightIssue> Issues => _issues;

   /// <summary>
   /// Alle Bildplatzierungen, denen dieser Befund zugrunde liegt, nach Seite; leer bei einem
   /// Dokument ohne Bildplatzierung.
   /// </summary>
   public IReadOnlyList<PlacedImage> Images => _images;

   /// <summary>
   /// Gibt es mindestens einen <see cref="PreflightSeverity.Error"/>-Befund.
   /// </summary>
   public bool HasErrors => Issues.Any(i => i.Severity == PreflightSeverity.Error);

   /// <summary>
   /// Gibt es mindestens einen <see cref="PreflightSeverity.Warning"/>-Befund.
   /// </summary>
   public bool HasWarnings => Issues.Any(i => i.Severity == PreflightSeverity.Warning);

   /// <summary>
   /// Gilt, wenn es keinen einzigen <see cref="PreflightSeverity.Error"/>-Befund gibt; ein
   /// reiner Hinweis- oder Warnungsbefund macht das Dokument nicht druckunfähig.
   /// </summary>
   public bool IsPrintReady => !HasErrors;

   /// <summary>
   /// Die Zusammenfassung als Text: Kopfzeile mit Bild- und Befundzahlen samt Aufschlüsselung
   /// nach Schweregrad, die Aussage zur Druckfertigkeit und je Befund eine Zeile mit Kennung.
   /// </summary>
   public string Summary
   {
      get
      {
         StringBuilder builder = new();
         // Header: number of image placements and of issues; the following appends add the
         // per-severity counts, each counted afresh over Issues.
         builder.Append(CultureInfo.InvariantCulture, $"{Strings.StringTable.GK()}{Images.Count}{Strings.StringTable.Gk()}{Issues.Count}{Strings.StringTable.GL()}");
         builder.Append(CultureInfo.InvariantCulture, $"{Strings.StringTable.Gl()}{Issues.Count(i => i.Severity == PreflightSeverity.Error)}{Strings.StringTable.GM()}");
         builder.Append(CultureInfo.InvariantCulture, $"{Issues.Count(i => i.Severity == PreflightSeverity.Warning)}{Strings.StringTable.Gm()}");
         builder.Append(CultureInfo.InvariantCulture, $"{Issues.Count(i => i.Severity == PreflightSeverity.Info)}{Strings.StringTable.GN()}");
         builder.Append('\n');
         // Print readiness depends only on whether any Error exists, so warnings and infos still
         // yield the print-ready text.
         builder.Append(IsPrintReady ? Strings.StringTable.GO() : Strings.StringTable.Gn());

         foreach (PreflightIssue issue in Issues)
         {
            // Anything other than Error or Warning, including Info, gets the third label.
            string level = issue.Severity switch
            {
               PreflightSeverity.Error => Strings.StringTable.Go(),
               PreflightSeverity.Warning => Strings.StringTable.GP(),
               _ => Strings.StringTable.Gp(),
            };
            builder.Append('\n');
            // One line per issue in stored order: severity label, issue code, then message.
            builder.Append(CultureInfo.InvariantCulture, $"{Strings.StringTable.GQ()}{level}{Strings.StringTable.Gq()}{issue.Code}{Strings.StringTable.FI()}{issue.Message}");
         }
         return builder.ToString();
      }
   }

   /// <summary>
   /// Stellt den Befund für <paramref name="input"/> in einem einzigen Durchlauf zusammen.
   /// </summary>
   public static PreflightReport From(PreflightInput input)
   {
      List<PreflightIssue> issues = [];
      // Flattens each page's image placements in page order; this list feeds the first check and
      // the output-intent colour check, and becomes Images.
      List<PlacedImage> placedImages = [.. input.Pages.SelectMany(p => p.Images)];
      // The call order fixes the order of Issues and thus of the Summary lines; reordering these
      // calls changes the report output.
      FoldierePlatzierteBilder(input, placedImages, issues);
      FoldiereGeraetefarbraeume(input, issues);
      FoldiereNichtEingebetteteSchriften(input, issues);
      FoldiereFehlendeAusgabeabsicht(input, issues);
      FoldiereProfilKanaele(input, issues);
      FoldiereAusgabeabsichtFarbraum(input, placedImages, issues);
      FoldiereFarbkennung(input, issues);
      FoldierePlatzierteSeiten(input, issues);
      FoldierePdfXPruefung(input, issues);
      FoldiereNichtHeruntergerechnet(input, issues);
      FoldiereBeschnitt(input, issues);
      FoldiereFormularfelder(input, issues);
      return new PreflightReport(issues, placedImages);
   }

   /// <summary>
   /// Prüft die effektive Auflösung jeder Bildplatzierung gegen die Mindest- und Höchstauflösung
   /// und meldet bei beabsichtigtem CMYK-Farbraum jede Mediendatei, die nicht in CMYK vorliegt.
   /// </summary>
   private static void FoldierePlatzierteBilder(PreflightInput input, IReadOnlyList<PlacedImage> placedImages, List<PreflightIssue> issues)
   {
      foreach (PlacedImage image in placedImages)
      {
         // Rounds half away from zero before comparing, so 299.5 dpi becomes 300 and passes a 300
         // dpi minimum.
         double dpi = Math.Round(image.EffectiveDpi, MidpointRounding.AwayFromZero);
         // Placements whose raw effective resolution is zero or negative are skipped without any
         // resolution issue.
         if (image.EffectiveDpi <= 0)
         {
            continue;
         }

         // Below the minimum is an Error; only if that does not apply is the maximum checked, so
         // one placement yields at most one resolution issue.
         if (dpi < input.MinimumImageDpi)
         {
            issues.Add(new PreflightIssue(
               PreflightSeverity.Error,
               Strings.StringTable.GR(),
               string.Format(CultureInfo.InvariantCulture, Strings.StringTable.Gr(), image.ResourceName, image.PageIndex + 1, dpi, input.MinimumImageDpi),
               image.PageIndex,
               image.ResourceName));
         }
         else if (dpi > input.MaximumImageDpi)
         {
            // The last format argument is the oversampling factor, for example 600 / 300 = 2.
            issues.Add(new PreflightIssue(
               PreflightSeverity.Warning,
               Strings.StringTable.GS(),
               string.Format(CultureInfo.InvariantCulture, Strings.StringTable.Gs(), image.ResourceName, image.PageIndex + 1, dpi, input.MaximumImageDpi, dpi / input.MaximumImageDpi),
               image.PageIndex,
               image.ResourceName));
         }
      }

      if (input.IntendedColorSpace != IntendedColorSpace.Cmyk)
      {
         return;
      }

      // Ordinal set of resource names, so an image placed several times is reported once, with the
      // page of its first placement in page order.
      HashSet<string> betrachtet = new(StringComparer.Ordinal);
      foreach (PlacedImage image in placedImages)
      {
         if (!betrachtet.Add(image.ResourceName))
         {
            continue;
         }

         // Images missing from ImageColorSpaces are not reported; Grey gets its own name, every
         // other non-CMYK space shares one name.
         if (input.ImageColorSpaces.TryGetValue(image.ResourceName, out PreflightImageColorSpace farbraum)
            && farbraum != PreflightImageColorSpace.Cmyk)
         {
            string farbraumName = farbraum == PreflightImageColorSpace.Grey ? Strings.StringTable.ff() : Strings.StringTable.fG();
            issues.Add(new PreflightIssue(
               PreflightSeverity.Warning,
               Strings.StringTable.GT(),
               string.Format(CultureInfo.InvariantCulture, Strings.StringTable.Gt(), image.ResourceName, image.PageIndex + 1, farbraumName),
               image.PageIndex,
               image.ResourceName));
         }
      }
   }

   /// <summary>
   /// Meldet Gerätefarbräume im Inhalt, die nicht zum beabsichtigten Farbraum passen; der
   /// Graukanal bleibt dabei unberücksichtigt.
   /// </summary>
   private static void FoldiereGeraetefarbraeume(PreflightInput input, List<PreflightIssue> issues)
   {
      if (input.IntendedColorSpace == IntendedColorSpace.None)
      {
         return;
      }

      // Gray is masked out of the found spaces, so grey content never triggers this warning.
      AlnoTo.Pdf.Content.DeviceColorSpaces gefundeneFarbraeume = input.DeviceColorSpaces & ~DeviceColorSpaces.Gray;
      DeviceColorSpaces sollFarbraum;
      // DeviceRgb expects Srgb and Cmyk expects Cmyk; any other intended value maps to Keiner, so
      // every non-grey device space found counts as wrong.
      switch (input.IntendedColorSpace)
      {
         case IntendedColorSpace.DeviceRgb:
            sollFarbraum = DeviceColorSpaces.Srgb;
            break;

         case IntendedColorSpace.Cmyk:
            sollFarbraum = DeviceColorSpaces.Cmyk;
            break;

         default:
            sollFarbraum = DeviceColorSpaces.Keiner;
            break;
      }

      // Example: intended Cmyk, found Srgb | Cmyk | Gray leaves only Srgb as wrong.
      DeviceColorSpaces falsch = gefundeneFarbraeume & ~sollFarbraum;
      if (falsch == DeviceColorSpaces.Keiner)
      {
         return;
      }

      List<string> falscheFarbraeume = [];
      if (falsch.HasFlag(DeviceColorSpaces.Srgb))
      {
         falscheFarbraeume.Add(Strings.StringTable.fG());
      }

      if (falsch.HasFlag(DeviceColorSpaces.Cmyk))
      {
         falscheFarbraeume.Add(Strings.StringTable.Dx());
      }

      string sollName = input.IntendedColorSpace switch
      {
         IntendedColorSpace.DeviceRgb => Strings.StringTable.fG(),
         IntendedColorSpace.Cmyk => Strings.StringTable.Dx(),
         _ => Strings.StringTable.ff(),
      };

      // At most one warning for the whole document, without page or resource.
      issues.Add(new PreflightIssue(
         PreflightSeverity.Warning,
         Strings.StringTable.GU(),
         string.Format(CultureInfo.InvariantCulture, Strings.StringTable.Gu(), string.Join(Strings.StringTable.GV(), falscheFarbraeume), sollName)));
   }

   /// <summary>
   /// One Error per entry of NotEmbeddedFonts, without a page and with the font name as resource; a
   /// name listed twice yields two issues.
   /// </summary>
   private static void FoldiereNichtEingebetteteSchriften(PreflightInput input, List<PreflightIssue> issues)
   {
      foreach (string fehlend in input.NotEmbeddedFonts)
      {
         issues.Add(new PreflightIssue(
            PreflightSeverity.Error,
            Strings.StringTable.Gv(),
            string.Format(CultureInfo.InvariantCulture, Strings.StringTable.GW(), fehlend),
            null,
            fehlend));
      }
   }

   /// <summary>
   /// A single document-wide warning, driven only by the input flag.
   /// </summary>
   private static void FoldiereFormularfelder(PreflightInput input, List<PreflightIssue> issues)
   {
      if (!input.FormFieldsUseNonEmbeddedFont)
      {
         return;
      }

      issues.Add(new PreflightIssue(
         PreflightSeverity.Warning,
         Strings.StringTable.Gw(),
         Strings.StringTable.GX()));
   }

   /// <summary>
   /// Info only when a target colour space is set but no output intent is present.
   /// </summary>
   private static void FoldiereFehlendeAusgabeabsicht(PreflightInput input, List<PreflightIssue> issues)
   {
      if (input.IntendedColorSpace == IntendedColorSpace.None || input.OutputIntent is not null)
      {
         return;
      }

      issues.Add(new PreflightIssue(
         PreflightSeverity.Info,
         Strings.StringTable.Gx(),
         Strings.StringTable.GY()));
   }

   private static void FoldiereProfilKanaele(PreflightInput input, List<PreflightIssue> issues)
   {
      // Skips when there is no output intent, when ProfileChannelMismatch gives no value, or when
      // it is negative; any value of zero or more becomes an Error carrying that value.
      if (input.OutputIntent?.ProfileChannelMismatch() is not int kanalunterschied || kanalunterschied < 0)
      {
         return;
      }

      issues.Add(new PreflightIssue(
         PreflightSeverity.Error,
         Strings.StringTable.Gy(),
         string.Format(CultureInfo.InvariantCulture, Strings.StringTable.GZ(), input.OutputIntent.ConditionIdentifier, input.OutputIntent.IccComponents, kanalunterschied)));
   }

   /// <summary>
   /// Vergleicht eine CMYK-Ausgabeabsicht mit dem beabsichtigten Farbraum und, wo dieser nicht
   /// festgelegt ist, mit den Farbräumen der platzierten Mediendateien.
   /// </summary>
   private static void FoldiereAusgabeabsichtFarbraum(PreflightInput input, IReadOnlyList<PlacedImage> placedImages, List<PreflightIssue> issues)
   {
      OutputIntent? ausgabeabsicht = input.OutputIntent;
      // Only output intents whose condition is CMYK are compared here.
      if (ausgabeabsicht is null || !ausgabeabsicht.IsCmykCondition)
      {
         return;
      }

      // An RGB target against a CMYK output intent gives one warning and ends the check, so the
      // media comparison below is not reached.
      bool farbenKeinCmyk = input.IntendedColorSpace is IntendedColorSpace.DeviceRgb or IntendedColorSpace.RgbProject;
      if (farbenKeinCmyk)
      {
         string eigenerName = input.IntendedColorSpace == IntendedColorSpace.RgbProject ? Strings.StringTable.ff() : Strings.StringTable.fG();
         issues.Add(new PreflightIssue(
            PreflightSeverity.Warning,
            Strings.StringTable.Gz(),
            string.Format(CultureInfo.InvariantCulture, Strings.StringTable.gA(), ausgabeabsicht.ConditionIdentifier, eigenerName)));
         return;
      }

      // With a CMYK target nothing is added here; non-CMYK images are already warned about one by
      // one in FoldierePlatzierteBilder.
      if (input.IntendedColorSpace == IntendedColorSpace.Cmyk)
      {
         return;
      }

      // Remaining targets: distinct media names with a known non-CMYK colour space, sorted
      // ordinally so the message is stable; media without a colour-space entry are left out.
      List<string> abweichendeMedien = placedImages.Select(i => i.ResourceName).Distinct(StringComparer.Ordinal).Where(m => input.ImageColorSpaces.TryGetValue(m, out PreflightImageColorSpace farbraum) && farbraum != PreflightImageColorSpace.Cmyk).OrderBy(n => n, StringComparer.Ordinal).ToList();
      if (abweichendeMedien.Count == 0)
      {
         return;
      }

      issues.Add(new PreflightIssue(
         PreflightSeverity.Warning,
         Strings.StringTable.Gz(),
         string.Format(CultureInfo.InvariantCulture, Strings.StringTable.ga(), ausgabeabsicht.ConditionIdentifier, abweichendeMedien.Count, string.Join(Strings.StringTable.Bx(), abweichendeMedien))));
   }

   /// <summary>
   /// Without spot colorants no issue is added, even when ToolColorants is not empty.
   /// </summary>
   private static void FoldiereFarbkennung(PreflightInput input, List<PreflightIssue> issues)
   {
      if (input.SpotColorants.Count == 0)
      {
         return;
      }

      IReadOnlyList<string> werkzeugkanaele = input.ToolColorants;
      // Spot colorants not named among the tool colorants, compared ordinally and kept in input
      // order.
      List<string> verworfen = input.SpotColorants.Where(name => !werkzeugkanaele.Contains(name, StringComparer.Ordinal)).ToList();
      // When ToolColorants is empty every spot colorant lands in the first part, so the message
      // always has at least one part.
      List<string> verlorengegangenerOrginaleCmyk = [];
      if (verworfen.Count > 0)
      {
         // A count of exactly 1 selects the singular word, any other count the plural.
         verlorengegangenerOrginaleCmyk.Add(string.Format(CultureInfo.InvariantCulture, Strings.StringTable.gB(), verworfen.Count, verworfen.Count == 1 ? Strings.StringTable.gC() : Strings.StringTable.gb(), string.Join(Strings.StringTable.Bx(), verworfen)));
      }

      if (werkzeugkanaele.Count > 0)
      {
         // Lists every tool colorant, whether or not it also appears among the spot colorants.
         verlorengegangenerOrginaleCmyk.Add(string.Format(CultureInfo.InvariantCulture, Strings.StringTable.gc(), werkzeugkanaele.Count, werkzeugkanaele.Count == 1 ? Strings.StringTable.gd() : Strings.StringTable.gD(), string.Join(Strings.StringTable.Bx(), werkzeugkanaele)));
      }

      // One Info issue joins the one or two parts between a fixed prefix and suffix.
      issues.Add(new PreflightIssue(
         PreflightSeverity.Info,
         Strings.StringTable.gE(),
         Strings.StringTable.ge() + string.Join(Strings.StringTable.gF(), verlorengegangenerOrginaleCmyk) + Strings.StringTable.z()));
   }

   private static void FoldierePdfXPruefung(PreflightInput input, List<PreflightIssue> issues)
   {
      // Each registered check runs over every page before the next check starts, so its issues
      // stay grouped per check and in page order; the checks append to the list directly.
      foreach (IPdfPreflightPruefung pruefung in PdfPreflightPruefungen.Alle)
      {
         foreach (PreflightPage page in input.Pages)
         {
            pruefung.Pruefe(page.PageIndex, page.Canvas, issues);
         }
      }
   }

   /// <summary>
   /// Zählt alle Seitenplatzierungen über alle Seiten und die Zahl der verschiedenen
   /// platzierten Quellen.
   /// </summary>
   private static void FoldierePlatzierteSeiten(PreflightInput input, List<PreflightIssue> issues)
   {
      // Total placements over all pages; without any, no issue is added.
      int gesamt = input.Pages.Sum(p => p.PlacedPages.Count);
      if (gesamt == 0)
      {
         return;
      }

      // Only a total of exactly one selects the singular text.
      const int multi = 1;
      // Distinct sources by ordinal name: three placements from two files give a total of 3 and 2
      // sources.
      int nutzfrei = input.Pages.SelectMany(p => p.PlacedPages).Select(o => o.ResourceName).Distinct(StringComparer.Ordinal).Count();
      issues.Add(new PreflightIssue(
         PreflightSeverity.Info,
         Strings.StringTable.gf(),
         string.Format(CultureInfo.InvariantCulture, Strings.StringTable.gG(), gesamt, gesamt == multi ? Strings.StringTable.gH() : Strings.StringTable.gg(), nutzfrei)));
   }

   private static void FoldiereNichtHeruntergerechnet(PreflightInput input, List<PreflightIssue> issues)
   {
      // One warning per pair, without a page, with the first element as resource.
      foreach ((string mediendatei, string inhaltname) in input.NotDownsampled)
      {
         issues.Add(new PreflightIssue(
            PreflightSeverity.Warning,
            Strings.StringTable.gh(),
            string.Format(CultureInfo.InvariantCulture, Strings.StringTable.gI(), mediendatei, inhaltname),
            null,
            mediendatei));
      }
   }

   /// <summary>
   /// Meldet je Seite ohne Beschnittzugabe, ob ein sichtbares Bild oder eine gefüllte Fläche
   /// die Endformatkante erreicht. Alle Maße: PostScript-Punkt, y aufwärts.
   /// </summary>
   private static void FoldiereBeschnitt(PreflightInput input, List<PreflightIssue> issues)
   {
      // Points within 0.001 pt of a trim edge count as touching it, as do positions at or beyond
      // the edge.
      const double toleranz = 0.001;
      foreach (PreflightPage page in input.Pages)
      {
         // Pages that have bleed are skipped entirely.
         if (page.HasBleed)
         {
            continue;
         }

         // An image with positive width and height reaching any of the four trim edges is enough;
         // images are not held to the size thresholds used for filled areas.
         bool fehltt = page.VisibleImageAreas.Any(i => i.Width > 0 && i.Height > 0 && (i.X <= page.TrimLeft + toleranz || i.Y <= page.TrimBottom + toleranz || i.X + i.Width >= page.TrimRight - toleranz || i.Y + i.Height >= page.TrimTop - toleranz));
         // Filled areas are checked only when no image already reaches the edge, so the message
         // text shows whether an image or a filled area caused it.
         bool bedruecktEinhaltstouDurchOhne = !fehltt && page.FilledAreas.Any(l => ErreichtKante(l, page));
         if (!fehltt && !bedruecktEinhaltstouDurchOhne)
         {
            continue;
         }

         // At most one warning per page.
         issues.Add(new PreflightIssue(
            PreflightSeverity.Warning,
            Strings.StringTable.gi(),
            string.Format(CultureInfo.InvariantCulture, Strings.StringTable.gJ(), page.PageIndex + 1, fehltt ? Strings.StringTable.gK() : Strings.StringTable.gj()),
            page.PageIndex));
      }
   }

   /// <summary>
   /// Decides whether a filled area reaches the trim edge; empty areas and pages with a
   /// non-positive trim width or height never do.
   /// </summary>
   private static bool ErreichtKante(PreflightArea flaeche, PreflightPage seite)
   {
      const double toleranz = 0.001;
      if (flaeche.Width <= 0 || flaeche.Height <= 0)
      {
         return false;
      }

      double vollbreite = seite.TrimRight - seite.TrimLeft;
      double vollhoehe = seite.TrimTop - seite.TrimBottom;
      if (vollbreite <= 0 || vollhoehe <= 0)
      {
         return false;
      }

      // Left or right edge: needs a quarter of the trim height and a width of at least 3 pt; on a
      // 842 pt high page, a 5 × 300 pt area at the left edge qualifies.
      if ((flaeche.X <= seite.TrimLeft + toleranz || flaeche.X + flaeche.Width >= seite.TrimRight - toleranz) && flaeche.Height >= vollhoehe * Vollschwelle && flaeche.Width >= Kantenschwelle)
      {
         return true;
      }

      // Top or bottom edge: needs a quarter of the trim width and a height of at least 3 pt.
      return (flaeche.Y <= seite.TrimBottom + toleranz || flaeche.Y + flaeche.Height >= seite.TrimTop - toleranz) && flaeche.Width >= vollbreite * Vollschwelle && flaeche.Height >= Kantenschwelle;
   }
}
