/*
 * Turns a DevelopRecipe into an XMP packet of crs: properties and reads such a packet back into a
 * recipe. Build writes the global sliders, tone curves and colour mixer into one rdf:Description,
 * then hands local corrections and spot repairs to AddLocalAdjustments and AddSpotRemovals, which
 * nest rdf:Seq lists of resource items. Parse loads the text with DTDs prohibited and gathers the
 * crs: values and lists of every top-level rdf:Description into name-keyed dictionaries. The Read
 * helpers then build model objects, throwing InvalidDataException or NotSupportedException on bad
 * input. Write and read helpers apply inverse scalings, such as local contrast divided by 100 on
 * writing and multiplied by 100 on reading.
 */
using System.Globalization;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using AlnoTo.Imaging;
using AlnoTo.Krypto.Alt;

namespace AlnoTo.Imaging.Bearbeitung;

/// <summary>
/// Schreibt und liest eine Entwicklungsrecheip als Adobe-XMP-Sidecar, so dass Lightroom Classic, Camera Raw und Bridge die Bearbeitung am Original erkennen.
/// </summary>
/// <remarks>
/// Im Sidecar steht nur, was die Bearbeitung geaendert hat; neutrale Werte bleiben draussen, und fremde Namensraeume, die dieses Modul nicht kennt, bleiben beim Lesen auf ihren Wegen. Der Rotationswinkel liegt nicht in diesem Modul, sondern in der Drehmetadatenkette des Dekodierers, und darum ist crs:CropAngle hier nicht zu finden.
/// </remarks>
public static class DevelopRecipeXmp
{
    /// <summary>
    /// Parse compares element and attribute namespaces against this value to pick out crs:
    /// properties; it holds the same URI as CrsNamespace, which the writer binds to the crs prefix.
    /// </summary>
    private static readonly XNamespace Crs = "http://ns.adobe.com/camera-raw-settings/1.0/";
    private static readonly XNamespace Rdf = "http://www.w3.org/1999/02/22-rdf-syntax-ns#";
    /// <summary>
    /// Namespace of the outer x:xmpmeta wrapper that Build puts around the rdf:RDF element.
    /// </summary>
    private static readonly XNamespace X = "adobe:ns:meta/";

    /// <summary>
    /// Fixed band order for both writing and reading the colour mixer; each name is appended to
    /// HueAdjustment, SaturationAdjustment and LuminanceAdjustment, so Red gives
    /// crs:HueAdjustmentRed, crs:SaturationAdjustmentRed and crs:LuminanceAdjustmentRed.
    /// </summary>
    private static readonly (ColorBand Band, string Name)[] BandNames =
    [
        (ColorBand.Red, "Red"),
        (ColorBand.Orange, "Orange"),
        (ColorBand.Yellow, "Yellow"),
        (ColorBand.Green, "Green"),
        (ColorBand.Aqua, "Aqua"),
        (ColorBand.Blue, "Blue"),
        (ColorBand.Purple, "Purple"),
        (ColorBand.Magenta, "Magenta"),
    ];

    /// <summary>Der Namensraum, in dem Camera Raw die Werte ablegt.</summary>
    public const string CrsNamespace = "http://ns.adobe.com/camera-raw-settings/1.0/";

    /// <summary>Die Endung des Sidecars, die Camera Raw und die angrenzenden Programme neben einem Original erwarten.</summary>
    public const string FileExtension = ".xmp";

    /// <summary>Baut das XMP-Paket einer Entwicklungsrecheip, fertig zum Hineinlegen neben die Datei.</summary>
    public static string Build(DevelopRecipe recipe)
    {
        ArgumentNullException.ThrowIfNull(recipe);
        // Every global value becomes a child element of this single description; the empty
        // rdf:about and the crs prefix declaration sit on it so the children serialize as
        // crs:Name.
        XElement description = new(Rdf + "Description",
            new XAttribute(Rdf + "about", string.Empty),
            new XAttribute(XNamespace.Xmlns + "crs", CrsNamespace));
        // Temperature is left out when it equals 6500, the same fallback ReadNumber uses on
        // reading, so a neutral temperature round-trips without an element; every other slider
        // here is omitted at 0.
        Number("Temperature", recipe.TemperatureKelvin, 6500);
        Number("Tint", recipe.Tint);
        Number("Exposure2012", recipe.Exposure);
        Number("Contrast2012", recipe.Contrast);
        Number("Highlights2012", recipe.Highlights);
        Number("Shadows2012", recipe.Shadows);
        Number("Whites2012", recipe.Whites);
        Number("Blacks2012", recipe.Blacks);
        Number("Clarity2012", recipe.Clarity);
        Number("Dehaze", recipe.Dehaze);
        Number("Vibrance", recipe.Vibrance);
        Number("Saturation", recipe.Saturation);
        // Each curve is written only when the recipe has one; a null curve leaves no element, and
        // ReadCurve then returns null for it.
        AddCurve(description, "ToneCurvePV2012", recipe.Curve);
        AddCurve(description, "ToneCurvePV2012Red", recipe.RedCurve);
        AddCurve(description, "ToneCurvePV2012Green", recipe.GreenCurve);
        AddCurve(description, "ToneCurvePV2012Blue", recipe.BlueCurve);
        // A null mixer writes nothing, and a present mixer writes only nonzero band values, so a
        // mixer whose bands are all neutral also leaves no element and reads back as null.
        if (recipe.Mixer is { } mixer)
        {
            foreach ((ColorBand band, string name) in BandNames)
            {
                ColorBandAdjustment adjustment = mixer[band];
                // The model keeps mixer values as fractions while the sidecar holds whole percent:
                // hue 0.123 becomes 12.3, rounds away from zero to 12, and ReadMixer reads it back
                // as 0.12. Number drops it when the rounded result is 0.
                Number("HueAdjustment" + name, Round(adjustment.Hue * 100));
                Number("SaturationAdjustment" + name, Round(adjustment.Saturation * 100));
                Number("LuminanceAdjustment" + name, Round(adjustment.Luminance * 100));
            }
        }

        // Local corrections and spot repairs follow the global values; each helper returns without
        // adding anything for a null or empty list.
        AddLocalAdjustments(description, recipe.LocalAdjustments);
        AddSpotRemovals(description, recipe.SpotRemovals);
        // The rdf:RDF element declares the rdf prefix, x:xmptk records the writing tool string,
        // and the description becomes the only child of rdf:RDF.
        XElement packet = new(X + "xmpmeta",
            new XAttribute(XNamespace.Xmlns + "x", X.NamespaceName),
            new XAttribute(X + "xmptk", "Wellavik.PDFTools"),
            new XElement(Rdf + "RDF", new XAttribute(XNamespace.Xmlns + "rdf", Rdf.NamespaceName), description));
        StringBuilder text = new();
        // The xpacket processing instructions wrap the serialized XML as the XMP packet format
        // describes, and end="w" marks the packet as writable; the id text is emitted verbatim.
        text.Append("<?xpacket begin=\"\" id=\"W5M0MpCehiHzreSzNTczkc9d\"?>\n");
        // SaveOptions.None gives indented output.
        text.Append(packet.ToString(SaveOptions.None));
        text.Append("\n<?xpacket end=\"w\"?>");
        return text.ToString();

        // Writes one crs: element only when the value differs exactly from its neutral, so
        // 0.0000001 is still written. "R" with the invariant culture gives text that parses back
        // to the same double, so 0.1 stays "0.1".
        void Number(string name, double value, double neutral = 0)
        {
            if (value == neutral)
            {
                return;
            }

            description.Add(new XElement(Crs + name, value.ToString("R", CultureInfo.InvariantCulture)));
        }
    }

    /// <summary>Liest eine Entwicklungsrecheip aus einem XMP-Paket aus Text.</summary>
    /// <remarks>
    /// Fehlende Werte nehmen die Vorgabe des Programms; Tonwertkurven und Farbmischer, die das Programm nicht kennt, fallen weg.
    /// </remarks>
    public static DevelopRecipe Parse(string packet)
    {
        ArgumentNullException.ThrowIfNull(packet);
        // DTD processing is prohibited and no resolver is set, so a packet that carries a DOCTYPE
        // fails during Load and reaches the caller as the InvalidDataException below instead of
        // having entities expanded.
        XmlReaderSettings secure = new() { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null };
        XDocument document;
        try
        {
            using StringReader text = new(packet);
            using XmlReader xml = XmlReader.Create(text, secure);
            document = XDocument.Load(xml);
        }
        catch (XmlException problem)
        {
            // Only XML syntax errors are wrapped here; the helpers below raise
            // InvalidDataException or NotSupportedException themselves.
            throw new InvalidDataException("Das XMP-Sidecar ist kein gueltiges XML.", problem);
        }

        // Simple crs: values by local name; when several top-level descriptions carry the same
        // name, the later one overwrites the earlier.
        Dictionary<string, string> values = new(StringComparer.Ordinal);
        // List-valued crs: properties by local name, holding the text of every rdf:li found
        // anywhere below the property.
        Dictionary<string, List<string>> structs = new(StringComparer.Ordinal);
        // The descriptions are collected once and reused by ReadLocalAdjustments and
        // ReadSpotRemovals, which read their containers directly instead of these dictionaries.
        List<XElement> topLevel =
        [
            .. document.Descendants(Rdf + "RDF").Elements(Rdf + "Description"),
        ];
        foreach (XElement element in topLevel)
        {
            foreach (XAttribute attribute in element.Attributes())
            {
                // XMP allows a simple property as an attribute on the description, so crs:
                // attributes feed the same dictionary as crs: child elements.
                if (attribute.Name.Namespace == Crs)
                {
                    values[attribute.Name.LocalName] = attribute.Value;
                }
            }

            foreach (XElement child in element.Elements())
            {
                if (child.Name.Namespace != Crs)
                {
                    continue;
                }

                // A property with at least one rdf:li descendant counts as a list, otherwise its
                // text is a simple value. Correction and retouch containers land in structs this
                // way too, but only the tone curve names are looked up from it.
                if (child.Descendants(Rdf + "li").Select(li => li.Value).ToList() is { Count: > 0 } items)
                {
                    structs[child.Name.LocalName] = items;
                }
                else
                {
                    values[child.Name.LocalName] = child.Value;
                }
            }
        }

        // Reading the mixer before the initializer keeps its null result when no band carries a
        // value.
        ColorMixer? mixer = ReadMixer(values);

        // Each missing slider falls back to the same neutral that Build omits, so a neutral value
        // written as nothing reads back as that neutral.
        return new DevelopRecipe
        {
            TemperatureKelvin = ReadNumber(values, "Temperature", 6500),
            Tint = ReadNumber(values, "Tint"),
            Exposure = ReadNumber(values, "Exposure2012"),
            Contrast = ReadNumber(values, "Contrast2012"),
            Highlights = ReadNumber(values, "Highlights2012"),
            Shadows = ReadNumber(values, "Shadows2012"),
            Whites = ReadNumber(values, "Whites2012"),
            Blacks = ReadNumber(values, "Blacks2012"),
            Clarity = ReadNumber(values, "Clarity2012"),
            Dehaze = ReadNumber(values, "Dehaze"),
            Vibrance = ReadNumber(values, "Vibrance"),
            Saturation = ReadNumber(values, "Saturation"),
            Curve = ReadCurve(structs, "ToneCurvePV2012"),
            RedCurve = ReadCurve(structs, "ToneCurvePV2012Red"),
            GreenCurve = ReadCurve(structs, "ToneCurvePV2012Green"),
            BlueCurve = ReadCurve(structs, "ToneCurvePV2012Blue"),
            Mixer = mixer,
            LocalAdjustments = ReadLocalAdjustments(topLevel),
            SpotRemovals = ReadSpotRemovals(topLevel),
        };
    }

