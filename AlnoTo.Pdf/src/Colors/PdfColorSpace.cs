using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using AlnoTo.Grafik;
using AlnoTo.Pdf.Objects;

namespace AlnoTo.Pdf.Colors;

/// <summary>
/// Ein Farbraum <strong>im Ausgabe-Dokument</strong> — also die PDF-Fassung eines
/// <see cref="AlnoTo.Grafik.Farbraum"/>.
/// </summary>
/// <remarks>
/// <para>
/// Der Originalfarbraum des Grafik-Moduls kommt als <see cref="Origin"/> mit der
/// Instanz; die festen Räume und die über <see cref="Spot"/> und
/// <see cref="SpotBlend"/> erzeugten Räume tragen ihn.
/// <see cref="Aus(AlnoTo.Grafik.Farbraum)"/> führt einen Farbraum des
/// Grafik-Moduls auf seinen Ausgabe-Farbraum zurück; ein Farbraum ohne
/// PDF-Entsprechung wird ausdrücklich abgelehnt.
/// </para>
/// <para>
/// Jede Instanz führt ihren Ressourcen-Schlüssel (<see cref="ResourceKey"/>) und
/// legt mit <see cref="BuildObject"/> ihr PDF-Objekt an.
/// </para>
/// </remarks>
public abstract class PdfColorSpace
{
    /// Ordnet jedem Farbraum des Grafik-Moduls seinen Ausgabe-Farbraum zu. Die Schlüssel
    /// werden schwach gehalten.
    private static readonly ConditionalWeakTable<Farbraum, PdfColorSpace> Herkunft = new();
    /// <summary>
    /// This is created at most once per instance, so converting a space without Origin always
    /// returns the same Farbraum object. That object is the key Aus later finds in Herkunft.
    /// </summary>
    Farbraum? _eigenerFarbraum;

    /// Die Anzahl der Farbkomponenten eines Abtastwerts in diesem Raum.
    public abstract int ComponentCount { get; }

    /// Der Schlüssel, unter dem der Raum in eine Ressourcenliste eingetragen wird. Gleich
    /// beschriebene Räume teilen sich einen Schlüssel.
    public abstract string ResourceKey { get; }

    /// <summary>
    /// Legt das Raum-Objekt an: einen Namen für die festen Räume, sonst ein Array.
    /// Indirekte Objekte (etwa ein ICC-Profil) werden über <paramref name="addIndirect"/>
    /// angelegt. Jeder Aufruf baut das Objekt neu.
    /// </summary>
    public abstract PdfObject BuildObject(Func<PdfObject, PdfReference> addIndirect);

    /// Der Original-Farbraum des Grafik-Moduls, sofern bekannt.
    public Farbraum? Origin { get; set; }

    /// <summary>
    /// Der <see cref="Farbraum"/> im Ausgabe-Dokument. Implizit: ein Ausgabe-Farbraum
    /// ist in jeder Signatur, die <see cref="Farbraum"/> verlangt, gültig.
    /// </summary>
    [return: NotNullIfNotNull(nameof(raum))]
    public static implicit operator Farbraum?(PdfColorSpace? raum)
    {
        if (raum == null)
            return null;
        var ergebnis = raum.Origin ?? (raum._eigenerFarbraum ??= new PdfEigenerFarbraum(raum));
        // Registering the pair lets Aus map the result straight back to this instance instead of
        // rebuilding it. AddOrUpdate replaces an earlier entry, so when several instances share
        // one Origin, the last one converted wins. The table holds its keys weakly: an entry goes
        // once the Farbraum is unreachable elsewhere, even though the value points back to it
        // through Origin.
        Herkunft.AddOrUpdate(ergebnis, raum);
        return ergebnis;
    }

