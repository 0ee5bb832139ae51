namespace Wellavik.Data.Sqlite;

using System.Collections;
using System.Data.Common;
using System.Diagnostics.CodeAnalysis;

using Wellavik.Data.Sqlite.Schema;

/// <summary>
/// Die Parameter, die ein Befehl über seine <see cref="SqliteCommand.Parameters"/> führt.
/// </summary>
/// <remarks>Sucht die Abbildung den Parameter zu einem Namen, geht sie die Liste durch.</remarks>
public sealed class SqliteParameterCollection : DbParameterCollection
{
    private readonly List<SqliteParameter> _liste = [];

    internal SqliteParameterCollection() { }

    /// <inheritdoc cref="DbParameterCollection.Count"/>
    public override int Count => _liste.Count;

    /// <inheritdoc cref="DbParameterCollection.SyncRoot"/>
    public override object SyncRoot => ((ICollection)_liste).SyncRoot;

    /// <inheritdoc cref="DbParameterCollection.this[int]"/>
    new public SqliteParameter this[int index] { get => _liste[index]; set => _liste[index] = value; }

    /// <inheritdoc cref="DbParameterCollection.this[string]"/>
    /// <exception cref="ArgumentException"><paramref name="parameterName"/>.</exception>
    new public SqliteParameter this[string parameterName] { get => _liste[Finde(parameterName)]; set => _liste[Finde(parameterName)] = value; }

    /// <inheritdoc cref="DbParameterCollection.Add(object)"/>
    public override int Add(object value)
    {
        _liste.Add(Pruefe(value));
        return _liste.Count - 1;
    }

    /// <summary>Fügt einen fertigen Parameter an.</summary>
    public SqliteParameter Add(SqliteParameter value)
    {
        // There is no null or duplicate-name check; lookups by name return the first match.
        _liste.Add(value);
        return value;
    }

    /// <summary>Fügt einen Parameter mit Namen und Typ an.</summary>
    public SqliteParameter Add(string parameterName, SqliteType type) => Add(new SqliteParameter(parameterName, type));

    /// <summary>Fügt einen Parameter mit Namen und Wert an. Der Typ wird aus dem Wert abgeleitet.</summary>
    public SqliteParameter AddWithValue(string parameterName, object value) => Add(new SqliteParameter(parameterName, value));

    /// <inheritdoc cref="DbParameterCollection.AddRange(Array)"/>
    /// <exception cref="ArgumentNullException"><paramref name="values"/>.</exception>
    public override void AddRange(Array values)
    {
        ArgumentNullException.ThrowIfNull(values);
        // Each element goes through Add(object), so a non-parameter throws midway and the elements
        // before it stay added.
        foreach (var wert in values) Add(wert);
    }

    /// <inheritdoc cref="DbParameterCollection.Clear"/>
    public override void Clear() => _liste.Clear();

    /// <inheritdoc cref="DbParameterCollection.Contains(object)"/>
    public override bool Contains(object value) => value is SqliteParameter p && _liste.Contains(p);

    /// <inheritdoc cref="DbParameterCollection.Contains(string)"/>
    public override bool Contains(string value) => IndexOf(value) >= 0;

    /// <inheritdoc cref="DbParameterCollection.CopyTo(Array, int)"/>
    public override void CopyTo(Array array, int index) => ((ICollection)_liste).CopyTo(array, index);

    /// <inheritdoc cref="DbParameterCollection.GetEnumerator"/>
    public override IEnumerator GetEnumerator() => _liste.GetEnumerator();

    /// <inheritdoc cref="DbParameterCollection.IndexOf(object)"/>
    public override int IndexOf(object value)
        => value is not SqliteParameter p ? -1 : _liste.IndexOf(p);

    /// <inheritdoc cref="DbParameterCollection.IndexOf(string)"/>
    public override int IndexOf(string parameterName)
    {
        // This is an exact ordinal match with no prefix stripping, unlike Suche: this["a"] does
        // not find a parameter named :a. With duplicate names the first one wins.
        for (var i = 0; i < _liste.Count; i++)
            if (string.Equals(_liste[i].ParameterName, parameterName, StringComparison.Ordinal)) return i;
        return -1;
    }

    /// <inheritdoc cref="DbParameterCollection.Insert(int, object)"/>
    public override void Insert(int index, object value) => _liste.Insert(index, Pruefe(value));

    /// <inheritdoc cref="DbParameterCollection.Remove(object)"/>
    /// <exception cref="InvalidCastException"><paramref name="value"/>.</exception>
    public override void Remove(object value) => _liste.Remove(Pruefe(value));

    /// <inheritdoc cref="DbParameterCollection.RemoveAt(int)"/>
    public override void RemoveAt(int index) => _liste.RemoveAt(index);