    /// <summary>
    /// Writes a curve as an rdf:Seq of "x, y" pairs in whole steps of 0..255; a null curve writes
    /// nothing. WriteCorrection also uses it for crs:MainCurve.
    /// </summary>
    private static void AddCurve(XElement description, string name, ToneCurve? curve)
    {
        if (curve is null)
        {
            return;
        }

        XElement seq = new(Rdf + "Seq");
        foreach (ToneCurvePoint point in curve.Points)
        {
            // Points are clamped to 0..1 and scaled to 255, rounding halves away from zero: input
            // 0.5 gives 127.5 and is written as 128, which ReadCurve turns back into 128/255,
            // about 0.502.
            int input = (int)Math.Round(Math.Clamp(point.Input, 0d, 1d) * 255d, MidpointRounding.AwayFromZero);
            int output = (int)Math.Round(Math.Clamp(point.Output, 0d, 1d) * 255d, MidpointRounding.AwayFromZero);
            seq.Add(new XElement(Rdf + "li", string.Create(CultureInfo.InvariantCulture, $"{input}, {output}")));
        }

        description.Add(new XElement(Crs + name, seq));
    }

    /// <summary>
    /// Inverse of AddCurve: returns null for a missing list or one with fewer than two entries, and
    /// throws InvalidDataException for any entry that is not exactly two comma-separated numbers.
    /// </summary>
    private static ToneCurve? ReadCurve(IReadOnlyDictionary<string, List<string>> curves, string name)
    {
        if (!curves.TryGetValue(name, out List<string>? items) || items.Count < 2)
        {
            return null;
        }

        List<ToneCurvePoint> points = new(items.Count);
        foreach (string item in items)
        {
            string[] parts = item.Split(',');
            if (parts.Length != 2 || !double.TryParse(parts[0].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double input) || !double.TryParse(parts[1].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double output))
            {
                throw new InvalidDataException($"Der Stuetzpunkt \"{item}\" in {name} ist kein Zahlenpaar der Form \"x, y\".");
            }

            // Values are divided by 255 and clamped, so an out-of-range entry such as 300 becomes
            // 1 instead of failing.
            points.Add(new ToneCurvePoint(Math.Clamp(input / 255d, 0d, 1d), Math.Clamp(output / 255d, 0d, 1d)));
        }

        // ToneCurve.FromPoints may reject the point set with ArgumentException; it is rewrapped so
        // callers see InvalidDataException for bad sidecar data.
        try
        {
            return ToneCurve.FromPoints(points);
        }
        catch (ArgumentException problem)
        {
            throw new InvalidDataException($"Die Tonwertkurve {name} im Sidecar ist unbrauchbar.", problem);
        }
    }

    /// <summary>
    /// Builds a ColorMixer only for bands with a nonzero value; percentages are divided by 100, so
    /// crs:SaturationAdjustmentBlue of 25 gives 0.25. Returns null when no band has any value.
    /// </summary>
    private static ColorMixer? ReadMixer(IReadOnlyDictionary<string, string> values)
    {
        ColorMixer? mixer = null;
        foreach ((ColorBand band, string name) in BandNames)
        {
            double hue = ReadNumber(values, "HueAdjustment" + name) / 100;
            double saturation = ReadNumber(values, "SaturationAdjustment" + name) / 100;
            double luminance = ReadNumber(values, "LuminanceAdjustment" + name) / 100;
            if (hue == 0 && saturation == 0 && luminance == 0)
            {
                continue;
            }

            // The mixer is created at the first non-neutral band; With returns the updated mixer,
            // which replaces the previous one.
            mixer ??= new ColorMixer();
            mixer = mixer.With(band, new ColorBandAdjustment(hue, saturation, luminance));
        }

        return mixer;
    }

    /// <summary>
    /// The fallback applies only when the name is absent; a present but unparsable value throws
    /// instead of defaulting. Whitespace around the number is trimmed before parsing.
    /// </summary>
    private static double ReadNumber(IReadOnlyDictionary<string, string> values, string name, double fallback = 0)
    {
        if (!values.TryGetValue(name, out string? text))
        {
            return fallback;
        }

        if (!double.TryParse(text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double number))
        {
            throw new InvalidDataException($"Der Wert \"{text}\" fuer crs:{name} ist keine Zahl.");
        }

        return number;
    }

    /// <summary>
    /// Rounds halves away from zero, so 12.5 becomes 13 and -12.5 becomes -13, where the default
    /// rounding of Math.Round would give 12 and -12.
    /// </summary>
    private static double Round(double value) => Math.Round(value, MidpointRounding.AwayFromZero);

    // ── Lokale Anpassungen im XMP ─────────────────────────────────────────────
    private const string GradientList = "GradientBasedCorrections";
    /// <summary>
    /// The four list names are the containers ReadLocalAdjustments searches, while Build writes
    /// only MaskGroupBasedCorrections. The Kind strings are crs:What values that select the mask
    /// type.
    /// </summary>
    private const string CircularList = "CircularGradientBasedCorrections";
    private const string GradientKind = "Mask/Gradient";
    private const string CircularKind = "Mask/CircularGradient";
    private const string PaintList = "PaintBasedCorrections";
    private const string PaintKind = "Mask/Paint";
    private const string MaskGroupList = "MaskGroupBasedCorrections";
    private const string AggregateKind = "Mask/Aggregate";
    private const string RangeKind = "Mask/RangeMask";
    private const string ImageKind = "Mask/Image";
    /// <summary>
    /// Caps on what the reader accepts: corrections in total, masks per list, group nesting depth,
    /// entries in one dab list and colour samples per range mask.
    /// </summary>
    private const int MaxCorrections = 512;
    private const int MaxMasksPerCorrection = 256;
    private const int MaxNesting = 8;
    private const int MaxDabsPerMask = 200000;
    private const int MaxColorSamples = 64;

    /// <summary>Faktor zwischen der lokalen Belichtung im Sidecar und der Anpassung, die ihren Bereich von -10 bis 10 kennt.</summary>
    private const double LocalExposureScale = 4;

    /// <summary>Lightroom haelt den Farbtonversatz von -1 bis 1; die Anpassung kennt 180 Grad nach jeder Seite.</summary>
    private const double LocalHueScale = 180;

    /// <summary>
    /// Writes all corrections under crs:MaskGroupBasedCorrections; each gets the path c0, c1, ...
    /// from its position, which seeds the sync IDs of the correction and its masks. A null entry
    /// throws ArgumentNullException naming adjustments.
    /// </summary>
    private static void AddLocalAdjustments(XElement description, IReadOnlyList<LocalAdjustment>? adjustments)
    {
        if (adjustments is not { Count: > 0 })
        {
            return;
        }

        XElement items = new(Rdf + "Seq");
        for (int index = 0; index < adjustments.Count; index++)
        {
            ArgumentNullException.ThrowIfNull(adjustments[index], nameof(adjustments));
            items.Add(WriteCorrection(adjustments[index], "c" + index.ToString(CultureInfo.InvariantCulture)));
        }

        description.Add(new XElement(Crs + MaskGroupList, items));
    }

    /// <summary>
    /// Writes one correction resource: fixed fields first, then each local slider converted to the
    /// sidecar scale, then colour grade, curve, point colours and the mask list. Amount and
    /// CorrectionActive are always written, sliders at 0 are omitted.
    /// </summary>
    private static XElement WriteCorrection(LocalAdjustment adjustment, string path)
    {
        XElement item = Resource();

        // Writes a slider only when its converted value is nonzero; ReadCorrection reads a missing
        // slider as 0, so zero sliders round-trip.
        void Local(string name, double value)
        {
            if (value != 0)
            {
                item.Add(new XElement(Crs + name, Text(value)));
            }
        }

        item.Add(new XElement(Crs + "What", "Correction"));
        item.Add(new XElement(Crs + "CorrectionAmount", Text(adjustment.Amount)));
        item.Add(new XElement(Crs + "CorrectionActive", adjustment.Enabled ? "True" : "False"));
        if (adjustment.Name is not null)
        {
            item.Add(new XElement(Crs + "CorrectionName", adjustment.Name));
        }

        item.Add(new XElement(Crs + "CorrectionSyncID", SyncId(path)));
        // Exposure is divided by 4, hue by 180 and the others by 100: exposure 2 is written as
        // 0.5, contrast 50 as 0.5 and hue 90 as 0.5. ReadCorrection multiplies by the same
        // factors.
        Local("LocalExposure2012", adjustment.Exposure / LocalExposureScale);
        Local("LocalContrast2012", adjustment.Contrast / 100);
        Local("LocalHighlights2012", adjustment.Highlights / 100);
        Local("LocalShadows2012", adjustment.Shadows / 100);
        Local("LocalWhites2012", adjustment.Whites / 100);
        Local("LocalBlacks2012", adjustment.Blacks / 100);
        Local("LocalClarity2012", adjustment.Clarity / 100);
        Local("LocalDehaze", adjustment.Dehaze / 100);
        Local("LocalSaturation", adjustment.Saturation / 100);
        Local("LocalSharpness", adjustment.Sharpness / 100);
        Local("LocalTemperature", adjustment.Temperature / 100);
        Local("LocalTint", adjustment.Tint / 100);
        Local("LocalTexture", adjustment.Texture / 100);
        Local("LocalHue", adjustment.Hue / LocalHueScale);
        Local("LocalGrain", adjustment.Grain / 100);
        Local("LocalLuminanceNoise", adjustment.LuminanceNoise / 100);
        Local("LocalMoire", adjustment.Moire / 100);
        Local("LocalDefringe", adjustment.Defringe / 100);
        // Toning hue and saturation are written as a pair only when the saturation is nonzero; a
        // hue with zero saturation is not stored and reads back as 0.
        if (adjustment.ToningSaturation != 0)
        {
            item.Add(new XElement(Crs + "LocalToningHue", Text(adjustment.ToningHue)));
            item.Add(new XElement(Crs + "LocalToningSaturation", Text(adjustment.ToningSaturation / 100)));
        }

        if (adjustment.CurveRefineSaturation != 100)
        {
            // Der Vorgabewert 100 bleibt ungeschrieben.
            item.Add(new XElement(Crs + "LocalCurveRefineSaturation", Text(adjustment.CurveRefineSaturation)));
        }

        // WriteColorGrade, AddCurve and WritePointColors each write nothing for a null value.
        WriteColorGrade(item, adjustment.ColorGrade);
        AddCurve(item, "MainCurve", adjustment.Curve);
        WritePointColors(item, adjustment.PointColors);
        // CorrectionMasks is always written, as an empty rdf:Seq when the correction has no masks.
        item.Add(new XElement(Crs + "CorrectionMasks", WriteMaskList(adjustment.Masks, path, nameof(adjustment))));
        return item;
    }

    /// <summary>
    /// Appends each mask with the path extended by m and its index, so the second mask of
    /// correction c0 is c0m1 and the masks of a group under it are c0m1m0, c0m1m1 and so on. A null
    /// mask throws ArgumentNullException with the given parameter name.
    /// </summary>
    private static XElement WriteMaskList(IReadOnlyList<PhotoMask> masks, string path, string paramName)
    {
        XElement items = new(Rdf + "Seq");
        for (int index = 0; index < masks.Count; index++)
        {
            ArgumentNullException.ThrowIfNull(masks[index], paramName);
            items.Add(WriteMask(masks[index], path + "m" + index.ToString(CultureInfo.InvariantCulture)));
        }

        return items;
    }