    /// <summary>
    /// Der Ausgabe-Farbraum zu einem <see cref="Farbraum"/>. Die festen Räume sind
    /// bekannt; ein CMYK-Vollton wird zu einem
    /// <see cref="Separation"/>-Farbraum, eine Mischung zu einem
    /// <see cref="DeviceN"/>-Farbraum, ein ICC-Raum bringt sein Profil,
    /// ein PDF-eigener Farbraum liefert seinen Raum; jeder andere wird abgelehnt.
    /// </summary>
    public static PdfColorSpace Aus(Farbraum farbraum)
    {
        ArgumentNullException.ThrowIfNull(farbraum);
        // The table is consulted before the switch. A Farbraum that came from the conversion
        // operator or from an earlier call therefore gets the very same instance back, with the
        // same ResourceKey, rather than an equal copy.
        if (Herkunft.TryGetValue(farbraum, out var schon))
            return schon;
        // Device spaces are matched by their exact name, and any other GeraeteFarbraum name falls
        // through to the NotSupportedException. An ICC space without Ersatz keeps a null
        // alternate; otherwise its Ersatz is converted recursively.
        var ergebnis = farbraum switch
        {
            PdfEigenerFarbraum pdf => pdf.Raum,
            GeraeteFarbraum { Name: "DeviceGray" } => DeviceGray,
            GeraeteFarbraum { Name: "DeviceRGB" } => DeviceRgb,
            GeraeteFarbraum { Name: "DeviceCMYK" } => DeviceCmyk,
            Sonderfarbe s => Spot(s.Name, s.Vollton),
            Sonderfarbmischung m => SpotBlend(m.Namen, m.Volltoene),
            IccFarbraum icc => IccBased(icc.Profil,
                icc.AnzahlKomponenten,
                icc.Ersatz == null ? null : Aus(icc.Ersatz)),
            _ => throw new NotSupportedException(
                $"Der Farbraum {farbraum.GetType().Name} hat keine PDF-Entsprechung.")
        };
        // Caching the result makes a second call with the same farbraum return this instance
        // again. Without it, every call would build a new space and, for ICC spaces, copy the
        // profile again.
        Herkunft.AddOrUpdate(farbraum, ergebnis);
        return ergebnis;
    }

    /// <summary>
    /// Die Sonderfarben dieses Raums, die die Ausgabe als <em>eigene</em> Druckplatten
    /// sieht. Die reservierten Namen <c>All</c> und <c>None</c> sind ausgenommen.
    /// </summary>
    public virtual IEnumerable<string> SpotColorantNames => [];

    /// <summary>
    /// Bereitet einen Abtastwert auf den Bereich des Farbraums vor (0–1);
    /// nicht endliche Werte werden zu 0.
    /// </summary>
    public virtual double PrepareComponent(double value) => ClampToRange(value, 0, 1);

    /// <summary>
    /// Ob die Abtastwerte Palettenindizes sind (<c>/Indexed</c>) und damit ganzzahlig.
    /// </summary>
    public virtual bool IsIndexed => false;

    /// <summary>
    /// Non-finite input becomes 0, not the nearest bound. For the range 0..1, 1.4 yields 1, but
    /// positive infinity yields 0.
    /// </summary>
    private protected static double ClampToRange(double value, double min, double max) =>
        double.IsFinite(value) ? Math.Clamp(value, min, max) : 0;

    /// <summary>
    /// Ob ein Farbmittelname reserviert ist. <c>/All</c> und <c>/None</c> sind im PDF
    /// reserviert (ISO 32000-2, Abschnitt 8.6.6.4).
    /// </summary>
    public static bool IsReservedColorantName(string name) =>
        string.Equals(name, "All", StringComparison.Ordinal) ||
        string.Equals(name, "None", StringComparison.Ordinal);

    /// <summary>
    /// Ein <c>/Separation</c>-Farbraum (ISO 32000-2, Abschnitt 8.6.6.4): eine Farbe,
    /// die die Ausgabe als <em>eigene</em> Druckplatte sieht.
    /// Der <see cref="TintTransform"/> rechnet den Ton (1 = voll) in den
    /// <paramref name="alternate"/>-Farbraum um und muss <strong>monoton in jeder
    /// Komponente</strong> sein (derselbe Vertrag wie in einer Schattierung, siehe
    /// <see cref="TintTransform"/>).
    /// </summary>
    /// <remarks>
    /// Der Farbmittelname <c>All</c> ist im PDF reserviert: Er druckt auf allen Platten.
    /// <c>None</c> druckt auf keiner und eignet sich nur, um Objekte auf einer Platte
    /// wegzulassen.
    /// </remarks>
    public static PdfColorSpace Separation(
        string colorantName, PdfColorSpace alternate, TintTransform tintTransform)
    {
        ArgumentNullException.ThrowIfNull(colorantName);
        ArgumentNullException.ThrowIfNull(alternate);
        ArgumentNullException.ThrowIfNull(tintTransform);
        ValidateColorantName(colorantName, nameof(colorantName));
        // A Separation carries one tint per sample, so the transform takes exactly one input.
        if (tintTransform.InputCount != 1)
            throw new ArgumentException(
                $"Ein /Separation-Tint-Transform braucht genau einen Eingabewert, " +
                $"hat aber {tintTransform.InputCount}.", nameof(tintTransform));
        // With DeviceCmyk as the alternate, the transform must deliver four outputs.
        ValidateOutputs(tintTransform, alternate);
        return new SeparationColorSpace(colorantName, alternate, tintTransform);
    }

