/*
 * Holds form field values by fully qualified name, in insertion order. Each name maps to a list of
 * strings, so single-value and multi-select fields share one store. _order records the first time
 * each name is set and drives Fields, FieldValues and ToDictionary, while Register keeps the two
 * collections in step.
 */
namespace Wellavik.PDFTools.Forms;

public sealed class FormDataSet
{
    private readonly List<string> _order = new List<string>();

    /// <summary>
    /// Ordinal keys: names that differ only in case are distinct fields.
    /// </summary>
    private readonly Dictionary<string, List<string>> _values = new Dictionary<string, List<string>>(StringComparer.Ordinal);

    public string SourceFile { get; set; }

    public string Status { get; set; }

    public IReadOnlyList<KeyValuePair<string, string>> Fields
    {
        get
        {
            List<KeyValuePair<string, string>> pairs = new List<KeyValuePair<string, string>>(_order.Count);
            foreach (string key in _order)
            {
                // Fields and ToDictionary show only the first value, and "" for a name set to an
                // empty list.
                pairs.Add(new KeyValuePair<string, string>(key, First(key)));
            }
            return pairs;
        }
    }

    public IReadOnlyList<KeyValuePair<string, IReadOnlyList<string>>> FieldValues
    {
        get
        {
            List<KeyValuePair<string, IReadOnlyList<string>>> pairs = new List<KeyValuePair<string, IReadOnlyList<string>>>(_order.Count);
            foreach (string key in _order)
            {
                // Exposes the stored lists themselves, not copies.
                pairs.Add(new KeyValuePair<string, IReadOnlyList<string>>(key, _values[key]));
            }
            return pairs;
        }
    }

    public int Count => _order.Count;

    public void Set(string name, string value)
    {
        if (name == null)
        {
            throw new ArgumentNullException(nameof (name));
        }
        if (value == null)
        {
            throw new ArgumentNullException(nameof (value));
        }
        // Register runs before storing, so a name that is set again keeps its original position.
        // The new one-element list replaces any earlier multi-value list.
        Register(name);
        _values[name] = new List<string>(1) { value };
    }

    public void SetValues(string name, IReadOnlyList<string> values)
    {
        if (name == null)
        {
            throw new ArgumentNullException(nameof (name));
        }
        if (values == null)
        {
            throw new ArgumentNullException(nameof (values));
        }
        // Every element is checked before Register, so a null element throws without adding the
        // name. The copy keeps later changes to the caller's list out of the set.
        List<string> copy = new List<string>(values.Count);
        foreach (string value in values)
        {
            if (value == null)
            {
                throw new ArgumentNullException(nameof (value));
            }
            copy.Add(value);
        }
        Register(name);
        _values[name] = copy;
    }

    public string Get(string name)
    {
        // Returns null for unknown names and for names set to an empty list, whereas Fields and
        // ToDictionary report "" in the latter case.
        if (!_values.TryGetValue(name, out List<string> values) || values.Count <= 0)
        {
            return null;
        }
        return values[0];
    }

    public IReadOnlyList<string> GetValues(string name)
    {
        // Returns the stored list itself, or null for an unknown name.
        if (!_values.TryGetValue(name, out List<string> values))
        {
            return null;
        }
        return values;
    }

    public IReadOnlyDictionary<string, string> ToDictionary()
    {
        Dictionary<string, string> result = new Dictionary<string, string>(_order.Count, StringComparer.Ordinal);
        foreach (string key in _order)
        {
            result[key] = First(key);
        }
        return result;
    }

    private void Register(string name)
    {
        if (!_values.ContainsKey(name))
        {
            _order.Add(name);
        }
    }

    private string First(string name)
    {
        List<string> values = _values[name];
        if (values == null || values.Count <= 0)
        {
            return "";
        }
        return values[0];
    }
}
