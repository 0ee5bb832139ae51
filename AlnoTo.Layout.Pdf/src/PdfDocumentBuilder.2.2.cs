using System.IO.Compression;
using AlnoTo.Fonts;
using AlnoTo.Krypto;
using AlnoTo.Layout.Formel;
using AlnoTo.Layout.Vorlagen;
using AlnoTo.Pdf.Colors;
using AlnoTo.Pdf.Content;
using AlnoTo.Pdf.Objects;
using AlnoTo.Pdf.Pages;
using AlnoTo.Pdf.Security;
using AlnoTo.Pdf.Structure;
using AlnoTo.Text.Satz;

namespace AlnoTo.Layout.Pdf;

/// <summary>
/// Fluent builder for a PDF document composed of one or more pages and images.
/// </summary>
public sealed partial class PdfDocumentBuilder : ISprungziele
{
    /// <summary>Declares a native collection portfolio with the requested initial view.</summary>
    public PdfDocumentBuilder MakePortfolio(PortfolioView view = PortfolioView.Details)
    {
        _portfolioView = view;
        return this;
    }

    private static int NormalizeRotation(int rotation)
    {
        if (rotation % 90 != 0)
            throw new ArgumentException("Rotation muss ein Vielfaches von 90 sein.", nameof(rotation));
        // C# % keeps the sign of the dividend, so adding 360 before the second modulo maps
        // negative turns into 0..270. For example, -90 becomes 270 and 450 becomes 90.
        return ((rotation % 360) + 360) % 360;
    }

    /// <summary>
    /// Builds the document and returns its bytes WITHOUT surfacing a
    /// <see cref="FontReport"/>. Use <see cref="Build(out FontReport)"/> when
    /// the caller needs the font report; use <see cref="Preflight"/>/
    /// <see cref="Build(out FontReport, out PreflightReport)"/> when it needs
    /// preflight findings.
    ///
    /// Wasserzeichen-Politik: ist eine Lizenzpruefung gemeldet UND verlangt sie
    /// ein Wasserzeichen, werden die Seiten VOR dem Schreiben mit einem
    /// DIAGONALEN Wasserzeichen ueber die ganze Seite (bei Doppelseiten ueber
    /// beide Haelften) beschriftet; ist keine Pruefung gemeldet, bleibt die
    /// Ausgabe unveraendert.
    /// </summary>
    public byte[] Build() => Build(out _);

    /// <summary>Builds the document and reports the font fallback policy outcome.</summary>
    public byte[] Build(out FontReport report)
    {
        // A missing callback counts as "no watermark". The watermark is drawn into the canvases
        // before the font checks and BuildCore, so it is part of the written pages.
        if (s_wasserzeichenPruefung?.Invoke() ?? false)
            ApplyLicenseWatermarkToPages();

        // Zeichen ohne Glyphe unter Strict-Fallback-Policy brechen den Build
        // mit einer Liste der betroffenen Zeichen ab.
        var allResolutions = _pages.SelectMany(p => p.Canvas.FontResolutions).ToList();
        report = FontReport.From(allResolutions.Select(r => r.Resolution));
        // Only resolutions requested under Strict mode can abort the build. The returned report
        // still covers every mode.
        var strictReport = FontReport.From(allResolutions
            .Where(r => r.Mode == FallbackMode.Strict)
            .Select(r => r.Resolution));
        if (strictReport.HasUnresolved)
        {
            var zeichen = string.Join(", ",
                strictReport.Unresolved.Select(u => $"U+{u.Codepoint:X4} (x{u.Count})"));
            throw new ArgumentException(
                "Nicht abdeckbare Zeichen unter Strict-Fallback-Policy: " +
                zeichen);
        }

        return BuildCore();
    }

    /// <summary>
    /// Host callback that reports whether a licence watermark is required.
    /// Layout itself never checks licensing. Only the first non-<c>null</c>
    /// callback is kept; later registrations are ignored.
    /// </summary>
    public static void MeldeLizenzpruefung(Func<bool> wasserzeichenNoetig)
    {
        ArgumentNullException.ThrowIfNull(wasserzeichenNoetig);
        // The callback is stored only while the field is still null, so the first registration
        // wins even when several threads race.
        Interlocked.CompareExchange(ref s_wasserzeichenPruefung,
            wasserzeichenNoetig, null);
    }

    /// <summary>
    /// The host callback installed by MeldeLizenzpruefung, or
    /// null if none was installed.
    /// </summary>
    public static Func<bool>? Lizenzpruefung => Volatile.Read(ref s_wasserzeichenPruefung);