    /// <summary>
    /// Eine Vollfarbe aus dem Katalog — ein <c>/Separation</c> mit der
    /// exponentiellen Abbildung von 0 auf ihre CMYK-Werte über <c>DeviceCMYK</c>.
    /// </summary>
    public static PdfColorSpace Spot(string colorantName, IReadOnlyList<double> cmykSolid)
    {
        ArgumentNullException.ThrowIfNull(colorantName);
        ArgumentNullException.ThrowIfNull(cmykSolid);
        ValidateColorantName(colorantName, nameof(colorantName));
        if (cmykSolid.Count != 4)
            throw new ArgumentException(
                $"Ein CMYK-Vollton braucht genau 4 Komponenten, " +
                $"hat aber {cmykSolid.Count}.", nameof(cmykSolid));
        // Tint 0 maps to [0 0 0 0], meaning no ink, and tint 1 maps to the solid.
        var sep = Separation(colorantName, DeviceCmyk, TintTransform.Exponential(
            [0, 0, 0, 0],
            cmykSolid));
        // The origin gets its own copy of the solid, so changes to the caller's list do not reach
        // it.
        sep.Origin = new Sonderfarbe(colorantName, [.. cmykSolid]);
        return sep;
    }

    /// <summary>
    /// Ein <c>/DeviceN</c>-Farbraum (ISO 32000-2, Abschnitt 8.6.6.5): mehrere Farbmittel
    /// in einem Raum. Jedes Farbmittel ist eine eigene Druckplatte.
    /// </summary>
    public static PdfColorSpace DeviceN(
        IReadOnlyList<string> colorantNames, PdfColorSpace alternate, TintTransform tintTransform)
    {
        ArgumentNullException.ThrowIfNull(colorantNames);
        ArgumentNullException.ThrowIfNull(alternate);
        ArgumentNullException.ThrowIfNull(tintTransform);
        if (colorantNames.Count == 0)
            throw new ArgumentException("Mindestens ein Farbmittelname wird benoetigt.",
                nameof(colorantNames));
        foreach (var name in colorantNames)
        {
            ArgumentNullException.ThrowIfNull(name, nameof(colorantNames));
            ValidateColorantName(name, nameof(colorantNames));
        }

        if (tintTransform.InputCount != colorantNames.Count)
            throw new ArgumentException(
                $"Der Tint-Transform hat {tintTransform.InputCount} Eingabewerte, der " +
                $"Farbraum aber {colorantNames.Count} Farbmittel.", nameof(tintTransform));
        ValidateOutputs(tintTransform, alternate);
        // Copying the names keeps ResourceKey and the built array independent of later changes to
        // the caller's list.
        return new DeviceNColorSpace([.. colorantNames], alternate, tintTransform);
    }

    /// <summary>
    /// Die PDF-Entsprechung einer Mischung: mehrere Volltöne in einem Farbraum.
    /// </summary>
    /// <remarks>
    /// Jedes Farbmittel ist eine eigene Druckplatte — eine einzelne <see cref="Spot"/>-Platte
    /// wäre also keine Mischung mehr, sondern einer ihrer Volltöne. Im Alternativraum wird
    /// der Ton je CMYK-Komponente mit dem <em>punktweisen Höchstwert</em> der Volltöne
    /// gemischt.
    /// </remarks>
    public static PdfColorSpace SpotBlend(
        IReadOnlyList<string> colorantNames, IReadOnlyList<IReadOnlyList<double>> cmykSolids)
    {
        ArgumentNullException.ThrowIfNull(colorantNames);
        ArgumentNullException.ThrowIfNull(cmykSolids);
        if (colorantNames.Count != cmykSolids.Count)
            throw new ArgumentException(
                $"{colorantNames.Count} Farbmittelnamen, aber {cmykSolids.Count} Volltoene — " +
                $"die Listen muessen gleich lang sein.", nameof(cmykSolids));
        foreach (var solid in cmykSolids)
        {
            ArgumentNullException.ThrowIfNull(solid, nameof(cmykSolids));
            if (solid.Count != 4)
                throw new ArgumentException(
                    $"Ein CMYK-Vollton braucht genau 4 Komponenten, " +
                    $"hat aber {solid.Count}.", nameof(cmykSolids));
        }

        // A single colorant becomes a Separation, so its Origin is a Sonderfarbe, not a
        // Sonderfarbmischung. Two empty lists pass the length check and are then rejected by
        // DeviceN.
        if (colorantNames.Count == 1)
            // Eine einzige Platte ist kein Gemisch, sondern ihr Vollton.
            return Spot(colorantNames[0], cmykSolids[0]);

        // Das Original im Grafik-Modul ist die entsprechende Sonderfarbmischung.
        var ergebnis = DeviceN(colorantNames, DeviceCmyk,
            TintTransform.PostScriptMaximum(cmykSolids));
        // Each solid is copied as well, not just the outer list.
        ergebnis.Origin = new Sonderfarbmischung(
            [.. colorantNames], [.. cmykSolids.Select(c => (IReadOnlyList<double>)[.. c])]);
        return ergebnis;
    }

