using System.Globalization;

namespace AlnoTo.Formeln;

/// <summary>
/// Ein Bezug auf einen Bereich -- zwei Endpunkte aus Zeile und Spalte.
/// </summary>
/// <param name="Zeile1">Ein Endpunkt.</param>
/// <param name="Spalte1">Ein Endpunkt.</param>
/// <param name="Zeile2">Der andere Endpunkt.</param>
/// <param name="Spalte2">Der andere Endpunkt.</param>
public readonly record struct FormelBezug(int Zeile1, int Spalte1, int Zeile2, int Spalte2)
{
    /// <summary>Eine einzelne Zelle.</summary>
    public FormelBezug(int zeile, int spalte) : this(zeile, spalte, zeile, spalte) { }

    /// <summary>Ob der Bezug eine einzelne Zelle ist.</summary>
    public bool IstZelle => Zeile1 == Zeile2 && Spalte1 == Spalte2;

    /// <summary>Liest einen Bezug aus einem Text.</summary>
    public static FormelBezug? Lies(string text) => Formel.LiesBezug(text);
}

/// <summary>
/// Was die Formelauswertung von einer Arbeitsmappe braucht.
/// </summary>
public interface IFormelKontext
{
    /// Der Wert eines Felds wie [verbrauch].
    FormelWert Feld(string name) => FormelWert.Fehlerwert(FormelFehler.Name, "Unbekanntes Feld: [" + name + "]");

    /// Der Wert einer Zelle.
    FormelWert Zelle(int zeile, int spalte) => FormelWert.Fehlerwert(FormelFehler.Bezug, "Dieser Kontext kennt keine Zellen.");

    /// Der Bezug eines Namens.
    FormelBezug? Name(string name) => null;

    /// Die aktuelle Zeit.
    DateTime Jetzt() => DateTime.Now;

    /// <summary>Die Kultur der Zahlen- und Datumsumwandlung.</summary>
    CultureInfo Kultur => CultureInfo.InvariantCulture;
}

/// <summary>Ein Kontext im Speicher.</summary>
public sealed class FormelKontext : IFormelKontext
{
    /// <summary>Die Felder, ohne Unterschied von Gross und Klein.</summary>
    public Dictionary<string, FormelWert> Felder { get; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Die Zellen mit ihrem aktuellen Wert.</summary>
    public Dictionary<(int Zeile, int Spalte), FormelWert> Zellen { get; } = [];

    /// <summary>Die Namen mit ihrem Bezug.</summary>
    public Dictionary<string, FormelBezug> Namen { get; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Die Uhr fuer Jetzt -- im Test leicht festzulegen.</summary>
    public Func<DateTime> Uhr { get; set; } = () => DateTime.Now;

    /// <summary>Die Kultur der Zahlen- und Datumsumwandlung.</summary>
    public CultureInfo Kultur { get; set; } = CultureInfo.InvariantCulture;

    /// <inheritdoc />
    public FormelWert Feld(string name)
        => Felder.TryGetValue(name, out var wert) ? wert : FormelWert.Fehlerwert(FormelFehler.Name, "Unbekanntes Feld: [" + name + "]");

    /// <inheritdoc />
    public FormelWert Zelle(int zeile, int spalte)
        => Zellen.TryGetValue((zeile, spalte), out var wert) ? wert : FormelWert.Leer;

    /// <inheritdoc />
    public FormelBezug? Name(string name) => Namen.TryGetValue(name, out var bezug) ? bezug : null;

    /// <inheritdoc />
    public DateTime Jetzt() => Uhr();
}