    /// <summary>
    /// Applies the single licence watermark to every page currently known to
    /// the builder. This does not check a licence by itself; the host knows
    /// whether the run is unlicensed.
    /// </summary>
    public void ApplyLicenseWatermarkToPages()
    {
        // Build may be called more than once on the same builder. Without this flag, each call
        // would stack another watermark onto the same canvases.
        if (_watermarked) return;
        _watermarked = true;
        // Single licence watermark path for every builder page: diagonal
        // "Wellavik.PDFTools · UNLIZENZIERT" across the whole page(s) in grey at
        // 16% opacity. Licence enforcement belongs to the host/module layer; the
        // builder only applies the watermark when the host reports one.
        foreach (var (size, isSpread, canvas, _, _, _) in _pages)
        {
            double pageWidth = isSpread ? size.WidthPoints * 2 : size.WidthPoints;
            double pageHeight = size.HeightPoints;
            // The font scales with the page width and never drops below 16 pt. For example, a 595
            // pt page gets about 42.5 pt, and a spread of twice that gets about 85 pt.
            double fontSize = Math.Max(16, pageWidth / 14d);
            const string text = "Wellavik.PDFTools · UNLIZENZIERT";
            // This assumes about half an em per character. At 42.5 pt, the 31-character text is
            // about 659 pt wide, and half of that is shifted left so the text centres on the
            // origin.
            double estimatedTextWidth = text.Length * fontSize * 0.5d;
            // Save and Restore keep the opacity, translation and rotation from leaking into
            // content drawn later on the canvas.
            canvas.Save();
            canvas.SetOpacity(0.16);
            // Translating before rotating makes the 35 degree turn pivot on the page centre rather
            // than the page corner.
            canvas.Translate(pageWidth / 2d, pageHeight / 2d);
            canvas.Rotate(35d);
            canvas.DrawText(
                text,
                -(estimatedTextWidth / 2d),
                -(fontSize / 2d),
                AlnoTo.Fonts.StandardFont.HelveticaBold,
                fontSize,
                new[] { 0.55, 0.55, 0.55 });
            canvas.Restore();
        }
    }

    /// <summary>As Build(out FontReport), additionally returning the preflight report.</summary>
    public byte[] Build(out FontReport fonts, out PreflightReport preflight)
    {
        // Preflight runs before Build, so on a first build its report describes the pages before
        // any licence watermark is stamped.
        preflight = Preflight();
        return Build(out fonts);
    }

    /// <summary>
    /// Runs preflight checks against the document without writing it.
    /// </summary>
    public PreflightReport Preflight()
    {
        var pages = new List<PreflightPage>(_pages.Count);
        foreach (var (size, isSpread, canvas, _, trimBleed, templateBleed) in _pages)
        {
            double pw = isSpread ? size.WidthPoints * 2 : size.WidthPoints;
            // The trim box sits inside both the template bleed and the page's own bleed. Its right
            // and top edges follow from the trim width and height.
            double left = templateBleed.Left + trimBleed.Left;
            double bottom = templateBleed.Bottom + trimBleed.Bottom;
            pages.Add(new PreflightPage(
                canvas.Index, !trimBleed.IsNone, left, bottom, left + pw,
                bottom + size.HeightPoints, canvas.PlacedImages, canvas.VisibleImageAreas,
                canvas.FilledAreas, canvas.PlacedPages, canvas));
        }

        var imageColorSpaces = CollectImageColorSpaces();
        // Separations come from die-line colorants on the pages plus the document die lines. They
        // are made distinct and sorted ordinally so the report order does not depend on page
        // order.
        var marksNeededSeparations = _pages.SelectMany(p => p.Canvas.UsedDieLineColorants)
            .Concat(DieLines.Select(s => s.DieLine.ColorantName))
            .Distinct(StringComparer.Ordinal)
            .OrderBy(n => n, StringComparer.Ordinal)
            .ToList();
        // Spot colorants from every used colour space are merged with the mark separations, so
        // this list always contains the mark list.
        var usedSeparations = _pages.SelectMany(p => p.Canvas.AllUsedColorSpaces)
            .SelectMany(space => space.SpotColorantNames)
            .Concat(marksNeededSeparations)
            .Distinct(StringComparer.Ordinal)
            .OrderBy(n => n, StringComparer.Ordinal)
            .ToList();
        var input = new PreflightInput(
            pages,
            imageColorSpaces,
            CollectNotEmbeddedFontNames(),
            MinimumImageDpi,
            MaximumImageDpi,
            IntendedColorSpace,
            OutputIntent,
            usedSeparations,
            marksNeededSeparations,
            _notDownsampled.ToList(),
            // Actual device-colour-space usage across all pages.
            _pages.Aggregate(DeviceColorSpaces.None, (used, p) => used | p.Canvas.UsedDeviceColorSpaces),
            _pages.SelectMany(p => p.Canvas.FormFields).Any()
                && FormFieldPhysicalFont.Kind == PhysicalFontKind.Standard);
        return PreflightReport.From(input);
    }