    /// <summary>
    /// Ein <c>/ICCBased</c>-Farbraum (ISO 32000-2, Abschnitt 8.6.5.5): charakterisierte
    /// Farben in einem <em>eingebetteten</em> ICC-Profil —
    /// <paramref name="n"/> Farbkanäle, <paramref name="alternate"/> der Farbraum, auf den
    /// ein Reader zurückfällt, der das Profil nicht verarbeiten kann. Die Farben werden so
    /// im Farbraum ihres Profils gedruckt statt in DeviceRGB / DeviceCMYK.
    /// </summary>
    public static PdfColorSpace IccBased(
        byte[] profile, int n, PdfColorSpace? alternate)
    {
        ArgumentNullException.ThrowIfNull(profile);
        if (profile.Length == 0)
            throw new ArgumentException("Ein ICC-Profil darf nicht leer sein.",
                nameof(profile));
        if (!IccProfileStream.IsValidComponentCount(n))
            throw new ArgumentException(
                $"/ICCBased erlaubt nur 1, 3 oder 4 Farbkanaele (/N), angegeben wurde {n}.",
                nameof(n));
        // Without an alternate no check applies; with one, its component count must equal n.
        if (alternate != null && alternate.ComponentCount != n)
            throw new ArgumentException(
                $"Der Alternativfarbraum hat {alternate.ComponentCount} Komponenten, " +
                $"das Profil aber {n} Kanaele.", nameof(alternate));
        // The profile is copied, so later changes to the caller's array cannot alter the embedded
        // bytes or the hash in the key.
        return new IccBasedColorSpace((byte[])profile.Clone(), n, alternate);
    }

    /// <summary>
    /// Ein <c>/Indexed</c>-Farbraum (ISO 32000-2, Abschnitt 8.6.6.3): eine Palette aus
    /// bis zu 256 Farben; die Bildabtastwerte sind keine Farben, sondern
    /// <strong>Paletten-Indizes</strong>.
    /// </summary>
    /// <param name="lookup">
    /// Die Palette: <c>(hival + 1) * base.ComponentCount</c> Bytes, je ein Byte je
    /// Basisraum-Komponente.
    /// </param>
    public static PdfColorSpace Indexed(PdfColorSpace @base, int hival, byte[] lookup)
    {
        ArgumentNullException.ThrowIfNull(@base);
        ArgumentNullException.ThrowIfNull(lookup);
        // 255 is the largest index one byte can hold, which caps the palette at 256 entries.
        if (hival is < 0 or > 255)
            throw new ArgumentException(
                $"Der hoechste Palettenindex (hival) muss zwischen 0 und 255 liegen, " +
                $"angegeben wurde {hival}.", nameof(hival));
        // For example, DeviceRgb with hival 15 needs (15 + 1) * 3 = 48 bytes.
        var expected = (hival + 1) * @base.ComponentCount;
        if (lookup.Length != expected)
            throw new ArgumentException(
                $"Die Nachschlagetabelle muss exakt {expected} Bytes haben " +
                $"((hival + 1) * {@base.ComponentCount} Komponenten), hat aber " +
                $"{lookup.Length}.", nameof(lookup));
        // The lookup is copied because its bytes are part of the resource key, so later changes to
        // the caller's array cannot alter it.
        return new IndexedColorSpace(@base, hival, (byte[])lookup.Clone());
    }