    /// <summary>
    /// Writes one mask resource: blend fields shared by every mask, then the kind-specific fields.
    /// An unknown PhotoMask subtype throws NotSupportedException before any field is added.
    /// </summary>
    private static XElement WriteMask(PhotoMask mask, string path)
    {
        XElement item = Resource();

        void Value(string name, double value) => item.Add(new XElement(Crs + name, Text(value)));

        // Abziehen und Schneiden stehen als crs:MaskBlendMode 1 mit dem Kraftwert 1 minus der Deckkraft, Schneiden dazu mit umgekehrter Maske; eine hinzugefuegte Maske ohne Deckkraft wird wie Abziehen mit dem Kraftwert 1 geschrieben.
        (int blendMode, double value, bool inverted) = mask.Mode switch
        {
            MaskMode.Subtract => (1, 1 - mask.Opacity, mask.Inverted),
            MaskMode.Intersect => (1, 1 - mask.Opacity, !mask.Inverted),
            _ when mask.Opacity == 0 => (1, 1, mask.Inverted),
            _ => (0, mask.Opacity, mask.Inverted),
        };

        // Brush masks and groups share Mask/Aggregate: a brush is stored as an aggregate holding
        // one paint mask, which Unwrap collapses on reading.
        string kind = mask switch
        {
            LinearGradientMask => GradientKind,
            BidirectionalGradientMask => GradientKind,
            RadialGradientMask => CircularKind,
            BrushMask or MaskGroup => AggregateKind,
            LuminanceRangeMask or ColorRangeMask or DepthRangeMask => RangeKind,
            ImageMask => ImageKind,
            _ => throw new NotSupportedException("Die Maskenart " + mask.GetType().Name + " laesst sich nicht sichern."),
        };
        // Only an ImageMask read from a sidecar carries these fields; they supply its earlier
        // MaskSyncID below.
        IReadOnlyDictionary<string, string>? kept = (mask as ImageMask)?.LightroomFields;

        item.Add(new XElement(Crs + "What", kind));
        item.Add(new XElement(Crs + "MaskActive", mask.Active ? "True" : "False"));
        if (mask.Name is not null)
        {
            item.Add(new XElement(Crs + "MaskName", mask.Name));
        }

        // With the mapping above, an Intersect mask at opacity 0.7 that is not inverted is written
        // as blend mode 1, inverted True, value 0.3; ReadBlend turns mode 1 with inversion back
        // into Intersect, not inverted, opacity 0.7.
        item.Add(new XElement(Crs + "MaskBlendMode", blendMode.ToString(CultureInfo.InvariantCulture)));
        item.Add(new XElement(Crs + "MaskInverted", inverted ? "True" : "False"));

        // Eine aus einem Sidecar gelesene Bildmaske behaelt ihre Kennung; jede andere bekommt eine aus ihrem Pfad abgeleitete.
        item.Add(new XElement(Crs + "MaskSyncID", kept != null && kept.TryGetValue("MaskSyncID", out string? syncId) ? syncId : SyncId(path)));
        // Rounding to 12 places removes floating noise from 1 minus the opacity: 1 - 0.7 is
        // 0.30000000000000004 and is written as 0.3.
        Value("MaskValue", Math.Round(value, 12));

        switch (mask)
        {
            case LinearGradientMask gradient:
                Value("ZeroX", gradient.ZeroX);
                Value("ZeroY", gradient.ZeroY);
                Value("FullX", gradient.FullX);
                Value("FullY", gradient.FullY);
                break;

            case BidirectionalGradientMask bidirectional:
                Value("ZeroX", bidirectional.ZeroX);
                Value("ZeroY", bidirectional.ZeroY);
                item.Add(new XElement(Crs + "Bidirectional", "True"));
                Value("Zero2X", bidirectional.Zero2X);
                Value("Zero2Y", bidirectional.Zero2Y);
                Value("FullPointDistance", bidirectional.FullPointDistance);
                break;

            case RadialGradientMask circular:
                // The radial mask is stored as its bounding box: centre 0.4 with radius 0.2 gives
                // Left 0.2 and Right 0.6, and ReadCircular recovers centre and radius from the box
                // midpoints and half widths.
                Value("Top", Math.Round(circular.CenterY - circular.RadiusY, 12));
                Value("Left", Math.Round(circular.CenterX - circular.RadiusX, 12));
                Value("Bottom", Math.Round(circular.CenterY + circular.RadiusY, 12));
                Value("Right", Math.Round(circular.CenterX + circular.RadiusX, 12));
                Value("Angle", circular.AngleDegrees);
                Value("Midpoint", circular.Midpoint);
                Value("Roundness", circular.Roundness);
                Value("Feather", circular.Feather);
                // Flipped is written as the opposite of the inversion flag; ReadMask consults
                // Flipped only when crs:MaskInverted is missing, which this writer always writes.
                item.Add(new XElement(Crs + "Flipped", inverted ? "False" : "True"));
                Value("Version", 2);
                break;

            case BrushMask brush:
            {
                // The inner paint mask is always active, added, not inverted, unnamed and at value
                // 1, the exact shape Unwrap needs to fold the aggregate back into one BrushMask.
                // Its sync ID uses the aggregate's path plus p.
                XElement paint = Resource();
                paint.Add(new XElement(Crs + "What", PaintKind));
                paint.Add(new XElement(Crs + "MaskActive", "True"));
                paint.Add(new XElement(Crs + "MaskBlendMode", "0"));
                paint.Add(new XElement(Crs + "MaskInverted", "False"));
                paint.Add(new XElement(Crs + "MaskSyncID", SyncId(path + "p")));
                paint.Add(new XElement(Crs + "MaskValue", "1"));
                WritePaint(paint, brush);
                item.Add(new XElement(Crs + "Masks", new XElement(Rdf + "Seq", paint)));
                break;
            }

            case MaskGroup group:
                // Group members take this mask's path as prefix, so their sync IDs stay distinct
                // from their siblings' at any depth.
                item.Add(new XElement(Crs + "Masks", WriteMaskList(group.Masks, path, nameof(mask))));
                break;

            case LuminanceRangeMask or ColorRangeMask or DepthRangeMask:
                item.Add(WriteRange(mask));
                break;

            case ImageMask image:
                WriteImage(item, image);
                break;
        }

        return item;
    }

    /// <summary>
    /// A list item marked rdf:parseType="Resource", so its crs: children form one structured value.
    /// </summary>
    private static XElement Resource() => new(Rdf + "li", new XAttribute(Rdf + "parseType", "Resource"));

    /// <summary>
    /// Shortest round-trip text in the invariant culture, used for numeric fields so a comma
    /// decimal separator never appears.
    /// </summary>
    private static string Text(double value) => value.ToString("R", CultureInfo.InvariantCulture);

    /// <summary>
    /// Derives a sync ID from the item's position path: the same path always yields the same text,
    /// so rebuilding a recipe gives identical IDs. Convert.ToHexString renders the hash bytes as
    /// uppercase hex.
    /// </summary>
    private static string SyncId(string path) => Convert.ToHexString(Md5.Hash(Encoding.UTF8.GetBytes("Wellavik.PDFTools/" + path)));

    /// <summary>
    /// Reads corrections from the four container kinds in fixed order, so they come back grouped by
    /// container name, then by description, then in list order. Returns null when no container
    /// holds an item.
    /// </summary>
    private static List<LocalAdjustment>? ReadLocalAdjustments(IReadOnlyList<XElement> topLevel)
    {
        List<LocalAdjustment>? adjustments = null;
        foreach (string list in new[] { GradientList, CircularList, PaintList, MaskGroupList })
        {
            foreach (XElement container in topLevel)
            {
                foreach (XElement property in container.Elements(Crs + list))
                {
                    foreach (XElement item in Items(property))
                    {
                        adjustments ??= [];
                        // The limit counts corrections across every container and description;
                        // checking before the add lets exactly 512 through and throws on the
                        // 513th.
                        if (adjustments.Count >= MaxCorrections)
                        {
                            throw new InvalidDataException($"Das Sidecar traegt mehr als {MaxCorrections} lokale Korrekturen.");
                        }

                        adjustments.Add(ReadCorrection(item));
                    }
                }
            }
        }

        return adjustments;
    }

    /// <summary>
    /// Returns the rdf:li children of a property's rdf:Seq, or of its rdf:Bag when there is no Seq;
    /// a property with neither yields an empty sequence. Unlike Parse, only direct li children
    /// count.
    /// </summary>
    private static IEnumerable<XElement> Items(XElement structure)
    {
        XElement? container = structure.Element(Rdf + "Seq") ?? structure.Element(Rdf + "Bag");
        return container is null ? [] : container.Elements(Rdf + "li");
    }

    /// <summary>
    /// Reads one correction resource. Masks come from crs:CorrectionMasks, and a
    /// crs:CorrectionRangeMask stored directly on the correction is added after them. Constructor
    /// checks that throw ArgumentException become InvalidDataException.
    /// </summary>
    private static LocalAdjustment ReadCorrection(XElement item)
    {
        (Dictionary<string, string> values, Dictionary<string, XElement> structs) = ReadResource(item);
        List<PhotoMask> masks = [];
        if (structs.TryGetValue("CorrectionMasks", out XElement? maskList))
        {
            masks.AddRange(ReadMaskList(maskList, 0));
        }

        if (structs.TryGetValue("CorrectionRangeMask", out XElement? rangeMask))
        {
            // The range mask found on the correction itself is marked Intersect before it joins
            // the list.
            masks.Add(ReadRange(rangeMask) with { Mode = MaskMode.Intersect });
        }

        // MainCurve goes through ReadCurve in a one-entry dictionary, so it has the same two-point
        // minimum and 0..255 scaling as the global curves.
        try
        {
            // Each slider reverses WriteCorrection's scaling and is checked against its range:
            // exposure 0.5 becomes 2 within ±10, contrast 0.5 becomes 50 within ±100, hue 0.5
            // becomes 90 within ±180. Rounding to nine places drops floating noise from the
            // multiplication.
            return new LocalAdjustment
            {
                Name = values.TryGetValue("CorrectionName", out string? name) ? name : null,
                Enabled = ReadBool(values, "CorrectionActive", true),
                Amount = ReadNumber(values, "CorrectionAmount", 1),
                Exposure = Ranged(Math.Round(ReadNumber(values, "LocalExposure2012") * LocalExposureScale, 9), 10, "LocalExposure2012"),
                Contrast = Scaled(values, "LocalContrast2012"),
                Highlights = Scaled(values, "LocalHighlights2012"),
                Shadows = Scaled(values, "LocalShadows2012"),
                Whites = Scaled(values, "LocalWhites2012"),
                Blacks = Scaled(values, "LocalBlacks2012"),
                Clarity = Scaled(values, "LocalClarity2012"),
                Dehaze = Scaled(values, "LocalDehaze"),
                Saturation = Scaled(values, "LocalSaturation"),
                Sharpness = Scaled(values, "LocalSharpness"),
                Temperature = Scaled(values, "LocalTemperature"),
                Tint = Scaled(values, "LocalTint"),
                Texture = Scaled(values, "LocalTexture"),
                Hue = Ranged(Math.Round(ReadNumber(values, "LocalHue") * LocalHueScale, 9), LocalHueScale, "LocalHue"),
                Grain = Percent(values, "LocalGrain"),
                LuminanceNoise = Scaled(values, "LocalLuminanceNoise"),
                Moire = Scaled(values, "LocalMoire"),
                Defringe = Scaled(values, "LocalDefringe"),
                Curve = structs.TryGetValue("MainCurve", out XElement? mainCurve)
                    ? ReadCurve(new Dictionary<string, List<string>> { ["MainCurve"] = Items(mainCurve).Select(li => li.Value).ToList() }, "MainCurve")
                    : null,
                CurveRefineSaturation = RefineSaturation(values),
                ColorGrade = ReadColorGrade(values),
                PointColors = ReadPointColors(structs),
                ToningHue = Hue(values),
                ToningSaturation = Percent(values, "LocalToningSaturation"),
                Masks = masks,
            };
        }
        catch (ArgumentException problem)
        {
            // InvalidDataException and NotSupportedException from the helpers are not
            // ArgumentException and pass through this catch unchanged.
            throw new InvalidDataException("Eine lokale Korrektur im Sidecar ist unbrauchbar: " + problem.Message, problem);
        }
    }

