/*
 * Builds a read-only print preflight report from a PreflightInput snapshot. From flattens every
 * page's image placements, then runs a fixed sequence of check methods that each append
 * PreflightIssue records (severity, code, invariant-culture German message, optional page and
 * resource) to one shared list. The list and the image list are then wrapped in the report. The
 * call order in From is the order of Issues and therefore of the detail lines in Summary. Only
 * Error findings make IsPrintReady false. The bleed checks compare content rectangles against the
 * trim box using the three tolerance constants.
 */
using System.Globalization;
using System.Text;
using AlnoTo.Pdf.Content;
using AlnoTo.Pdf.Pages;

namespace AlnoTo.Layout.Pdf;

/// <summary>
/// Druck-Preflight-Bericht eines fertig aufgebauten Dokuments — so faengt man Probleme VOR dem
/// Versand an die Druckerei ab, statt sie am Rip feststellen. Der Bericht ist rein diagnostisch:
/// er aendert das Dokument nicht.
/// <para>
/// Vergleichsgrundlage ist <see cref="PreflightInput"/> — ein Schnappschuss der relevanten
/// Zustaende — und auf dieser Grundlage laufen die Pruefschritte in <see cref="From"/>.
/// </para>
/// </summary>
public sealed class PreflightReport
{
    /// <summary>
    /// A filled area only counts as bleeding if it spans at least this fraction of the page along
    /// the edge it touches; e.g. on a trim box 842 high, an area at the left edge needs a height of
    /// at least 210.5.
    /// </summary>
    private const double MinimumEdgeSpanFraction = 0.25;
    /// <summary>
    /// Minimum depth perpendicular to the touched edge, so thin strokes or hairlines lying on the
    /// trim edge are not reported as missing bleed.
    /// </summary>
    private const double MinimumAreaDepthPoints = 3d;
    /// <summary>
    /// Slack for floating-point coordinates when deciding whether content reaches a trim edge, in
    /// the same units as the area and trim values.
    /// </summary>
    private const double EdgeTolerance = 0.001;

    /// <summary>
    /// Only From creates instances; the lists are stored as passed and the report never changes
    /// afterwards.
    /// </summary>
    private PreflightReport(
        IReadOnlyList<PreflightIssue> issues,
        IReadOnlyList<PlacedImage> images)
    {
        Issues = issues;
        Images = images;
    }

    /// <summary>Alle Befunde in der Reihenfolge der Pruefschritte.</summary>
    public IReadOnlyList<PreflightIssue> Issues { get; }

    /// <summary>
    /// Alle effektiv gesetzten Bildplatzierungen mit ihrer Aufloesung — u. a. fuer
    /// Qualitaetskontrollen oder eine Protokolldatei an die Druckerei.
    /// </summary>
    public IReadOnlyList<PlacedImage> Images { get; }

    /// <summary>True, wenn mindestens ein Befund als Fehler markiert ist.</summary>
    public bool HasErrors => Issues.Any(i => i.Severity == PreflightSeverity.Error);

    /// <summary>True, wenn mindestens ein Befund als Warnung markiert ist.</summary>
    public bool HasWarnings => Issues.Any(i => i.Severity == PreflightSeverity.Warning);

    /// <summary>
    /// True, wenn keine Fehler vorliegen.
    /// </summary>
    public bool IsPrintReady => !HasErrors;