    /// <summary>
    /// Ein CIE-kalibrierter Grau-Farbraum (ISO 32000-2, Abschnitt 8.6.5.2) — ein
    /// Farbkanal mit Weiß- und optionalem Schwarzpunkt und einem Gamma-Wert.
    /// <c>/CalGray</c> braucht keine ICC-Bibliothek.
    /// </summary>
    public static PdfColorSpace CalGray(
        IReadOnlyList<double> whitePoint, double gamma = 1.0,
        IReadOnlyList<double>? blackPoint = null)
    {
        // A missing black point becomes [0, 0, 0], which BuildObject leaves out.
        var white = ValidateWhitePoint(whitePoint);
        var black = ValidateNumbers(blackPoint, 3, new double[3], nameof(blackPoint));
        if (!double.IsFinite(gamma))
            throw new ArgumentException("Der Gamma-Wert muss endlich sein.", nameof(gamma));
        return new CalGrayColorSpace(white, gamma, black);
    }

    /// <summary>
    /// Ein CIE-kalibrierter Farbraum (ISO 32000-2, Abschnitt 8.6.5.3): Drei Farbkanäle,
    /// die <strong>gamma-korrigiert</strong> und durch eine <strong>Matrix</strong> in
    /// den CIEXYZ-Raum gebracht werden. Anders als ein ICC-Profil bedarf er keiner
    /// ICC-Bibliothek.
    /// </summary>
    public static PdfColorSpace CalRgb(
        IReadOnlyList<double> whitePoint,
        IReadOnlyList<double>? gamma = null,
        IReadOnlyList<double>? matrix = null,
        IReadOnlyList<double>? blackPoint = null)
    {
        var white = ValidateWhitePoint(whitePoint);
        var factors = ValidateNumbers(gamma, 3, [1, 1, 1], nameof(gamma));
        // Die Identitaetsmatrix, spaltenweise wie im PDF-Werte (X·Y·Z je Kanal).
        var rotation = ValidateNumbers(matrix, 9, [1, 0, 0, 0, 1, 0, 0, 0, 1], nameof(matrix));
        var black = ValidateNumbers(blackPoint, 3, new double[3], nameof(blackPoint));
        return new CalRgbColorSpace(white, factors, rotation, black);
    }

    /// <summary>
    /// Der CIELAB-Farbraum (ISO 32000-2, Abschnitt 8.6.5.4): Drei Achsen
    /// — L* die Helligkeit, a* und b* die Farbtöne.
    /// Der Weißpunkt ist hier <strong>Pflicht</strong>: ohne ihn kann ein Reader den
    /// Raum überhaupt nicht interpretieren.
    /// </summary>
    /// <param name="range">
    /// Der erlaubte Bereich der beiden Farbachsen: <c>[amin amax bmin bmax]</c>,
    /// voreingestellt <c>[-100 100 -100 100]</c>. Der L*-Bereich ist stets 0–100.
    /// Ein Lab-Abtastwert wird nicht auf 0–1 begrenzt.
    /// </param>
    public static PdfColorSpace Lab(
        IReadOnlyList<double> whitePoint,
        IReadOnlyList<double>? range = null,
        IReadOnlyList<double>? blackPoint = null)
    {
        var white = ValidateWhitePoint(whitePoint);
        var axes = ValidateNumbers(range, 4, [-100, 100, -100, 100], nameof(range));
        // Equal bounds pass, so a single-valued axis such as amin = amax = 0 is allowed.
        if (axes[0] > axes[1] || axes[2] > axes[3])
            throw new ArgumentException(
                "Der Bereich muss amin≤amax und bmin≤bmax erfuellen.", nameof(range));
        var black = ValidateNumbers(blackPoint, 3, new double[3], nameof(blackPoint));
        return new LabColorSpace(white, axes, black);
    }

    /// <summary>Der Weißpunkt eines kalibrierten Farbraums: drei endliche, positive Zahlen.</summary>
    private static double[] ValidateWhitePoint(IReadOnlyList<double>? whitePoint)
    {
        ArgumentNullException.ThrowIfNull(whitePoint);
        if (whitePoint.Count != 3)
            throw new ArgumentException(
                "Der Weisspunkt muss drei Zahlen [Xw Yw Zw] enthalten.", nameof(whitePoint));
        var result = new double[3];
        for (var i = 0; i < 3; i++)
        {
            // Zero and negative components are refused, as well as NaN and infinity.
            if (!double.IsFinite(whitePoint[i]) || whitePoint[i] <= 0)
                throw new ArgumentException(
                    "Die Weisspunkt-Werte muessen endlich und positiv sein.", nameof(whitePoint));
            result[i] = whitePoint[i];
        }
        return result;
    }

