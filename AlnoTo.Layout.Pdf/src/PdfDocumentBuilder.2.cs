/*
 * Assembles the document-level settings of a multi-page PDF builder and then produces its bytes.
 * Fluent setters record portfolio view, document part ranges and file attachments in instance
 * collections. Build optionally stamps a watermark, checks font resolutions gathered from every
 * page canvas, and then delegates output. Preflight gathers page geometry, image colour spaces,
 * colorants and used fonts from the same page list into a report. Helper methods classify images
 * and fonts for these reports.
 */
using System.IO;
using AlnoTo.Fonts;
using AlnoTo.Layout;
using AlnoTo.Pdf.Content;
using AlnoTo.Pdf.Pages;
using AlnoTo.Pdf.Objects;

namespace AlnoTo.Layout.Pdf;

/// <summary>
/// Baut ein mehrseitiges PDF-Dokument aus <see cref="PageCanvas"/>-Seiten.
/// </summary>
public sealed partial class PdfDocumentBuilder : ISprungziele
{
    /// <summary>Kennzeichen setzen: waehle die sichtbare Anlagen-Ansicht des Portfolios.</summary>
    public PdfDocumentBuilder MakePortfolio(
        PortfolioView view = PortfolioView.Details
    )
    {
        // Only stores the view and returns the builder for chaining, so repeated calls keep the
        // last value.
        xg = view;
        return this;
    }