    /// <summary>
    /// Zusammenfassung mit einer Detailzeile je Befund — geeignet fuer Konsole, Protokoll oder
    /// eine Rueckmeldung an die Produktion.
    /// </summary>
    public string Summary
    {
        // The text is rebuilt on every access, and the error, warning and info counts are
        // recounted from Issues each time.
        get
        {
            var sb = new StringBuilder();
            // The format provider makes numbers render the same regardless of the current thread
            // culture.
            sb.Append(CultureInfo.InvariantCulture,
                $"Preflight: {Images.Count} Bildplatzierung(en), {Issues.Count} Befund(e)");
            sb.Append(CultureInfo.InvariantCulture,
                $" — {Issues.Count(i => i.Severity == PreflightSeverity.Error)} Fehler, ");
            sb.Append(CultureInfo.InvariantCulture,
                $"{Issues.Count(i => i.Severity == PreflightSeverity.Warning)} Warnung(en), ");
            sb.Append(CultureInfo.InvariantCulture,
                $"{Issues.Count(i => i.Severity == PreflightSeverity.Info)} Hinweis(e).");
            // Lines are separated by '\n' on every platform rather than by the environment's
            // newline.
            sb.Append('\n');
            sb.Append(IsPrintReady
                ? "Druckfreigabe: ja (keine Fehler)."
                : "Druckfreigabe: nein (Fehler vorhanden).");

            foreach (PreflightIssue issue in Issues)
            {
                // Info and any other severity value fall through to HINWEIS.
                string severity = issue.Severity switch
                {
                    PreflightSeverity.Warning => "WARNUNG",
                    PreflightSeverity.Error => "FEHLER",
                    _ => "HINWEIS",
                };
                sb.Append('\n');
                sb.Append(CultureInfo.InvariantCulture, $"[{severity}] {issue.Code}: {issue.Message}");
            }

            return sb.ToString();
        }
    }

    /// <summary>
    /// Baut den Bericht aus einem Schnappschuss.
    /// </summary>
    public static PreflightReport From(PreflightInput input)
    {
        // This single list is passed to every check, which appends to it, so findings keep the
        // call order below.
        List<PreflightIssue> issues = [];

        // Placements are flattened page by page; the same resource placed several times yields
        // several entries, each with its own effective resolution.
        List<PlacedImage> images = input.Pages.SelectMany(p => p.Images).ToList();

        // Image checks run first, so their per-placement findings lead Issues and Summary.
        AddImageIssues(input, images, issues);
        AddDeviceColorIssue(input, issues);
        AddFontIssues(input, issues);
        AddOutputIntentIssue(input, issues);
        AddOutputIntentProfileIssue(input, issues);
        AddOutputIntentMismatchIssue(input, images, issues);
        AddSpotColorIssue(input, issues);
        AddPlacedPageIssue(input, issues);
        // Registered extension checks write straight into the shared list, so their findings land
        // between the placed-page note and the downsampling warnings.
        AddErweiterungsIssues(input, issues);
        AddNotDownsampledIssues(input, issues);
        AddBleedIssues(input, issues);
        AddFormFieldFontIssue(input, issues);

        return new PreflightReport(issues, images);
    }

