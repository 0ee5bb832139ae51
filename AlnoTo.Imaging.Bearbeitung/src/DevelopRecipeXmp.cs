/*
 * Converts a DevelopRecipe to and from an XMP packet of crs (camera raw settings) fields. Build
 * writes the global sliders, tone curves and color mixer into one rdf:Description. It then appends
 * local corrections with their mask trees and spot removals; each writer helper has a matching
 * reader: Adjustment/ReadAdjustment and ReadMask, Raster/Paint, Range/ReadRange,
 * SpotRemovals/ReadSpot. Parse loads the XML with DTDs prohibited, flattens the crs fields of
 * every Description into lookup maps, and reverses the scale factors while checking ranges, counts
 * and nesting depth. Bad content surfaces as InvalidDataException and unknown kinds as
 * NotSupportedException. The only shared state is constants and read-only lookup tables;
 * everything else lives in a single call.
 */
using System.Globalization;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using AlnoTo.Krypto.Alt;
using Messages = AlnoTo.Imaging.Bearbeitung.Localization.ExceptionMessages;

namespace AlnoTo.Imaging.Bearbeitung;

/// <summary>Liest und schreibt Entwicklungsrezepte als XMP-Pakete mit Camera-Raw-Einstellungen.</summary>
public static class DevelopRecipeXmp
{
    /// <summary>Adobe Camera Raw Settings Namespace.</summary>
    public const string CrsNamespace = "http://ns.adobe.com/camera-raw-settings/1.0/";

    /// <summary>XMP-Dateierweiterung.</summary>
    public const string FileExtension = ".xmp";

    /// <summary>
    /// Container names and What values of the crs vocabulary; the four *BasedCorrections names also
    /// fix the order in which LocalAdjustments reads corrections back, while Build itself writes
    /// only MaskGroupBasedCorrections.
    /// </summary>
    private const string GradientBasedCorrections = "GradientBasedCorrections";
    private const string CircularGradientBasedCorrections = "CircularGradientBasedCorrections";
    private const string GradientWhat = "Mask/Gradient";
    private const string CircularGradientWhat = "Mask/CircularGradient";
    private const string PaintBasedCorrections = "PaintBasedCorrections";
    private const string PaintWhat = "Mask/Paint";
    private const string MaskGroupBasedCorrections = "MaskGroupBasedCorrections";
    private const string AggregateWhat = "Mask/Aggregate";
    private const string RangeMaskWhat = "Mask/RangeMask";
    private const string ImageWhat = "Mask/Image";
    /// <summary>
    /// Read-side caps: 512 corrections over all containers together, 256 masks per CorrectionMasks
    /// list with each group level counted separately, and 8 as the deepest nesting level for mask
    /// groups and for nested rdf:Description elements.
    /// </summary>
    private const int MaxLocalAdjustments = 512;
    private const int MaxMasks = 256;
    private const int MaxNesting = 8;
    /// <summary>
    /// Local exposure is stored divided by 4 and local hue divided by 180, so an exposure of 2 is
    /// written as 0.5 and multiplied back on read.
    /// </summary>
    private const double ExposureScale = 4d;
    private const double HueScale = 180d;
    /// <summary>
    /// Further read caps: brush path entries per mask, point colors per correction, color samples
    /// per range mask, and spot removals per packet.
    /// </summary>
    private const int MaxBrushEntries = 200000;
    private const int MaxPointColors = 64;
    private const int MaxColorSamples = 64;
    /// <summary>
    /// RetouchAreas holds structured spot items; RetouchInfo holds legacy comma-separated strings
    /// and is consulted only when no RetouchAreas item exists.
    /// </summary>
    private const string RetouchAreas = "RetouchAreas";
    private const string RetouchInfo = "RetouchInfo";
    private const string EllipseWhat = "Mask/Ellipse";
    private const int MaxSpotRemovals = 4096;

    /// <summary>
    /// Names are matched by namespace URI through XName equality, so a packet that binds these
    /// namespaces to other prefixes is still read.
    /// </summary>
    private static readonly XNamespace Crs = CrsNamespace;
    private static readonly XNamespace Rdf = Messages.au();
    private static readonly XNamespace Meta = "adobe:ns:meta/";

    /// <summary>Ordnet die Farbbänder ihren Namen in den XMP-Feldern zu.</summary>
    private static readonly (ColorBand Band, string Name)[] ColorBands =
    [
        (ColorBand.Red, "Red"), (ColorBand.Orange, "Orange"), (ColorBand.Yellow, "Yellow"), (ColorBand.Green, "Green"),
        (ColorBand.Aqua, "Aqua"), (ColorBand.Blue, "Blue"), (ColorBand.Purple, "Purple"), (ColorBand.Magenta, "Magenta"),
    ];
    /// <summary>Ordnet die ColorGrade-Felder den CRS-Feldern zu (Name, Untergrenze, Obergrenze, Lesen, Mit-Setzen).</summary>
    private static readonly (string Name, double Low, double High, Func<ColorGrade, double> Get, Func<ColorGrade, double, ColorGrade> Set)[] GradeFields =
    [
        (Messages.dw(), 0d, 360d, g => g.ShadowHue, (g, v) => g with { ShadowHue = v }),
        (Messages.dX(), 0d, 100d, g => g.ShadowSaturation, (g, v) => g with { ShadowSaturation = v }),
        (Messages.dx(), -100d, 100d, g => g.ShadowLuminance, (g, v) => g with { ShadowLuminance = v }),
        (Messages.dY(), 0d, 360d, g => g.MidtoneHue, (g, v) => g with { MidtoneHue = v }),
        (Messages.dy(), 0d, 100d, g => g.MidtoneSaturation, (g, v) => g with { MidtoneSaturation = v }),
        (Messages.dZ(), -100d, 100d, g => g.MidtoneLuminance, (g, v) => g with { MidtoneLuminance = v }),
        (Messages.dz(), 0d, 360d, g => g.HighlightHue, (g, v) => g with { HighlightHue = v }),
        (Messages.EA(), 0d, 100d, g => g.HighlightSaturation, (g, v) => g with { HighlightSaturation = v }),
        (Messages.Ea(), -100d, 100d, g => g.HighlightLuminance, (g, v) => g with { HighlightLuminance = v }),
        (Messages.EB(), 0d, 360d, g => g.GlobalHue, (g, v) => g with { GlobalHue = v }),
        (Messages.Eb(), 0d, 100d, g => g.GlobalSaturation, (g, v) => g with { GlobalSaturation = v }),
        (Messages.EC(), -100d, 100d, g => g.GlobalLuminance, (g, v) => g with { GlobalLuminance = v }),
        (Messages.Ec(), 0d, 100d, g => g.Blending, (g, v) => g with { Blending = v }),
        (Messages.ED(), -100d, 100d, g => g.Balance, (g, v) => g with { Balance = v }),
    ];

    /// <summary>
    /// Keys left out of a range mask's preserved field map on read; the type, the luminance and
    /// depth values and ColorAmount among them are rebuilt by Range from the mask's own properties,
    /// so keeping them would write them twice.
    /// </summary>
    private static readonly HashSet<string> RangeReservedKeys = new(StringComparer.Ordinal)
    {
        Messages.cw(), Messages.cY(), Messages.Ed(), Messages.EE(), Messages.Ee(), "ColorAmount", Messages.Dn(), Messages.DO(), Messages.Do(),
    };

    /// <summary>
    /// Keys that Adjustment and Background write from typed properties and that ReadImage therefore
    /// leaves out of LightroomFields; MaskSyncID is not listed, so a read sync id stays in the map
    /// and Adjustment reuses it.
    /// </summary>
    private static readonly HashSet<string> ImageReservedKeys = new(StringComparer.Ordinal)
    {
        "What", "MaskActive", "MaskName", "MaskValue", "MaskInverted", "MaskInputRaw2012", "MaskSubType", "MaskSubCategoryID", "MaskFixReferencePoint2012", "MaskCMMask",
    };

    /// <summary>Schreibt ein Entwicklungsrezept als XMP-Paket.</summary>
    public static string Build(DevelopRecipe recipe)
    {
        ArgumentNullException.ThrowIfNull(recipe);
        // All crs values become child elements of this single Description, which has an empty
        // rdf:about and declares the crs prefix so child elements serialise with it.
        var description = new XElement(Rdf + "Description",
            new XAttribute(Rdf + "about", string.Empty),
            new XAttribute(XNamespace.Xmlns + "crs", CrsNamespace));
        // The local Attribute helper skips values equal to their neutral; temperature's neutral is
        // 6500 Kelvin, the same default Parse uses, so an omitted temperature reads back as 6500.
        Attribute(Messages.Bh(), recipe.TemperatureKelvin, 6500d);
        Attribute(Messages.BI(), recipe.Tint);
        Attribute("Exposure2012", recipe.Exposure);
        Attribute("Contrast2012", recipe.Contrast);
        Attribute("Highlights2012", recipe.Highlights);
        Attribute("Shadows2012", recipe.Shadows);
        Attribute("Whites2012", recipe.Whites);
        Attribute("Blacks2012", recipe.Blacks);
        Attribute("Clarity2012", recipe.Clarity);
        Attribute("Dehaze", recipe.Dehaze);
        Attribute("Vibrance", recipe.Vibrance);
        Attribute("Saturation", recipe.Saturation);
        // A null curve writes nothing; a set curve becomes an rdf:Seq of 8-bit point pairs.
        ToneCurved(description, "ToneCurvePV2012", recipe.Curve);
        ToneCurved(description, "ToneCurvePV2012Red", recipe.RedCurve);
        ToneCurved(description, "ToneCurvePV2012Green", recipe.GreenCurve);
        ToneCurved(description, "ToneCurvePV2012Blue", recipe.BlueCurve);
        // Kanalmischer nur schreiben, wenn er angegeben ist; `null` lässt die Mischung unberührt.
        if (recipe.Mixer is not null)
        {
            // Each band writes hue, saturation and luminance multiplied by 100 and rounded, e.g. a
            // hue of 0.123 is written as 12 and ParseMixer returns 0.12, so precision below 0.01
            // is lost; zero results are skipped.
            foreach (var (band, name) in ColorBands)
            {
                var adjustment = recipe.Mixer[band];
                Attribute(Messages.Bp() + name, Round(adjustment.Hue * 100d));
                Attribute(Messages.BQ() + name, Round(adjustment.Saturation * 100d));
                Attribute(Messages.Bq() + name, Round(adjustment.Luminance * 100d));
            }
        }
        // Corrections and spots follow the global fields; both helpers write nothing for a null or
        // empty list.
        LocalAdjustments(description, recipe.LocalAdjustments);
        SpotRemovals(description, recipe.SpotRemovals);
        // The Description is nested in rdf:RDF inside x:xmpmeta, with xmptk holding a fixed text.
        var root = new XElement(Meta + "xmpmeta",
            new XAttribute(XNamespace.Xmlns + "x", Meta.NamespaceName),
            new XAttribute(Meta + "xmptk", Messages.BS()),
            new XElement(Rdf + "RDF", new XAttribute(XNamespace.Xmlns + "rdf", Rdf.NamespaceName), description));
        var builder = new StringBuilder();
        // The packet starts with a U+FEFF character and ends with a newline; SaveOptions.None
        // keeps the indented layout.
        builder.Append('\uFEFF');
        builder.Append(root.ToString(SaveOptions.None));
        builder.Append('\n');
        return builder.ToString();

        void Attribute(string name, double value, double neutral = 0d)
        {
            // The comparison is exact: any value other than the neutral is written, however small,
            // and NaN, being unequal to everything, is written too.
            if (value != neutral)
            {
                description.Add(new XElement(Crs + name, Decimal(value)));
            }
        }
    }