    /// <summary>
    /// Whether the page uses transparency: constant alpha or a placed PNG
    /// with an alpha channel.
    /// </summary>
    private bool PageUsesTransparency(PageCanvas canvas)
    {
        if (canvas.UsesConstantAlpha)
            return true;
        var placedNames = canvas.PlacedImages.Select(p => p.ResourceName)
            .ToHashSet(StringComparer.Ordinal);
        // Only images placed on this page are resolved. A source that fails to decode counts as
        // opaque rather than aborting the check.
        foreach (var entry in _imageRegistry.Images.Where(i => placedNames.Contains(i.ResourceName)))
        {
            try
            {
                if (entry.Resolve() is PngImage { ColorType: 4 or 6 })
                    return true; // PNG with alpha channel
            }
            catch (Exception ex) when (ex is InvalidDataException or NotSupportedException)
            {
                // broken/unresolvable source — ignore here
            }
        }
        return false;
    }

    /// <summary>Device colour-space name matching the component count of the output-intent ICC profile.</summary>
    private string? BlendingColorSpaceName() => OutputIntent?.IccComponents switch
    {
        1 => "DeviceGray",
        3 => "DeviceRGB",
        4 => "DeviceCMYK",
        _ => null,
    };

    /// <summary>
    /// Every registered image's effective Gray/RGB/CMYK space. A broken or
    /// unresolvable source simply lands in none of the buckets.
    /// </summary>
    private Dictionary<string, PreflightImageColorSpace> CollectImageColorSpaces()
    {
        var result = new Dictionary<string, PreflightImageColorSpace>(StringComparer.Ordinal);
        foreach (var entry in _imageRegistry.Images)
        {
            try
            {
                // If a resource name repeats, the later entry's classification replaces the
                // earlier one.
                result[entry.ResourceName] = ClassifyColorSpace(entry.Resolve());
            }
            catch (Exception ex) when (ex is InvalidDataException or NotSupportedException)
            {
                // broken/unresolvable source — ignore here
            }
        }
        return result;
    }

    private static PreflightImageColorSpace ClassifyColorSpace(IRasterImage image)
    {
        if (image is JpegImage jpeg)
            return jpeg.Components switch
            {
                1 => PreflightImageColorSpace.Gray,
                4 => PreflightImageColorSpace.Cmyk,
                _ => PreflightImageColorSpace.Rgb,
            };
        if (image is PngImage png)
            return png.ColorType is 0 or 4 ? PreflightImageColorSpace.Gray : PreflightImageColorSpace.Rgb;
        // Image types that are neither JPEG nor PNG, and JPEGs with an unlisted component count,
        // default to RGB.
        return PreflightImageColorSpace.Rgb;
    }

    /// <summary>
    /// Distinct non-embedded standard-font names, in first-use order: fonts
    /// used on the pages, non-embedded PdfFonts, the interactive-form-control
    /// field font, and the printer-marks page-information font.
    /// </summary>
    private List<string> CollectNotEmbeddedFontNames()
    {
        var names = new List<string>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        void Collect(StandardFont font)
        {
            string name = Standard14Fonts.BaseFontName(font);
            // The seen set drops repeats while the list keeps first-use order.
            if (seen.Add(name))
                names.Add(name);
        }
        foreach (var (_, _, canvas, _, _, _) in _pages)
        {
            foreach (var font in canvas.UsedFonts.Values)
                Collect(font);
            foreach (var pdfFont in canvas.UsedPdfFonts.Where(f => !f.IsEmbedded))
                Collect(pdfFont.StandardFontValue);
            if (canvas.FormFields.Count > 0
                && FormFieldPhysicalFont.Kind == PhysicalFontKind.Standard)
                Collect(FormFieldPhysicalFont.StandardFont);
        }
        // Page-information marks add Helvetica once for the whole document, whatever the page
        // count.
        if (PrinterMarks is { PageInformation: true })
            Collect(AlnoTo.Fonts.StandardFont.Helvetica);
        return names;
    }
}