    /// <inheritdoc cref="DbParameterCollection.RemoveAt(string)"/>
    /// <exception cref="ArgumentException"><paramref name="parameterName"/>.</exception>
    public override void RemoveAt(string parameterName) => _liste.RemoveAt(Finde(parameterName));

    /// <summary>
    /// Die Werte in der Reihenfolge ihrer Platznummern – 1 bis <paramref name="hoechster"/>.
    /// </summary>
    /// <remarks>
    /// <paramref name="namen"/> ordnet jedem Namen im Befehlstext seine Platznummer zu; jeder Platz muss
    /// einen Wert bekommen.
    /// </remarks>
    /// <exception cref="InvalidOperationException">Einem Parameter, der im Befehlstext vorkommt, fehlt sein Wert, oder ein Platz ist ohne Namen geblieben.</exception>
    internal Wert[] Werte(IReadOnlyDictionary<string, int> namen, int hoechster)
    {
        // Slots are 1-based, so both arrays get one extra entry and index 0 stays unused;
        // hoechster 3 gives length 4 with slots 1 to 3.
        var werte = new Wert[hoechster + 1];
        var belegt = new bool[hoechster + 1];
        foreach (var paar in namen)
        {
            var (name, stelle) = paar;
            // Only names from the command text are looked up; parameters in the list that the text
            // never names are ignored.
            var parameter = Suche(name) ?? throw new InvalidOperationException("Für den Parameter " + name + " fehlt ein Wert.");
            // AlsWert throws for a null Value, NaN or an unmapped type, which abandons the whole
            // array.
            werte[stelle] = parameter.AlsWert();
            belegt[stelle] = true;
        }
        // A slot that no name claimed stays unbound and fails here, which the message ties to an
        // unnamed ?. With hoechster 0 the loop checks nothing and a one-element array comes back.
        for (var s = 1; s <= hoechster; s++)
            if (!belegt[s]) throw new InvalidOperationException("Für einen Parameter ohne Namen (?) fehlt ein Wert; Parameter brauchen einen Namen (:a, @a, $a oder ?1).");
        return werte;
    }

    /// <inheritdoc cref="DbParameterCollection.GetParameter(int)"/>
    protected override DbParameter GetParameter(int index) => _liste[index];

    /// <inheritdoc cref="DbParameterCollection.GetParameter(string)"/>
    /// <exception cref="ArgumentException"><paramref name="parameterName"/>.</exception>
    protected override DbParameter GetParameter(string parameterName) => _liste[Finde(parameterName)];

    /// <inheritdoc cref="DbParameterCollection.SetParameter(int, DbParameter)"/>
    protected override void SetParameter(int index, DbParameter value) => _liste[index] = Pruefe(value);

    /// <inheritdoc cref="DbParameterCollection.SetParameter(string, DbParameter)"/>
    /// <exception cref="ArgumentException"><paramref name="parameterName"/>.</exception>
    protected override void SetParameter(string parameterName, DbParameter value) => _liste[Finde(parameterName)] = Pruefe(value);

    /// <summary>Der Parameter zu einem Platznamen: zuerst mit Präfix wie <c>:a</c>, dann ohne als reiner Name.</summary>
    /// <remarks>
    /// Ein Parameter kann mit dem Zeichen im Namen heißen oder nur mit dem, was hinter ihm steht. Groß und Klein
    /// werden unterschieden.
    /// </remarks>
    private SqliteParameter? Suche(string name)
    {
        // An exact match is tried first, so a parameter named :a wins over one named a.
        foreach (var p in _liste)
            if (string.Equals(p.ParameterName, name, StringComparison.Ordinal)) return p;
        // Length above 1 keeps a lone prefix character from turning into an empty name. ? is not
        // stripped, so a ?1 slot must match a parameter named exactly ?1.
        if (name.Length > 1 && name[0] is '$' or ':' or '@')
        {
            var rein = name.AsSpan(1);
            foreach (var p in _liste)
                if (rein.Equals(p.ParameterName, StringComparison.Ordinal)) return p;
        }
        return null;
    }

    private int Finde(string name)
    {
        var i = IndexOf(name);
        // This serves the string indexers and RemoveAt(string) with IndexOf's exact matching, so
        // names without their prefix are not resolved.
        return i >= 0 ? i : throw new ArgumentException("Es gibt keinen Parameter „" + name + "“.", nameof(name));
    }

    /// <summary>
    /// Null and foreign types both throw InvalidCastException rather than ArgumentException.
    /// </summary>
    private static SqliteParameter Pruefe(object? value)
        => value is SqliteParameter p ? p : throw new InvalidCastException("Erwartet ist ein SqliteParameter, nicht " + (value?.GetType().Name ?? "null") + ".");
}
