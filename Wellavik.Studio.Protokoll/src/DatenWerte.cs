using System.Buffers;
using System.Collections;
using System.Text.Json;

namespace Wellavik.Studio.Protokoll;

/// <summary>
/// Die Werte der Daten einer Ansicht und der anderen freien Angaben: <c>null</c>, Text, Wahrheitswert, Zahl,
/// Listen und Objekte (<see cref="Dictionary{TKey, TValue}"/> mit Text als Schlüssel). Ein Pfad nennt die
/// Schlüssel von oben, getrennt mit <c>/</c> (<c>"Gewählt/Zahl"</c>); der leere Pfad ist die Wurzel.
/// </summary>
public static class DatenWerte
{
    /// <summary>Größte Schachtelung eines Werts.</summary>
    public const int MaxTiefe = 64;

    /// <summary>Größte Länge eines Pfads.</summary>
    public const int MaxPfad = 1024;

    /// <summary>Ob der Text ein Pfad ist: leer (die Wurzel) oder Schlüssel ohne leeren Teil.</summary>
    public static bool IstPfad(string? pfad)
    {
        if (pfad is null || pfad.Length > MaxPfad) return false;
        if (pfad.Length == 0) return true;
        var teile = pfad.Split('/');
        return teile.Length <= MaxTiefe && teile.All(t => t.Length > 0 && !t.Any(char.IsControl));
    }

    /// <summary>Ein Wert als JSON.</summary>
    public static JsonElement ZuJson(object? wert)
    {
        var puffer = new ArrayBufferWriter<byte>();
        using (var schreiber = new Utf8JsonWriter(puffer))
            Schreibe(schreiber, wert, 0);
        using var dokument = JsonDocument.Parse(puffer.WrittenMemory);
        return dokument.RootElement.Clone();
    }

    private static void Schreibe(Utf8JsonWriter w, object? wert, int tiefe)
    {
        if (tiefe > MaxTiefe) throw new ArgumentException($"Der Wert ist tiefer als {MaxTiefe} Stufen geschachtelt.");
        switch (wert)
        {
            case null: w.WriteNullValue(); break;
            case JsonElement element: element.WriteTo(w); break;
            case string text: w.WriteStringValue(text); break;
            case bool b: w.WriteBooleanValue(b); break;
            case int n: w.WriteNumberValue(n); break;
            case long n: w.WriteNumberValue(n); break;
            case double n: w.WriteNumberValue(n); break;
            case float n: w.WriteNumberValue(n); break;
            case decimal n: w.WriteNumberValue(n); break;
            case short n: w.WriteNumberValue(n); break;
            case byte n: w.WriteNumberValue(n); break;
            case uint n: w.WriteNumberValue(n); break;
            case ulong n: w.WriteNumberValue(n); break;
            case IEnumerable<KeyValuePair<string, object?>> objekt:
                w.WriteStartObject();
                foreach (var (schluessel, unter) in objekt)
                {
                    w.WritePropertyName(schluessel);
                    Schreibe(w, unter, tiefe + 1);
                }
                w.WriteEndObject();
                break;
            case IDictionary objekt:
                w.WriteStartObject();
                foreach (DictionaryEntry eintrag in objekt)
                {
                    w.WritePropertyName(eintrag.Key as string ?? throw new ArgumentException("Schlüssel sind Text."));
                    Schreibe(w, eintrag.Value, tiefe + 1);
                }
                w.WriteEndObject();
                break;
            case IEnumerable liste:
                w.WriteStartArray();
                foreach (var unter in liste) Schreibe(w, unter, tiefe + 1);
                w.WriteEndArray();
                break;
            default:
                throw new ArgumentException($"Kein Datenwert: {wert.GetType().Name}.");
        }
    }

    /// <summary>JSON als Wert: Objekte werden zu Wörterbüchern, Listen zu Listen, ganze Zahlen zu <c>long</c>, andere zu <c>double</c>.</summary>
    public static bool TryAusJson(JsonElement json, out object? wert, out string? fehler)
    {
        fehler = null;
        try
        {
            wert = Aus(json, 0);
            return true;
        }
        catch (ArgumentException e)
        {
            wert = null;
            fehler = e.Message;
            return false;
        }
    }

    private static object? Aus(JsonElement json, int tiefe)
    {
        if (tiefe > MaxTiefe) throw new ArgumentException($"Der Wert ist tiefer als {MaxTiefe} Stufen geschachtelt.");
        switch (json.ValueKind)
        {
            case JsonValueKind.Null: return null;
            case JsonValueKind.True: return true;
            case JsonValueKind.False: return false;
            case JsonValueKind.String: return json.GetString();
            case JsonValueKind.Number: return json.TryGetInt64(out var ganz) ? (object)ganz : json.GetDouble();
            case JsonValueKind.Array: return json.EnumerateArray().Select(e => Aus(e, tiefe + 1)).ToList();
            case JsonValueKind.Object:
                var objekt = new Dictionary<string, object?>(StringComparer.Ordinal);
                foreach (var eigenschaft in json.EnumerateObject()) objekt[eigenschaft.Name] = Aus(eigenschaft.Value, tiefe + 1);
                return objekt;
            default: throw new ArgumentException("Kein JSON-Wert.");
        }
    }

    /// <summary>Der Wert unter einem Pfad; <c>null</c>, wenn es ihn nicht gibt.</summary>
    public static object? Lies(Dictionary<string, object?> wurzel, string pfad)
    {
        if (!IstPfad(pfad)) return null;
        if (pfad.Length == 0) return wurzel;
        object? aktuell = wurzel;
        foreach (var teil in pfad.Split('/'))
        {
            if (aktuell is not Dictionary<string, object?> objekt || !objekt.TryGetValue(teil, out aktuell)) return null;
        }
        return aktuell;
    }

    /// <summary>
    /// Setzt den Wert unter einem Pfad und legt fehlende Objekte auf dem Weg an. Der leere Pfad ersetzt die Wurzel,
    /// die ein Objekt sein muss; <c>false</c>, wenn der Pfad keiner ist oder auf dem Weg ein anderer Wert steht.
    /// </summary>
    public static bool Setze(ref Dictionary<string, object?> wurzel, string pfad, object? wert)
    {
        if (!IstPfad(pfad)) return false;
        if (pfad.Length == 0)
        {
            if (wert is not Dictionary<string, object?> neu) return false;
            wurzel = neu;
            return true;
        }
        var teile = pfad.Split('/');
        var objekt = wurzel;
        foreach (var teil in teile[..^1])
        {
            if (!objekt.TryGetValue(teil, out var unter) || unter is null)
                objekt[teil] = unter = new Dictionary<string, object?>(StringComparer.Ordinal);
            if (unter is not Dictionary<string, object?> naechstes) return false;
            objekt = naechstes;
        }
        objekt[teile[^1]] = wert;
        return true;
    }
}
