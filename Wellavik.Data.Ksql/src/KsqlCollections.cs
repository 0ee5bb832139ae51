using System.Collections;
using System.Collections.Generic;
using Wellavik.Data.Ksql.Profil;

namespace Wellavik.Data.Ksql;

/// <summary>Das gemeinsame Stück von MelsaNos Sammlungstypen; sie dürfen nur hier erben.</summary>
public abstract class KsqlCollection : IReadOnlyList<object?>
{
    /// <summary>Die Elemente; ein Datenbank-NULL wird zu null.</summary>
    private readonly object?[] _elemente;

    /// <summary>Der angegebene Elementtyp in gelesener Form, sonst null.</summary>
    private readonly string? _elementtyp;

    /// <summary>Die Typangabe; sie entsteht erst, wenn nach ihr gefragt wird.</summary>
    private Typangabe? _typ;

    /// <summary>Ob Wiederholungen und die Reihenfolge zählen nicht; MULTISET ja, VARRAY und NESTED TABLE nicht.</summary>
    private protected abstract bool Menge { get; }

    /// <summary>
    /// The values are copied into a new array, so later changes to the source sequence do not show
    /// in the collection.
    /// </summary>
    private protected KsqlCollection(IEnumerable values, string? elementTypeName)
    {
        ArgumentNullException.ThrowIfNull(values);
        List<object?> elemente = [];
        foreach (object? value in values)
            elemente.Add(value is DBNull ? null : value);
        _elemente = [.. elemente];
        if (elementTypeName is not null)
        {
            // A null from Lies means the name could not be read. The normalised type text is
            // stored, not the name as given.
            string? typ = Typangabe.Lies(elementTypeName)?.Text;
            _elementtyp = typ ?? throw new ArgumentException($"„{elementTypeName}“ ist kein Typ.", nameof(elementTypeName));
        }
    }

    /// <summary>
    /// Parsing path: the type is already known, so Menge is not consulted. Each non-null part is
    /// read as the element type one nesting level deeper, and a null part stays a missing element.
    /// </summary>
    private protected KsqlCollection(Typangabe typ, List<string?> teile, int tiefe)
    {
        _typ = typ;
        _elemente = new object?[teile.Count];
        for (int i = 0; i < teile.Count; i++)
            _elemente[i] = teile[i] is { } teil ? Textform.Element(teil, typ.Element, tiefe + 1) : null;
    }

    /// <summary>Der Name des Elementtyps.</summary>
    public string ElementTypeName => Typ.Element.Text;

    /// <summary>Der Name des Sammlungstyps: <c>T_LISTE</c>.</summary>
    public string TypeName => Typ.Text;

    /// <summary>Die Typangabe; gelesen aus ihrem Text oder aus den Elementen erraten.</summary>
    internal Typangabe Typ => _typ ??= Typangabe.Sammlung(
        _elementtyp is { } et ? Typangabe.Lies(et) : Textform.Elementtyp(_elemente), Menge);

    /// <inheritdoc />
    public int Count => _elemente.Length;

    /// <inheritdoc />
    public object? this[int index] => _elemente[index];

    /// <summary>Die Elemente in einem Feld; Fehlende (NULL) bleiben fehlend.</summary>
    public T[] ToArray<T>()
    {
        T[] ergebnis = new T[_elemente.Length];
        for (int i = 0; i < ergebnis.Length; i++)
        {
            object? wert = _elemente[i];
            // Exact type matches come first. A missing element becomes default(T) only for a
            // nullable T; a value-type T falls through to InvalidCastException. A long 5 becomes
            // int 5 through invariant-culture conversion, a value out of range makes ToType throw,
            // and any other type throws naming the index.
            ergebnis[i] = wert switch
            {
                T genau => genau,
                null when default(T) is null => default!,
                IConvertible ja when typeof(T).IsPrimitive || typeof(T) == typeof(decimal) || typeof(T) == typeof(string)
                    => (T)ja.ToType(typeof(T), System.Globalization.CultureInfo.InvariantCulture),
                _ => throw new InvalidCastException($"Das Element {i} ({wert?.GetType().Name ?? "NULL"}) ist kein {typeof(T).Name}."),
            };
        }
        return ergebnis;
    }

    /// <inheritdoc />
    public IEnumerator<object?> GetEnumerator() => ((IEnumerable<object?>)_elemente).GetEnumerator();

    /// <summary>
    /// The non-generic enumerator delegates, so both views walk the same array.
    /// </summary>
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    /// <inheritdoc />
    public override string ToString() => Textform.Feld(_elemente);
}

/// <summary>
/// MelsaNos VARRAY und NESTED TABLE: eine geordnete Sammlung.
/// </summary>
public sealed class KsqlArray : KsqlCollection
{
    /// <summary>
    /// Erzeugt eine VARRAY oder NESTED TABLE aus mehreren Elementen; so geht sie in einen Parameter.
    /// </summary>
    /// <param name="values">Die Elemente; NULL ist ein Fehlendes.</param>
    /// <param name="elementTypeName">Der Name des Elementtyps; ohne ihn wird er aus den Elementen erraten.</param>
    public KsqlArray(IEnumerable values, string? elementTypeName = null) : base(values, elementTypeName) { }

    /// <summary>
    /// Used when reading from text; Menge false marks the type as ordered.
    /// </summary>
    internal KsqlArray(Typangabe typ, List<string?> teile, int tiefe) : base(typ, teile, tiefe) { }

    /// <inheritdoc />
    private protected override bool Menge => false;
}

/// <summary>
/// MelsaNos MULTISET-Tabelle: eine ungeordnete Sammlung, in der Wiederholungen zählen.
/// </summary>
public sealed class KsqlMultiset : KsqlCollection
{
    /// <summary>
    /// Erzeugt eine MULTISET-Tabelle aus mehreren Elementen; so geht sie in einen Parameter.
    /// </summary>
    /// <param name="values">Die Elemente; NULL ist ein Fehlendes.</param>
    /// <param name="elementTypeName">Der Name des Elementtyps; ohne ihn wird er aus den Elementen erraten.</param>
    public KsqlMultiset(IEnumerable values, string? elementTypeName = null) : base(values, elementTypeName) { }

    /// <summary>
    /// Used when reading from text; Menge true marks the type as a multiset.
    /// </summary>
    internal KsqlMultiset(Typangabe typ, List<string?> teile, int tiefe) : base(typ, teile, tiefe) { }

    /// <inheritdoc />
    private protected override bool Menge => true;
}