    private static void AddImageIssues(
        PreflightInput input, IReadOnlyList<PlacedImage> images, List<PreflightIssue> issues)
    {
        // Each placement is judged separately, so one resource placed at different sizes can
        // produce several resolution findings.
        foreach (PlacedImage image in images)
        {
            // The value is rounded half away from zero before the comparisons, so 299.5 dpi
            // becomes 300 and passes a 300 dpi minimum. The check against zero below uses the
            // unrounded value.
            double effectiveDpi = Math.Round(image.EffectiveDpi, MidpointRounding.AwayFromZero);
            // Placements with no positive effective resolution are skipped without any finding.
            if (image.EffectiveDpi <= 0)
            {
                continue;
            }

            // Too low is an Error, too high only a Warning; the else-if means one placement gets
            // at most one of the two.
            if (effectiveDpi < input.MinimumImageDpi)
            {
                issues.Add(new PreflightIssue(
                    PreflightSeverity.Error,
                    "IMAGE_LOW_DPI",
                    string.Format(CultureInfo.InvariantCulture,
                        "Bild '{0}' auf Seite {1} hat nur {2:F0} dpi (Mindestwert {3:F0} dpi) — im Druck unscharf.",
                        image.ResourceName,
                        image.PageIndex + 1,
                        effectiveDpi,
                        input.MinimumImageDpi),
                    image.PageIndex,
                    image.ResourceName));
            }
            else if (effectiveDpi > input.MaximumImageDpi)
            {
                // The factor is rounded dpi over the maximum; e.g. 1200 dpi against a 600 dpi
                // maximum prints "Faktor 2.0".
                issues.Add(new PreflightIssue(
                    PreflightSeverity.Warning,
                    "IMAGE_HIGH_DPI",
                    string.Format(CultureInfo.InvariantCulture,
                        "Bild '{0}' auf Seite {1} hat {2:F0} dpi (Hoechstwert {3:F0} dpi, Faktor {4:F1}) — unnoetig gross; herunterrechnen verkleinert das PDF ohne sichtbaren Verlust.",
                        image.ResourceName,
                        image.PageIndex + 1,
                        effectiveDpi,
                        input.MaximumImageDpi,
                        effectiveDpi / input.MaximumImageDpi),
                    image.PageIndex,
                    image.ResourceName));
            }
        }

        // The image colour-space check below only applies to jobs declared as CMYK.
        if (input.IntendedColorSpace != IntendedColorSpace.Cmyk)
        {
            return;
        }

        // Ordinal set of names already seen, so each resource is reported once, with the page of
        // its first placement.
        HashSet<string> reported = new(StringComparer.Ordinal);
        foreach (PlacedImage image in images)
        {
            // Add returns false for a name already in the set, which skips repeated placements of
            // the same resource.
            if (!reported.Add(image.ResourceName))
            {
                continue;
            }

            // Images without an entry in ImageColorSpaces are skipped, as are CMYK images.
            if (!input.ImageColorSpaces.TryGetValue(image.ResourceName, out PreflightImageColorSpace color)
                || color == PreflightImageColorSpace.Cmyk)
            {
                continue;
            }

            // Gray is named Graustufen; every other non-CMYK value is reported as RGB.
            string colorName = color == PreflightImageColorSpace.Gray ? "Graustufen" : "RGB";
            issues.Add(new PreflightIssue(
                PreflightSeverity.Warning,
                "IMAGE_RGB_IN_CMYK_JOB",
                string.Format(CultureInfo.InvariantCulture,
                    "Bild '{0}' auf Seite {1} liegt in {2} vor, das Dokument ist aber als CMYK-Auftrag erklaert — die Druckerei muss dann selbst konvertieren (Farbabweichung moeglich).",
                    image.ResourceName,
                    image.PageIndex + 1,
                    colorName),
                image.PageIndex,
                image.ResourceName));
        }
    }

    private static void AddDeviceColorIssue(PreflightInput input, List<PreflightIssue> issues)
    {
        // Without a declared target space there is nothing to compare device colours against.
        if (input.IntendedColorSpace == IntendedColorSpace.Unspecified)
        {
            return;
        }

        // Graustufen-Geraetefarben bleiben zulaessig.
        DeviceColorSpaces effective = input.DeviceColorSpaces
            & ~DeviceColorSpaces.Gray;
        // A Gray target allows no device space besides gray, which was already masked out above.
        DeviceColorSpaces allowed = input.IntendedColorSpace switch
        {
            IntendedColorSpace.Rgb => DeviceColorSpaces.Rgb,
            IntendedColorSpace.Cmyk => DeviceColorSpaces.Cmyk,
            _ => DeviceColorSpaces.None,
        };

        // Example: flags Rgb|Cmyk|Gray in a CMYK job leave effective Rgb|Cmyk, and removing
        // allowed Cmyk leaves Rgb, so the message names "RGB".
        DeviceColorSpaces offending = effective & ~allowed;
        if (offending == DeviceColorSpaces.None)
        {
            return;
        }

        List<string> names = [];
        if (offending.HasFlag(DeviceColorSpaces.Rgb))
        {
            names.Add("RGB");
        }

        if (offending.HasFlag(DeviceColorSpaces.Cmyk))
        {
            names.Add("CMYK");
        }

        // Unspecified has already returned, so the fallback branch here only covers the Gray
        // target.
        string target = input.IntendedColorSpace switch
        {
            IntendedColorSpace.Rgb => "RGB",
            IntendedColorSpace.Cmyk => "CMYK",
            _ => "Graustufen",
        };
        // This one code is used for every combination of offending and target space, with no page
        // or resource attached.
        issues.Add(new PreflightIssue(
            PreflightSeverity.Warning,
            "VECTOR_RGB_IN_CMYK_JOB",
            string.Format(CultureInfo.InvariantCulture,
                "Vektorflaechen oder Text setzen {0} als Geraetefarbe, das Dokument ist aber als {1}-Auftrag erklaert — die Druckerei muss dann selbst konvertieren (Farbabweichung moeglich). Graustufen bleiben zulaessig.",
                string.Join(" und ", names),
                target), PageIndex: null, ResourceName: null));
    }