    /// <summary>
    /// Reads the items of one mask list at the given group depth; more than 256 masks in a single
    /// list throws, checked before each add.
    /// </summary>
    private static List<PhotoMask> ReadMaskList(XElement list, int depth)
    {
        List<PhotoMask> masks = [];
        foreach (XElement item in Items(list))
        {
            if (masks.Count >= MaxMasksPerCorrection)
            {
                throw new InvalidDataException($"Eine lokale Korrektur traegt mehr als {MaxMasksPerCorrection} Masken.");
            }

            masks.Add(ReadMask(item, depth));
        }

        return masks;
    }

    private static PhotoMask ReadMask(XElement item, int depth)
    {
        // Depth grows by one for each nested Mask/Aggregate, so masks at depth 0 through 8 are
        // accepted and one more nested group throws.
        if (depth > MaxNesting)
        {
            throw new InvalidDataException("Die Masken-Gruppen im Sidecar sind zu tief verschachtelt.");
        }

        (Dictionary<string, string> values, Dictionary<string, XElement> structs) = ReadResource(item);
        if (!values.TryGetValue("What", out string? kind))
        {
            throw new InvalidDataException("Einer Maske im Sidecar fehlt die Angabe crs:What.");
        }

        try
        {
            // The kind is trimmed before matching. A gradient with crs:Bidirectional true becomes
            // a two-sided gradient whose FullPointDistance defaults to 0.5; otherwise all four
            // points are required. A range kind must carry its own crs:CorrectionRangeMask.
            PhotoMask mask = kind.Trim() switch
            {
                GradientKind when ReadBool(values, "Bidirectional", false) => new BidirectionalGradientMask(
                    Required(values, "ZeroX"), Required(values, "ZeroY"), Required(values, "Zero2X"), Required(values, "Zero2Y"), ReadNumber(values, "FullPointDistance", 0.5)),
                GradientKind => new LinearGradientMask(Required(values, "FullX"), Required(values, "FullY"), Required(values, "ZeroX"), Required(values, "ZeroY")),
                CircularKind => ReadCircular(values),
                PaintKind => ReadPaint(values, structs),
                AggregateKind => ReadAggregate(structs, depth),
                RangeKind when structs.TryGetValue("CorrectionRangeMask", out XElement? inner) => ReadRange(inner),
                RangeKind => throw new InvalidDataException("Einer Bereichsmaske im Sidecar fehlt crs:CorrectionRangeMask."),
                ImageKind => ReadImage(values),
                _ => throw new NotSupportedException("Die Maskenart \"" + kind.Trim() + "\" ist in den lokalen Anpassungen nicht umgesetzt."),
            };

            // Ohne crs:MaskInverted gilt eine Radialmaske als umgekehrt, wenn crs:Flipped nicht gesetzt ist.
            bool inverted = values.ContainsKey("MaskInverted")
                ? ReadBool(values, "MaskInverted", false)
                : mask is RadialGradientMask && !ReadBool(values, "Flipped", false);
            (MaskMode mode, bool maskInverted, double opacity) = ReadBlend(values, inverted);

            // Blend, inversion, activity and name are applied to whatever mask the kind produced,
            // then Unwrap may replace a one-brush group with the brush itself.
            return Unwrap(mask with
            {
                Mode = mode,
                Inverted = maskInverted,
                Opacity = opacity,
                Active = ReadBool(values, "MaskActive", true),
                Name = values.TryGetValue("MaskName", out string? maskName) ? maskName : null,
            });
        }
        catch (ArgumentException problem)
        {
            throw new InvalidDataException("Eine Maske im Sidecar ist unbrauchbar: " + problem.Message, problem);
        }
    }

    /// <summary>
    /// Reverses WriteMask's blend mapping; MaskValue defaults to 1 and must lie in 0..1. Mode 0
    /// with value 0 reads as Subtract at full opacity; mode 1 stores 1 minus opacity and turns
    /// inversion into the choice between Intersect and Subtract, so mode 1, inverted, value 0.3
    /// gives Intersect at 0.7. Other modes throw NotSupportedException.
    /// </summary>
    private static (MaskMode Mode, bool Inverted, double Opacity) ReadBlend(IReadOnlyDictionary<string, string> values, bool inverted)
    {
        double blendValue = ReadNumber(values, "MaskValue", 1);
        if (!double.IsFinite(blendValue) || blendValue < 0 || blendValue > 1)
        {
            throw new InvalidDataException("Der Wert crs:MaskValue liegt ausserhalb von 0..1.");
        }

        return ReadNumber(values, "MaskBlendMode", 0) switch
        {
            0 when blendValue == 0 => (MaskMode.Subtract, inverted, 1d),
            0 => (MaskMode.Add, inverted, blendValue),
            1 when inverted => (MaskMode.Intersect, false, Math.Round(1 - blendValue, 12)),
            1 => (MaskMode.Subtract, false, Math.Round(1 - blendValue, 12)),
            var unknown => throw new NotSupportedException("Die Masken-Verknuepfung crs:MaskBlendMode=\"" + unknown.ToString(CultureInfo.InvariantCulture) + "\" ist nicht umgesetzt (Lightroom kennt 0 und 1)."),
        };
    }

    /// <summary>
    /// A group without crs:Masks reads as an empty group; inner masks are read one level deeper so
    /// the nesting limit applies.
    /// </summary>
    private static MaskGroup ReadAggregate(IReadOnlyDictionary<string, XElement> structs, int depth)
    {
        List<PhotoMask> inner = structs.TryGetValue("Masks", out XElement? list) ? ReadMaskList(list, depth + 1) : [];
        return new MaskGroup(inner);
    }

    /// <summary>Fasst eine Gruppe, die nur einen schlichten Pinsel traegt, zu diesem Pinsel zusammen.</summary>
    private static PhotoMask Unwrap(PhotoMask mask)
    {
        // Only a group whose single member is a plain brush (added, full opacity, active, not
        // inverted, unnamed) collapses; the brush then takes the group's mode, inversion, opacity,
        // activity and name.
        if (mask is MaskGroup { Masks: [BrushMask { Mode: MaskMode.Add, Opacity: 1, Active: true, Inverted: false, Name: null } inner] } group)
        {
            return inner with { Mode = group.Mode, Inverted = group.Inverted, Opacity = group.Opacity, Active = group.Active, Name = group.Name };
        }

        return mask;
    }

    /// <summary>Schreibt einen Pinsel als crs:Radius, crs:Flow, crs:CenterWeight und die Tupferliste crs:Dabs.</summary>
    private static void WritePaint(XElement item, BrushMask brush)
    {
        // Strokes[0] supplies the header values, so the brush needs at least one stroke. Flow 50
        // is written as 0.5 and feather 30 as centre weight 0.7.
        BrushStroke start = brush.Strokes[0];
        item.Add(new XElement(Crs + "Radius", Text(start.Radius)));
        item.Add(new XElement(Crs + "Flow", Text(FlowToXmp(start.Flow))));
        item.Add(new XElement(Crs + "CenterWeight", Text(FeatherToCenterWeight(start.Feather))));

        // Dab entries r, f and h set radius, flow and centre weight for the following points; M
        // starts a stroke and d continues it. A setting entry is written only when a stroke's
        // value differs from the one in force, so the first stroke never emits one.
        XElement dabs = new(Rdf + "Seq");

        void Dab(string text) => dabs.Add(new XElement(Rdf + "li", text));

        double radius = start.Radius;
        double flow = start.Flow;
        double feather = start.Feather;
        foreach (BrushStroke stroke in brush.Strokes)
        {
            if (stroke.Radius != radius)
            {
                radius = stroke.Radius;
                Dab("r " + Text(radius));
            }

            if (stroke.Flow != flow)
            {
                flow = stroke.Flow;
                Dab("f " + Text(FlowToXmp(flow)));
            }

            if (stroke.Feather != feather)
            {
                feather = stroke.Feather;
                Dab("h " + Text(FeatherToCenterWeight(feather)));
            }

            for (int index = 0; index < stroke.Points.Count; index++)
            {
                BrushPoint point = stroke.Points[index];
                // Each stroke's first point is written with M so the reader starts a new stroke
                // there even when no setting changes. A stroke without points writes nothing and
                // does not come back.
                Dab((index == 0 ? "M " : "d ") + Text(point.X) + " " + Text(point.Y));
            }
        }

        item.Add(new XElement(Crs + "Dabs", dabs));
    }

    /// <summary>
    /// Flow percent to the sidecar's 0..1 scale: 50 becomes 0.5, and ReadPaint multiplies by 100.
    /// </summary>
    private static double FlowToXmp(double flow) => Math.Round(flow / 100, 12);

    /// <summary>
    /// Feather percent to centre weight, one minus the fraction: feather 30 becomes 0.7, and
    /// ReadPaint computes (1 - 0.7) * 100 = 30.
    /// </summary>
    private static double FeatherToCenterWeight(double feather) => Math.Round(1 - (feather / 100), 12);

    /// <summary>
    /// Rebuilds strokes from the header values and the dab list. Radius must be positive, flow and
    /// centre weight within 0..1; flow defaults to 1 and centre weight to 0.
    /// </summary>
    private static BrushMask ReadPaint(IReadOnlyDictionary<string, string> values, IReadOnlyDictionary<string, XElement> structs)
    {
        if (!values.ContainsKey("Radius"))
        {
            throw new InvalidDataException("Einem Pinsel im Sidecar fehlt die Angabe crs:Radius.");
        }

        double radius = PositiveDab(ReadNumber(values, "Radius"), "crs:Radius");
        double flow = UnitDab(ReadNumber(values, "Flow", 1), "crs:Flow");
        double centerWeight = UnitDab(ReadNumber(values, "CenterWeight"), "crs:CenterWeight");
        List<BrushStroke> strokes = [];
        // Points of the stroke being collected, null between strokes. The stroke's settings are
        // captured when its first point arrives, so a setting change after that belongs to the
        // next stroke.
        List<BrushPoint>? points = null;
        double strokeRadius = radius;
        double strokeFlow = flow;
        double strokeWeight = centerWeight;

        // Closes the current stroke with the settings captured at its start, converted back to
        // percent; an empty or absent point list adds nothing.
        void Finish()
        {
            if (points is { Count: > 0 })
            {
                strokes.Add(new BrushStroke(points, strokeRadius, Math.Round((1 - strokeWeight) * 100, 9), Math.Round(strokeFlow * 100, 9)));
            }

            points = null;
        }

        int dabs = 0;
        if (structs.TryGetValue("Dabs", out XElement? list))
        {
            foreach (XElement dab in Items(list))
            {
                // The limit counts every dab entry, settings and points alike.
                if (++dabs > MaxDabsPerMask)
                {
                    throw new InvalidDataException($"Ein Pinsel im Sidecar traegt mehr als {MaxDabsPerMask} Tupfer.");
                }

                // A null separator splits on any whitespace and empty entries are dropped, so "d
                // 0.1 0.2" yields three parts.
                string[] parts = dab.Value.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length == 0)
                {
                    throw new InvalidDataException("Ein Eintrag in crs:Dabs ist leer.");
                }

                switch (parts[0])
                {
                    // A setting entry ends the current stroke only when it changes the value, so a
                    // repeated r with the same radius keeps the points in one stroke.
                    case "r":
                    {
                        double next = PositiveDab(DabNumber(parts, 1), "r");
                        if (next != radius)
                        {
                            Finish();
                            radius = next;
                        }

                        continue;
                    }

                    case "f":
                    {
                        double next = UnitDab(DabNumber(parts, 1), "f");
                        if (next != flow)
                        {
                            Finish();
                            flow = next;
                        }

                        continue;
                    }

                    case "h":
                    {
                        double next = UnitDab(DabNumber(parts, 1), "h");
                        if (next != centerWeight)
                        {
                            Finish();
                            centerWeight = next;
                        }

                        continue;
                    }

                    case "M" or "d":
                        if (parts.Length != 3)
                        {
                            throw new InvalidDataException("Der Tupfer \"" + dab.Value + "\" in crs:Dabs ist kein Punkt der Form \"d x y\".");
                        }

                        break;

                    default:
                        throw new NotSupportedException("Der Tupfer-Eintrag \"" + parts[0] + "\" in crs:Dabs ist nicht umgesetzt (bekannt sind M, d, r, f, h).");
                }

                // M always closes the current stroke; d continues it, or begins one if none is
                // open.
                if (parts[0] == "M")
                {
                    Finish();
                }

                if (points is null)
                {
                    points = [];
                    strokeRadius = radius;
                    strokeFlow = flow;
                    strokeWeight = centerWeight;
                }

                points.Add(new BrushPoint(FiniteDab(parts[1]), FiniteDab(parts[2])));
            }
        }

