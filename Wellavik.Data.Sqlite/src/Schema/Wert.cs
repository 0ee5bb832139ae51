using System.Globalization;
using System.Text;
using Wellavik.Data.Sqlite.BBaum;

namespace Wellavik.Data.Sqlite.Schema;

/// <summary>Ein Sql-Wert (Wahrheitswerte sind Ganzzahlen 1 und 0).</summary>
internal readonly struct Wert : IEquatable<Wert>
{
    /// <summary>
    /// With throwOnInvalidBytes false, malformed UTF-8 is decoded with replacement characters
    /// instead of raising an exception.
    /// </summary>
    private static readonly UTF8Encoding Utf8 = new(false, throwOnInvalidBytes: false);

    private readonly long _ganz;
    private readonly double _real;
    private readonly byte[]? _bytes;

    private Wert(Speicherklasse klasse, long ganz, double real, byte[]? bytes)
        => (Klasse, _ganz, _real, _bytes) = (klasse, ganz, real, bytes);

    internal static Wert Null => default;

    /// <summary>Ein Text- oder BLOB-Wert der Länge <paramref name="laenge"/>, dessen Bytes noch nicht geladen sind.</summary>
    internal static Wert Ausgelagert(Speicherklasse klasse, long laenge) => new(klasse, laenge, 0, null);

    /// Ausgelagert angelegter Text- oder BLOB-Wert, dessen Nutzlast noch nicht geladen ist.
    internal bool IstAusgelagert =>
        Klasse is Speicherklasse.Text or Speicherklasse.Blob && _bytes is null;

    /// Länge des ausgelagerten Wertes (nur bei <see cref="IstAusgelagert"/>).
    internal long AusgelagerteLaenge => _ganz;

    internal Speicherklasse Klasse { get; }

    internal bool IstNull => Klasse == Speicherklasse.Null;

    internal long AlsGanzzahl => Klasse == Speicherklasse.Ganzzahl
        ? _ganz : throw new InvalidOperationException("Der Wert ist keine ganze Zahl.");

    internal double AlsReal => Klasse == Speicherklasse.Real
        ? _real : throw new InvalidOperationException("Der Wert ist keine Gleitkommazahl.");

    internal string AlsText => Klasse == Speicherklasse.Text
        ? Utf8.GetString(_bytes!) : throw new InvalidOperationException("Der Wert ist kein Text.");

    /// <summary>Die UTF-8-Bytes des Textwerts.</summary>
    internal byte[] AlsUtf8 => Klasse == Speicherklasse.Text
        ? _bytes! : throw new InvalidOperationException("Der Wert ist kein Text.");

    internal byte[] AlsBlob => Klasse == Speicherklasse.Blob
        ? _bytes! : throw new InvalidOperationException("Der Wert ist kein BLOB.");

    internal byte[] Bytes => Klasse is Speicherklasse.Text or Speicherklasse.Blob
        ? _bytes! : throw new InvalidOperationException("Der Wert ist weder Text noch BLOB.");

    internal static Wert Ganzzahl(long v) => new(Speicherklasse.Ganzzahl, v, 0, null);
    /// <summary>
    /// NaN becomes NULL, so a REAL value never holds NaN.
    /// </summary>
    internal static Wert Real(double v) => double.IsNaN(v) ? Null : new(Speicherklasse.Real, 0, v, null);
    internal static Wert Text(string v) => new(Speicherklasse.Text, 0, 0, Utf8.GetBytes(v));

    /// <summary>Ein Textwert aus UTF-8-Bytes.</summary>
    internal static Wert TextUtf8(byte[] v) => new(Speicherklasse.Text, 0, 0, v);
    internal static Wert Blob(byte[] v) => new(Speicherklasse.Blob, 0, 0, v);

    /// <summary>Ein Wahrheitswert als Ganzzahl 1 oder 0.</summary>
    internal static Wert Merkmal(bool v) => Ganzzahl(v ? 1 : 0);

    /// <summary>Text oder NULL.</summary>
    internal static Wert TextOderNull(string? v) => v is null ? Null : Text(v);

    /// <summary>
    /// Text and BLOB compare raw bytes, not decoded strings. They also compare the stored length
    /// and whether bytes are loaded, so an unloaded value equals only an unloaded one of the same
    /// class and length.
    /// </summary>
    public bool Equals(Wert other) => Klasse == other.Klasse && Klasse switch
    {
        Speicherklasse.Null => true,
        Speicherklasse.Ganzzahl => _ganz == other._ganz,
        // Bitvergleich: 0.0 und −0.0 gelten als verschieden.
        Speicherklasse.Real => BitConverter.DoubleToInt64Bits(_real) == BitConverter.DoubleToInt64Bits(other._real),
        _ => _ganz == other._ganz && (_bytes is null) == (other._bytes is null) && _bytes.AsSpan().SequenceEqual(other._bytes),
    };

    public override bool Equals(object? obj) => obj is Wert w && Equals(w);

    /// <summary>
    /// All fields are hashed. Each factory leaves the unused fields at zero, so values that are
    /// equal under Equals hash alike.
    /// </summary>
    public override int GetHashCode()
    {
        HashCode hash = default;
        hash.Add(Klasse);
        hash.Add(_ganz);
        hash.Add(_real);
        if (_bytes is not null)
            hash.AddBytes(_bytes);
        return hash.ToHashCode();
    }

    /// <summary>
    /// "R" gives a double text that parses back to the same value. Quotes inside text are not
    /// doubled, and BLOB bytes appear as upper-case hex.
    /// </summary>
    public override string ToString() => Klasse switch
    {
        Speicherklasse.Null => "NULL",
        Speicherklasse.Ganzzahl => _ganz.ToString(CultureInfo.InvariantCulture),
        Speicherklasse.Real => _real.ToString("R", CultureInfo.InvariantCulture),
        Speicherklasse.Text => "'" + AlsText + "'",
        _ => "X'" + Convert.ToHexString(_bytes!) + "'",
    };

    public static bool operator ==(Wert a, Wert b) => a.Equals(b);
    public static bool operator !=(Wert a, Wert b) => !a.Equals(b);
}

/// <summary>
/// Das Ergebnis eines Pragmas: die Spaltennamen und die Zeilen ihrer Werte.
/// </summary>
internal sealed class Pragmaergebnis
{
    /// <summary>
    /// The params array is stored as given, not copied.
    /// </summary>
    internal Pragmaergebnis(params string[] spalten) => Spalten = spalten;
    internal string[] Spalten { get; }
    internal List<Wert[]> Zeilen { get; } = [];

    internal void Zeile(params Wert[] werte)
    {
        // Every row must have exactly one value per column name, so each row lines up with
        // Spalten.
        if (werte.Length != Spalten.Length)
            throw new ArgumentException("Die Zeile passt nicht zu den Spalten.", nameof(werte));
        Zeilen.Add(werte);
    }
}
