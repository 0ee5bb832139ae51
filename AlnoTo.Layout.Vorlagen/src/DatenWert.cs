using System.Globalization;
using System.Runtime.CompilerServices;


namespace AlnoTo.Layout.Vorlagen;





/// <summary>Ein Datenwert: Text, Zahl, Datum oder Zeitpunkt, Bild (als Bytes oder Verweis) oder Verweis.</summary>
public readonly record struct DatenWert
{
    private readonly DatenArt wertArt;
    private readonly string? wertText;
    private readonly decimal wertZahl;
    private readonly System.DateOnly? wertTag;
    private readonly System.DateTimeOffset? wertZeitpunkt;
    /// <summary>
    /// Record equality compares ReadOnlyMemory by underlying array, offset and length, not content.
    /// Two images with equal bytes in different arrays are therefore unequal.
    /// </summary>
    private readonly System.ReadOnlyMemory<byte> wertBytes;


    /// <summary>
    /// Each factory fills only the fields of its kind. The rest keep their defaults, and the
    /// properties return those defaults for other kinds.
    /// </summary>
    private DatenWert(DatenArt art, string? text = null, decimal zahl = 0m, System.DateOnly? tag = null, System.DateTimeOffset? zeitpunkt = null, System.ReadOnlyMemory<byte>? bytes = null)
    {
        wertArt = art;
        wertText = text;
        wertZahl = zahl;
        wertTag = tag;
        wertZeitpunkt = zeitpunkt;
        wertBytes = bytes ?? default;
    }

    /// <summary>Der leere Wert.</summary>
    public static DatenWert Leer => default;


    public DatenArt Art => wertArt;



    /// <summary>Gibt an, ob kein Wert belegt ist.</summary>
    public bool IstLeer => Art == DatenArt.Leer;

    /// <summary>Der Textinhalt; bei Bild- und Verweiswerten der Verweis. <c>null</c> für Leerwerte, Zahlen, Datumswerte und Bilder aus Bytes.</summary>
    public string? Text => wertText;

    /// <summary>Der Zahlenwert des <see cref="DatenWert"/> (Wert 0 für alle anderen Arten).</summary>
    public decimal Zahl => wertZahl;

    /// <summary>Der Kalendertag der <see cref="DatenArt.Datum"/>-Werte (<c>null</c> für andere Arten).</summary>
    public System.DateOnly? Tag => wertTag;

    /// <summary>Der Zeitpunkt der <see cref="DatenArt.Datum"/>-Werte (<c>null</c> für andere Arten).</summary>
    public System.DateTimeOffset? Zeitpunkt => wertZeitpunkt;

    /// <summary>Der Byteinhalt der <see cref="DatenArt.Bild"/>-Werte (leer für andere Arten).</summary>
    public System.ReadOnlyMemory<byte> Bytes => wertBytes;


    /// <summary>Erzeugt einen Textwert.</summary>
    public static DatenWert AusText(string? text) => text is null ? Leer : new DatenWert(DatenArt.Text, text);

    /// <summary>Erzeugt einen Zahlenwert.</summary>
    public static DatenWert AusZahl(decimal zahl) => new(DatenArt.Zahl, zahl: zahl);

    /// <summary>Erzeugt einen Datumswert als <see cref="System.DateOnly"/>, ohne Uhrzeitanteil.</summary>
    public static DatenWert AusDatum(System.DateOnly tag) => new(DatenArt.Datum, tag: tag);

    /// <summary>Erzeugt einen Zeitpunktwert; als <see cref="System.DateTimeOffset"/>, mit Zeitzonenanteil.</summary>
    public static DatenWert AusZeitpunkt(System.DateTimeOffset zeitpunkt) => new(DatenArt.Datum, zeitpunkt: zeitpunkt);

    /// <summary>Erzeugt einen Bildwert aus einem Byteinhalt.</summary>
    public static DatenWert AusBild(System.ReadOnlyMemory<byte> bytes) => new(DatenArt.Bild, bytes: bytes);

    /// <summary>Erzeugt einen Bildwert aus einem Verweis.</summary>
    public static DatenWert AusBildVerweis(string verweis) => verweis is null ? Leer : new DatenWert(DatenArt.Bild, verweis);

    /// <summary>Erzeugt einen Verweiswert.</summary>
    public static DatenWert AusVerweis(string url) => url is null ? Leer : new DatenWert(DatenArt.Verweis, url);


    /// <summary>Wandelt den Inhalt in Text: Zahlen und Datumswerte mit <paramref name="format"/> und <paramref name="kultur"/> (Vorgabe <see cref="CultureInfo.InvariantCulture"/>), Kalendertage ohne Format als <c>dd.MM.yyyy</c>; Text, Bild und Verweis liefern ihren Text (Bilder aus Bytes leeren Text).</summary>
    public string AlsText(string? format = null, System.IFormatProvider? kultur = null)
    {
        kultur ??= System.Globalization.CultureInfo.InvariantCulture;
        return Art switch
        {
            DatenArt.Zahl => Zahl.ToString(format, kultur),
            DatenArt.Datum => Tag is { } tg ? tg.ToString(format ?? "dd.MM.yyyy", kultur) : Zeitpunkt!.Value.ToString(format ?? "d", kultur),
            DatenArt.Text or DatenArt.Bild or DatenArt.Verweis => Text ?? string.Empty,
            _ => string.Empty,
        };
    }

    /// <summary>Liefert den Zahlenwert; Textinhalte werden mit <paramref name="kultur"/> (Vorgabe <see cref="CultureInfo.InvariantCulture"/>) ausgewertet.</summary>
    public bool TryAlsZahl(out decimal zahl, System.IFormatProvider? kultur = null)
    {
        if (Art == DatenArt.Zahl) { zahl = Zahl; return true; }
        zahl = default;
        // NumberStyles.Number allows a sign and thousands separators but no currency symbol or
        // exponent. For example, invariant "1,234.5" gives 1234.5. Dates, images and links never
        // convert.
        return Art == DatenArt.Text && decimal.TryParse(Text, NumberStyles.Number, kultur ?? System.Globalization.CultureInfo.InvariantCulture, out zahl);
    }

    /// <summary>Liefert den Kalendertag; Textinhalte werden im Format <c>dd.MM.yyyy</c> und, bei angegebener <paramref name="kultur"/>, zusätzlich mit deren kurzem Datumsmuster ausgewertet.</summary>
    public bool TryAlsDatum(out System.DateOnly tag, System.IFormatProvider? kultur = null)
    {
        // DateTimeOffset.DateTime drops the offset without conversion, so the day is the one on
        // the stored clock, not in UTC.
        if (Art == DatenArt.Datum) { tag = Tag ?? System.DateOnly.FromDateTime(Zeitpunkt!.Value.DateTime); return true; }
        tag = default;
        if (Art != DatenArt.Text)
        {
            return false;
        }
        // Without kultur, only dd.MM.yyyy under invariant culture is tried. DateTimeStyles.None
        // rejects surrounding whitespace, and null text fails.
        string[] formate = kultur is null ? ["dd.MM.yyyy"] : ["dd.MM.yyyy", System.Globalization.DateTimeFormatInfo.GetInstance(kultur).ShortDatePattern];
        return System.DateOnly.TryParseExact(Text, formate, kultur ?? System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out tag);
    }

    public override string ToString() => AlsText();
}