        // The last stroke is closed after the loop; a brush without any point throws, so every
        // BrushMask read here has at least one stroke.
        Finish();
        if (strokes.Count == 0)
        {
            throw new InvalidDataException("Ein Pinsel im Sidecar traegt keinen einzigen Tupfer.");
        }

        return new BrushMask(strokes);
    }

    /// <summary>
    /// Requires exactly count + 1 parts and returns the number after the entry letter; only count 1
    /// is used, and only parts[1] is returned.
    /// </summary>
    private static double DabNumber(string[] parts, int count)
    {
        if (parts.Length != count + 1)
        {
            throw new InvalidDataException($"Der Eintrag \"{string.Join(' ', parts)}\" in crs:Dabs hat nicht {count} Zahl(en).");
        }

        return FiniteDab(parts[1]);
    }

    /// <summary>
    /// Parses with the invariant culture and rejects NaN and infinities as well as unparsable text.
    /// </summary>
    private static double FiniteDab(string text)
    {
        if (!double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double number) || !double.IsFinite(number))
        {
            throw new InvalidDataException("Der Wert \"" + text + "\" in crs:Dabs ist keine endliche Zahl.");
        }

        return number;
    }

    private static double PositiveDab(double value, string name)
    {
        if (!double.IsFinite(value) || value <= 0)
        {
            throw new InvalidDataException("Der Pinselradius " + name + " muss groesser als 0 sein.");
        }

        return value;
    }

    private static double UnitDab(double value, string name)
    {
        if (!double.IsFinite(value) || value < 0 || value > 1)
        {
            throw new InvalidDataException("Der Pinselwert " + name + " muss zwischen 0 und 1 liegen.");
        }

        return value;
    }

    /// <summary>Liest eine Kreisverlaufsmaske aus ihrem umgebenden Rechteck crs:Top, Left, Bottom und Right.</summary>
    private static RadialGradientMask ReadCircular(IReadOnlyDictionary<string, string> values)
    {
        // All four box edges are required; angle and roundness default to 0, feather and midpoint
        // to 50. Left 0.2 and Right 0.6 give centre X 0.4 and radius X 0.2.
        double top = Required(values, "Top");
        double left = Required(values, "Left");
        double bottom = Required(values, "Bottom");
        double right = Required(values, "Right");
        return new RadialGradientMask(
            Math.Round((left + right) / 2, 12),
            Math.Round((top + bottom) / 2, 12),
            Math.Round((right - left) / 2, 12),
            Math.Round((bottom - top) / 2, 12),
            ReadNumber(values, "Angle"),
            ReadNumber(values, "Feather", 50))
        {
            Midpoint = ReadNumber(values, "Midpoint", 50),
            Roundness = ReadNumber(values, "Roundness"),
        };
    }

    /// <summary>
    /// Flattens one resource into simple values and structured children by local name. Nested
    /// rdf:Description elements merge into the same dictionaries, and crs: attributes count as
    /// simple values; a later duplicate overwrites an earlier one.
    /// </summary>
    private static (Dictionary<string, string> Values, Dictionary<string, XElement> Structs) ReadResource(XElement item)
    {
        Dictionary<string, string> values = new(StringComparer.Ordinal);
        Dictionary<string, XElement> structs = new(StringComparer.Ordinal);

        void Take(XElement element, int depth)
        {
            // Nesting deeper than eight Description levels throws before further recursion.
            if (depth > MaxNesting)
            {
                throw new InvalidDataException("Die Korrekturen im Sidecar sind zu tief verschachtelt.");
            }

            foreach (XAttribute attribute in element.Attributes())
            {
                if (attribute.Name.Namespace == Crs)
                {
                    values[attribute.Name.LocalName] = attribute.Value;
                }
            }

            foreach (XElement child in element.Elements())
            {
                if (child.Name == Rdf + "Description")
                {
                    Take(child, depth + 1);
                }
                else if (child.Name.Namespace == Crs)
                {
                    // A crs: child counts as structured when it has element children or crs:
                    // attributes, as a list or a range mask does; otherwise its text is the value.
                    if (child.HasElements || child.Attributes().Any(h => h.Name.Namespace == Crs))
                    {
                        structs[child.Name.LocalName] = child;
                    }
                    else
                    {
                        values[child.Name.LocalName] = child.Value;
                    }
                }
            }
        }

        Take(item, 0);
        return (values, structs);
    }

    /// <summary>
    /// Separates a missing field, which throws with a mask-specific message, from a present one
    /// that ReadNumber parses.
    /// </summary>
    private static double Required(IReadOnlyDictionary<string, string> values, string name)
    {
        if (!values.ContainsKey(name))
        {
            throw new InvalidDataException("Einer Maske im Sidecar fehlt die Angabe crs:" + name + ".");
        }

        return ReadNumber(values, name);
    }

    /// <summary>
    /// Reads a -1..1 sidecar slider as -100..100: 0.355 gives 35.5. NaN or anything outside ±100
    /// after rounding throws.
    /// </summary>
    private static double Scaled(IReadOnlyDictionary<string, string> values, string name) => Ranged(Math.Round(ReadNumber(values, name) * 100, 9), 100, name);

    /// <summary>
    /// Toning hue in degrees, 0 when absent; NaN or a value outside 0..360 throws.
    /// </summary>
    private static double Hue(IReadOnlyDictionary<string, string> values)
    {
        double hue = ReadNumber(values, "LocalToningHue");
        if (!double.IsFinite(hue) || hue < 0 || hue > 360)
        {
            throw new InvalidDataException("Der Wert crs:LocalToningHue liegt ausserhalb von 0..360 Grad.");
        }

        return hue;
    }

    // ── Farbausgleich je Tonwert ────────────────────────────────────────────────
    private static readonly (string Key, double Min, double Max, Func<ColorGrade, double> Get, Func<ColorGrade, double, ColorGrade> With)[] ColorGradeFields =
    [
        ("LocalColorGradeShadowHue", 0, 360, grade => grade.ShadowHue, (grade, value) => grade with { ShadowHue = value }),
        ("LocalColorGradeShadowSat", 0, 100, grade => grade.ShadowSaturation, (grade, value) => grade with { ShadowSaturation = value }),
        ("LocalColorGradeShadowLum", -100, 100, grade => grade.ShadowLuminance, (grade, value) => grade with { ShadowLuminance = value }),
        ("LocalColorGradeMidtoneHue", 0, 360, grade => grade.MidtoneHue, (grade, value) => grade with { MidtoneHue = value }),
        ("LocalColorGradeMidtoneSat", 0, 100, grade => grade.MidtoneSaturation, (grade, value) => grade with { MidtoneSaturation = value }),
        ("LocalColorGradeMidtoneLum", -100, 100, grade => grade.MidtoneLuminance, (grade, value) => grade with { MidtoneLuminance = value }),
        ("LocalColorGradeHighlightHue", 0, 360, grade => grade.HighlightHue, (grade, value) => grade with { HighlightHue = value }),
        ("LocalColorGradeHighlightSat", 0, 100, grade => grade.HighlightSaturation, (grade, value) => grade with { HighlightSaturation = value }),
        ("LocalColorGradeHighlightLum", -100, 100, grade => grade.HighlightLuminance, (grade, value) => grade with { HighlightLuminance = value }),
        ("LocalColorGradeGlobalHue", 0, 360, grade => grade.GlobalHue, (grade, value) => grade with { GlobalHue = value }),
        ("LocalColorGradeGlobalSat", 0, 100, grade => grade.GlobalSaturation, (grade, value) => grade with { GlobalSaturation = value }),
        ("LocalColorGradeGlobalLum", -100, 100, grade => grade.GlobalLuminance, (grade, value) => grade with { GlobalLuminance = value }),
        ("LocalColorGradeBlending", 0, 100, grade => grade.Blending, (grade, value) => grade with { Blending = value }),
        ("LocalColorGradeBalance", -100, 100, grade => grade.Balance, (grade, value) => grade with { Balance = value }),
    ];

    /// <summary>
    /// Writes all fourteen colour-grade fields whenever a grade is present, in table order;
    /// positive values get an explicit plus sign, so 20 is written as "+20", -5 as "-5" and 0 as
    /// "0".
    /// </summary>
    private static void WriteColorGrade(XElement item, ColorGrade? grade)
    {
        if (grade is null)
        {
            return;
        }

        foreach ((string name, _, _, Func<ColorGrade, double> get, _) in ColorGradeFields)
        {
            double value = get(grade);
            item.Add(new XElement(Crs + name, value > 0 ? "+" + Text(value) : Text(value)));
        }
    }

    /// <summary>
    /// Only keys present are read; the first creates a ColorGrade with its defaults, and each
    /// setter returns a copy with one field replaced. A leading plus parses under
    /// NumberStyles.Float. Hues must lie in 0..360, saturations and blending in 0..100, luminances
    /// and balance in -100..100; returns null when none is present.
    /// </summary>
    private static ColorGrade? ReadColorGrade(IReadOnlyDictionary<string, string> values)
    {
        ColorGrade? grade = null;
        foreach ((string name, double min, double max, _, Func<ColorGrade, double, ColorGrade> with) in ColorGradeFields)
        {
            if (!values.ContainsKey(name))
            {
                continue;
            }

            double value = ReadNumber(values, name);
            if (!double.IsFinite(value) || value < min || value > max)
            {
                throw new InvalidDataException($"Der Wert crs:{name} liegt ausserhalb von {min.ToString(CultureInfo.InvariantCulture)}..{max.ToString(CultureInfo.InvariantCulture)}.");
            }

            grade = with(grade ?? new ColorGrade(), value);
        }

        return grade;
    }

    // ── Punktfarben ────────────────────────────────────────────────────────────
    private const int MaxPointColors = 64;

    /// <summary>Schreibt die Punktfarben der Korrektur an ihre Stelle, zusammen mit der Streuung je Farbe.</summary>
    /// <remarks>
    /// Die Streuung gehoert zur Farbe, nicht zur Korrektur, und wird darum immer in einer eigenen Liste mitgeschrieben.
    /// </remarks>
    private static void WritePointColors(XElement item, IReadOnlyList<PointColor>? colors)
    {
        if (colors is not { Count: > 0 })
        {
            return;
        }

        XElement strings = new(Rdf + "Seq");
        XElement numbers = new(Rdf + "Seq");
        foreach (PointColor color in colors)
        {
            ArgumentNullException.ThrowIfNull(color, nameof(colors));
            // The nineteen numbers follow a fixed order that ReadPointColors indexes back: source
            // hue, saturation and value, three shifts, range, then four bounds each for hue,
            // saturation and luminance.
            double[] values =
            [
                color.SourceHue, color.SourceSaturation, color.SourceValue,
                color.HueShift, color.SaturationShift, color.LuminanceShift, color.Range,
                color.HueRange.OuterLow, color.HueRange.InnerLow, color.HueRange.InnerHigh, color.HueRange.OuterHigh,
                color.SaturationRange.OuterLow, color.SaturationRange.InnerLow, color.SaturationRange.InnerHigh, color.SaturationRange.OuterHigh,
                color.LuminanceRange.OuterLow, color.LuminanceRange.InnerLow, color.LuminanceRange.InnerHigh, color.LuminanceRange.OuterHigh,
            ];
            strings.Add(new XElement(Rdf + "li", string.Join(", ", values.Select(Text))));
            // Variance goes into a parallel list, so the n-th variance belongs to the n-th colour.
            numbers.Add(new XElement(Rdf + "li", Text(color.Variance)));
        }

        item.Add(new XElement(Crs + "LocalPointColors", strings));
        item.Add(new XElement(Crs + "LocalColorVariance", numbers));
    }

    /// <summary>
    /// Returns null when crs:LocalPointColors is absent and an empty list when every entry is a
    /// placeholder; each entry must hold exactly 19 finite numbers.
    /// </summary>
    private static List<PointColor>? ReadPointColors(IReadOnlyDictionary<string, XElement> structs)
    {
        if (!structs.TryGetValue("LocalPointColors", out XElement? list))
        {
            return null;
        }

        // Variances are optional; a colour without a matching variance entry gets 0.
        List<double> variances = structs.TryGetValue("LocalColorVariance", out XElement? numbers)
            ? [.. Items(numbers).Select(li => FiniteNumber(li.Value.Trim(), "crs:LocalColorVariance"))]
            : [];

        List<PointColor> colors = [];
        int index = 0;
        foreach (XElement item in Items(list))
        {
            string[] parts = item.Value.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            if (parts.Length != 19)
            {
                throw new InvalidDataException($"Eine Punktfarbe in crs:LocalPointColors traegt {parts.Length} statt 19 Zahlen.");
            }

            double[] value = [.. parts.Select(part => FiniteNumber(part, "crs:LocalPointColors"))];
            double variance = index < variances.Count ? variances[index] : 0;
            // The index also advances for placeholder entries, so variances stay aligned with
            // their position in the sidecar list, not with the kept colours.
            index++;

            // Eintraege nur aus -1 sind Platzhalter und fallen weg.
            if (value.All(x => x == -1))
            {
                continue;
            }

            // The limit counts only kept colours and is checked before adding, so a 65th real
            // colour throws.
            if (colors.Count >= MaxPointColors)
            {
                throw new InvalidDataException($"Eine lokale Korrektur traegt mehr als {MaxPointColors} Punktfarben.");
            }

            PointColor color = new()
            {
                SourceHue = value[0],
                SourceSaturation = value[1],
                SourceValue = value[2],
                HueShift = value[3],
                SaturationShift = value[4],
                LuminanceShift = value[5],
                Range = value[6],
                HueRange = new PointColorRange(value[7], value[8], value[9], value[10]),
                SaturationRange = new PointColorRange(value[11], value[12], value[13], value[14]),
                LuminanceRange = new PointColorRange(value[15], value[16], value[17], value[18]),
                Variance = variance,
            };
            try
            {
                // Range checks live in PointColor.Validate; its ArgumentOutOfRangeException is
                // rewrapped as InvalidDataException.
                color.Validate();
            }
            catch (ArgumentOutOfRangeException problem)
            {
                throw new InvalidDataException("Eine Punktfarbe in crs:LocalPointColors ist unbrauchbar: " + problem.Message, problem);
            }

            colors.Add(color);
        }

        return colors;
    }

    /// <summary>
    /// Defaults to 100, the value WriteCorrection omits, and accepts 0..200.
    /// </summary>
    private static double RefineSaturation(IReadOnlyDictionary<string, string> values)
    {
        double value = ReadNumber(values, "LocalCurveRefineSaturation", 100);
        if (!double.IsFinite(value) || value < 0 || value > 200)
        {
            throw new InvalidDataException("Der Wert crs:LocalCurveRefineSaturation liegt ausserhalb von 0..200.");
        }

        return value;
    }

    /// <summary>
    /// Reads a 0..1 sidecar value as percent, so 0.25 gives 25; negatives or values above 1 throw.
    /// </summary>
    private static double Percent(IReadOnlyDictionary<string, string> values, string name)
    {
        double value = Math.Round(ReadNumber(values, name) * 100, 9);
        if (!double.IsFinite(value) || value < 0 || value > 100)
        {
            throw new InvalidDataException("Der Wert crs:" + name + " liegt ausserhalb von 0..1.");
        }

        return value;
    }

    /// <summary>
    /// Shared bounds check for symmetric ranges: the value must be finite and within -limit..limit
    /// inclusive.
    /// </summary>
    private static double Ranged(double value, double limit, string name)
    {
        if (!double.IsFinite(value) || value < -limit || value > limit)
        {
            throw new InvalidDataException("Der Wert crs:" + name + " liegt ausserhalb des zulaessigen Bereichs.");
        }

        return value;
    }

    /// <summary>
    /// Accepts true or false in any letter case with surrounding whitespace; anything else throws,
    /// and the fallback applies only when the name is absent.
    /// </summary>
    private static bool ReadBool(IReadOnlyDictionary<string, string> values, string name, bool fallback)
    {
        if (!values.TryGetValue(name, out string? text))
        {
            return fallback;
        }

        string trimmed = text.Trim();
        return trimmed.Equals("true", StringComparison.OrdinalIgnoreCase) ? true
            : trimmed.Equals("false", StringComparison.OrdinalIgnoreCase) ? false
            : throw new InvalidDataException($"Der Wert \"{text}\" fuer crs:{name} ist kein Wahrheitswert.");
    }

    /// <summary>
    /// Range-mask fields this module models; other values read from a range mask stay in
    /// LightroomFields and WriteRange writes them back.
    /// </summary>
    private static readonly HashSet<string> RangeKeys = new(StringComparer.Ordinal)
    {
        "Type", "LumRange", "LumMin", "LumMax", "LumFeather", "ColorAmount", "DepthMin", "DepthMax", "DepthFeather",
    };

    /// <summary>
    /// Image-mask fields handled explicitly; MaskSyncID is not listed, so it stays in
    /// LightroomFields and WriteMask can reuse it.
    /// </summary>
    private static readonly HashSet<string> ImageKeys = new(StringComparer.Ordinal)
    {
        "What", "MaskActive", "MaskName", "MaskBlendMode", "MaskInverted", "MaskValue", "MaskSubType", "MaskSubCategoryID", "ReferencePoint", "MaskDigest",
    };

    /// <summary>Liest crs:CorrectionRangeMask; crs:Type 2 ist Luminanzbereich, 1 Farbbereich, 3 Tiefenbereiche.</summary>
    private static PhotoMask ReadRange(XElement element)
    {
        (Dictionary<string, string> values, Dictionary<string, XElement> structs) = ReadResource(element);
        // Values outside RangeKeys, such as Version or SampleType, are kept; structured children
        // like crs:PointModels are not among the values and are not kept.
        Dictionary<string, string> rest = values.Where(kv => !RangeKeys.Contains(kv.Key)).ToDictionary(kv => kv.Key, kv => kv.Value, StringComparer.Ordinal);
        IReadOnlyDictionary<string, string>? fields = rest.Count == 0 ? null : rest;
        // A missing Type becomes an empty string and falls to the NotSupportedException branch.
        string type = values.TryGetValue("Type", out string? text) ? text.Trim() : string.Empty;

        try
        {
            switch (type)
            {
                // Luminance prefers the four-value crs:LumRange and falls back to LumMin, LumMax
                // and LumFeather.
                case "2":
                {
                    (double lowerEdge, double lowerFull, double upperFull, double upperEdge) = values.TryGetValue("LumRange", out string? range)
                        ? FourValues(range, "crs:LumRange")
                        : Legacy(values, "Lum");
                    return new LuminanceRangeMask(lowerEdge, lowerFull, upperFull, upperEdge) { LightroomFields = fields };
                }

                // Depth is read only from DepthMin, DepthMax and DepthFeather, the form WriteRange
                // uses for it.
                case "3":
                {
                    (double lowerEdge, double lowerFull, double upperFull, double upperEdge) = Legacy(values, "Depth");
                    return new DepthRangeMask(lowerEdge, lowerFull, upperFull, upperEdge) { LightroomFields = fields };
                }

                case "1":
                    // ColorAmount defaults to 0.5; the samples come from PointModels and
                    // AreaModels.
                    return new ColorRangeMask(ReadColorSamples(structs)) { Amount = ReadNumber(values, "ColorAmount", 0.5), LightroomFields = fields };

                default:
                    throw new NotSupportedException("Die Bereichsmaske crs:Type=\"" + type + "\" ist nicht umgesetzt (bekannt sind 1 Farbe, 2 Luminanz, 3 Tiefe).");
            }
        }
        catch (ArgumentException problem)
        {
            // Model constructors report bad bounds with ArgumentException, which is rewrapped
            // here; exceptions from the helpers pass through unchanged.
            throw new InvalidDataException("Eine Bereichsmaske im Sidecar ist unbrauchbar: " + problem.Message, problem);
        }
    }

    /// <summary>
    /// Splits on whitespace and requires exactly four finite numbers, returned in order.
    /// </summary>
    private static (double A, double B, double C, double D) FourValues(string text, string name)
    {
        string[] parts = text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length != 4)
        {
            throw new InvalidDataException($"Der Wert {name}=\"{text}\" hat nicht genau vier Zahlen.");
        }

        double[] value = [.. parts.Select(part => FiniteNumber(part, name))];
        return (value[0], value[1], value[2], value[3]);
    }

    /// <summary>Liest die aeltere Angabe <paramref name="prefix"/>Min/Max/Feather; die Weichheit liegt je zur Haelfte ausserhalb der beiden Grenzen.</summary>
    private static (double A, double B, double C, double D) Legacy(IReadOnlyDictionary<string, string> values, string prefix)
    {
        // Both bounds must be present, so Max's fallback of 1 is never used. Feather 0.2 with Min
        // 0.3 and Max 0.7 gives (0.2, 0.3, 0.7, 0.8); the outer edges are clamped to 0..1.
        if (!values.ContainsKey(prefix + "Min") || !values.ContainsKey(prefix + "Max"))
        {
            throw new InvalidDataException($"Einer Bereichsmaske im Sidecar fehlen die Grenzen (crs:{(prefix == "Lum" ? "LumRange oder crs:LumMin/LumMax" : "DepthMin/DepthMax")}).");
        }

        double inner = ReadNumber(values, prefix + "Min");
        double outer = ReadNumber(values, prefix + "Max", 1);
        double feather = ReadNumber(values, prefix + "Feather");
        if (!double.IsFinite(feather) || feather < 0 || feather > 1)
        {
            throw new InvalidDataException($"Der Wert crs:{prefix}Feather liegt ausserhalb von 0..1.");
        }

        double half = feather / 2;
        return (Math.Max(0, Math.Round(inner - half, 12)), inner, outer, Math.Min(1, Math.Round(outer + half, 12)));
    }

    /// <summary>Liest alle Messpunkte der Farbbereichsmaske, zuerst aus crs:PointModels, dann aus crs:AreaModels.</summary>
    private static List<ColorRangeSample> ReadColorSamples(IReadOnlyDictionary<string, XElement> structs)
    {
        List<ColorRangeSample> samples = [];
        // Point and area samples share this add and its cap of 64.
        void Add(ColorRangeSample sample)
        {
            if (samples.Count >= MaxColorSamples)
            {
                throw new InvalidDataException($"Eine Farb-Bereichsmaske traegt mehr als {MaxColorSamples} Messpunkte.");
            }

            samples.Add(sample);
        }

        if (structs.TryGetValue("PointModels", out XElement? points))
        {
            foreach (XElement point in Items(points))
            {
                // A point entry has six whitespace-separated numbers: the first three are kept
                // verbatim as the model text, the fourth and fifth are X and Y, and the sixth is a
                // position number that is checked but not kept.
                string[] parts = point.Value.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length != 6)
                {
                    throw new InvalidDataException("Der Messpunkt \"" + point.Value + "\" in crs:PointModels hat nicht sechs Zahlen.");
                }

                foreach (string part in parts)
                {
                    FiniteNumber(part, "crs:PointModels");
                }

                Add(new ColorRangeSample(FiniteNumber(parts[3], "crs:PointModels"), FiniteNumber(parts[4], "crs:PointModels")) { LightroomModel = string.Join(' ', parts[0], parts[1], parts[2]) });
            }
        }

        if (structs.TryGetValue("AreaModels", out XElement? areas))
        {
            foreach (XElement area in Items(areas))
            {
                (Dictionary<string, string> info, Dictionary<string, XElement> astructs) = ReadResource(area);
                if (!info.TryGetValue("ColorRangeMaskAreaSampleInfo", out string? text))
                {
                    throw new InvalidDataException("Einem Bereich in crs:AreaModels fehlt crs:ColorRangeMaskAreaSampleInfo.");
                }

                // The area info holds the centre, four corner pairs and a position number; corners
                // come pairwise from indexes 2 to 9, and the number at index 10 is not kept.
                double[] value = [.. text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).Select(p => FiniteNumber(p, "crs:ColorRangeMaskAreaSampleInfo"))];
                if (value.Length != 11)
                {
                    throw new InvalidDataException("crs:ColorRangeMaskAreaSampleInfo=\"" + text + "\" hat nicht elf Zahlen (Mitte, vier Ecken, Nummer).");
                }

                // Area components are trimmed and joined with | into LightroomModel, which
                // WriteColorSamples splits on | again. With no components the model is null, and
                // WriteColorSamples throws for such a sample.
                List<string> components = astructs.TryGetValue("AreaComponents", out XElement? componentList)
                    ? [.. Items(componentList).Select(c => c.Value.Trim())]
                    : [];
                Add(new ColorRangeSample(value[0], value[1], [(value[2], value[3]), (value[4], value[5]), (value[6], value[7]), (value[8], value[9])]) { LightroomModel = components.Count == 0 ? null : string.Join('|', components) });
            }
        }

        // A colour range mask needs at least one sample from either block.
        if (samples.Count == 0)
        {
            throw new InvalidDataException("Eine Farb-Bereichsmaske im Sidecar traegt keinen Messpunkt (crs:PointModels/crs:AreaModels).");
        }

        return samples;
    }

    private static double FiniteNumber(string text, string name)
    {
        if (!double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double number) || !double.IsFinite(number))
        {
            throw new InvalidDataException($"Der Wert \"{text}\" in {name} ist keine endliche Zahl.");
        }

        return number;
    }

    /// <summary>Schreibt eine Bereichsmaske als crs:CorrectionRangeMask; Felder aus dem gelesenen Sidecar, die dieses Modul nicht kennt, gehen unveraendert mit.</summary>
    private static XElement WriteRange(PhotoMask mask)
    {
        // The range mask is its own parseType Resource element, which ReadResource later
        // classifies as structured because of its children.
        XElement range = new(Crs + "CorrectionRangeMask", new XAttribute(Rdf + "parseType", "Resource"));

        IReadOnlyDictionary<string, string>? fields = mask switch
        {
            LuminanceRangeMask luminance => luminance.LightroomFields,
            ColorRangeMask color => color.LightroomFields,
            DepthRangeMask depth => depth.LightroomFields,
            _ => null,
        };
        // Without kept fields an empty dictionary lets Kept fall back to its defaults.
        IReadOnlyDictionary<string, string> kept = fields ?? new Dictionary<string, string>();

        void Field(string name, string value) => range.Add(new XElement(Crs + name, value));

        string Kept(string name, string fallback) => kept.TryGetValue(name, out string? text) ? text : fallback;
        // Version and SampleType come from kept fields when present; every other kept field is
        // appended after the typed ones.
        Field("Version", Kept("Version", "3"));
        switch (mask)
        {
            case LuminanceRangeMask luminance:
                Field("Type", "2");
                Field("SampleType", Kept("SampleType", "2"));
                Field("LumRange", string.Join(' ', Text(luminance.LowerEdge), Text(luminance.LowerFull), Text(luminance.UpperFull), Text(luminance.UpperEdge)));
                break;

            case DepthRangeMask depth:
                Field("Type", "3");
                if (kept.TryGetValue("SampleType", out string? sampleType)) Field("SampleType", sampleType);
                Field("DepthMin", Text(depth.LowerFull));
                Field("DepthMax", Text(depth.UpperFull));
                // Depth stores only inner bounds and one feather: twice the wider soft edge,
                // capped at 1. Edges (0.2, 0.3, 0.7, 0.8) give 2 × 0.1 = 0.2 after rounding, and
                // Legacy splits that back into 0.1 on each side.
                Field("DepthFeather", Text(Math.Min(1, Math.Round(2 * Math.Max(depth.LowerFull - depth.LowerEdge, depth.UpperEdge - depth.UpperFull), 12))));
                break;

            case ColorRangeMask color:
                Field("Type", "1");
                // Without a kept SampleType, the first sample decides: no corners gives "0",
                // corners give "1".
                Field("SampleType", Kept("SampleType", color.Samples[0].Corners is null ? "0" : "1"));
                Field("ColorAmount", Text(color.Amount));
                WriteColorSamples(range, color);
                break;
        }

        // Fields kept by ReadRange exclude RangeKeys, so they do not repeat Type or the bound
        // fields written above.
        foreach ((string name, string value) in kept)
        {
            if (name != "Version" && name != "SampleType")
            {
                Field(name, value);
            }
        }

        return range;
    }

    /// <summary>Schreibt die Messpunkte; ein Punkt ohne Ecken steht als crs:PointModels in genauer Stellung, einer mit Ecken als crs:AreaModels mit der Huelle als crs:ColorRangeMaskAreaSampleInfo.</summary>
    private static void WriteColorSamples(XElement range, ColorRangeMask color)
    {
        XElement plain = new(Rdf + "Seq");
        XElement areas = new(Rdf + "Seq");
        foreach (ColorRangeSample sample in color.Samples)
        {
            if (sample.LightroomModel is null)
            {
                // Der Farbraum neu angebrachten Punkte ist nicht veroeffentlicht; ein erfundener Wert liesse Lightroom eine falsche Farbe waehlen. Sichern laesst sich darum nur, was aus einem Sidecar stammt.
                throw new NotSupportedException("Ein Messpunkt der Farb-Bereichsmaske traegt kein Lightroom-Farbmodell; dessen Farbraum ist nicht veroeffentlicht, und ein erfundener Wert liesse Lightroom eine falsche Farbe waehlen. Sichern lassen sich nur Messpunkte aus einem Sidecar.");
            }

            if (sample.Corners is { } corners)
            {
                // Each block numbers its entries from 0 in write order; the number is the count of
                // entries already in that block.
                int number = areas.Elements().Count();
                // The area info lists the centre, the four corners and the number, the eleven
                // values ReadColorSamples expects.
                string value = string.Join(
                    ' ',
                    new[] { sample.X, sample.Y, corners[0].X, corners[0].Y, corners[1].X, corners[1].Y, corners[2].X, corners[2].Y, corners[3].X, corners[3].Y }.Select(Text)) + " " + number.ToString(CultureInfo.InvariantCulture);
                XElement area = Resource();
                area.Add(new XElement(Crs + "AreaComponents",
                    new XElement(Rdf + "Seq", sample.LightroomModel.Split('|').Select(c => new XElement(Rdf + "li", c)))));
                area.Add(new XElement(Crs + "ColorRangeMaskAreaSampleInfo", value));
                areas.Add(area);
            }
            else
            {
                int number = plain.Elements().Count();
                // A point entry is the kept model text followed by X, Y and the number; a model
                // text of three numbers gives the six parts ReadColorSamples requires.
                plain.Add(new XElement(Rdf + "li", string.Join(' ', sample.LightroomModel, Text(sample.X), Text(sample.Y), number.ToString(CultureInfo.InvariantCulture))));
            }
        }

        // Auf die Reihenfolge der Bloecke kommt es beim Lesen nicht an.
        if (plain.HasElements)
        {
            range.Add(new XElement(Crs + "PointModels", plain));
        }

        if (areas.HasElements)
        {
            range.Add(new XElement(Crs + "AreaModels", areas));
        }
    }

    /// <summary>
    /// Reads an image mask's known fields; ReferencePoint must be two finite numbers. Every value
    /// outside ImageKeys, MaskSyncID included, goes into LightroomFields, or null when there is
    /// none.
    /// </summary>
    private static ImageMask ReadImage(IReadOnlyDictionary<string, string> values)
    {
        (double X, double Y)? reference = null;
        if (values.TryGetValue("ReferencePoint", out string? text))
        {
            string[] parts = text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length != 2)
            {
                throw new InvalidDataException("crs:ReferencePoint=\"" + text + "\" ist kein Zahlenpaar.");
            }

            reference = (FiniteNumber(parts[0], "crs:ReferencePoint"), FiniteNumber(parts[1], "crs:ReferencePoint"));
        }

        Dictionary<string, string> rest = values.Where(kv => !ImageKeys.Contains(kv.Key)).ToDictionary(kv => kv.Key, kv => kv.Value, StringComparer.Ordinal);
        return new ImageMask
        {
            SubType = values.TryGetValue("MaskSubType", out string? subType) ? subType : null,
            SubCategoryId = values.TryGetValue("MaskSubCategoryID", out string? subCategory) ? subCategory : null,
            ReferencePoint = reference,
            Digest = values.TryGetValue("MaskDigest", out string? digest) ? digest : null,
            LightroomFields = rest.Count == 0 ? null : rest,
        };
    }

    /// <summary>
    /// Writes the optional image fields, skipping nulls, then the kept extras except MaskSyncID and
    /// ImageKeys, which WriteMask and this method already write.
    /// </summary>
    private static void WriteImage(XElement item, ImageMask image)
    {
        void Optional(string name, string? value)
        {
            if (value is not null)
            {
                item.Add(new XElement(Crs + name, value));
            }
        }

        Optional("MaskSubType", image.SubType);
        Optional("MaskSubCategoryID", image.SubCategoryId);
        if (image.ReferencePoint is { } reference)
        {
            (double x, double y) = reference;
            // ReferencePoint is written with six decimals, so 0.1234567 becomes 0.123457.
            Optional("ReferencePoint", string.Create(CultureInfo.InvariantCulture, $"{x:F6} {y:F6}"));
        }

        Optional("MaskDigest", image.Digest);
        if (image.LightroomFields is { } fields)
        {
            foreach ((string name, string value) in fields)
            {
                if (name != "MaskSyncID" && !ImageKeys.Contains(name))
                {
                    Optional(name, value);
                }
            }
        }
    }

    // ── Bereichsreparaturen ─────────────────────────────────────────────────
    private const string RetouchAreas = "RetouchAreas";
    private const string RetouchInfo = "RetouchInfo";
    private const string EllipseKind = "Mask/Ellipse";
    /// <summary>
    /// Cap on spot repairs read from one sidecar, counted across all descriptions.
    /// </summary>
    private const int MaxSpots = 4096;

    /// <summary>Schreibt die Bereichsreparaturen als crs:RetouchAreas.</summary>
    private static void AddSpotRemovals(XElement description, IReadOnlyList<SpotRemoval>? spots)
    {
        if (spots is not { Count: > 0 })
        {
            return;
        }

        XElement items = new(Rdf + "Seq");
        foreach (SpotRemoval spot in spots)
        {
            ArgumentNullException.ThrowIfNull(spot, nameof(spots));
            XElement item = Resource();
            // Only heal writes crs:Method; clone writes none.
            bool heal = spot.Mode == SpotMode.Heal;
            item.Add(new XElement(Crs + "SpotType", heal ? "heal" : "clone"));
            item.Add(new XElement(Crs + "SourceState", spot.SourceAutomatic ? "sourceAutoComputed" : "sourceSetExplicitly"));
            if (heal)
            {
                item.Add(new XElement(Crs + "Method", "gaussian"));
            }

            // The source position goes into crs:SourceX and crs:OffsetY, the names ReadRetouchArea
            // reads it from.
            item.Add(new XElement(Crs + "SourceX", Text(spot.SourceX)));
            item.Add(new XElement(Crs + "OffsetY", Text(spot.SourceY)));
            item.Add(new XElement(Crs + "Opacity", Text(spot.Opacity)));
            // Feather percent becomes 0..1: 25 is written as 0.25, which ReadRetouchArea
            // multiplies back to 25.
            item.Add(new XElement(Crs + "Feather", Text(Math.Round(spot.Feather / 100, 12))));
            XElement mask = Resource();
            // A spot without strokes is written as a circle with equal SizeX and SizeY, Alpha 0,
            // CenterValue 1 and PerimeterValue 0, the only ellipse CircleOf accepts. No blend mode
            // or inversion is written; the reader treats them as 0 and false.
            if (spot.Strokes is null)
            {
                mask.Add(new XElement(Crs + "What", EllipseKind));
                mask.Add(new XElement(Crs + "MaskValue", "1"));
                mask.Add(new XElement(Crs + "X", Text(spot.CenterX)));
                mask.Add(new XElement(Crs + "Y", Text(spot.CenterY)));
                mask.Add(new XElement(Crs + "SizeX", Text(spot.Radius)));
                mask.Add(new XElement(Crs + "SizeY", Text(spot.Radius)));
                mask.Add(new XElement(Crs + "Alpha", "0"));
                mask.Add(new XElement(Crs + "CenterValue", "1"));
                mask.Add(new XElement(Crs + "PerimeterValue", "0"));
            }
            else
            {
                mask.Add(new XElement(Crs + "What", PaintKind));
                mask.Add(new XElement(Crs + "MaskValue", "1"));
                // Painted spots reuse WritePaint through a temporary BrushMask; WritePaint reads
                // Strokes[0], so the stroke list needs an entry.
                WritePaint(mask, new BrushMask(spot.Strokes));
            }

            item.Add(new XElement(Crs + "Masks", new XElement(Rdf + "Seq", mask)));
            items.Add(item);
        }

        description.Add(new XElement(Crs + RetouchAreas, items));
    }

    /// <summary>Liest die Bereichsreparaturen aus crs:RetouchAreas, oder, fehlen diese, aus crs:RetouchInfo.</summary>
    private static List<SpotRemoval>? ReadSpotRemovals(IReadOnlyList<XElement> topLevel)
    {
        // Checks the cap before each add, letting exactly 4096 spots through.
        static void Count(List<SpotRemoval> spots)
        {
            if (spots.Count >= MaxSpots)
            {
                throw new InvalidDataException($"Das Sidecar traegt mehr als {MaxSpots} Bereichsreparaturen.");
            }
        }

        List<SpotRemoval>? spots = null;
        foreach (XElement description in topLevel)
        {
            foreach (XElement container in description.Elements(Crs + RetouchAreas))
            {
                foreach (XElement item in Items(container))
                {
                    spots ??= [];
                    Count(spots);
                    spots.Add(ReadRetouchArea(item));
                }
            }
        }

        // RetouchInfo is read only when no RetouchAreas list held any item in any description, so
        // the two forms never mix.
        if (spots is not null)
        {
            return spots;
        }

        foreach (XElement description in topLevel)
        {
            foreach (XElement container in description.Elements(Crs + RetouchInfo))
            {
                foreach (XElement item in Items(container))
                {
                    spots ??= [];
                    Count(spots);
                    spots.Add(ReadRetouchInfo(item.Value));
                }
            }
        }

        return spots;
    }

    /// <summary>
    /// Reads a RetouchAreas item: spot type and source position are required, opacity and feather
    /// must lie in 0..1, and exactly one mask must be present, an ellipse or a paint mask.
    /// </summary>
    private static SpotRemoval ReadRetouchArea(XElement item)
    {
        (Dictionary<string, string> values, Dictionary<string, XElement> structs) = ReadResource(item);
        SpotMode mode = SpotModeOf(values.TryGetValue("SpotType", out string? type) ? type : null);
        double sourceX = Needed(values, "SourceX", "einer Bereichsreparatur");
        double sourceY = Needed(values, "OffsetY", "einer Bereichsreparatur");
        double opacity = UnitValue(ReadNumber(values, "Opacity", 1), "crs:Opacity");
        double feather = UnitValue(ReadNumber(values, "Feather"), "crs:Feather");
        // Any source state other than sourceAutoComputed, including none, reads as an explicitly
        // set source.
        bool automatic = values.TryGetValue("SourceState", out string? state) && state.Trim() == "sourceAutoComputed";
        List<XElement> masks = structs.TryGetValue("Masks", out XElement? list) ? [.. Items(list)] : [];
        if (masks.Count != 1)
        {
            throw new NotSupportedException($"Eine Bereichsreparatur mit {masks.Count} Masken ist nicht umgesetzt; umgesetzt ist genau eine Maske je Bereich.");
        }

        (Dictionary<string, string> mask, Dictionary<string, XElement> maskStructs) = ReadResource(masks[0]);
        if (!mask.TryGetValue("What", out string? kind))
        {
            throw new InvalidDataException("Der Maske einer Bereichsreparatur fehlt die Angabe crs:What.");
        }

        // Only a plain mask is supported: a blend mode other than 0 or an inverted mask throws
        // NotSupportedException.
        if (ReadNumber(mask, "MaskBlendMode") != 0 || ReadBool(mask, "MaskInverted", false))
        {
            throw new NotSupportedException("Eine umgekehrte oder verknuepfte Maske in einer Bereichsreparatur ist nicht umgesetzt.");
        }

        // The mask's value scales the spot's opacity: opacity 0.8 with MaskValue 0.5 gives 0.4.
        opacity *= UnitValue(ReadNumber(mask, "MaskValue", 1), "crs:MaskValue");
        try
        {
            SpotRemoval spot = kind.Trim() switch
            {
                EllipseKind => CircleOf(mask, sourceX, sourceY),
                PaintKind => new SpotRemoval(ReadPaint(mask, maskStructs).Strokes, sourceX, sourceY),
                _ => throw new NotSupportedException("Die Maskenart \"" + kind.Trim() + "\" in einer Bereichsreparatur ist nicht umgesetzt."),
            };
            // Feather 0.25 from the sidecar becomes 25; rounding to nine places strips noise from
            // the multiplication.
            return spot with { Mode = mode, SourceAutomatic = automatic, Opacity = opacity, Feather = Math.Round(feather * 100, 9) };
        }
        catch (ArgumentException problem)
        {
            throw new InvalidDataException("Eine Bereichsreparatur im Sidecar ist unbrauchbar: " + problem.Message, problem);
        }
    }

    /// <summary>Liest einen Fleck aus der crs:RetouchInfo-Zeichenkette im Sidecar.</summary>
    private static SpotRemoval ReadRetouchInfo(string text)
    {
        // Field values by name; a repeated name keeps its last value.
        Dictionary<string, string> fields = new(StringComparer.Ordinal);
        double Field(string name)
        {
            if (!fields.TryGetValue(name, out string? value) || !double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out double number) || !double.IsFinite(number))
            {
                throw new InvalidDataException("In crs:RetouchInfo fehlt " + name + " oder ist keine Zahl.");
            }

            return number;
        }

        // The text is a comma-separated list of name = value entries, such as "centerX = 0.5,
        // centerY = 0.4"; an entry with no '=' or with '=' first throws.
        foreach (string entry in text.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            int separator = entry.IndexOf('=', StringComparison.Ordinal);
            if (separator <= 0)
            {
                throw new InvalidDataException("Der Eintrag \"" + entry + "\" in crs:RetouchInfo hat nicht die Form \"Name = Wert\".");
            }

            fields[entry[..separator].Trim()] = entry[(separator + 1)..].Trim();
        }

        try
        {
            // centerX, centerY, radius, sourceX and sourceY must be finite numbers, and spotType
            // must be heal or clone; opacity and feather are not read from this form.
            return new SpotRemoval(Field("centerX"), Field("centerY"), Field("radius"), Field("sourceX"), Field("sourceY"))
            {
                Mode = SpotModeOf(fields.TryGetValue("spotType", out string? type) ? type : null),
                SourceAutomatic = fields.TryGetValue("sourceState", out string? state) && state == "sourceAutoComputed",
            };
        }
        catch (ArgumentException problem)
        {
            throw new InvalidDataException("Eine Bereichsreparatur in crs:RetouchInfo ist unbrauchbar: " + problem.Message, problem);
        }
    }

    /// <summary>Liest eine Reparaturellipse (Mask/Ellipse) als kreisrunde Bereichsreparatur.</summary>
    private static SpotRemoval CircleOf(IReadOnlyDictionary<string, string> values, double sourceX, double sourceY)
    {
        // SizeX must be positive; a missing SizeY counts as equal to SizeX.
        double sizeX = Needed(values, "SizeX", "einer Reparaturellipse");
        if (!double.IsFinite(sizeX) || sizeX <= 0)
        {
            throw new InvalidDataException("Die Groesse crs:SizeX einer Reparaturellipse muss groesser als 0 sein.");
        }

        if (ReadNumber(values, "SizeY", sizeX) != sizeX)
        {
            throw new NotSupportedException("Eine ovale Bereichsreparatur (crs:SizeX ungleich crs:SizeY) ist nicht umgesetzt: worauf sich die zwei Groessen einzeln beziehen, ist nicht belegt.");
        }

        // Alpha, CenterValue and PerimeterValue must hold the values AddSpotRemovals writes: 0, 1
        // and 0.
        if (ReadNumber(values, "Alpha") != 0 || ReadNumber(values, "CenterValue", 1) != 1 || ReadNumber(values, "PerimeterValue") != 0)
        {
            throw new NotSupportedException("Eine gedrehte oder abgestufte Reparaturellipse (crs:Alpha, crs:CenterValue, crs:PerimeterValue) ist nicht umgesetzt: die Bedeutung dieser Werte ist nicht belegt.");
        }

        // SizeX becomes the radius of the circle centred at X, Y.
        return new SpotRemoval(Needed(values, "X", "einer Reparaturellipse"), Needed(values, "Y", "einer Reparaturellipse"), sizeX, sourceX, sourceY);
    }

    /// <summary>Erkennt die Reparaturart heal oder clone.</summary>
    private static SpotMode SpotModeOf(string? type) => type?.Trim() switch
    {
        "heal" => SpotMode.Heal,
        "clone" => SpotMode.Clone,
        null => throw new InvalidDataException("Einer Bereichsreparatur fehlt die Art (heal oder clone)."),
        var other => throw new NotSupportedException("Die Reparaturart \"" + other + "\" ist nicht umgesetzt (umgesetzt sind heal und clone)."),
    };

    /// <summary>
    /// Same presence check as Required, with the message naming the owning item.
    /// </summary>
    private static double Needed(IReadOnlyDictionary<string, string> values, string name, string what)
    {
        if (!values.ContainsKey(name))
        {
            throw new InvalidDataException($"Der Angabe {what} fehlt crs:{name}.");
        }

        return ReadNumber(values, name);
    }

    /// <summary>
    /// Bounds check for fractions in spot repairs: finite and within 0..1 inclusive.
    /// </summary>
    private static double UnitValue(double value, string name)
    {
        if (!double.IsFinite(value) || value < 0 || value > 1)
        {
            throw new InvalidDataException("Der Wert " + name + " muss zwischen 0 und 1 liegen.");
        }

        return value;
    }
}