    /// <summary>
    /// Records an inclusive page range with optional metadata, rejecting negative starts, reversed
    /// ranges and ranges that overlap any part recorded earlier.
    /// </summary>
    public PdfDocumentBuilder AddDocumentPart(int startPageIndex, int endPageIndex,
        IReadOnlyDictionary<string,string>? metadata = null)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(startPageIndex);
        if (endPageIndex < startPageIndex)
        {
            throw new ArgumentOutOfRangeException(nameof(endPageIndex),
                $"Endseite {endPageIndex} liegt vor Startseite {startPageIndex}.");
        }
        foreach ((int anfang2,int ende2, IReadOnlyList<(string,string)> _) in xf)
        {
            // Inclusive interval test: [3,5] against an existing [5,8] gives 3 <= 8 and 5 <= 5, so
            // it overlaps, while [3,4] passes because 5 <= 4 fails.
            if (startPageIndex <= ende2 && anfang2 <= endPageIndex)
            {
                throw new ArgumentException(
                    $"Teile-Bereich [{startPageIndex}, {endPageIndex}] ueberlappt mit bereits vorhandenem [{anfang2}, {ende2}].",
                    nameof(startPageIndex));
            }
        }
        // Copies the dictionary into a list of pairs at call time, so later changes to the
        // caller's dictionary are not seen; a null argument stores an empty list.
        IReadOnlyList<(string,string)> gemerkt = metadata == null
            ? Array.Empty<(string,string)>()
            : metadata.Select(paar => (paar.Key, paar.Value)).ToList();
        xf.Add((startPageIndex,endPageIndex, gemerkt));
        return this;
    }

    public PdfDocumentBuilder AddDocumentPart(int startPageIndex, int endPageIndex,
        PdfVtPartMetadata metadata)
    {
        ArgumentNullException.ThrowIfNull(metadata);
        // Converts the typed metadata to a dictionary and reuses the overlap and range checks of
        // the other overload.
        return AddDocumentPart(startPageIndex, endPageIndex, metadata.ToDictionary());
    }

    /// <summary>Anlage an das ganze Dokument hängen.</summary>
    public PdfDocumentBuilder AttachFile(
        string name, ReadOnlyMemory<byte> content, string? description = null,
        string? mimeType = null, DateTimeOffset? modified = null)
    {
        if (string.IsNullOrEmpty(name))
            throw new ArgumentException("Anlagename darf nicht leer sein.", nameof(name));
        // Names must be unique across all attachments, including associated files added through
        // MehrAnlage, because both paths search the same collection.
        if (xc.Any(a => a.Item1 == name))
            throw new ArgumentException($"Anlage „{name}“ ist bereits vorhanden.", nameof(name));
        // The trailing null relationship marks a plain attachment, unlike the relationship string
        // MehrAnlage stores.
        xc.Add((name, content, description, mimeType, modified, null));
        return this;
    }

    /// <summary>
    /// Dem gesamten Dokument zugeordnete Anlage.
    /// <paramref name="relationship"/> setzt den <c>AFRelationship</c>-Schlüssel (ISO 19005-3).
    /// </summary>
    public PdfDocumentBuilder AttachAssociatedFile(
        string name, ReadOnlyMemory<byte> content,
        AssociatedFileRelationship relationship, string? mimeType = null,
        string? description = null, DateTimeOffset? modified = null)
    {
        MehrAnlage(name, content, relationship, mimeType, description, modified);
        // The name is remembered separately as a document-level association after validation
        // succeeded, so a rejected name is never recorded here.
        xd.Add(name);
        return this;
    }

    /// <summary>
    /// Wie <see cref="AttachAssociatedFile"/>, aber die Anlage wird der Seite
    /// <paramref name="pageIndex"/> zugeordnet.
    /// </summary>
    public PdfDocumentBuilder AttachAssociatedFileToPage(
        int pageIndex, string name, ReadOnlyMemory<byte> content,
        AssociatedFileRelationship relationship, string? mimeType = null,
        string? description = null, DateTimeOffset? modified = null)
    {
        // Only the lower bound is checked; a page index beyond the existing pages is not rejected
        // here.
        ArgumentOutOfRangeException.ThrowIfNegative(pageIndex);
        MehrAnlage(name, content, relationship, mimeType, description, modified);
        xe.Add((pageIndex, name));
        return this;
    }

    /// <summary>
    /// Validates the name the same way AttachFile does and stores the attachment with its
    /// relationship text, so callers add to their own association list only after this returns.
    /// </summary>
    private void MehrAnlage(string name, ReadOnlyMemory<byte> content,
        AssociatedFileRelationship relationship, string? mimeType, string? description,
        DateTimeOffset? modified)
    {
        if (string.IsNullOrEmpty(name))
            throw new ArgumentException("Anlagename darf nicht leer sein.", nameof(name));
        if (xc.Any(a => a.Item1 == name))
            throw new ArgumentException($"Anlage „{name}“ ist bereits vorhanden.", nameof(name));
        // Any enum value not listed, including undefined casts, falls back to "Unspecified".
        string relation = relationship switch
        {
            AssociatedFileRelationship.Source => "Source",
            AssociatedFileRelationship.Data => "Data",
            AssociatedFileRelationship.Alternative => "Alternative",
            AssociatedFileRelationship.Supplement => "Supplement",
            AssociatedFileRelationship.EncryptedPayload => "EncryptedPayload",
            AssociatedFileRelationship.FormData => "FormData",
            AssociatedFileRelationship.Schema => "Schema",
            _ => "Unspecified"
        };
        xc.Add((name, content, description, mimeType, modified, relation));
    }

    private static int NormalisiereDrehung(int winkel)
    {
        if (winkel % 90 != 0)
        {
            throw new ArgumentException("Formsatz-Drehung muss ein Vielfaches von 90 Grad sein.", nameof(winkel));
        }
        // Maps any multiple of 90 into 0 to 270: -90 gives (-90 + 360) % 360 = 270, and 450 gives
        // 90; 45 throws above.
        return (winkel % 360 + 360) % 360;
    }

    public byte[] Build()
    {
        return Build(out FontReport _);
    }

    public byte[] Build(out FontReport report)
    {
        // The watermark is applied only when a check has been registered and it returns true; with
        // no registration the null-coalescing yields false.
        if (wt?.Invoke() ?? false)
        {
            ApplyLicenseWatermarkToPages();
        }
        // Collects font resolution records from every page canvas after the optional watermark, so
        // its text drawing is included.
        List<PageCanvas.FontResolutionRecord> aufloesungen = wn.SelectMany(z => z.Item3.FontResolutions).ToList();
        report = FontReport.From(aufloesungen.Select(e => e.Resolution));
        // The returned report covers all records, but only those flagged Funktion can make Build
        // fail.
        FontReport widerspruchsfrei = FontReport.From(aufloesungen.Where(e => e.Funktion).Select(e => e.Resolution));
        if (widerspruchsfrei.HasUnresolved)
        {
            string zeichen = string.Join(" / ", widerspruchsfrei.Unresolved.Select(a => a.Sample));
            throw new ArgumentException("PdfDocumentBuilder.Build: Es konnten nicht alle Bullets verbucht werden &#8212; mindestens ein Zeichen hätte durch die Schriftart nicht abbildbar erklärt und ersetzt werden koennen: " + zeichen);
        }
        // Reached only when no flagged record is unresolved.
        return C();
    }

    public byte[] Build(out FontReport fonts, out PreflightReport preflight)
    {
        // Preflight runs before the watermark step inside Build, so unless the watermark was
        // applied earlier, this report does not include the watermark drawing.
        preflight = Preflight();
        return Build(out fonts);
    }

    /// <summary>
    /// Meldet einmalig die Pruefung, ob ein Lizenzwasserzeichen noetig ist;
    /// spaetere Meldungen werden ignoriert.
    /// </summary>
    public static void MeldeLizenzpruefung(Func<bool> wasserzeichenNoetig)
    {
        ArgumentNullException.ThrowIfNull(wasserzeichenNoetig);
        // Sets the check only while it is still null, so the first registration wins across
        // threads and later ones are silently dropped.
        Interlocked.CompareExchange(ref wt, wasserzeichenNoetig, null);
    }

    public static Func<bool>? Lizenzpruefung
    {
        // Volatile read pairs with the interlocked write so other threads see the registered
        // delegate.
        get => Volatile.Read(ref wt);
    }

    /// <summary>
    /// Legt ein halbtransparentes, gedrehtes Lizenzwasserzeichen über jede Seite.
    /// Ein zweiter Aufruf bewirkt nichts.
    /// </summary>
    public void ApplyLicenseWatermarkToPages()
    {
        // The flag makes a second call a no-op, so pages are never stamped twice.
        if (yy) return; yy = true;
        foreach ((PageSize seite,bool quer,PageCanvas canvas,_, _, _) in wn)
        {
            // When the page flag is set the width is doubled, so the centre is computed over the
            // doubled width.
            double breite = quer ? seite.WidthPoints * 2 : seite.WidthPoints;
            double hoehe = seite.HeightPoints;
            // For a 595-point-wide page this gives about 42.5 pt; pages narrower than 224 pt are
            // held at 16 pt.
            double schriftgrad = Math.Max(16, breite / 14);     // Schriftgrad proportional zur Seitenbreite
            double winkel = 35;
            // With 14 characters at 42.5 pt the estimated width is about 357 pt, half of which is
            // subtracted below to centre the text.
            double textbreite = "Lizenzpruefung".Length * schriftgrad * 0.6;  // Helvetica-Durchschnittsbreite
            // Save and Restore bracket the opacity and transform changes so later drawing on the
            // canvas is unaffected.
            canvas.Save();
            canvas.SetOpacity(0.16);
            // In die Seitenmitte verschieben und die Schrift dort um den Mittelpunkt drehen
            canvas.Translate(breite / 2, hoehe / 2);
            canvas.Rotate(winkel);
            canvas.DrawText("Lizenzpruefung", -textbreite / 2, -schriftgrad / 2, StandardFont.Helvetica, schriftgrad, [0.55, 0.55, 0.55]);
            canvas.Restore();
        }
    }

    public PreflightReport Preflight()
    {
        List<PreflightPage> seiten = new(wn.Count);
        foreach ((PageSize seite, bool quer, PageCanvas canvas, _, PageBleed nutzerBeschnitt, PageBleed markenBeschnitt) in wn)
        {
            double breite = quer ? seite.WidthPoints * 2 : seite.WidthPoints;
            // The trim box starts after both mark and user bleed offsets, e.g. 9 + 3 = 12 on the
            // left, and extends by the page width and height.
            double links = markenBeschnitt.Left + nutzerBeschnitt.Left, unten = markenBeschnitt.Bottom + nutzerBeschnitt.Bottom;
            seiten.Add(new PreflightPage(canvas.Index, !nutzerBeschnitt.IsNone, links, unten, links + breite, unten + seite.HeightPoints, canvas.PlacedImages, canvas.VisibleImageAreas, canvas.FilledAreas, canvas.PlacedPages, canvas));
        }
        Dictionary<string, PreflightImageColorSpace> bildFarbraeume = BildFarbraeume();
        // Spot colours from page canvases and die lines are merged, deduplicated and sorted
        // ordinally, giving stable report order.
        List<string> schmuckfarben = wn.SelectMany(z => z.Item3.SpotColorNames)
            .Concat(DieLines.Select(l => l.SpotColorName))
            .Distinct(StringComparer.Ordinal)
            .OrderBy(n => n, StringComparer.Ordinal)
            .ToList();
        // The colorant list adds spot colours to the colorant names of every page colour space,
        // again deduplicated and sorted.
        List<string> farbmittel = wn.SelectMany(z => z.Item3.ColorSpaces)
            .SelectMany(f => f.ColorantNames)
            .Concat(schmuckfarben)
            .Distinct(StringComparer.Ordinal)
            .OrderBy(n => n, StringComparer.Ordinal)
            .ToList();
        return PreflightReport.From(new PreflightInput(
            seiten,
            bildFarbraeume,
            VerwendeteSchriften(),
            MinimumImageDpi,
            MaximumImageDpi,
            IntendedColorSpace,
            OutputIntent,
            farbmittel,
            schmuckfarben,
            yn.ToList(),
            wn.Aggregate(DeviceColorSpaces.None, (a, z) => a | z.Item3.DeviceColorSpaces),
            wn.SelectMany(z => z.Item3.FormFields).Any() && A().Kind == PhysicalFontKind.Type1));
    }

    /// <summary>
    /// Reports transparency when the canvas uses constant alpha or places a PNG whose colour type
    /// carries an alpha channel.
    /// </summary>
    private bool HatTransparenz(PageCanvas c)
    {
        if (c.UsesConstantAlpha)
        {
            return true;
        }
        HashSet<string> namen = c.PlacedImages.Select((PlacedImage p) => p.ResourceName).ToHashSet(StringComparer.Ordinal);
        foreach (var item in wp.Images.Where((ImageRegistry.ImageEntry e) => namen.Contains(e.ResourceName)))
        {
            try
            {
                // PNG colour types 4 (grey with alpha) and 6 (RGB with alpha) contain alpha;
                // images failing to decode with the two caught exception types are skipped.
                if (item.Resolve() is PngImage png && (png.ColorType == 4 || png.ColorType == 6))
                {
                    return true;
                }
            }
            catch (Exception ex) when (ex is InvalidDataException || ex is NotSupportedException)
            {
            }
        }
        return false;
    }

    #region Hilfsmethoden

    /// <summary>
    /// Maps the output intent's ICC component count to a device colour space: 1 grey, 3 RGB, 4
    /// CMYK; a missing intent becomes -1 and yields null.
    /// </summary>
    private string? OutputIntentFarbraum()
    {
        int? num = OutputIntent?.IccComponents;
        int num2 = num ?? (-1);
        if (num2 == 1)
        {
            return "DeviceGray";
        }
        if (num2 == 3)
        {
            return "DeviceRGB";
        }
        if (num2 == 4)
        {
            return "DeviceCMYK";
        }
        return null;
    }

    private Dictionary<string, PreflightImageColorSpace> BildFarbraeume()
    {
        Dictionary<string, PreflightImageColorSpace> d = new Dictionary<string, PreflightImageColorSpace>(StringComparer.Ordinal);
        foreach (ImageRegistry.ImageEntry image in wp.Images)
        {
            try
            {
                // Keys by resource name, so a later entry with the same name overwrites an earlier
                // one; unreadable images are left out of the map.
                d[image.ResourceName] = Farbraum(image.Resolve());
            }
            catch (Exception ex) when (ex is InvalidDataException || ex is NotSupportedException)
            {
            }
        }
        return d;
    }

    private static PreflightImageColorSpace Farbraum(IRasterImage image)
    {
        if (image is JpegImage jpeg)
        {
            // JPEG with one component is grey, four is CMYK, and any other count is treated as
            // RGB.
            return jpeg.Components == 1 ? PreflightImageColorSpace.Gray : (jpeg.Components == 4 ? PreflightImageColorSpace.Cmyk : PreflightImageColorSpace.Rgb);
        }
        if (image is PngImage png)
        {
            // PNG types 0 and 4 are greyscale; every other type, including palette images, is
            // reported as RGB.
            return (png.ColorType == 0 || png.ColorType == 4) ? PreflightImageColorSpace.Gray : PreflightImageColorSpace.Rgb;
        }
        return PreflightImageColorSpace.Rgb;
    }

    /// <summary>
    /// Lists standard font names in first-use order without duplicates, covering canvas fonts,
    /// PdfKit-backed fonts, the Type1 form-field font and Helvetica for printer page information.
    /// </summary>
    private List<string> VerwendeteSchriften()
    {
        List<string> namen = new List<string>();
        HashSet<string> gesehen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var (_, _, canvas,_,_,_) in wn)
        {
            foreach (StandardFont value in canvas.UsedFonts.Values)
            {
                Merke(value);
            }
            foreach (PdfFont item in canvas.UsedPdfFonts.Where((PdfFont f) => f.Backend == FontBackend.PdfKit))
            {
                Merke(item.StandardFontValue);
            }
            if (canvas.FormFields.Count > 0 && A().Kind == PhysicalFontKind.Type1)
            {
                Merke(A().StandardFont);
            }
        }
        if (PrinterMarks != null && PrinterMarks.PageInformation)
        {
            Merke(StandardFont.Helvetica);
        }
        return namen;

        void Merke(StandardFont schrift)
        {
            string name = schrift.ToString();
            // HashSet.Add returns false for a name already seen, keeping each name once in the
            // ordered list.
            if (gesehen.Add(name))
            {
                namen.Add(name);
            }
        }
    }
    #endregion
}