    /// <summary>Liest ein Entwicklungsrezept aus einem XMP-Paket.</summary>
    public static DevelopRecipe Parse(string packet)
    {
        ArgumentNullException.ThrowIfNull(packet);
        // With DtdProcessing.Prohibit a DOCTYPE makes XmlReader throw an XmlException, reported
        // below as InvalidDataException, and with no resolver no external resource is fetched.
        var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, };
        XDocument document;
        try
        {
            using var text = new StringReader(packet);
            using var xml = XmlReader.Create(text, settings);
            document = XDocument.Load(xml);
        }
        catch (XmlException error) { throw new InvalidDataException("Die XMP-Verpackung ist kein gültiges XML.", error); }
        // values maps crs local names to single texts and elements maps names of crs list elements
        // to their li texts; both collect from every Description, and a later Description
        // overwrites an earlier one for the same name.
        var values = new Dictionary<string, string>(StringComparer.Ordinal);
        var elements = new Dictionary<string, List<string>>(StringComparer.Ordinal);
        // Only Description elements directly under an rdf:RDF count; the list is kept because
        // corrections and spots are read from the same elements afterwards.
        var regions = document.Descendants(Rdf + "RDF").Elements(Rdf + "Description").ToList();
        foreach (var description in regions)
        {
            foreach (var attribute in description.Attributes())
            {
                // Attribute-form and element-form crs values land in the same map, so either XMP
                // style is accepted.
                if (attribute.Name.Namespace == Crs)
                {
                    values[attribute.Name.LocalName] = attribute.Value;
                }
            }
            foreach (var element in description.Elements())
            {
                if (element.Name.Namespace != Crs)
                {
                    continue;
                }
                // Descendants finds li items at any depth inside a Seq, Bag or other wrapper, so
                // correction containers land in elements as well; the global readers only look up
                // the tone curve names there.
                var items = element.Descendants(Rdf + "li").Select(item => item.Value).ToList();
                if (items.Count > 0)
                {
                    elements[element.Name.LocalName] = items;
                }
                else
                {
                    values[element.Name.LocalName] = element.Value;
                }
            }
        }
        // Each global value falls back to the neutral that Build omits, so an absent field and a
        // neutral one read the same.
        var mixer = ParseMixer(values);
        return new DevelopRecipe
        {
            TemperatureKelvin = Double(values, Messages.Bh(), 6500d),
            Tint = Double(values, Messages.BI(), 0d),
            Exposure = Double(values, "Exposure2012", 0d),
            Contrast = Double(values, "Contrast2012", 0d),
            Highlights = Double(values, "Highlights2012", 0d),
            Shadows = Double(values, "Shadows2012", 0d),
            Whites = Double(values, "Whites2012", 0d),
            Blacks = Double(values, "Blacks2012", 0d),
            Clarity = Double(values, "Clarity2012", 0d),
            Dehaze = Double(values, "Dehaze", 0d),
            Vibrance = Double(values, "Vibrance", 0d),
            Saturation = Double(values, "Saturation", 0d),
            Curve = Curve(elements, "ToneCurvePV2012"),
            RedCurve = Curve(elements, "ToneCurvePV2012Red"),
            GreenCurve = Curve(elements, "ToneCurvePV2012Green"),
            BlueCurve = Curve(elements, "ToneCurvePV2012Blue"),
            Mixer = mixer,
            LocalAdjustments = LocalAdjustments(regions),
            SpotRemovals = SpotRemovals(regions),
        };
    }

    /// <summary>Schreibt einen gesetzten Tonwertverlauf als RDF-Folge.</summary>
    private static void ToneCurved(XElement parent, string name, ToneCurve curve)
    {
        // Ungesetzter Verlauf bedeutet unverändertes Feld, sodass er kein Element begründet.
        if (curve is null) return;
        var sequence = new XElement(Rdf + "Seq");
        foreach (var point in curve.Points)
        {
            // Coordinates are clamped to 0..1 and scaled to 0..255, rounding midpoints away from
            // zero: 0.5 gives 127.5 and is written as 128.
            int input = (int)Math.Round(Math.Clamp(point.Input, 0d, 1d) * 255d, MidpointRounding.AwayFromZero);
            int output = (int)Math.Round(Math.Clamp(point.Output, 0d, 1d) * 255d, MidpointRounding.AwayFromZero);
            // Each point becomes the invariant text "input, output", which Curve splits on the
            // comma.
            sequence.Add(new XElement(Rdf + "li", $"{input.ToString(CultureInfo.InvariantCulture)}, {output.ToString(CultureInfo.InvariantCulture)}"));
        }
        parent.Add(new XElement(Crs + name, sequence));
    }

    /// <summary>Liest einen Tonwertverlauf aus seiner RDF-Folge; `null` bei ausgelassenem Element.</summary>
    private static ToneCurve Curve(IReadOnlyDictionary<string, List<string>> elements, string name)
    {
        // A missing element or fewer than two items returns null, the same result as an unset
        // curve.
        if (!elements.TryGetValue(name, out var items) || items.Count < 2) return null;
        var points = new List<ToneCurvePoint>(items.Count);
        foreach (var item in items)
        {
            // Each item must split into exactly two numbers; they are divided by 255 and clamped,
            // so the 128 written for 0.5 reads back as about 0.50196.
            string[] parts = item.Split(',');
            if (parts.Length != 2 || !double.TryParse(parts[0].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var input) || !double.TryParse(parts[1].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var output))
            {
                throw new InvalidDataException("Der Tonwertpunkt \"" + item + "\" gehört nicht zum Paar Eingabe zu Ausgabe in 8-Bit-Raum von \"" + name + "\".");
            }
            points.Add(new ToneCurvePoint(Math.Clamp(input / 255d, 0d, 1d), Math.Clamp(output / 255d, 0d, 1d)));
        }
        // Checking the point set is left to ToneCurve.FromPoints; its ArgumentException is
        // rewrapped so every parse failure surfaces as InvalidDataException.
        try { return ToneCurve.FromPoints(points); }
        catch (ArgumentException error) { throw new InvalidDataException("Der Tonwertverlauf von \"" + name + "\" entspricht keinem gültigen Stützstellensatz.", error); }
    }

    /// <summary>Liest die Kanalmischung nur, wenn mindestens eine Farbkante von Null fort liegt.</summary>
    private static ColorMixer ParseMixer(IReadOnlyDictionary<string, string> values)
    {
        ColorMixer mixer = null;
        foreach (var (band, name) in ColorBands)
        {
            // Dividing by 100 reverses Build's scaling, e.g. a stored 12 becomes 0.12.
            double hue = Double(values, Messages.Bp() + name, 0d) / 100d;
            double sat = Double(values, Messages.BQ() + name, 0d) / 100d;
            double lum = Double(values, Messages.Bq() + name, 0d) / 100d;
            // Bands whose three values are all zero are skipped; if every band is zero the result
            // stays null, so an all-zero mixer reads back as null.
            if (hue == 0d && sat == 0d && lum == 0d) continue;
            // The mixer is created on the first non-zero band and replaced by the value With
            // returns for each band.
            mixer ??= new ColorMixer();
            mixer = mixer.With(band, new ColorBandAdjustment(hue, sat, lum));
        }
        return mixer;
    }

    /// <summary>Liest einen Wert als Gleitkommazahl im invarianten Kulturfeld; unbesetzt zählt als Neutralwert.</summary>
    private static double Double(IReadOnlyDictionary<string, string> values, string name, double neutral)
    {
        // A missing field returns the caller's neutral; present text is trimmed and must parse in
        // invariant culture or InvalidDataException is thrown. Finiteness is not checked here, so
        // callers that need it test IsFinite themselves.
        if (!values.TryGetValue(name, out var raw)) return neutral;
        if (!double.TryParse(raw.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var value)) throw new InvalidDataException("Der XMP-Wert \"" + raw + "\" im Feld \"" + name + "\" ist keine gültige Gleitkommazahl.");
        return value;
    }

    /// <summary>Rundet kaufmännisch auf Ganzzahl wie die Kanalmischerfelder der Oberfläche.</summary>
    private static double Round(double value) => Math.Round(value, MidpointRounding.AwayFromZero);

    /// <summary>
    /// Writes every correction into one MaskGroupBasedCorrections sequence.
    /// </summary>
    private static void LocalAdjustments(XElement description, IReadOnlyList<LocalAdjustment> adjustments)
    {
        if (adjustments is null || adjustments.Count == 0) return;
        var items = new XElement(Rdf + "Seq");
        for (int i = 0; i < adjustments.Count; i++)
        {
            // A null entry throws ArgumentNullException; the id "Correction" plus the index seeds
            // the sync ids of the correction and its masks, so the same position yields the same
            // ids on every Build.
            ArgumentNullException.ThrowIfNull(adjustments[i]);
            items.Add(Adjustment(adjustments[i], "Correction" + i.ToString(CultureInfo.InvariantCulture)));
        }
        description.Add(new XElement(Crs + MaskGroupBasedCorrections, items));
    }

    /// <summary>
    /// Writes one correction item: header fields, scaled sliders, toning and grading, curve, point
    /// colors, then the mask tree under CorrectionMasks.
    /// </summary>
    private static XElement Adjustment(LocalAdjustment adjustment, string id)
    {
        var element = Item();
        // The correction's What is written as Mask/Paint; ReadAdjustment does not look at What.
        element.Add(new XElement(Crs + "What", "Mask/Paint"));
        // Amount and the active flag are always written, Name only when set.
        element.Add(new XElement(Crs + "CorrectionAmount", Decimal(adjustment.Amount)));
        element.Add(new XElement(Crs + "CorrectionActive", adjustment.Enabled ? "true" : "false"));
        if (adjustment.Name is not null) element.Add(new XElement(Crs + "CorrectionName", adjustment.Name));
        element.Add(new XElement(Crs + "CorrectionSyncID", Id(id)));
        // Sliders go into crs ranges: exposure divided by 4, hue by 180, the rest by 100, with
        // zero results skipped; ReadAdjustment multiplies back, e.g. Contrast 35 is written as
        // 0.35 and reads back as 35.
        Attribute("LocalExposure2012", adjustment.Exposure / ExposureScale);
        Attribute("LocalContrast2012", adjustment.Contrast / 100d);
        Attribute("LocalHighlights2012", adjustment.Highlights / 100d);
        Attribute("LocalShadows2012", adjustment.Shadows / 100d);
        Attribute("LocalWhites2012", adjustment.Whites / 100d);
        Attribute("LocalBlacks2012", adjustment.Blacks / 100d);
        Attribute("LocalClarity2012", adjustment.Clarity / 100d);
        Attribute("LocalDehaze", adjustment.Dehaze / 100d);
        Attribute("LocalSaturation", adjustment.Saturation / 100d);
        Attribute("LocalSharpness", adjustment.Sharpness / 100d);
        Attribute("LocalTemperature", adjustment.Temperature / 100d);
        Attribute("LocalTint", adjustment.Tint / 100d);
        Attribute("LocalTexture", adjustment.Texture / 100d);
        Attribute("LocalHue", adjustment.Hue / HueScale);
        Attribute("LocalGrain", adjustment.Grain / 100d);
        Attribute("LocalLuminanceNoise", adjustment.LuminanceNoise / 100d);
        Attribute("LocalMoire", adjustment.Moire / 100d);
        Attribute("LocalDefringe", adjustment.Defringe / 100d);
        // Toning is written only with non-zero saturation; the hue stays in degrees while
        // saturation is divided by 100, matching ToningHue and Unsigned on read.
        if (adjustment.ToningSaturation != 0d)
        {
            element.Add(new XElement(Crs + "LocalToningHue", Decimal(adjustment.ToningHue)));
            element.Add(new XElement(Crs + "LocalToningSaturation", Decimal(adjustment.ToningSaturation / 100d)));
        }
        // 100 is the read default, so only other values are written.
        if (adjustment.CurveRefineSaturation != 100d) element.Add(new XElement(Crs + "LocalCurveRefineSaturation", Decimal(adjustment.CurveRefineSaturation)));
        ColorGrading(element, adjustment.ColorGrade);
        ToneCurved(element, "LocalToneCurvePV2012", adjustment.Curve);
        PointColors(element, adjustment.PointColors);
        // The mask list is always written, even when empty; the owner text becomes the parameter
        // name if a mask is null.
        element.Add(new XElement(Crs + "CorrectionMasks", Adjustments(adjustment.Masks, id, " eine lokale Korrekturen")));
        return element;

        void Attribute(string name, double value)
        {
            if (value != 0d)
            {
                element.Add(new XElement(Crs + name, Decimal(value)));
            }
        }
    }

    /// <summary>
    /// Mask ids extend the parent id with a fixed separator and the index, so masks in nested
    /// groups get distinct, repeatable sync ids.
    /// </summary>
    private static XElement Adjustments(IReadOnlyList<PhotoMask> masks, string id, string owner)
    {
        var sequence = new XElement(Rdf + "Seq");
        for (int i = 0; i < masks.Count; i++)
        {
            ArgumentNullException.ThrowIfNull(masks[i], owner);
            sequence.Add(Adjustment(masks[i], id + Messages.bq() + i.ToString(CultureInfo.InvariantCulture)));
        }
        return sequence;
    }

    private static XElement Adjustment(PhotoMask mask, string id)
    {
        var element = Item();
        // Mode, opacity and inversion are folded into three crs values, MaskValue (when),
        // MaskInputRaw2012 (amount) and MaskInverted, which ReadMode unfolds.
        double opacity = mask.Opacity;
        int when;
        double amount;
        bool invert;
        switch (mask.Mode)
        {
            // Subtract writes MaskValue 1 with amount 1 − opacity: opacity 0.3 gives 0.7, which
            // ReadMode turns back into Subtract with opacity 0.3.
            case MaskMode.Subtract:
                (when, amount, invert) = (1, 1d - opacity, mask.Inverted);
                break;
            // Intersect uses the Subtract encoding but flips MaskInverted; ReadMode reads
            // MaskValue 1 with inversion as Intersect and clears the flag, so a non-inverted
            // Intersect reads back unchanged.
            case MaskMode.Intersect:
                (when, amount, invert) = (1, 1d - opacity, !mask.Inverted);
                break;
            // Add writes MaskValue 0 with the opacity as amount, so 0.6 reads back as Add 0.6;
            // opacity 0 writes MaskValue 1 with amount 1 instead, which reads back at opacity 0 as
            // Subtract, or Intersect when inverted.
            default:
                (when, amount, invert) = opacity == 0d ? (1, 1d, mask.Inverted) : (0, opacity, mask.Inverted);
                break;
        }
        // Both gradient kinds share Mask/Gradient and are told apart by MaskBidirectional; brushes
        // and groups share Mask/Aggregate, and reading unwraps an aggregate with one plain brush
        // into a BrushMask. Other mask types throw NotSupportedException.
        string what = mask switch
        {
            LinearGradientMask => GradientWhat,
            BidirectionalGradientMask => GradientWhat,
            RadialGradientMask => CircularGradientWhat,
            BrushMask or MaskGroup => AggregateWhat,
            LuminanceRangeMask or ColorRangeMask or DepthRangeMask => RangeMaskWhat,
            ImageMask => ImageWhat,
            _ => throw new NotSupportedException("Eine Maske vom Typ " + mask.GetType().Name + " gehört nicht zum unterstützten Satz."),
        };
        // Only image masks carry stored fields here; a stored MaskSyncID is reused instead of the
        // computed one.
        var fields = mask is ImageMask imageMask ? imageMask.LightroomFields : null;
        element.Add(new XElement(Crs + "What", what));
        element.Add(new XElement(Crs + "MaskActive", mask.Active ? "true" : "false"));
        if (mask.Name is not null) element.Add(new XElement(Crs + "MaskName", mask.Name));
        element.Add(new XElement(Crs + "MaskValue", when.ToString(CultureInfo.InvariantCulture)));
        element.Add(new XElement(Crs + "MaskInverted", invert ? "true" : "false"));
        element.Add(new XElement(Crs + "MaskSyncID", fields is not null && fields.TryGetValue("MaskSyncID", out var syncId) ? syncId : Id(id)));
        // Rounding to 12 places strips binary residue: 1 − 0.7 is 0.30000000000000004 as a double
        // and is written as 0.3.
        Attribute("MaskInputRaw2012", Math.Round(amount, 12));
        switch (mask)
        {
            case LinearGradientMask linear:
                // The constructor on read takes these in the order full X, full Y, zero X, zero Y.
                Attribute("MaskZeroX", linear.ZeroX);
                Attribute("MaskZeroY", linear.ZeroY);
                Attribute("MaskFullX", linear.FullX);
                Attribute("MaskFullY", linear.FullY);
                break;
            // A bidirectional gradient stores two zero points and a full-point distance, which
            // reads as 0.5 when missing.
            case BidirectionalGradientMask bi:
                Attribute("MaskZeroX", bi.ZeroX);
                Attribute("MaskZeroY", bi.ZeroY);
                element.Add(new XElement(Crs + "MaskBidirectional", "true"));
                Attribute("MaskZero2X", bi.Zero2X);
                Attribute("MaskZero2Y", bi.Zero2Y);
                Attribute("MaskFullDelta", bi.FullPointDistance);
                break;
            case RadialGradientMask radial:
                // The ellipse is stored as its bounding box: center X 0.5 with radius 0.2 gives
                // left 0.3 and right 0.7, and Radial recovers center and radius as half sum and
                // half difference.
                Attribute("MaskTop", Math.Round(radial.CenterY - radial.RadiusY, 12));
                Attribute("MaskLeft", Math.Round(radial.CenterX - radial.RadiusX, 12));
                Attribute("MaskBottom", Math.Round(radial.CenterY + radial.RadiusY, 12));
                Attribute("MaskRight", Math.Round(radial.CenterX + radial.RadiusX, 12));
                Attribute("MaskAngle", radial.AngleDegrees);
                Attribute("MaskMidpoint", radial.Midpoint);
                Attribute("MaskRoundness", radial.Roundness);
                Attribute("MaskFeather", radial.Feather);
                // MaskFlipped is the opposite of inversion; ReadMask uses it only when
                // MaskInverted is absent, and MaskInverted is always written above.
                element.Add(new XElement(Crs + "MaskFlipped", invert ? "false" : "true"));
                // Written as a constant 2; Radial does not read it.
                Attribute("MaskRadiusRoundness", 2d);
                break;
            case BrushMask brush:
            {
                // A brush is written as an aggregate wrapping one Paint part with fixed header
                // values and its own sync id derived from the parent id; the strokes go into that
                // part.
                var part = Item();
                part.Add(new XElement(Crs + "What", PaintWhat));
                part.Add(new XElement(Crs + "MaskActive", "true"));
                part.Add(new XElement(Crs + "MaskValue", Messages.CH()));
                part.Add(new XElement(Crs + "MaskInverted", "false"));
                part.Add(new XElement(Crs + "MaskSyncID", Id(id + ".Gestures")));
                part.Add(new XElement(Crs + "MaskInputRaw2012", Messages.CI()));
                Raster(part, brush);
                element.Add(new XElement(Crs + "CorrectionMasks", new XElement(Rdf + "Seq", part)));
                break;
            }
            case MaskGroup group:
                element.Add(new XElement(Crs + "CorrectionMasks", Adjustments(group.Masks, id, "einer lokalen Korrekturgruppe")));
                break;
            case LuminanceRangeMask or ColorRangeMask or DepthRangeMask:
                // Range masks add a nested structured element built by Range.
                element.Add(Range(mask));
                break;
            case ImageMask image:
                Background(element, image);
                break;
        }
        return element;

        void Attribute(string name, double value) => element.Add(new XElement(Crs + name, Decimal(value)));
    }

    /// <summary>Erzeugt einen RDF-Listeneintrag mit Ressourcentyp.</summary>
    private static XElement Item() => new XElement(Rdf + "li", new XAttribute(Rdf + Messages.Cj(), Messages.CK()));

    /// <summary>
    /// Every double written as text uses one fixed invariant format, so output does not depend on
    /// the current culture.
    /// </summary>
    private static string Decimal(double value) => value.ToString(Messages.Ck(), CultureInfo.InvariantCulture);

    /// <summary>
    /// A sync id is the hex text of Md5.Hash over the UTF-8 bytes of a fixed prefix plus the
    /// position id, so it is the same on every Build.
    /// </summary>
    private static string Id(string id) => Convert.ToHexString(Md5.Hash(Encoding.UTF8.GetBytes(Messages.CL() + id)));

    /// <summary>
    /// Reads corrections kind by kind in the fixed order gradient, circular gradient, paint, group,
    /// and within each kind from every Description in document order.
    /// </summary>
    private static List<LocalAdjustment> LocalAdjustments(IReadOnlyList<XElement> regions)
    {
        // The list stays null when no item exists, so a packet without corrections yields null
        // rather than an empty list.
        List<LocalAdjustment> adjustments = null;
        foreach (string name in new[] { GradientBasedCorrections, CircularGradientBasedCorrections, PaintBasedCorrections, MaskGroupBasedCorrections })
        {
            foreach (var region in regions)
            {
                foreach (var group in region.Elements(Crs + name))
                {
                    foreach (var item in Items(group))
                    {
                        adjustments ??= new List<LocalAdjustment>();
                        // The cap counts items over all containers together and is checked before
                        // each add, so the 513th item throws.
                        if (adjustments.Count >= MaxLocalAdjustments)
                        {
                            throw new InvalidDataException($"{Messages.CN()}{MaxLocalAdjustments}{Messages.Cn()}");
                        }
                        adjustments.Add(ReadAdjustment(item));
                    }
                }
            }
        }
        return adjustments;
    }

    /// <summary>
    /// Takes an rdf:Seq, or else one alternative container child, and returns its direct li
    /// children; with neither, it returns no items rather than failing.
    /// </summary>
    private static IEnumerable<XElement> Items(XElement element)
    {
        var container = element.Element(Rdf + "Seq") ?? element.Element(Rdf + Messages.CO());
        if (container is not null)
        {
            return container.Elements(Rdf + "li");
        }
        return Array.Empty<XElement>();
    }

    private static LocalAdjustment ReadAdjustment(XElement item)
    {
        // The item is flattened into plain values and structured elements, including fields from
        // nested Description elements.
        var (values, elements) = Structure(item);
        var masks = new List<PhotoMask>();
        if (elements.TryGetValue("CorrectionMasks", out var container))
        {
            // Masks start at depth 0, and each nested group adds one level.
            masks.AddRange(ReadMasks(container, 0));
        }
        // A range element placed directly on the correction becomes one more mask in Intersect
        // mode, after the CorrectionMasks entries.
        if (elements.TryGetValue(Messages.Co(), out var range))
        {
            masks.Add(ReadRange(range) with { Mode = MaskMode.Intersect });
        }
        try
        {
            // Missing fields take the defaults that Adjustment omits them for. A stored
            // LocalExposure2012 of 0.5 becomes 0.5 × 4 = 2 and must stay within ±10; LocalHue
            // after × 180 within ±180; Grain and toning saturation within 0..100. The local curve
            // is read by wrapping its li texts in a one-entry map for Curve.
            return new LocalAdjustment
            {
                Name = values.TryGetValue("CorrectionName", out var name) ? name : null,
                Enabled = Flag(values, "CorrectionActive", true),
                Amount = Double(values, "CorrectionAmount", 1d),
                Exposure = Bounded(Math.Round(Double(values, "LocalExposure2012", 0d) * ExposureScale, 9), 10d, "LocalExposure2012"),
                Contrast = Signed(values, "LocalContrast2012"),
                Highlights = Signed(values, "LocalHighlights2012"),
                Shadows = Signed(values, "LocalShadows2012"),
                Whites = Signed(values, "LocalWhites2012"),
                Blacks = Signed(values, "LocalBlacks2012"),
                Clarity = Signed(values, "LocalClarity2012"),
                Dehaze = Signed(values, "LocalDehaze"),
                Saturation = Signed(values, "LocalSaturation"),
                Sharpness = Signed(values, "LocalSharpness"),
                Temperature = Signed(values, "LocalTemperature"),
                Tint = Signed(values, "LocalTint"),
                Texture = Signed(values, "LocalTexture"),
                Hue = Bounded(Math.Round(Double(values, "LocalHue", 0d) * HueScale, 9), HueScale, "LocalHue"),
                Grain = Unsigned(values, "LocalGrain"),
                LuminanceNoise = Signed(values, "LocalLuminanceNoise"),
                Moire = Signed(values, "LocalMoire"),
                Defringe = Signed(values, "LocalDefringe"),
                Curve = elements.TryGetValue("LocalToneCurvePV2012", out var curve)
                    ? Curve(new Dictionary<string, List<string>> { ["LocalToneCurvePV2012"] = Items(curve).Select(point => point.Value).ToList() }, "LocalToneCurvePV2012")
                    : null,
                CurveRefineSaturation = CurveRefineSaturation(values),
                ColorGrade = ReadColorGrade(values),
                PointColors = ReadPointColors(elements),
                ToningHue = ToningHue(values),
                ToningSaturation = Unsigned(values, "LocalToningSaturation"),
                Masks = masks,
            };
        }
        catch (ArgumentException error)
        {
            // Argument errors from model constructors and setters become InvalidDataException;
            // NotSupportedException from unknown mask kinds passes through unchanged.
            throw new InvalidDataException(Messages.CP() + error.Message, error);
        }
    }

    private static List<PhotoMask> ReadMasks(XElement container, int depth)
    {
        var masks = new List<PhotoMask>();
        foreach (var item in Items(container))
        {
            // The 256 cap applies to this list only; nested groups count their own lists.
            if (masks.Count >= MaxMasks)
            {
                throw new InvalidDataException($"{Messages.Cp()}{MaxMasks}{Messages.CQ()}");
            }
            masks.Add(ReadMask(item, depth));
        }
        return masks;
    }

    private static PhotoMask ReadMask(XElement item, int depth)
    {
        // Depth grows by one per nested group, so masks at depths 0 to 8 are read and one at depth
        // 9 throws.
        if (depth > MaxNesting) throw new InvalidDataException(Messages.Cq());
        var (values, elements) = Structure(item);
        // What is required; its trimmed text selects the mask kind, and an unknown kind throws
        // NotSupportedException.
        if (!values.TryGetValue("What", out var what)) throw new InvalidDataException(Messages.CR());
        try
        {
            string kind = what.Trim();
            PhotoMask mask;
            if (kind == GradientWhat)
            {
                if (Flag(values, "MaskBidirectional", false))
                {
                    mask = new BidirectionalGradientMask(Boundary(values, "MaskZeroX"), Boundary(values, "MaskZeroY"), Boundary(values, "MaskZero2X"), Boundary(values, "MaskZero2Y"), Double(values, "MaskFullDelta", 0.5));
                }
                else
                {
                    mask = new LinearGradientMask(Boundary(values, "MaskFullX"), Boundary(values, "MaskFullY"), Boundary(values, "MaskZeroX"), Boundary(values, "MaskZeroY"));
                }
            }
            else if (kind == CircularGradientWhat)
            {
                mask = Radial(values);
            }
            else if (kind == PaintWhat)
            {
                mask = Paint(values, elements);
            }
            else if (kind == AggregateWhat)
            {
                mask = ReadGroup(elements, depth);
            }
            else if (kind == RangeMaskWhat)
            {
                // Mask/RangeMask needs the nested range element; ReadRange picks luminance, depth
                // or color from its type field.
                if (!elements.TryGetValue(Messages.Co(), out var range)) throw new InvalidDataException(Messages.Cr());
                mask = ReadRange(range);
            }
            else if (kind == ImageWhat)
            {
                mask = ReadImage(values);
            }
            else
            {
                throw new NotSupportedException(Messages.CS() + kind + Messages.Cs());
            }
            // MaskInverted wins when present; otherwise only a radial mask counts as inverted,
            // when MaskFlipped is false or absent, so a radial mask carrying neither field reads
            // as inverted.
            bool inverted = values.ContainsKey("MaskInverted") ? Flag(values, "MaskInverted", false) : mask is RadialGradientMask && !Flag(values, "MaskFlipped", false);
            var (mode, invert, opacity) = ReadMode(values, inverted);
            // The mode values are applied with with, then Raster unwraps a group holding one plain
            // brush; Active defaults to true and Name to null.
            return Raster(mask with
            {
                Mode = mode,
                Inverted = invert,
                Opacity = opacity,
                Active = Flag(values, "MaskActive", true),
                Name = values.TryGetValue("MaskName", out var name) ? name : null,
            });
        }
        catch (ArgumentException error)
        {
            throw new InvalidDataException(Messages.CT() + error.Message, error);
        }
    }

    private static (MaskMode Mode, bool Inverted, double Opacity) ReadMode(IReadOnlyDictionary<string, string> values, bool inverted)
    {
        // The amount defaults to 1 and must be finite within 0..1; MaskValue defaults to 0, and
        // any value other than 0 or 1 throws NotSupportedException.
        double amount = Double(values, "MaskInputRaw2012", 1d);
        if (!double.IsFinite(amount) || amount < 0d || amount > 1d) throw new InvalidDataException(Messages.Ct());
        double when = Double(values, "MaskValue", 0d);
        if (when == 0d)
        {
            // MaskValue 0 with amount 0 reads as Subtract at full opacity, keeping the inversion;
            // any other amount is Add with that opacity.
            return amount == 0d ? (MaskMode.Subtract, inverted, 1d) : (MaskMode.Add, inverted, amount);
        }
        if (when == 1d)
        {
            // MaskValue 1 stores 1 − opacity, so amount 0.7 gives opacity 0.3; the inversion flag
            // selects Intersect over Subtract, and both results clear Inverted.
            return inverted ? (MaskMode.Intersect, false, Math.Round(1d - amount, 12)) : (MaskMode.Subtract, false, Math.Round(1d - amount, 12));
        }
        throw new NotSupportedException(Messages.CU() + when.ToString(CultureInfo.InvariantCulture) + Messages.Cu());
    }

    private static MaskGroup ReadGroup(IReadOnlyDictionary<string, XElement> elements, int depth)
    {
        // A group without CorrectionMasks becomes an empty group rather than an error.
        return new MaskGroup(elements.TryGetValue("CorrectionMasks", out var container) ? ReadMasks(container, depth + 1) : new List<PhotoMask>());
    }

    /// <summary>Entpackt eine Gruppe mit genau einer neutralen Pinselmaske zu dieser Pinselmaske.</summary>
    private static PhotoMask Raster(PhotoMask mask)
    {
        // Unwraps only a group holding exactly one BrushMask that is Add, opacity 1, active, not
        // inverted and unnamed; the brush then takes mode, inversion, opacity, active flag and
        // name from the group. Any other mask is returned as it is.
        if (mask is not MaskGroup group || group.Masks is not { Count: 1 } masks || masks[0] is not BrushMask brush || brush.Mode != MaskMode.Add || brush.Opacity != 1d || !brush.Active || brush.Inverted || brush.Name is not null) return mask;
        return brush with { Mode = group.Mode, Inverted = group.Inverted, Opacity = group.Opacity, Active = group.Active, Name = group.Name };
    }

    /// <summary>Schreibt die Pinselstriche einer Pinselmaske als Zeilenliste.</summary>
    private static void Raster(XElement target, BrushMask brush)
    {
        // The first stroke supplies the header size, flow and hardness, so the mask needs at least
        // one stroke; Paint never builds a mask without one.
        var first = brush.Strokes[0];
        target.Add(new XElement(Crs + "MaskBrushSize", Decimal(first.Radius)));
        // Flow is stored as a 0..1 share and hardness as 1 − feather/100, e.g. feather 25 becomes
        // 0.75; Paint converts back with (1 − hardness) × 100.
        target.Add(new XElement(Crs + "MaskBrushFlow", Decimal(Position(first.Flow))));
        target.Add(new XElement(Crs + "PaintingMaskHardness", Decimal(Retain(first.Feather))));
        var lines = new XElement(Rdf + "Seq");
        // A settings line is emitted only when a stroke's value differs from the last one written,
        // starting from the header values.
        double previousRadius = first.Radius;
        double previousFlow = first.Flow;
        double previousFeather = first.Feather;
        foreach (var stroke in brush.Strokes)
        {
            if (stroke.Radius != previousRadius) { previousRadius = stroke.Radius; Line(Messages.Cw() + Decimal(previousRadius)); }
            if (stroke.Flow != previousFlow) { previousFlow = stroke.Flow; Line(Messages.CX() + Decimal(Position(previousFlow))); }
            if (stroke.Feather != previousFeather) { previousFeather = stroke.Feather; Line(Messages.Cx() + Decimal(Retain(previousFeather))); }
            for (int i = 0; i < stroke.Points.Count; i++)
            {
                var point = stroke.Points[i];
                // The first point of each stroke gets a prefix different from that of its later
                // points, which marks where the stroke starts.
                Line((i == 0 ? Messages.Cy() : Messages.CY()) + Decimal(point.X) + " " + Decimal(point.Y));
            }
        }
        target.Add(new XElement(Crs + "MaskHandWrittenMask", lines));

        void Line(string text) => lines.Add(new XElement(Rdf + "li", text));
    }

    /// <summary>
    /// Percent to share rounded to 12 places, e.g. flow 80 gives 0.8.
    /// </summary>
    private static double Position(double value) => Math.Round(value / 100d, 12);

    /// <summary>
    /// Feather percent to hardness share rounded to 12 places, e.g. 25 gives 0.75.
    /// </summary>
    private static double Retain(double value) => Math.Round(1d - value / 100d, 12);

    /// <summary>Liest eine Pinselmaske aus ihren Feldern und ihrer Zeilenliste.</summary>
    private static BrushMask Paint(IReadOnlyDictionary<string, string> values, IReadOnlyDictionary<string, XElement> elements)
    {
        // MaskBrushSize is required and must be positive; flow defaults to 1 and hardness to 0,
        // both limited to 0..1.
        if (!values.ContainsKey("MaskBrushSize")) throw new InvalidDataException("Der Formelttext besitzt keinen Fettenbetrag im Feld \"MaskBrushSize\".");
        double radius = Range(Double(values, "MaskBrushSize", 0d), "Fettenbetrag");
        double flow = Ratio(Double(values, "MaskBrushFlow", 1d), "Fettenfluss");
        double feather = Ratio(Double(values, "PaintingMaskHardness", 0d), "Fettenhärte");
        var strokes = new List<BrushStroke>();
        // points is null between strokes; a stroke's settings are captured when its first point
        // arrives, and a changed setting ends the open stroke, so the new value applies from the
        // next point.
        List<BrushPoint> points = null;
        double strokeRadius = radius;
        double strokeFlow = flow;
        double strokeFeather = feather;
        int kept = 0;
        if (elements.TryGetValue("MaskHandWrittenMask", out var track))
        {
            foreach (var entry in Items(track))
            {
                // Entries are counted before parsing, so settings lines count toward the 200000
                // cap as well.
                if (++kept > MaxBrushEntries) throw new InvalidDataException($"Der Formeltext führt mehr Einträge als das veröffentlichte Fassungsmaß von {MaxBrushEntries}.");
                // Each entry splits on whitespace into a keyword followed by its numbers.
                string[] line = entry.Value.Split(default(char[]), StringSplitOptions.RemoveEmptyEntries);
                if (line.Length == 0) throw new InvalidDataException("Ein Formelttexteintrag ist leer.");
                switch (line[0])
                {
                    case "BrushStrokeBrushSize":
                    {
                        double value = Range(Decimal(line, 1), "BrushStrokeBrushSize");
                        // A value equal to the current one is ignored, so repeated settings lines
                        // do not split a stroke.
                        if (value == radius) break;
                        Flush();
                        radius = value;
                        break;
                    }
                    case "BrushStrokeBrushFlow":
                    {
                        double value = Ratio(Decimal(line, 1), "BrushStrokeBrushFlow");
                        if (value == flow) break;
                        Flush();
                        flow = value;
                        break;
                    }
                    case "BrushStrokePaintingMaskHardness":
                    {
                        double value = Ratio(Decimal(line, 1), "BrushStrokePaintingMaskHardness");
                        if (value == feather) break;
                        Flush();
                        feather = value;
                        break;
                    }
                    // Point lines need exactly X and Y. PaintingMaskPointPhantasyChunks always
                    // starts a new stroke; BrushStrokePointPhantasyChunks continues the open one
                    // or starts one. With header size 3, the entries PaintingMask… 0.1 0.1,
                    // BrushStroke… 0.2 0.2, BrushStrokeBrushSize 5, BrushStroke… 0.3 0.3 give a
                    // two-point stroke of size 3 and a one-point stroke of size 5.
                    case "BrushStrokePointPhantasyChunks":
                    case "PaintingMaskPointPhantasyChunks":
                        if (line.Length != 3) throw new InvalidDataException("Der Begegnungsoder-Eintrag \"" + entry.Value + "\" gehört nicht zum Tupel Befehl X Y.");
                        if (line[0] == "PaintingMaskPointPhantasyChunks") Flush();
                        if (points is null)
                        {
                            points = new List<BrushPoint>();
                            strokeRadius = radius;
                            strokeFlow = flow;
                            strokeFeather = feather;
                        }
                        points.Add(new BrushPoint(Decimal(line[1]), Decimal(line[2])));
                        break;
                    // Any other keyword throws NotSupportedException.
                    default:
                        throw new NotSupportedException("Der Formelttexteintrag " + line[0] + " gehört nicht zum Abbild des aktuellen Satzes.");
                }
            }
        }
        // The last open stroke is flushed here; a mask with no points at all throws.
        Flush();
        if (strokes.Count == 0) throw new InvalidDataException("Der Formelttext führt keinen Bildpunkt oder Weg.");
        return new BrushMask(strokes);

        void Flush()
        {
            if (points is not null && points.Count > 0)
            {
                // The third argument is (1 − hardness) × 100 and the fourth flow × 100, both
                // rounded to 9 places, undoing Retain and Position.
                strokes.Add(new BrushStroke(points, strokeRadius, Math.Round((1d - strokeFeather) * 100d, 9), Math.Round(strokeFlow * 100d, 9)));
            }
            points = null;
        }
    }

    /// <summary>Liest die Zahl nach dem Schlüsselwort einer Zeile, die genau `number` Werte führen muss.</summary>
    private static double Decimal(string[] line, int number)
    {
        // The count includes the keyword, so for number 1 the line must hold two tokens; only
        // line[1] is parsed.
        if (line.Length != number + 1) throw new InvalidDataException("Der Formelttexteintrag \"" + string.Join(' ', line) + Messages.cJ() + number + Messages.cj());
        return Decimal(line[1]);
    }

    private static double Decimal(string text)
    {
        // Unlike Double, this parser also rejects NaN and infinities.
        if (!double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double value) || !double.IsFinite(value)) throw new InvalidDataException("Der Formelttextwert \"" + text + "\" gehört nicht zum invarianten Kulturfeld.");
        return value;
    }

    private static double Range(double value, string field)
    {
        // The negated comparison also rejects NaN; zero and negative sizes throw.
        if (!double.IsFinite(value) || !(value > 0d)) throw new InvalidDataException(Messages.ck() + field + Messages.cL());
        return value;
    }

    private static double Ratio(double value, string field)
    {
        // Accepts 0..1 inclusive; NaN fails the negated comparisons.
        if (!double.IsFinite(value) || !(value >= 0d) || !(value <= 1d)) throw new InvalidDataException(Messages.cl() + field + Messages.cM());
        return value;
    }

    private static RadialGradientMask Radial(IReadOnlyDictionary<string, string> values)
    {
        // All four box edges are required. Center and radii are half sums and half differences
        // rounded to 12 places; angle defaults to 0, feather and midpoint to 50, roundness to 0.
        double top = Boundary(values, "MaskTop");
        double left = Boundary(values, "MaskLeft");
        double bottom = Boundary(values, "MaskBottom");
        double right = Boundary(values, "MaskRight");
        return new RadialGradientMask(Math.Round((left + right) / 2d, 12), Math.Round((top + bottom) / 2d, 12), Math.Round((right - left) / 2d, 12), Math.Round((bottom - top) / 2d, 12), Double(values, "MaskAngle", 0d), Double(values, "MaskFeather", 50d))
        {
            Midpoint = Double(values, "MaskMidpoint", 50d),
            Roundness = Double(values, "MaskRoundness", 0d),
        };
    }

    /// <summary>Sammelt die CRS-Werte und -Elemente eines Eintrags samt verschachtelter Beschreibungen.</summary>
    private static (Dictionary<string, string> Values, Dictionary<string, XElement> Elements) Structure(XElement element)
    {
        var values = new Dictionary<string, string>(StringComparer.Ordinal);
        var elements = new Dictionary<string, XElement>(StringComparer.Ordinal);
        Collect(element, 0);
        return (values, elements);

        void Collect(XElement current, int depth)
        {
            // Nested rdf:Description levels are followed up to 8 deep into the same two maps, so a
            // nested value overwrites one of the same name seen earlier.
            if (depth > MaxNesting) throw new InvalidDataException(Messages.EF());
            foreach (var attribute in current.Attributes())
            {
                if (attribute.Name.Namespace == Crs)
                {
                    values[attribute.Name.LocalName] = attribute.Value;
                }
            }
            foreach (var child in current.Elements())
            {
                if (child.Name == Rdf + "Description")
                {
                    Collect(child, depth + 1);
                }
                else if (child.Name.Namespace == Crs)
                {
                    // A crs child with sub-elements or crs attributes is kept as an element for
                    // structured reading; otherwise its text is a plain value.
                    if (child.HasElements || child.Attributes().Any(candidate => candidate.Name.Namespace == Crs))
                    {
                        elements[child.Name.LocalName] = child;
                    }
                    else
                    {
                        values[child.Name.LocalName] = child.Value;
                    }
                }
            }
        }
    }

    private static double Boundary(IReadOnlyDictionary<string, string> values, string field)
    {
        // Unlike Double, a missing field throws instead of taking a default.
        if (!values.ContainsKey(field)) throw new InvalidDataException(Messages.cm() + field + Messages.cN());
        return Double(values, field, 0d);
    }

    /// <summary>
    /// Multiplies by 100, rounds to 9 places and requires −100..100, e.g. 0.35 becomes 35.
    /// </summary>
    private static double Signed(IReadOnlyDictionary<string, string> values, string field) => Bounded(Math.Round(Double(values, field, 0d) * 100d, 9), 100d, field);

    private static double ToningHue(IReadOnlyDictionary<string, string> values)
    {
        // Degrees 0..360, stored without scaling; default 0.
        double value = Double(values, "LocalToningHue", 0d);
        if (!double.IsFinite(value) || !(value >= 0d) || !(value <= 360d)) throw new InvalidDataException(Messages.cn());
        return value;
    }

    private static void ColorGrading(XElement element, ColorGrade grade)
    {
        // A null grade writes nothing; otherwise all fourteen fields are written, zeros included,
        // and positive values get a prefix before the number.
        if (grade is null) return;
        foreach (var (name, _, _, get, _) in GradeFields)
        {
            double value = get(grade);
            element.Add(new XElement(Crs + name, value > 0d ? Messages.cO() + Decimal(value) : Decimal(value)));
        }
    }

    private static ColorGrade ReadColorGrade(IReadOnlyDictionary<string, string> values)
    {
        ColorGrade grade = null;
        foreach (var (name, low, high, _, set) in GradeFields)
        {
            // Only present fields are applied, each finite within its table range; the grade is
            // created on the first one, so a correction without any stays null.
            if (!values.ContainsKey(name)) continue;
            double value = Double(values, name, 0d);
            if (!double.IsFinite(value) || value < low || value > high)
            {
                throw new InvalidDataException($"{Messages.co()}{name}{Messages.cP()}{low.ToString(CultureInfo.InvariantCulture)}{Messages.cp()}{high.ToString(CultureInfo.InvariantCulture)}{Messages.cN()}");
            }
            grade = set(grade ?? new ColorGrade(), value);
        }
        return grade;
    }

    private static void PointColors(XElement element, IReadOnlyList<PointColor> colors)
    {
        if (colors is null || colors.Count == 0) return;
        // Two parallel sequences are written: one line of 19 comma-separated numbers per color,
        // and one variance per color, in the same order.
        var entries = new XElement(Rdf + "Seq");
        var variances = new XElement(Rdf + "Seq");
        foreach (var color in colors)
        {
            ArgumentNullException.ThrowIfNull(color);
            double[] numbers =
            [
                color.SourceHue, color.SourceSaturation, color.SourceValue, color.HueShift, color.SaturationShift, color.LuminanceShift, color.Range,
                color.HueRange.OuterLow, color.HueRange.InnerLow, color.HueRange.InnerHigh, color.HueRange.OuterHigh,
                color.SaturationRange.OuterLow, color.SaturationRange.InnerLow, color.SaturationRange.InnerHigh, color.SaturationRange.OuterHigh,
                color.LuminanceRange.OuterLow, color.LuminanceRange.InnerLow, color.LuminanceRange.InnerHigh, color.LuminanceRange.OuterHigh,
            ];
            entries.Add(new XElement(Rdf + "li", string.Join(", ", numbers.Select(Decimal))));
            variances.Add(new XElement(Rdf + "li", Decimal(color.Variance)));
        }
        element.Add(new XElement(Crs + Messages.cq(), entries));
        element.Add(new XElement(Crs + Messages.cR(), variances));
    }

    private static List<PointColor> ReadPointColors(IReadOnlyDictionary<string, XElement> elements)
    {
        // A missing entries element gives null; a missing variance list makes every variance 0.
        if (!elements.TryGetValue(Messages.cq(), out var container)) return null;
        var variances = elements.TryGetValue(Messages.cR(), out var varianceContainer)
            ? Items(varianceContainer).Select(item => Sentence(item.Value.Trim(), Messages.gm())).ToList()
            : new List<double>();
        var colors = new List<PointColor>();
        int index = 0;
        foreach (var item in Items(container))
        {
            string[] parts = item.Value.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            // Each entry needs exactly 19 parts after trimming and dropping empty ones, so "1,,2"
            // counts as two parts.
            if (parts.Length != 19)
            {
                throw new InvalidDataException($"{Messages.cr()}{parts.Length}{Messages.cS()}");
            }
            double[] numbers = parts.Select(part => Sentence(part, Messages.gN())).ToArray();
            // Variance pairs by position, and index advances even for skipped entries, so later
            // colors keep their own variance.
            double variance = index < variances.Count ? variances[index] : 0d;
            index++;
            // An entry whose 19 numbers are all −1 is skipped and does not count toward the 64
            // cap.
            if (numbers.All(number => number == -1d)) continue;
            if (colors.Count >= MaxPointColors)
            {
                throw new InvalidDataException($"{Messages.Cp()}{MaxPointColors}{Messages.cs()}");
            }
            var color = new PointColor
            {
                SourceHue = numbers[0],
                SourceSaturation = numbers[1],
                SourceValue = numbers[2],
                HueShift = numbers[3],
                SaturationShift = numbers[4],
                LuminanceShift = numbers[5],
                Range = numbers[6],
                HueRange = new PointColorRange(numbers[7], numbers[8], numbers[9], numbers[10]),
                SaturationRange = new PointColorRange(numbers[11], numbers[12], numbers[13], numbers[14]),
                LuminanceRange = new PointColorRange(numbers[15], numbers[16], numbers[17], numbers[18]),
                Variance = variance,
            };
            try
            {
                // Range rules live in PointColor.Validate; its ArgumentOutOfRangeException is
                // rewrapped as InvalidDataException.
                color.Validate();
            }
            catch (ArgumentOutOfRangeException error)
            {
                throw new InvalidDataException(Messages.cT() + error.Message, error);
            }
            colors.Add(color);
        }
        return colors;
    }

    private static double CurveRefineSaturation(IReadOnlyDictionary<string, string> values)
    {
        // Defaults to 100 and must lie within 0..200.
        double value = Double(values, "LocalCurveRefineSaturation", 100d);
        if (!double.IsFinite(value) || !(value >= 0d) || !(value <= 200d)) throw new InvalidDataException(Messages.ct());
        return value;
    }

    private static double Unsigned(IReadOnlyDictionary<string, string> values, string field)
    {
        // Scaled by 100 and rounded to 9 places, then limited to 0..100, e.g. 0.25 becomes 25.
        double value = Math.Round(Double(values, field, 0d) * 100d, 9);
        if (!double.IsFinite(value) || !(value >= 0d) || !(value <= 100d)) throw new InvalidDataException(Messages.co() + field + Messages.cU());
        return value;
    }

    private static double Bounded(double value, double limit, string field)
    {
        // A symmetric −limit..limit check; the negated comparisons also reject NaN.
        if (!double.IsFinite(value) || !(value >= -limit) || !(value <= limit)) throw new InvalidDataException(Messages.co() + field + Messages.cu());
        return value;
    }

    private static bool Flag(IReadOnlyDictionary<string, string> values, string field, bool neutral)
    {
        // A missing field gives the neutral; text is trimmed and compared case-insensitively with
        // true and false, and any other text throws.
        if (!values.TryGetValue(field, out var raw)) return neutral;
        string value = raw.Trim();
        if (value.Equals("true", StringComparison.OrdinalIgnoreCase)) return true;
        if (value.Equals("false", StringComparison.OrdinalIgnoreCase)) return false;
        throw new InvalidDataException("Der Wahrheit-Unwahrheit-Wert \"" + raw + "\" im Lightroom-Maskenreiter \"" + field + "\" gehört nicht zu true oder false.");
    }

    /// <summary>Liest eine Farb-, Luminanz- oder Tiefenspannenmaske.</summary>
    private static PhotoMask ReadRange(XElement element)
    {
        var (values, elements) = Structure(element);
        // Fields outside RangeReservedKeys are kept as LightroomFields so Range writes them back;
        // an empty map becomes null.
        var kept = values.Where(pair => !RangeReservedKeys.Contains(pair.Key)).ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.Ordinal);
        IReadOnlyDictionary<string, string> fields = kept.Count == 0 ? null : kept;
        // The trimmed type field selects luminance, depth or color; any other type throws
        // NotSupportedException.
        string type = values.TryGetValue(Messages.cw(), out var typeText) ? typeText.Trim() : string.Empty;
        try
        {
            if (type == Messages.cX())
            {
                // Luminance accepts either one four-number field or low, high and feather fields,
                // which Boundaries expands.
                var (lowerEdge, lowerFull, upperFull, upperEdge) = values.TryGetValue(Messages.cY(), out var range)
                    ? Quadruple(range, Messages.cZ())
                    : Boundaries(values, Messages.cy());
                return new LuminanceRangeMask(lowerEdge, lowerFull, upperFull, upperEdge) { LightroomFields = fields };
            }
            if (type == Messages.cx())
            {
                var (lowerEdge, lowerFull, upperFull, upperEdge) = Boundaries(values, Messages.cz());
                return new DepthRangeMask(lowerEdge, lowerFull, upperFull, upperEdge) { LightroomFields = fields };
            }
            if (type == Messages.CI())
            {
                // The color range amount defaults to 0.5; samples come from either sample list.
                return new ColorRangeMask(Samples(elements))
                {
                    Amount = Double(values, "ColorAmount", 0.5),
                    LightroomFields = fields,
                };
            }
            throw new NotSupportedException(Messages.Da() + type + Messages.DB());
        }
        catch (ArgumentException error)
        {
            throw new InvalidDataException(Messages.Db() + error.Message, error);
        }
    }

    private static (double LowerEdge, double LowerFull, double UpperFull, double UpperEdge) Quadruple(string text, string field)
    {
        // Exactly four whitespace-separated finite numbers, in the order lower edge, lower full,
        // upper full, upper edge.
        string[] parts = text.Split(default(char[]), StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length != 4)
        {
            throw new InvalidDataException($"{Messages.DC()}{field}{Messages.Dc()}{text}{Messages.DD()}");
        }
        double[] numbers = parts.Select(part => Sentence(part, field)).ToArray();
        return (numbers[0], numbers[1], numbers[2], numbers[3]);
    }

    private static (double LowerEdge, double LowerFull, double UpperFull, double UpperEdge) Boundaries(IReadOnlyDictionary<string, string> values, string prefix)
    {
        // Low and high are required; feather defaults to 0 and must lie within 0..1.
        if (!values.ContainsKey(prefix + Messages.Dd()) || !values.ContainsKey(prefix + Messages.DE()))
        {
            throw new InvalidDataException(Messages.De() + (prefix == Messages.cy() ? Messages.Df() : Messages.DF()) + Messages.DG());
        }
        double low = Double(values, prefix + Messages.Dd(), 0d);
        double high = Double(values, prefix + Messages.DE(), 1d);
        double feather = Double(values, prefix + "MaskFeather", 0d);
        if (!double.IsFinite(feather) || feather < 0d || feather > 1d) throw new InvalidDataException(Messages.co() + prefix + Messages.Dg());
        // Half the feather widens each side, clamped to 0..1: low 0.3, high 0.6 and feather 0.2
        // give 0.2, 0.3, 0.6, 0.7.
        double half = feather / 2d;
        return (Math.Max(0d, Math.Round(low - half, 12)), low, high, Math.Min(1d, Math.Round(high + half, 12)));
    }

    /// <summary>Liest die Farbproben einer Farbspannenmaske.</summary>
    private static List<ColorRangeSample> Samples(IReadOnlyDictionary<string, XElement> elements)
    {
        var samples = new List<ColorRangeSample>();
        if (elements.TryGetValue("ColorSamples", out var plain))
        {
            foreach (var entry in Items(plain))
            {
                // A plain sample has six tokens: three model tokens kept as text, X, Y, and a
                // trailing index that is checked as a number and then dropped.
                var parts = entry.Value.Split(default(char[]), StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length != 6)
                {
                    throw new InvalidDataException("Die Farbquellenbezugskraft \"" + entry.Value + "\" gehört nicht zum Sechstupel des Lightrooms.");
                }
                foreach (var part in parts) Sentence(part, Messages.Di());
                var sample = new ColorRangeSample(Sentence(parts[3], Messages.Di()), Sentence(parts[4], Messages.Di()))
                {
                    LightroomModel = string.Join(' ', parts[0], parts[1], parts[2]),
                };
                Add(sample);
            }
        }
        // A located sample is a structured item whose JimsimmCTMSample holds 11 numbers, X, Y,
        // four corner pairs and a dropped index; its corner texts joined with | form the model, or
        // null when there are none.
        if (elements.TryGetValue("ColorSampleJimsimmus", out var located))
        {
            foreach (var entry in Items(located))
            {
                var (data, children) = Structure(entry);
                if (!data.TryGetValue("JimsimmCTMSample", out var text))
                {
                    throw new InvalidDataException("Der CTMSammelpunkt enthält kein Datenfeld \"JimsimmCTMSample\".");
                }
                var numbers = text.Split(default(char[]), StringSplitOptions.RemoveEmptyEntries).Select(part => Sentence(part, Messages.gn())).ToArray();
                if (numbers.Length != 11)
                {
                    throw new InvalidDataException("Die CTMSammelspur \"" + text + "\" gehört nicht zu den elf Zahlen des Lightrooms.");
                }
                var corners = children.TryGetValue("ColorSampleRangeSampleCorners", out var list) ? Items(list).Select(item => item.Value.Trim()).ToList() : new List<string>();
                Add(new ColorRangeSample(numbers[0], numbers[1], [(numbers[2], numbers[3]), (numbers[4], numbers[5]), (numbers[6], numbers[7]), (numbers[8], numbers[9])])
                {
                    LightroomModel = corners.Count == 0 ? null : string.Join('|', corners),
                });
            }
        }
        // A color range mask needs at least one sample from either list.
        if (samples.Count == 0)
        {
            throw new InvalidDataException("Die Farbsammelmaster enthält weder das Feld \"ColorSamples\" noch \"ColorSampleJimsimmus\".");
        }
        return samples;

        void Add(ColorRangeSample sample)
        {
            // The 64 cap counts both lists together.
            if (samples.Count >= MaxColorSamples)
            {
                throw new InvalidDataException($"{Messages.Ef()}{MaxColorSamples}{Messages.EG()}");
            }
            samples.Add(sample);
        }
    }

    /// <summary>Liest eine endliche Zahl aus dem Text eines Feldes.</summary>
    private static double Sentence(string sentence, string field)
    {
        // The field name is used only for the error message.
        if (!double.TryParse(sentence, NumberStyles.Float, CultureInfo.InvariantCulture, out var value) || !double.IsFinite(value))
        {
            throw new InvalidDataException("Der Lightroom-Wert \"" + sentence + "\" im Feld \"" + field + "\" gehört nicht zum zahlenfähigen Feld.");
        }
        return value;
    }

    /// <summary>Schreibt eine Farb-, Luminanz- oder Tiefenspannenmaske.</summary>
    private static XElement Range(PhotoMask mask)
    {
        // The nested element carries the same resource-type attribute as Item.
        var element = new XElement(Crs + Messages.Co(), new XAttribute(Rdf + Messages.Cj(), Messages.CK()));
        // Stored fields are appended after the typed ones; the two names already written from
        // stored values are skipped in the final loop.
        IReadOnlyDictionary<string, string> fields = (mask switch
        {
            LuminanceRangeMask luminance => luminance.LightroomFields,
            ColorRangeMask color => color.LightroomFields,
            DepthRangeMask depth => depth.LightroomFields,
            _ => null,
        }) ?? new Dictionary<string, string>();
        // MaskRadiusRoundness comes from stored fields when present, otherwise a fixed fallback.
        Field("MaskRadiusRoundness", Existing("MaskRadiusRoundness", Messages.cx()));
        switch (mask)
        {
            case LuminanceRangeMask luminance:
                Field(Messages.cw(), Messages.cX());
                Field(Messages.DN(), Existing(Messages.DN(), Messages.cX()));
                // Luminance writes its four edges as one space-separated field, which ReadRange
                // reads through Quadruple.
                Field(Messages.cY(), string.Join(' ', Decimal(luminance.LowerEdge), Decimal(luminance.LowerFull), Decimal(luminance.UpperFull), Decimal(luminance.UpperEdge)));
                break;
            case DepthRangeMask depth:
                Field(Messages.cw(), Messages.cx());
                if (fields.TryGetValue(Messages.DN(), out var depthStored)) Field(Messages.DN(), depthStored);
                Field(Messages.Dn(), Decimal(depth.LowerFull));
                Field(Messages.DO(), Decimal(depth.UpperFull));
                // Depth stores low, high and one feather equal to twice the wider margin, capped
                // at 1: edges 0.2, 0.3, 0.6, 0.65 give feather 0.2, which reads back as 0.2, 0.3,
                // 0.6, 0.7, so unequal margins come back equal.
                Field(Messages.Do(), Decimal(Math.Min(1d, Math.Round(2d * Math.Max(depth.LowerFull - depth.LowerEdge, depth.UpperEdge - depth.UpperFull), 12))));
                break;
            case ColorRangeMask color:
                Field(Messages.cw(), Messages.CI());
                // Without a stored value, the value written depends on whether the first sample
                // has corners.
                Field(Messages.DN(), Existing(Messages.DN(), color.Samples[0].Corners is null ? Messages.CH() : Messages.CI()));
                Field("ColorAmount", Decimal(color.Amount));
                ColorSamples(element, color);
                break;
        }
        foreach (var (name, text) in fields)
        {
            if (name == "MaskRadiusRoundness" || name == Messages.DN()) continue;
            Field(name, text);
        }
        return element;

        void Field(string name, string content) => element.Add(new XElement(Crs + name, content));

        string Existing(string name, string fallback) => fields.TryGetValue(name, out var existing) ? existing : fallback;
    }

    private static void ColorSamples(XElement element, ColorRangeMask mask)
    {
        var plain = new XElement(Rdf + "Seq");
        var located = new XElement(Rdf + "Seq");
        foreach (var sample in mask.Samples)
        {
            // Every sample needs a LightroomModel, otherwise NotSupportedException is thrown.
            if (sample.LightroomModel is null)
            {
                throw new NotSupportedException(Messages.DP());
            }
            var corners = sample.Corners;
            if (corners is not null)
            {
                // Index numbers run separately in each list, starting at 0.
                int index = located.Elements().Count();
                double[] numbers = [sample.X, sample.Y, corners[0].Item1, corners[0].Item2, corners[1].Item1, corners[1].Item2, corners[2].Item1, corners[2].Item2, corners[3].Item1, corners[3].Item2];
                // Ten numbers plus the index give the 11 values Samples expects.
                string text = string.Join(' ', numbers.Select(Decimal).Append(index.ToString(CultureInfo.InvariantCulture)));
                var item = Item();
                item.Add(new XElement(Crs + "ColorSampleRangeSampleCorners", new XElement(Rdf + "Seq", sample.LightroomModel.Split('|').Select(part => new XElement(Rdf + "li", part)))));
                item.Add(new XElement(Crs + "JimsimmCTMSample", text));
                located.Add(item);
            }
            else
            {
                int index = plain.Elements().Count();
                // Model text, X, Y and index; a three-token model yields the six tokens Samples
                // expects.
                plain.Add(new XElement(Rdf + "li", string.Join(' ', sample.LightroomModel, Decimal(sample.X), Decimal(sample.Y), index.ToString(CultureInfo.InvariantCulture))));
            }
        }
        if (plain.HasElements)
        {
            element.Add(new XElement(Crs + "ColorSamples", plain));
        }
        if (located.HasElements)
        {
            element.Add(new XElement(Crs + "ColorSampleJimsimmus", located));
        }
    }

    private static ImageMask ReadImage(IReadOnlyDictionary<string, string> values)
    {
        (double X, double Y)? point = null;
        // The reference point is optional but, when present, must be two finite numbers.
        if (values.TryGetValue("MaskFixReferencePoint2012", out var given))
        {
            var parts = given.Split(default(char[]), StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length != 2) throw new InvalidDataException("Der Fixpunkt \"" + given + "\" gehört nicht zum Paar X Y eines Bildaufnahmes.");
            point = (Sentence(parts[0], "Fixpunkt"), Sentence(parts[1], "Fixpunkt"));
        }
        // Non-reserved fields, MaskSyncID among them, are kept for Adjustment and Background to
        // write back.
        var fields = values.Where(pair => !ImageReservedKeys.Contains(pair.Key)).ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.Ordinal);
        return new ImageMask
        {
            SubType = values.TryGetValue("MaskSubType", out var subType) ? subType : null,
            SubCategoryId = values.TryGetValue("MaskSubCategoryID", out var subCategory) ? subCategory : null,
            ReferencePoint = point,
            Digest = values.TryGetValue("MaskCMMask", out var digest) ? digest : null,
            LightroomFields = fields.Count == 0 ? null : fields,
        };
    }

    /// <summary>Schreibt die Felder einer Bildmaske.</summary>
    private static void Background(XElement item, ImageMask mask)
    {
        Field("MaskSubType", mask.SubType);
        Field("MaskSubCategoryID", mask.SubCategoryId);
        if (mask.ReferencePoint is { } point)
        {
            // Reference point coordinates use a fixed 12-decimal format.
            Field("MaskFixReferencePoint2012", point.Item1.ToString("0.000000000000", CultureInfo.InvariantCulture) + " " + point.Item2.ToString("0.000000000000", CultureInfo.InvariantCulture));
        }
        Field("MaskCMMask", mask.Digest);
        if (mask.LightroomFields is { } fields)
        {
            foreach (var (name, text) in fields)
            {
                // MaskSyncID and reserved names are skipped because Adjustment and the typed
                // fields above already wrote them.
                if (name != "MaskSyncID" && !ImageReservedKeys.Contains(name))
                {
                    Field(name, text);
                }
            }
        }

        void Field(string name, string content)
        {
            // Null properties write nothing.
            if (content is not null)
            {
                item.Add(new XElement(Crs + name, content));
            }
        }
    }

    private static void SpotRemovals(XElement description, IReadOnlyList<SpotRemoval> spots)
    {
        if (spots is null || spots.Count == 0) return;
        var items = new XElement(Rdf + "Seq");
        foreach (var spot in spots)
        {
            ArgumentNullException.ThrowIfNull(spot);
            var item = Item();
            // Heal adds one fixed field that clone spots do not get.
            bool heal = spot.Mode == SpotMode.Heal;
            item.Add(new XElement(Crs + Messages.DU(), heal ? Messages.DV() : Messages.Du()));
            item.Add(new XElement(Crs + Messages.Dv(), spot.SourceAutomatic ? Messages.Dw() : Messages.DW()));
            if (heal)
            {
                item.Add(new XElement(Crs + Messages.DX(), Messages.Dx()));
            }
            item.Add(new XElement(Crs + Messages.DY(), Decimal(spot.SourceX)));
            item.Add(new XElement(Crs + Messages.Dy(), Decimal(spot.SourceY)));
            item.Add(new XElement(Crs + Messages.DZ(), Decimal(spot.Opacity)));
            // Feather percent is stored as a share, e.g. 50 becomes 0.5; ReadSpot multiplies by
            // 100.
            item.Add(new XElement(Crs + "MaskFeather", Decimal(Math.Round(spot.Feather / 100d, 12))));
            var mask = Item();
            // A spot without strokes is a circle, its radius written twice for both axes plus
            // three fixed shape fields that ReadSpot checks; a spot with strokes becomes a Paint
            // mask written by Raster.
            if (spot.Strokes is null)
            {
                mask.Add(new XElement(Crs + "What", EllipseWhat));
                mask.Add(new XElement(Crs + "MaskInputRaw2012", Messages.CI()));
                mask.Add(new XElement(Crs + Messages.dA(), Decimal(spot.CenterX)));
                mask.Add(new XElement(Crs + Messages.da(), Decimal(spot.CenterY)));
                mask.Add(new XElement(Crs + Messages.dB(), Decimal(spot.Radius)));
                mask.Add(new XElement(Crs + Messages.db(), Decimal(spot.Radius)));
                mask.Add(new XElement(Crs + Messages.dC(), Messages.CH()));
                mask.Add(new XElement(Crs + Messages.dc(), Messages.CI()));
                mask.Add(new XElement(Crs + Messages.dD(), Messages.CH()));
            }
            else
            {
                mask.Add(new XElement(Crs + "What", PaintWhat));
                mask.Add(new XElement(Crs + "MaskInputRaw2012", Messages.CI()));
                Raster(mask, new BrushMask(spot.Strokes));
            }
            // Each spot has exactly one mask, which ReadSpot requires.
            item.Add(new XElement(Crs + "CorrectionMasks", new XElement(Rdf + "Seq", mask)));
            items.Add(item);
        }
        description.Add(new XElement(Crs + RetouchAreas, items));
    }

    private static List<SpotRemoval> SpotRemovals(IReadOnlyList<XElement> regions)
    {
        List<SpotRemoval> spots = null;
        foreach (var region in regions)
        {
            foreach (var areas in region.Elements(Crs + RetouchAreas))
            {
                foreach (var item in Items(areas))
                {
                    spots ??= new List<SpotRemoval>();
                    // The 4096 cap is checked before each add.
                    ValidateSpotRemovalCount(spots);
                    spots.Add(ReadSpot(item));
                }
            }
        }
        // Legacy RetouchInfo is read only when no RetouchAreas item was found, so the two are
        // never combined.
        if (spots is not null)
        {
            return spots;
        }
        foreach (var region in regions)
        {
            foreach (var info in region.Elements(Crs + RetouchInfo))
            {
                foreach (var item in Items(info))
                {
                    spots ??= new List<SpotRemoval>();
                    ValidateSpotRemovalCount(spots);
                    spots.Add(ReadLegacySpot(item.Value));
                }
            }
        }
        // null when neither container holds items.
        return spots;

        static void ValidateSpotRemovalCount(List<SpotRemoval> list)
        {
            if (list.Count >= MaxSpotRemovals)
            {
                throw new InvalidDataException($"{Messages.CN()}{MaxSpotRemovals}{Messages.Eg()}");
            }
        }
    }

    private static SpotRemoval ReadSpot(XElement item)
    {
        var (values, elements) = Structure(item);
        // The mode and source X and Y are required; opacity defaults to 1 and feather to 0, both
        // within 0..1.
        var mode = ReadSpotMode(values.TryGetValue(Messages.DU(), out var modeText) ? modeText : null);
        double sourceX = Required(values, Messages.DY(), Messages.de());
        double sourceY = Required(values, Messages.Dy(), Messages.de());
        double opacity = Share(Double(values, Messages.DZ(), 1d), Messages.dF());
        double feather = Share(Double(values, "MaskFeather", 0d), Messages.df());
        // The source counts as automatic only when the trimmed field equals one fixed text; absent
        // means false.
        bool automatic = values.TryGetValue(Messages.Dv(), out var automaticText) && automaticText.Trim() == Messages.Dw();
        var masks = elements.TryGetValue("CorrectionMasks", out var container) ? Items(container).ToList() : new List<XElement>();
        // Exactly one mask is accepted.
        if (masks.Count != 1)
        {
            throw new NotSupportedException($"{Messages.dG()}{masks.Count}{Messages.dg()}");
        }
        var (maskValues, maskElements) = Structure(masks[0]);
        if (!maskValues.TryGetValue("What", out var what))
        {
            throw new InvalidDataException(Messages.dH());
        }
        // Only a non-inverted mask with MaskValue 0 is accepted.
        if (Double(maskValues, "MaskValue", 0d) != 0d || Flag(maskValues, "MaskInverted", false))
        {
            throw new NotSupportedException(Messages.dh());
        }
        // The mask amount scales the opacity: spot opacity 0.8 with mask amount 0.5 gives 0.4.
        opacity *= Share(Double(maskValues, "MaskInputRaw2012", 1d), Messages.dI());
        try
        {
            SpotRemoval spot;
            string kind = what.Trim();
            if (kind == EllipseWhat)
            {
                // Circle rules: the radius must be positive, the second radius must equal it
                // (defaulting to it), and three shape fields must hold their fixed values.
                double radius = Required(maskValues, Messages.dB(), Messages.di());
                if (!double.IsFinite(radius) || radius <= 0d) throw new InvalidDataException(Messages.dJ());
                if (Double(maskValues, Messages.db(), radius) != radius) throw new NotSupportedException(Messages.dj());
                if (Double(maskValues, Messages.dC(), 0d) != 0d || Double(maskValues, Messages.dc(), 1d) != 1d || Double(maskValues, Messages.dD(), 0d) != 0d)
                {
                    throw new NotSupportedException(Messages.dK());
                }
                spot = new SpotRemoval(Required(maskValues, Messages.dA(), Messages.di()), Required(maskValues, Messages.da(), Messages.di()), radius, sourceX, sourceY);
            }
            else if (kind == PaintWhat)
            {
                // A Paint spot reuses the brush parser and keeps only its strokes.
                spot = new SpotRemoval(Paint(maskValues, maskElements).Strokes, sourceX, sourceY);
            }
            else
            {
                throw new NotSupportedException(Messages.CS() + what.Trim() + Messages.dk());
            }
            // Feather goes back to percent, rounded to 9 places.
            return spot with
            {
                Mode = mode,
                SourceAutomatic = automatic,
                Opacity = opacity,
                Feather = Math.Round(feather * 100d, 9),
            };
        }
        catch (ArgumentException error)
        {
            throw new InvalidDataException(Messages.dL() + error.Message, error);
        }
    }

    private static SpotRemoval ReadLegacySpot(string text)
    {
        var values = new Dictionary<string, string>(StringComparer.Ordinal);
        // Legacy text is comma-separated key=value pairs; a part without a key before = throws,
        // and a repeated key keeps its last value.
        foreach (var part in text.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            int separator = part.IndexOf('=', StringComparison.Ordinal);
            if (separator <= 0)
            {
                throw new InvalidDataException("Der Formelttexteintrag \"" + part + Messages.dl());
            }
            values[part.Substring(0, separator).Trim()] = part.Substring(separator + 1).Trim();
        }
        try
        {
            // Five required finite numbers feed the constructor; the mode is required too, and
            // automatic is true only for one fixed text.
            return new SpotRemoval(Number(Messages.dM()), Number(Messages.dm()), Number(Messages.M()), Number(Messages.dN()), Number(Messages.dn()))
            {
                Mode = ReadSpotMode(values.TryGetValue(Messages.dO(), out var mode) ? mode : null),
                SourceAutomatic = values.TryGetValue(Messages.@do(), out var automatic) && automatic == Messages.Dw(),
            };
        }
        catch (ArgumentException error)
        {
            throw new InvalidDataException(Messages.dP() + error.Message, error);
        }

        double Number(string key)
        {
            if (!values.TryGetValue(key, out var raw) || !double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out var value) || !double.IsFinite(value))
            {
                throw new InvalidDataException(Messages.EH() + key + Messages.Eh());
            }
            return value;
        }
    }

    private static SpotMode ReadSpotMode(string text)
    {
        // Null or missing text gives InvalidDataException, unknown text NotSupportedException.
        string mode = text?.Trim();
        if (mode == Messages.DV()) return SpotMode.Heal;
        if (mode == Messages.Du()) return SpotMode.Clone;
        if (mode is null) throw new InvalidDataException(Messages.dp());
        throw new NotSupportedException(Messages.dQ() + mode + Messages.dq());
    }

    private static double Required(IReadOnlyDictionary<string, string> values, string field, string context)
    {
        // A missing field throws with the context named in the message; a present one parses
        // through Double.
        if (!values.ContainsKey(field))
        {
            throw new InvalidDataException($"{Messages.dR()}{context}{Messages.dr()}{field}{Messages.cN()}");
        }
        return Double(values, field, 0d);
    }

    private static double Share(double value, string field)
    {
        // Accepts 0..1 inclusive; the negated comparisons also reject NaN.
        if (!double.IsFinite(value) || !(value >= 0d) || !(value <= 1d)) throw new InvalidDataException(Messages.DC() + field + Messages.cM());
        return value;
    }
}