    private static void AddFontIssues(PreflightInput input, List<PreflightIssue> issues)
    {
        // One Error per listed name; a name listed twice yields two findings.
        foreach (string name in input.NotEmbeddedFonts)
        {
            issues.Add(new PreflightIssue(
                PreflightSeverity.Error,
                "FONT_NOT_EMBEDDED",
                string.Format(CultureInfo.InvariantCulture,
                    "Die benutzte Schrift '{0}' ist nicht eingebettet (Standard-14) — Druckereien verlangen die Einbettung, sonst ersetzt der RIP sie durch eine andere Schrift.",
                    name),
                ResourceName: name, PageIndex: null));
        }
    }

    private static void AddFormFieldFontIssue(PreflightInput input, List<PreflightIssue> issues)
    {
        // Only a flag from the input is checked, so the finding names no page or field.
        if (!input.FormFieldsUseNonEmbeddedFont)
        {
            return;
        }

        issues.Add(new PreflightIssue(
            PreflightSeverity.Warning,
            "FORM_FIELD_FONT_NOT_EMBEDDED",
            "Ein Formularfeld nutzt die nicht eingebettete Standard-Schrift (Helvetica). Moderne "
            + "Betrachter (u. a. Adobe Reader 2023+) liefern diese Schrift nicht mehr mit und "
            + "koennen das aus /DA neu berechnete Feld-Aussehen dann nicht zeichnen — ein "
            + "vorbefuellter Wert erscheint leer oder falsch. Feldschrift ueber FormFieldFont "
            + "einbetten (builder.EmbedFont(...)) oder das Feld fuer feste Werte flach machen "
            + "(PdfFlattener.Flatten).", PageIndex: null, ResourceName: null));
    }

    private static void AddOutputIntentIssue(PreflightInput input, List<PreflightIssue> issues)
    {
        // The note appears only when a target space is declared and no output intent exists.
        if (input.IntendedColorSpace == IntendedColorSpace.Unspecified || input.OutputIntent is not null)
        {
            return;
        }

        issues.Add(new PreflightIssue(
            PreflightSeverity.Info,
            "NO_OUTPUT_INTENT",
            "Das Dokument hat kein /OutputIntent — die Druckbedingung (gestrichenes/ungestrichenes Papier) ist damit unbestimmt und muss mit der Druckerei abgesprochen werden.", PageIndex: null, ResourceName: null));
    }

