using System.Text.Json;
using Wellavik.Studio.Protokoll;

namespace Wellavik.Studio.Erweiterung;

/// <summary>
/// Ein Anbieter einer KXAML-Ansicht: Er legt das Fensterstück fest (<see cref="Kxaml"/>), füllt es mit den
/// Daten (<see cref="Fuelle"/>) und antwortet auf die Ereignisse der Bedienung (<see cref="BeiEreignis"/>).
/// </summary>
public interface IKxamlAnbieter
{
    /// <summary>Das Fensterstück.</summary>
    string Kxaml { get; }

    /// <summary>Legt die Daten einer Ansicht fest (nach <paramref name="argument"/> einer Öffnung).</summary>
    void Fuelle(AnsichtsDaten daten, string argument);

    /// <summary>
    /// Reagiert auf <paramref name="handler"/> am Element <paramref name="element"/>.
    /// </summary>
    void BeiEreignis(string handler, string element, AnsichtsDaten daten);

    /// <summary>
    /// Wird gerufen, wenn eine Eingabe den Wert unter <paramref name="pfad"/> geändert hat.
    /// </summary>
    void BeiEingabe(string pfad, AnsichtsDaten daten) { }

    /// <summary>
    /// Wird gerufen, wenn das Fenster geschlossen wird.
    /// </summary>
    void BeimSchliessen() { }
}

/// <summary>Die Daten einer KXAML-Ansicht.</summary>
public sealed class AnsichtsDaten
{
    /// <summary>Legt die Daten einer Instanz an; <paramref name="senden"/> erhält jede Änderung.</summary>
    public AnsichtsDaten(string instanz, Action<string, JsonElement> senden)
    {
        Instanz = instanz ?? throw new ArgumentNullException(nameof(instanz));
        _senden = senden ?? throw new ArgumentNullException(nameof(senden));
    }

    /// <summary>Das Kennzeichen der Instanz.</summary>
    public string Instanz { get; }

    private readonly Action<string, JsonElement> _senden;
    private readonly Lock _sperre = new();
    private Dictionary<string, object?> _wurzel = new(StringComparer.Ordinal);

    /// <summary>
    /// Legt den Wert unter dem Pfad fest (etwa <c>"Liste"</c> oder <c>"Gewählt/Zahl"</c>).
    /// </summary>
    public void Setze(string pfad, object? wert)
    {
        if (!DatenWerte.IstPfad(pfad)) throw new ArgumentException($"„{pfad}“ ist kein gültiger Pfad.", nameof(pfad));
        var alsJson = DatenWerte.ZuJson(wert);
        lock (_sperre)
        {
            if (!Uebernimm(pfad, alsJson)) throw new ArgumentException("Die Wurzel muss ein Objekt sein.", nameof(wert));
        }
        _senden(pfad, alsJson);
    }

    /// <summary>Liest den Wert unter einem Pfad.</summary>
    public object? Lies(string pfad)
    {
        lock (_sperre) return DatenWerte.Lies(_wurzel, pfad);
    }

    /// <summary>Der aktuelle Datenstand als JSON.</summary>
    public JsonElement AlsJson()
    {
        lock (_sperre) return DatenWerte.ZuJson(_wurzel);
    }

    /// <summary>
    /// Übernimmt einen Wert unter dem Pfad, ohne ihn weiterzusenden.
    /// </summary>
    public bool Uebernimm(string pfad, JsonElement wert)
    {
        if (!DatenWerte.TryAusJson(wert, out var stand, out _)) return false;
        lock (_sperre) return DatenWerte.Setze(ref _wurzel, pfad, stand);
    }
}
