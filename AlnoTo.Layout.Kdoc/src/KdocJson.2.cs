#pragma warning disable MA0011
#pragma warning disable MA0026
#pragma warning disable MA0042
#pragma warning disable MA0047
#pragma warning disable MA0049
#pragma warning disable MA0051
#pragma warning disable MA0076
namespace AlnoTo.Layout.Kdoc;

using System.Text.Json;

/// <summary>
/// Lesezugriff auf einen JSON-Wert fuer den .kdoc-Hauptteil.
///
/// Der Zugriff ist tolerant: fehlt ein Eintrag, kommt der Grundwert zurueck und
/// die Meldung bleibt aus. Der Grund ist die Vorwaertstoleranz der Datei — eine
/// neuere Inkarnation schreibt Eintraege dazu, und die aeltere liest sie als nichts
/// Bekanntes.
///
/// Ein Eintrag, der vorhanden, aber von der falschen Art ist, ist ein anderer Fall:
/// die Datei ist dann beschaedigt, und der Eintrag wird nicht stillschweigend
/// uebergangen. Jede Meldung nennt den Eintrag.
/// </summary>
public readonly struct KdocJson
{
  /// <summary>
  /// The report is shared by reference, so every value derived through Child, At or Items writes
  /// into the same report.
  /// </summary>
  private readonly JsonElement _element;
  private readonly KdocValidationReport _report;
  private readonly string _part;
  private readonly string _path;

  /// <summary>Dieser Wert an seiner eigenen Stelle.</summary>
  public KdocJson(JsonElement element, KdocValidationReport report, string part, string path)
  {
    this._element = element;
    this._report = report;
    this._part = part;
    this._path = path;
  }

  /// <summary>Die Stelle in der Datei, an der dieser Wert steht.</summary>
  public string Path => this._path;

  /// <summary>
  /// Child builds missing entries from default(JsonElement), whose kind is Undefined. A JSON null
  /// is present and counts as existing.
  /// </summary>
  public bool Exists => this._element.ValueKind != JsonValueKind.Undefined;

  public bool IsObject => this._element.ValueKind == JsonValueKind.Object;

  public bool IsNull => this._element.ValueKind == JsonValueKind.Null;

  /// <summary>
  /// An empty path is the root and gets no leading dot: "" and "title" give "title"; "document" and
  /// "title" give "document.title".
  /// </summary>
  private static string Join(string path, string name) => path.Length == 0 ? name : path + "." + name;

  /// <summary>Eine Meldung an dieser Stelle — fuer das, was der Eintrag nicht leistet.</summary>
  public void Error(string message) => this._report.Error(this._part, this._path, message);

  public void Warning(string message) => this._report.Warning(this._part, this._path, message);

  /// <summary>Eine Meldung unter einem untergeordneten Namen — fuer die Felder eines
  /// Woerterbuch-Eintrags, deren Fehler an ihrem eigenen Namen stehen soll.</summary>
  public void Error(string name, string message) => this._report.Error(this._part, Join(this._path, name), message);

  /// <summary>Traegt dieser Wert den Eintrag <paramref name="name"/>?</summary>
  public bool Has(string name) => this._element.ValueKind == JsonValueKind.Object && this._element.TryGetProperty(name, out _);

  /// <summary>Der Wert selbst als Zeichenkette — fuer die Felder einer Liste, die keine
  /// eigenen Namen tragen. Gibt <see langword="null"/>, wenn er das nicht ist.</summary>
  public string? SelfString()
  {
    if (this._element.ValueKind == JsonValueKind.String) return this._element.GetString();
    Error($"Hier wird eine Zeichenkette erwartet, es steht aber {Describe(this._element.ValueKind)}.");
    return null;
  }

  public double SelfNumber()
  {
    // Non-finite values are rejected together with wrong kinds. On any failure, the result is 0
    // after the message.
    if (this._element.ValueKind == JsonValueKind.Number && this._element.TryGetDouble(out double v) && !double.IsNaN(v) && !double.IsInfinity(v)) return v;
    Error($"Hier wird eine endliche Zahl erwartet, es steht aber {Describe(this._element.ValueKind)}.");
    return 0;
  }

  public bool SelfBoolean()
  {
    if (this._element.ValueKind is JsonValueKind.True or JsonValueKind.False) return this._element.GetBoolean();
    Error($"Hier wird ein Wahrheitswert erwartet, es steht aber {Describe(this._element.ValueKind)}.");
    return false;
  }

  /// <summary>Die Elemente dieses Wertes, der selbst ein Feld ist. Ist er etwas anderes,
  /// eine Meldung.</summary>
  public IEnumerable<KdocJson> SelfItems()
  {
    // As an iterator, this method runs nothing until enumeration starts. The type check and its
    // message come only on the first MoveNext, and a result that is never enumerated reports
    // nothing.
    if (this._element.ValueKind != JsonValueKind.Array)
    {
      Error($"Hier wird ein Feld (Array) erwartet, es steht aber {Describe(this._element.ValueKind)}.");
      yield break;
    }
    var index = 0;
    foreach (var item in this._element.EnumerateArray())
    {
      yield return At(index, item);
      index++;
    }
  }

  /// <summary>Der Eintrag an <paramref name="name"/>; <c>Exists</c> sagt, ob es ihn gibt.</summary>
  public KdocJson Child(string name)
  {
    if (this._element.ValueKind == JsonValueKind.Object && this._element.TryGetProperty(name, out var child))
      return new KdocJson(child, this._report, this._part, Join(this._path, name));
    // A missing entry still carries its full path, so a later message on it names where it was
    // expected.
    return new KdocJson(default, this._report, this._part, Join(this._path, name));
  }

  /// <summary>Ein einzelnes Element, an seiner eigenen Stelle.</summary>
  public KdocJson At(int index, JsonElement item) => new KdocJson(item, this._report, this._part, $"{this._path}[{index.ToString(System.Globalization.CultureInfo.InvariantCulture)}]");

  /// <summary>Die Elemente eines Feldes. Ist der Eintrag kein Feld, eine Meldung.</summary>
  public IEnumerable<KdocJson> Items(string name)
  {
    // Like SelfItems, this body is deferred. The lookup and any message happen on enumeration, and
    // each new enumeration reports again.
    var child = Child(name);
    if (!child.Exists || child.IsNull) yield break;
    if (child._element.ValueKind != JsonValueKind.Array)
    {
      child.Error($"'{name}' muss ein Feld (Array) sein, ist aber {Describe(child._element.ValueKind)}.");
      yield break;
    }
    var index = 0;
    foreach (var item in child._element.EnumerateArray())
    {
      // Element paths build on the child path: "document.sections" and index 2 give
      // "document.sections[2]".
      yield return new KdocJson(item, this._report, this._part, $"{child._path}[{index.ToString(System.Globalization.CultureInfo.InvariantCulture)}]");
      index++;
    }
  }

  public string? String(string name, string? fallback = null)
  {
    var child = Child(name);
    // An explicit JSON null returns null, not the fallback; only a missing entry returns the
    // fallback. Number, Integer and Boolean treat null as missing.
    if (!child.Exists || child.IsNull) return child.IsNull ? null : fallback;
    if (child._element.ValueKind != JsonValueKind.String)
    {
      child.Error($"'{name}' muss eine Zeichenkette sein, ist aber {Describe(child._element.ValueKind)}.");
      return fallback;
    }
    return child._element.GetString();
  }

  public double Number(string name, double fallback = 0)
  {
    var child = Child(name);
    if (!child.Exists || child.IsNull) return fallback;
    if (child._element.ValueKind != JsonValueKind.Number || !child._element.TryGetDouble(out var value))
    {
      child.Error($"'{name}' muss eine Zahl sein, ist aber {Describe(child._element.ValueKind)}.");
      return fallback;
    }
    if (double.IsNaN(value) || double.IsInfinity(value))
    {
      child.Error($"'{name}' ist keine endliche Zahl.");
      return fallback;
    }
    return value;
  }

  public int Integer(string name, int fallback = 0)
  {
    var child = Child(name);
    if (!child.Exists || child.IsNull) return fallback;
    // TryGetInt32 fails for fractions and for values outside the int range, such as 2.5 or
    // 3000000000. Both are reported and give the fallback.
    if (child._element.ValueKind != JsonValueKind.Number || !child._element.TryGetInt32(out var value))
    {
      child.Error($"'{name}' muss eine ganze Zahl sein, ist aber {Describe(child._element.ValueKind)}.");
      return fallback;
    }
    return value;
  }

  /// <summary>Eine ganze Zahl, die es nicht geben muss. <see langword="null"/>, wenn der
  /// Eintrag fehlt.</summary>
  public int? OptionalInteger(string name) => this.Child(name).Exists && !this.Child(name).IsNull ? this.Integer(name) : null;

  /// <summary>Eine Zahl, die es nicht geben muss. <see langword="null"/>, wenn der
  /// Eintrag fehlt.</summary>
  public double? OptionalNumber(string name)
  {
    var child = Child(name);
    if (!child.Exists || child.IsNull) return null;
    // A present but malformed number is reported and comes back as 0, not null, because Number
    // runs with its default fallback.
    return Number(name);
  }

  public bool Boolean(string name, bool fallback = false)
  {
    var child = Child(name);
    if (!child.Exists || child.IsNull) return fallback;
    if (child._element.ValueKind is not JsonValueKind.True and not JsonValueKind.False)
    {
      child.Error($"'{name}' muss true oder false sein, ist aber {Describe(child._element.ValueKind)}.");
      return fallback;
    }
    return child._element.GetBoolean();
  }

  public TEnum Enum<TEnum>(string name, TEnum fallback) where TEnum : struct, System.Enum
  {
    // Missing, null and wrong-kind entries all give the fallback here. A wrong kind was already
    // reported inside String.
    var text = String(name);
    if (text is null) return fallback;
    // IsDefined rejects what TryParse accepts without naming one member, such as "99" when no
    // member has that value, or a combined "A, B". Matching is case-sensitive.
    if (System.Enum.TryParse<TEnum>(text, ignoreCase: false, out var value) && System.Enum.IsDefined(value)) return value;
    Error(name, $"'{text}' ist kein bekannter Wert. Erlaubt sind: {string.Join(", ", System.Enum.GetNames<TEnum>())}.");
    return fallback;
  }

  /// <summary>Eine Farbe als Feld von 1 (Grau), 3 (RGB) oder 4 (CMYK) Bruchzahlen
  /// zwischen 0 und 1; bei einem Fehler eine Meldung und <see langword="null"/>.</summary>
  public IReadOnlyList<double>? Color(string name, bool anyCount = false)
  {
    var child = Child(name);
    if (!child.Exists || child.IsNull) return null;
    var result = new List<double>(4);
    var count = 0;
    // If the entry is not an array, Items reports it and yields nothing. The count then stays 0,
    // so the count rule below reports a second time; with anyCount an empty list is returned.
    foreach (var component in Items(name))
    {
      var element = component;
      if (element._element.ValueKind != JsonValueKind.Number || !element._element.TryGetDouble(out var value) || double.IsNaN(value) || double.IsInfinity(value))
      {
        element.Error("Eine Farbkomponente muss eine endliche Zahl sein.");
        // The first bad component ends the whole colour, and later components are not checked.
        return null;
      }
      if (value is < 0 or > 1)
      {
        element.Error($"Eine Farbkomponente muss zwischen 0 und 1 liegen, ist aber {value.ToString(System.Globalization.CultureInfo.InvariantCulture)}.");
        return null;
      }
      result.Add(value);
      count++;
    }
    // anyCount lifts only the count rule. The inclusive 0 to 1 range still applies, so two
    // components such as [0.2, 0.4] pass.
    if (!anyCount && count != 1 && count != 3 && count != 4)
    {
      child.Error($"Eine Farbe braucht 1 (Grau), 3 (RGB) oder 4 (CMYK) Komponenten, hat aber {count.ToString(System.Globalization.CultureInfo.InvariantCulture)}.");
      return null;
    }
    return result;
  }

  /// <summary>Ein Feld von freien Zahlen, anders als eine Farbe nicht auf 0 bis 1
  /// beschraenkt. <see langword="null"/>, wenn der Eintrag fehlt.</summary>
  public IReadOnlyList<double>? Numbers(string name)
  {
    var child = Child(name);
    if (!child.Exists || child.IsNull) return null;
    var result = new List<double>(4);
    foreach (var entry in Items(name))
    {
      var element = entry;
      if (element._element.ValueKind != JsonValueKind.Number || !element._element.TryGetDouble(out var value) || double.IsNaN(value) || double.IsInfinity(value))
      {
        element.Error("Ein Zahlenwert muss eine endliche Zahl sein.");
        return null;
      }
      result.Add(value);
    }
    return result;
  }

  /// <summary>Eine Zeichenketten-Liste.</summary>
  public List<string> Strings(string name)
  {
    var result = new List<string>();
    foreach (var entry in Items(name))
    {
      var element = entry;
      if (element._element.ValueKind != JsonValueKind.String)
      {
        element.Error($"Ein Eintrag muss eine Zeichenkette sein, ist aber {Describe(element._element.ValueKind)}.");
        // Unlike Numbers and Color, a bad entry is reported and skipped, so the list may be
        // shorter than the array. A missing or null entry gives an empty list, never null.
        continue;
      }
      result.Add(element._element.GetString() ?? string.Empty);
    }
    return result;
  }

  /// <summary>Ein Zeichenketten-Woerterbuch. Die Reihenfolge der Datei bleibt erhalten.</summary>
  public List<KeyValuePair<string, string>> StringProperties(string name)
  {
    var result = new List<KeyValuePair<string, string>>();
    var child = Child(name);
    // Missing or null gives an empty list without a message; any other non-object kind is
    // reported.
    if (!child.Exists || !child.IsObject)
    {
      if (child.Exists && !child.IsNull) child.Error($"Erwartet wurde ein Woerterbuch, gefunden {Describe(child._element.ValueKind)}.");
      return result;
    }
    // EnumerateObject yields duplicate keys as they stand. A list keeps both entries in file
    // order, where a dictionary would reject or merge them.
    foreach (var property in child._element.EnumerateObject())
    {
      if (property.Value.ValueKind != JsonValueKind.String)
      {
        child.Error(property.Name, $"Erwartet wurde eine Zeichenkette, gefunden {Describe(property.Value.ValueKind)}.");
        continue;
      }
      result.Add(new KeyValuePair<string, string>(property.Name, property.Value.GetString() ?? string.Empty));
    }
    return result;
  }

  /// <summary>Eine Liste ganzer Zahlen.</summary>
  public List<int> Integers(string name)
  {
    var result = new List<int>();
    foreach (var entry in Items(name))
    {
      var element = entry;
      // Fractions and out-of-range numbers are reported and skipped, as in Strings.
      if (element._element.ValueKind != JsonValueKind.Number || !element._element.TryGetInt32(out var value))
      {
        element.Error($"Ein Eintrag muss eine ganze Zahl sein, ist aber {Describe(element._element.ValueKind)}.");
        continue;
      }
      result.Add(value);
    }
    return result;
  }

  /// <summary>
  /// JSON null falls to the last arm and reads "null"; Undefined, a missing value, reads "nicht
  /// vorhanden".
  /// </summary>
  private static string Describe(JsonValueKind kind) => kind switch
  {
    JsonValueKind.Undefined => "nicht vorhanden",
    JsonValueKind.Object => "ein Woerterbuch",
    JsonValueKind.Array => "ein Feld",
    JsonValueKind.String => "eine Zeichenkette",
    JsonValueKind.Number => "eine Zahl",
    JsonValueKind.True or JsonValueKind.False => "ein Wahrheitswert",
    _ => "null",
  };
}