    /// <summary>Prüft eine optionale Zahlenliste fester Länge auf Anzahl und Endlichkeit.</summary>
    private static double[] ValidateNumbers(
        IReadOnlyList<double>? values, int count, double[] fallback, string name)
    {
        // The fallback is returned as it is. Every caller passes a freshly created array, so no
        // two instances share it.
        if (values == null)
            return fallback;
        if (values.Count != count)
            throw new ArgumentException(
                $"»{name}« muss {count} Zahlen enthalten, angegeben wurden {values.Count}.", name);
        // Values are copied into a new array so the stored parameters cannot change under the
        // resource key later.
        var result = new double[count];
        for (var i = 0; i < count; i++)
        {
            if (!double.IsFinite(values[i]))
                throw new ArgumentException($"»{name}« enthaelt einen nicht-endlichen Wert.",
                    name);
            result[i] = values[i];
        }
        return result;
    }

    /// <summary>
    /// Only null, empty or whitespace names are refused here. The reserved All and None pass, which
    /// AllSeparation and NoneSeparation rely on.
    /// </summary>
    private static void ValidateColorantName(string name, string parameterName)
    {
        if (string.IsNullOrWhiteSpace(name))
            throw new ArgumentException(
                $"Ein Farbmittelname darf nicht leer sein.", parameterName);
    }

    /// <summary>Der Tint-Transform muss genau so viele Werte liefern, wie der Alternativraum Komponenten hat.</summary>
    private static void ValidateOutputs(TintTransform tintTransform, PdfColorSpace alternate)
    {
        if (tintTransform.OutputCount != alternate.ComponentCount)
            throw new ArgumentException(
                $"Der Tint-Transform liefert {tintTransform.OutputCount} Werte, der " +
                $"Alternativfarbraum erwartet aber {alternate.ComponentCount}.",
                nameof(tintTransform));
    }

    private static PdfArray NumberArray(double[] values) =>
        new(values.Select(v => (PdfObject)new PdfReal(v)));

    private static string Key(double[] values) =>
        string.Join(",", values.Select(v => v.ToString(CultureInfo.InvariantCulture)));

    /// <summary>
    /// The bare name serves as both the resource key and the PDF object. Origin links it to the
    /// graphics module's fixed space, so the conversion returns Farbraum.Grau.
    /// </summary>
    public static PdfColorSpace DeviceGray { get; } = new DeviceColorSpace("DeviceGray", 1)
    {
        Origin = Farbraum.Grau
    };

    public static PdfColorSpace DeviceRgb { get; } = new DeviceColorSpace("DeviceRGB", 3)
    {
        Origin = Farbraum.Rgb
    };

    /// <summary>
    /// Keep DeviceCmyk declared above AllSeparation and NoneSeparation. Static property
    /// initializers run in textual order, and both of those pass DeviceCmyk as their alternate.
    /// Declared later, it would still be null at that point and the type initializer would fail.
    /// </summary>
    public static PdfColorSpace DeviceCmyk { get; } = new DeviceColorSpace("DeviceCMYK", 4)
    {
        Origin = Farbraum.Cmyk
    };

    /// <summary>
    /// Der Farbraum <c>/Separation /All</c>: druckt auf <em>allen</em> Platten
    /// (ISO 32000-2, Abschnitt 8.6.6.4).
    /// </summary>
    public static PdfColorSpace AllSeparation { get; } = Separation(
        "All", DeviceCmyk, TintTransform.Exponential(
            [0, 0, 0, 0], [0, 0, 0, 1]));

    /// <summary>Der Farbraum <c>/Separation /None</c>: druckt auf <em>keiner</em> Platte (ISO 32000-2, Abschnitt 8.6.6.4).</summary>
    public static PdfColorSpace NoneSeparation { get; } = Separation(
        "None", DeviceCmyk, TintTransform.Exponential(
            [0, 0, 0, 0], [0, 0, 0, 0]));

    private sealed class DeviceColorSpace(string name, int componentCount) : PdfColorSpace
    {
        public override int ComponentCount => componentCount;
        public override string ResourceKey => name;

        public override PdfObject BuildObject(Func<PdfObject, PdfReference> addIndirect) =>
            new PdfName(name);
    }