    private static void AddOutputIntentProfileIssue(PreflightInput input, List<PreflightIssue> issues)
    {
        // The check goes on only when an output intent exists and the call yields a non-negative
        // number, which the message reports as the profile's channel count next to the declared
        // IccComponents.
        if (input.OutputIntent?.ProfileChannelMismatch() is not int channels || channels < 0)
        {
            return;
        }

        issues.Add(new PreflightIssue(
            PreflightSeverity.Error,
            "OUTPUT_INTENT_PROFILE_MISMATCH",
            string.Format(CultureInfo.InvariantCulture,
                "Die Druckbedingung '{0}' gibt {1} Farbkanaele an, das eingebettete ICC-Profil beschreibt aber {2}. Auf dieser Zahl stehen die Farbraum-Pruefungen; nimm OutputIntent.FromProfile, dann wird sie aus dem Profil gelesen statt behauptet.",
                input.OutputIntent.ConditionIdentifier,
                input.OutputIntent.IccComponents,
                channels), PageIndex: null, ResourceName: null));
    }

    private static void AddOutputIntentMismatchIssue(
        PreflightInput input, IReadOnlyList<PlacedImage> images, List<PreflightIssue> issues)
    {
        // Only output intents flagged as a CMYK condition are examined here.
        if (input.OutputIntent is not { IsCmykCondition: true })
        {
            return;
        }

        // A CMYK condition in an RGB or Gray job contradicts the declaration; one warning is added
        // and the image scan below is skipped.
        if (input.IntendedColorSpace is IntendedColorSpace.Rgb or IntendedColorSpace.Gray)
        {
            issues.Add(new PreflightIssue(
                PreflightSeverity.Warning,
                "OUTPUT_INTENT_MISMATCH",
                string.Format(CultureInfo.InvariantCulture,
                    "Das Dokument deklariert die CMYK-Druckbedingung '{0}', ist aber als {1}-Auftrag erklaert (IntendedColorSpace). Ein /OutputIntent konvertiert nichts — er sagt nur, wie die Farbzahlen zu lesen sind; hier widerspricht die Auszeichnung der Absicht.",
                    input.OutputIntent.ConditionIdentifier,
                    input.IntendedColorSpace == IntendedColorSpace.Gray ? "Graustufen" : "RGB"), PageIndex: null, ResourceName: null));
            return;
        }

        // CMYK jobs are skipped because AddImageIssues already reports each non-CMYK image for
        // them.
        if (input.IntendedColorSpace == IntendedColorSpace.Cmyk)
        {
            return;
        }

        // For the remaining target values, image names are de-duplicated and filtered to those
        // known as non-CMYK. They are sorted ordinally so the message text is stable regardless of
        // placement order.
        List<string> names = images
            .Select(static i => i.ResourceName)
            .Distinct(StringComparer.Ordinal)
            .Where(name => input.ImageColorSpaces.TryGetValue(name, out PreflightImageColorSpace c)
                && c != PreflightImageColorSpace.Cmyk)
            .OrderBy(static n => n, StringComparer.Ordinal)
            .ToList();
        if (names.Count == 0)
        {
            return;
        }

        issues.Add(new PreflightIssue(
            PreflightSeverity.Warning,
            "OUTPUT_INTENT_MISMATCH",
            string.Format(CultureInfo.InvariantCulture,
                "Das Dokument deklariert die CMYK-Druckbedingung '{0}', enthaelt aber {1} Bild(er) in RGB/Graustufen: {2}. Ein /OutputIntent konvertiert nichts — die Druckerei muss selbst trennen (Farbabweichung moeglich).",
                input.OutputIntent.ConditionIdentifier,
                names.Count,
                string.Join(", ", names)), PageIndex: null, ResourceName: null));
    }

