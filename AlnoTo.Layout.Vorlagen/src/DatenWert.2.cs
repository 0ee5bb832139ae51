using System.Globalization;

namespace AlnoTo.Layout.Vorlagen;

/// <summary>
/// Was ein Platzierbefehl in ein Feld setzt: Text, Zahl, Datum, Bild.
/// Der Wert bleibt unverändert, bis ein Befehl ihn ersetzt.
/// </summary>
public readonly record struct DatenWert : IEquatable<DatenWert>
{
    // Ein fertiger Text trägt das Format schon und wird roh eingesetzt;
    // die anderen Arten werden erst beim Einsetzen in den Feldtyp umgerechnet.
    private readonly DatenArt art;
    /// <summary>
    /// Only the fields matching art are set; the others keep their default, so always read them
    /// through Art.
    /// </summary>
    private readonly string? text;
    private readonly decimal zahl;
    private readonly DateOnly? tag;
    private readonly DateTimeOffset? zeitpunkt;
    private readonly ReadOnlyMemory<byte> bytes;

    private DatenWert(
        DatenArt art,
        string? text = null,
        decimal zahl = 0,
        DateOnly? tag = null,
        DateTimeOffset? zeitpunkt = null,
        ReadOnlyMemory<byte> bytes = default)
    {
        this.art = art;
        this.text = text;
        this.zahl = zahl;
        this.tag = tag;
        this.zeitpunkt = zeitpunkt;
        this.bytes = bytes;
    }

    /// <summary>Der leere Wert: belegt ein Feld nicht.</summary>
    public static DatenWert Leer => default;

    /// <summary>Welche Art der Wert hat.</summary>
    public DatenArt Art => art;

    /// <summary>Ob kein Wert vorliegt.</summary>
    public bool IstLeer => Art == DatenArt.Leer;

    /// <summary>Der Text, sofern die Art ihn trägt.</summary>
    public string? Text => text;

    /// <summary>Die Zahl, sofern die Art sie trägt.</summary>
    public decimal Zahl => zahl;

    /// <summary>Der Tag, sofern der Wert nur das Datum trägt.</summary>
    public DateOnly? Tag => tag;

    /// <summary>Der Zeitpunkt mit Versatz, sofern eine Rechnung ihn ergab.</summary>
    public DateTimeOffset? Zeitpunkt => zeitpunkt;

    /// <summary>Die Bildbytes, sofern die Art sie trägt.</summary>
    public ReadOnlyMemory<byte> Bytes => bytes;

    /// <summary>Einen Text als Wert.</summary>
    /// <param name="text">Der Text.</param>
    /// <returns>Der Wert.</returns>
    public static DatenWert AusText(string text)
    {
        // A null text gives Leer, not a Text value, so the field stays unfilled.
        if (text is null)
        {
            return Leer;
        }

        return new DatenWert(DatenArt.Text, text: text);
    }

    /// <summary>Eine Zahl als Wert.</summary>
    /// <param name="zahl">Die Zahl.</param>
    /// <returns>Der Wert.</returns>
    public static DatenWert AusZahl(decimal zahl)
    {
        return new DatenWert(DatenArt.Zahl, zahl: zahl);
    }

    /// <summary>Einen Tag ohne Uhrzeit als Wert.</summary>
    /// <param name="tag">Der Tag.</param>
    /// <returns>Der Wert.</returns>
    public static DatenWert AusDatum(DateOnly tag)
    {
        return new DatenWert(DatenArt.Datum, tag: tag);
    }

    /// <summary>Einen Zeitpunkt mit Versatz als Wert.</summary>
    /// <param name="zeitpunkt">Der Zeitpunkt.</param>
    /// <returns>Der Wert.</returns>
    public static DatenWert AusZeitpunkt(DateTimeOffset zeitpunkt)
    {
        // Shares DatenArt.Datum with AusDatum but leaves Tag null; AlsText and TryAlsDatum tell
        // the two apart by whether Tag is set.
        return new DatenWert(DatenArt.Datum, zeitpunkt: zeitpunkt);
    }

    /// <summary>Rohe Bildbytes als Wert.</summary>
    /// <param name="bytes">Die Bildbytes.</param>
    /// <returns>Der Wert.</returns>
    public static DatenWert AusBild(ReadOnlyMemory<byte> bytes)
    {
        return new DatenWert(DatenArt.Bild, bytes: bytes);
    }

    /// <summary>Den Namen einer registrierten Bildquelle als Wert.</summary>
    /// <param name="verweis">Der Name der Bildquelle.</param>
    /// <returns>Der Wert.</returns>
    public static DatenWert AusBildVerweis(string verweis)
    {
        if (verweis is null)
        {
            return Leer;
        }

        // An image reference keeps the source name in text and leaves bytes empty; AsText returns
        // the name only for this form.
        return new DatenWert(DatenArt.Bild, text: verweis);
    }

    /// <summary>Eine Adresse als Wert eines Formulars.</summary>
    /// <param name="url">Die Adresse.</param>
    /// <returns>Der Wert.</returns>
    public static DatenWert AusVerweis(string url)
    {
        if (url is null)
        {
            return Leer;
        }

        return new DatenWert(DatenArt.Verweis, text: url);
    }

    /// <summary>
    /// Den Wert als Text, mit dem die Vorlage ihn in Felder setzt.
    /// </summary>
    /// <param name="format">
    /// Das Muster, sofern die Art sich nach ihm richtet; <see langword="null"/> nimmt
    /// das Vorgabemuster der Art.
    /// </param>
    /// <param name="kultur">Die zu verwendende Kultur; <see langword="null"/> ist die unveränderliche.</param>
    /// <returns>Der Text.</returns>
    public string AlsText(string? format = null, IFormatProvider? kultur = null)
    {
        kultur ??= CultureInfo.InvariantCulture;
        switch (Art)
        {
            case DatenArt.Zahl:
                // A null format gives the general form, and decimal keeps its scale: 1234.50m
                // under the invariant culture gives "1234.50".
                return Zahl.ToString(format, kultur);
            case DatenArt.Datum when Tag is { } tag:
                return tag.ToString(format ?? "yyyy-MM-dd", kultur);
            case DatenArt.Datum:
                // The private constructor is only reached through AusDatum and AusZeitpunkt, so a
                // Datum value without Tag always has a Zeitpunkt.
                return Zeitpunkt!.Value.ToString(format ?? "yyyy-MM-dd'T'HH:mm:sszzz", kultur);
            case DatenArt.Text:
            case DatenArt.Bild:
            case DatenArt.Verweis:
                // Images built from raw bytes have no text and yield an empty string.
                return Text ?? string.Empty;
            default:
                return string.Empty;
        }
    }

    /// <summary>
    /// Die Zahl des Werts, sofern sich eine lesen lässt.
    /// </summary>
    /// <param name="zahl">Was sich lesen ließ; sonst <c>0</c>.</param>
    /// <param name="kultur">Die zu verwendende Kultur; <see langword="null"/> ist die unveränderliche.</param>
    /// <returns>Ob sich eine Zahl ergab.</returns>
    public bool TryAlsZahl(out decimal zahl, IFormatProvider? kultur = null)
    {
        if (Art == DatenArt.Zahl)
        {
            zahl = Zahl;
            return true;
        }

        zahl = 0;
        // NumberStyles.Number allows a sign, a decimal point and group separators but no exponent:
        // "1,234.5" reads as 1234.5, "1e3" fails.
        return Art == DatenArt.Text
            && decimal.TryParse(Text, NumberStyles.Number, kultur ?? CultureInfo.InvariantCulture, out zahl);
    }

    /// <summary>
    /// Den Tag des Werts, sofern er ein Datum trägt oder ein ISO-Datum ist.
    /// </summary>
    /// <param name="tag">Was sich ergab; sonst der Vorgabewert.</param>
    /// <param name="kultur">Die zu verwendende Kultur; neben dem ISO-Muster gilt auch ihr kurzes Datum.</param>
    /// <returns>Ob sich ein Tag ergab.</returns>
    public bool TryAlsDatum(out DateOnly tag, IFormatProvider? kultur = null)
    {
        if (Art == DatenArt.Datum)
        {
            // DateTime of an offset value is the clock time at that offset, so 01:30 at +02:00
            // keeps that day even though UTC is still on the day before.
            tag = Tag ?? DateOnly.FromDateTime(Zeitpunkt!.Value.DateTime);
            return true;
        }

        tag = default;
        if (Art != DatenArt.Text)
        {
            return false;
        }

        // Without a culture only the ISO pattern applies; with one, its short date pattern is
        // accepted as well.
        var muster = kultur is null
            ? new[] { "yyyy-MM-dd" }
            : new[] { "yyyy-MM-dd", DateTimeFormatInfo.GetInstance(kultur).ShortDatePattern };
        // DateTimeStyles.None rejects leading or trailing whitespace.
        return DateOnly.TryParseExact(Text, muster, kultur ?? CultureInfo.InvariantCulture, DateTimeStyles.None, out tag);
    }

    /// <inheritdoc/>
    public override string ToString()
    {
        return AlsText();
    }
}