    private sealed class SeparationColorSpace(
        string colorantName, PdfColorSpace alternate, TintTransform tintTransform) : PdfColorSpace
    {
        public override int ComponentCount => 1;

        /// <summary>
        /// The alternate and the transform are part of the key. One colorant name with two
        /// different solids therefore yields two separate resource entries.
        /// </summary>
        public override string ResourceKey =>
            $"Sep|{colorantName}|{alternate.ResourceKey}|{tintTransform.Key}";

        /// <summary>
        /// A reserved name is not a plate of its own, so /Separation /All and /Separation /None
        /// report no colorant.
        /// </summary>
        public override IEnumerable<string> SpotColorantNames =>
            IsReservedColorantName(colorantName) ? [] : [colorantName];

        /// <summary>
        /// Each call builds the alternate anew and passes addIndirect on, so a nested space that
        /// needs indirect objects can create them.
        /// </summary>
        public override PdfObject BuildObject(Func<PdfObject, PdfReference> addIndirect) => new PdfArray(
        [
            new PdfName("Separation"),
            new PdfName(colorantName),
            alternate.BuildObject(addIndirect),
            tintTransform.BuildObject(addIndirect)
        ]);
    }

    private sealed class DeviceNColorSpace(
        string[] colorantNames, PdfColorSpace alternate, TintTransform tintTransform) : PdfColorSpace
    {
        public override int ComponentCount => colorantNames.Length;

        /// <summary>
        /// Names are joined in their given order, so [A, B] and [B, A] get different keys; their
        /// component order differs too.
        /// </summary>
        public override string ResourceKey =>
            $"DevN|{string.Join("+", colorantNames)}|{alternate.ResourceKey}|{tintTransform.Key}";

        public override IEnumerable<string> SpotColorantNames =>
            colorantNames.Where(name => !IsReservedColorantName(name));

        public override PdfObject BuildObject(Func<PdfObject, PdfReference> addIndirect) => new PdfArray(
        [
            new PdfName("DeviceN"),
            new PdfArray(colorantNames.Select(name => (PdfObject)new PdfName(name))),
            alternate.BuildObject(addIndirect),
            tintTransform.BuildObject(addIndirect)
        ]);
    }

    private sealed class IccBasedColorSpace(byte[] profile, int n, PdfColorSpace? alternate) : PdfColorSpace
    {
        public override int ComponentCount => n;

        /// <summary>
        /// The key hashes the profile with SHA-256 on every read, so equal profile bytes share a
        /// key. The cost of each read grows with the profile size. "-" stands for no alternate.
        /// </summary>
        public override string ResourceKey =>
            $"ICC|{n}|{Convert.ToHexString(SHA256.HashData(profile))}|{alternate?.ResourceKey ?? "-"}";

        public override PdfObject BuildObject(Func<PdfObject, PdfReference> addIndirect)
        {
            // The profile has to go in as a stream, and PDF streams are always indirect objects.
            // This space therefore cannot be built without addIndirect.
            ArgumentNullException.ThrowIfNull(addIndirect);
            return new PdfArray(
            [
                new PdfName("ICCBased"),
                addIndirect(IccProfileStream.Build(profile, n, alternate?.BuildObject(addIndirect)))
            ]);
        }
    }

    /// <summary>Eine <c>/Indexed</c>-Palette (ISO 32000-2, Abschnitt 8.6.6.3).</summary>
    private sealed class IndexedColorSpace(
        PdfColorSpace baseSpace, int hival, byte[] lookup) : PdfColorSpace
    {
        public override int ComponentCount => 1;

        /// <summary>
        /// The whole palette enters the key as hex, two characters per byte. For example, 256 RGB
        /// entries are 768 bytes and 1536 characters.
        /// </summary>
        public override string ResourceKey =>
            $"Idx|{baseSpace.ResourceKey}|{hival}|{Convert.ToHexString(lookup)}";

        /// <summary>
        /// Die Farbmittel einer Palette sind die ihres Basisraums.
        /// </summary>
        public override IEnumerable<string> SpotColorantNames => baseSpace.SpotColorantNames;

        /// <summary>Der <em>Palettenindex</em> ist ganzzahlig (ISO 32000-2, Abschnitt 8.6.6.3).</summary>
        public override bool IsIndexed => true;


        /// <summary>
        /// Indices are clamped to 0..hival and then rounded, with halves going away from zero. With
        /// hival 15: 2.5 gives 3, 3.49 gives 3, 20 gives 15, -1 gives 0 and NaN gives 0.
        /// </summary>
        public override double PrepareComponent(double value) =>
            Math.Round(ClampToRange(value, 0, hival), MidpointRounding.AwayFromZero);

        public override PdfObject BuildObject(Func<PdfObject, PdfReference> addIndirect) => new PdfArray(
        [
            new PdfName("Indexed"),
            baseSpace.BuildObject(addIndirect),
            new PdfInteger(hival),
            new PdfString(lookup, true)
        ]);
    }