    private static void AddSpotColorIssue(PreflightInput input, List<PreflightIssue> issues)
    {
        // Without spot colorants no note is produced, even if tool colorants are listed.
        if (input.SpotColorants.Count == 0)
        {
            return;
        }

        IReadOnlyList<string> toolColorants = input.ToolColorants;
        // Tool colorants are removed ordinally, so only genuine spot colours are counted as extra
        // printing plates.
        List<string> realSpots = input.SpotColorants
            .Where(name => !toolColorants.Contains(name, StringComparer.Ordinal))
            .ToList();

        // Holds up to two clauses, joined by "; " into a single sentence below.
        List<string> parts = [];
        if (realSpots.Count > 0)
        {
            parts.Add(string.Format(CultureInfo.InvariantCulture,
                "{0} {1} ({2}) — jede davon braucht in der Druckerei eine eigene Druckplatte (zusaetzlich zu den Prozessfarben)",
                realSpots.Count,
                realSpots.Count == 1 ? "Sonderfarbe" : "Sonderfarben",
                string.Join(", ", realSpots)));
        }

        if (toolColorants.Count > 0)
        {
            parts.Add(string.Format(CultureInfo.InvariantCulture,
                "{0} {1} ({2}) — KEINE Druckplatte, sondern ein Werkzeugpfad (Perforation/Stanze/Rillung); dass die Weiterverarbeitung das so auslegt, steht NICHT in der Datei und muss mit der Druckerei abgesprochen sein, sonst wird die Linie gedruckt",
                toolColorants.Count,
                toolColorants.Count == 1 ? "Werkzeugfarbe" : "Werkzeugfarben",
                string.Join(", ", toolColorants)));
        }

        // Example: spots [Gold, Cut] with tools [Cut] give one Info finding with a "1 Sonderfarbe
        // (Gold)" clause and a "1 Werkzeugfarbe (Cut)" clause.
        issues.Add(new PreflightIssue(
            PreflightSeverity.Info,
            "SPOT_COLORS_USED",
            "Das Dokument verwendet " + string.Join("; ", parts) + ".", PageIndex: null, ResourceName: null));
    }

    // Erweiterungspunkt: jede registrierte Zusatzpruefung laeuft ueber jede Seite.
    private static void AddErweiterungsIssues(PreflightInput input, List<PreflightIssue> issues)
    {
        // Each registered check is called once per page with the page index and canvas, in
        // registry order, and appends its own findings.
        foreach (IPdfPreflightPruefung pruefung in PdfPreflightPruefungen.Alle)
        {
            foreach (PreflightPage page in input.Pages)
            {
                pruefung.Pruefe(page.PageIndex, page.Canvas, issues);
            }
        }
    }

    private static void AddPlacedPageIssue(PreflightInput input, List<PreflightIssue> issues)
    {
        // Total placements of foreign pages over the whole document; zero means no note at all.
        int placements = input.Pages.Sum(static page => page.PlacedPages.Count);
        if (placements == 0)
        {
            return;
        }

        // Distinct resource names, compared ordinally; e.g. one foreign page placed three times
        // gives "3 Platzierungen ... (1 verschiedene)".
        int distinct = input.Pages
            .SelectMany(static page => page.PlacedPages)
            .Select(static placed => placed.ResourceName)
            .Distinct(StringComparer.Ordinal)
            .Count();
        issues.Add(new PreflightIssue(
            PreflightSeverity.Info,
            "PLACED_PAGE_NOT_INSPECTED",
            string.Format(CultureInfo.InvariantCulture,
                "Das Dokument enthaelt {0} {1} fremder PDF-Seiten ({2} verschiedene) — deren Inhalt wurde NICHT geprueft. Eine platzierte Fremdseite bringt ihre eigenen Schriften, Bilder und Farbraeume mit; Aufloesung, Farbraum und Schrift-Einbettung darin sind diesem Bericht unbekannt. Pruefen Sie die Quelldateien separat.",
                placements,
                placements == 1 ? "Platzierung" : "Platzierungen",
                distinct), PageIndex: null, ResourceName: null));
    }

    private static void AddNotDownsampledIssues(PreflightInput input, List<PreflightIssue> issues)
    {
        // Each entry is deconstructed into resource name and reason, giving one warning per entry
        // without a page index.
        foreach ((string name, string reason) in input.NotDownsampled)
        {
            issues.Add(new PreflightIssue(
                PreflightSeverity.Warning,
                "IMAGE_NOT_DOWNSAMPLED",
                string.Format(CultureInfo.InvariantCulture,
                    "Bild '{0}' liegt ueber der angeforderten Zielaufloesung, konnte aber nicht heruntergerechnet werden: {1}",
                    name,
                    reason),
                ResourceName: name, PageIndex: null));
        }
    }