    /// <summary>Ein <c>/CalGray</c>-Farbraum (ISO 32000-2, Abschnitt 8.6.5.2).</summary>
    private sealed class CalGrayColorSpace(
        double[] whitePoint, double gamma, double[] blackPoint) : PdfColorSpace
    {
        public override int ComponentCount => 1;

        public override string ResourceKey =>
            $"CalGray|{Key(whitePoint)}|{gamma}|{Key(blackPoint)}";

        public override PdfObject BuildObject(Func<PdfObject, PdfReference> addIndirect)
        {
            var dict = new PdfDictionary { ["WhitePoint"] = NumberArray(whitePoint) };
            // The black point is written only when it is non-zero, because [0 0 0] is the PDF
            // default. The resource key still uses the stored values, so an omitted black point
            // and an explicit [0, 0, 0] give the same key and the same object.
            if (blackPoint[0] != 0 || blackPoint[1] != 0 || blackPoint[2] != 0)
                dict["BlackPoint"] = NumberArray(blackPoint);
            // A gamma of 1 is the PDF default and is left out.
            if (gamma != 1)
                dict["Gamma"] = new PdfReal(gamma);
            return new PdfArray([new PdfName("CalGray"), dict]);
        }
    }

    /// <summary>Ein <c>/CalRGB</c>-Farbraum (ISO 32000-2, Abschnitt 8.6.5.3).</summary>
    private sealed class CalRgbColorSpace(
        double[] whitePoint, double[] gamma, double[] matrix, double[] blackPoint) : PdfColorSpace
    {
        public override int ComponentCount => 3;

        public override string ResourceKey =>
            $"CalRGB|{Key(whitePoint)}|{Key(gamma)}|{Key(matrix)}|{Key(blackPoint)}";

        public override PdfObject BuildObject(Func<PdfObject, PdfReference> addIndirect)
        {
            var dict = new PdfDictionary { ["WhitePoint"] = NumberArray(whitePoint) };
            if (blackPoint[0] != 0 || blackPoint[1] != 0 || blackPoint[2] != 0)
                dict["BlackPoint"] = NumberArray(blackPoint);
            if (gamma[0] != 1 || gamma[1] != 1 || gamma[2] != 1)
                dict["Gamma"] = NumberArray(gamma);
            // The matrix is written only when it differs from the identity, which is the PDF
            // default.
            if (matrix[0] != 1 || matrix[4] != 1 || matrix[8] != 1 ||
                matrix[1] != 0 || matrix[2] != 0 || matrix[3] != 0 ||
                matrix[5] != 0 || matrix[6] != 0 || matrix[7] != 0)
                dict["Matrix"] = NumberArray(matrix);
            return new PdfArray([new PdfName("CalRGB"), dict]);
        }
    }

    /// <summary>Ein <c>/Lab</c>-Farbraum (ISO 32000-2, Abschnitt 8.6.5.4).</summary>
    private sealed class LabColorSpace(
        double[] whitePoint, double[] range, double[] blackPoint) : PdfColorSpace
    {
        public override int ComponentCount => 3;

        public override string ResourceKey =>
            $"Lab|{Key(whitePoint)}|{Key(range)}|{Key(blackPoint)}";

        /// <summary>
        /// Ein Lab-Wert liegt außerhalb des Bereichs 0–1 und wird nicht begrenzt;
        /// nur nicht endliche Werte werden zu 0.
        /// </summary>
        public override double PrepareComponent(double value) => double.IsFinite(value) ? value : 0;

        public override PdfObject BuildObject(Func<PdfObject, PdfReference> addIndirect)
        {
            var dict = new PdfDictionary { ["WhitePoint"] = NumberArray(whitePoint) };
            if (blackPoint[0] != 0 || blackPoint[1] != 0 || blackPoint[2] != 0)
                dict["BlackPoint"] = NumberArray(blackPoint);
            // Only a range other than the PDF default [-100 100 -100 100] is written.
            if (range[0] != -100 || range[1] != 100 || range[2] != -100 || range[3] != 100)
                dict["Range"] = NumberArray(range);
            return new PdfArray([new PdfName("Lab"), dict]);
        }
    }
}