    private static void AddBleedIssues(PreflightInput input, List<PreflightIssue> issues)
    {
        // Bildinhalt reicht genau bis zur Endformat-Kante UND es ist kein Anschnitt gesetzt:
        // beim Beschneiden kann dann ein weisser Haarstrich ueber die Seite entstehen.
        foreach (PreflightPage page in input.Pages)
        {
            // A page that already has bleed is never reported, whatever its content.
            if (page.HasBleed)
            {
                continue;
            }

            // Images need only a positive size and a side within tolerance of, or beyond, any trim
            // edge; unlike filled areas there is no minimum span or depth.
            bool imageEdge = page.VisibleImageAreas.Any(area =>
                area.Width > 0 && area.Height > 0
                && (area.X <= page.TrimLeft + EdgeTolerance
                    || area.Y <= page.TrimBottom + EdgeTolerance
                    || area.X + area.Width >= page.TrimRight - EdgeTolerance
                    || area.Y + area.Height >= page.TrimTop - EdgeTolerance));

            // Gefuellte Flaechen an der Kante werden nur geprueft, wenn nicht schon Bildinhalt
            // an der Kante liegt.
            bool filledEdge = !imageEdge && page.FilledAreas.Any(area => IsBleedingArea(area, page));

            // At most one NO_BLEED finding per page, worded for image content when that matched.
            if (imageEdge || filledEdge)
            {
                issues.Add(new PreflightIssue(
                    PreflightSeverity.Warning,
                    "NO_BLEED",
                    string.Format(CultureInfo.InvariantCulture,
                        "Auf Seite {0} reicht {1} bis an die Endformat-Kante, es ist aber kein Anschnitt gesetzt — beim Beschneiden koennen weisse Blitzer entstehen (Anschnitt ueber {2}.DefaultBleed setzen).",
                        page.PageIndex + 1,
                        imageEdge ? "Bildinhalt" : "eine gefuellte Flaeche",
                        nameof(PdfDocumentBuilder)),
                    page.PageIndex, ResourceName: null));
            }
        }
    }

    private static bool IsBleedingArea(PreflightArea area, PreflightPage page)
    {
        // Empty or negative-size areas never count as bleeding.
        if (area.Width <= 0 || area.Height <= 0)
        {
            return false;
        }

        double pageWidth = page.TrimRight - page.TrimLeft;
        double pageHeight = page.TrimTop - page.TrimBottom;
        // A degenerate trim box gives no usable span threshold, so nothing is reported for it.
        if (pageWidth <= 0 || pageHeight <= 0)
        {
            return false;
        }

        // Example with trim 0..595 by 0..842: an area at X=0, Y=100, 10 wide and 300 high touches
        // the left edge, spans 300 ≥ 210.5 and is 10 ≥ 3 deep, so it counts; a 2-wide strip would
        // not.
        bool leftOrRightEdge = (area.X <= page.TrimLeft + EdgeTolerance
            || area.X + area.Width >= page.TrimRight - EdgeTolerance)
            && area.Height >= pageHeight * MinimumEdgeSpanFraction
            && area.Width >= MinimumAreaDepthPoints;
        // Same rule for the bottom and top edges: on that trim box the area must span at least
        // 148.75 in width and be at least 3 high.
        bool bottomOrTopEdge = (area.Y <= page.TrimBottom + EdgeTolerance
            || area.Y + area.Height >= page.TrimTop - EdgeTolerance)
            && area.Width >= pageWidth * MinimumEdgeSpanFraction
            && area.Height >= MinimumAreaDepthPoints;
        return leftOrRightEdge || bottomOrTopEdge;
    }
}
