/*
 * Holds the SQL expression nodes for binary operators, COLLATE, CAST, BETWEEN, IN, LIKE/GLOB, IS
 * NULL, IS TRUE/FALSE, CASE and unresolved function calls, plus the container for a statement
 * result. Each node lists its children through Kinder. BindeKinder replaces every child with its
 * bound form and, for nodes that compare, fixes the collation of each comparison pair at that
 * point. Werte then evaluates the node in a Kontext with three-valued NULL logic. Comparisons
 * share one path: derive an affinity from both operands' affinities, apply it to both values with
 * Vergleich.Wende, then compare under the stored collation.
 */
namespace Wellavik.Data.Sqlite.Sql;

using Wellavik.Data.Sqlite.BBaum;
using Wellavik.Data.Sqlite.Schema;

// Die Ausdrucksknoten.

/// <summary>Baut einen Binaerausdruck mit zugewiesenen Kindern auf.</summary>
internal sealed class Binaerausdruck: Ausdruck
{
    /// <summary>
    /// Only assigned in BindeKinder and only for comparison operators, so comparison results depend
    /// on binding having run first.
    /// </summary>
    Kollation _kollation;
    public Binaerausdruck( Binaerart art, Ausdruck links, Ausdruck rechts )
    {
        Art = art;
        Links = links;
        Rechts = rechts;
    }
    internal Binaerart Art { get; }
    internal Ausdruck Links { get; private set; }
    internal Ausdruck Rechts { get; private set; }
    internal override IEnumerable<Ausdruck> Kinder => [
        Links, Rechts
    ];
    /// <summary>
    /// The comparison operators, including IS and IS NOT; every other operator is routed to Rechne.
    /// </summary>
    private bool IstVergleich => Art is Binaerart.Gleich or Binaerart.Ungleich
        or Binaerart.Kleiner or Binaerart.KleinerGleich
        or Binaerart.Groesser or Binaerart.GroesserGleich
        or Binaerart.Ist or Binaerart.NichtIst;
    protected override void BindeKinder( Binder b )
    {
        Links = Links.Binde( b );
        Rechts = Rechts.Binde( b );
        // Children are bound before the collation is chosen, so Vergleichskollation sees the bound
        // operands.
        if( IstVergleich )
            _kollation = Ausdruck.Vergleichskollation(
                Links, Rechts, Start + 1 );
    }
    internal override Wert Werte( Kontext k )
    {
        switch( Art )
        {
            // And und Or haben dreiwertige Logik: Null, wenn das Ergebnis
            // von einem Null-Operanden abhängt.
            case Binaerart.Und:
            {
                // Both operands are always evaluated; there is no short-circuit. Example: NULL AND
                // 0 gives a = null, b = false, so the result is 0, while NULL AND 1 gives NULL.
                bool? a = Ausdruck.Wahrheit( Links.Werte( k ) );
                bool? b = Ausdruck.Wahrheit( Rechts.Werte( k ) );
                if( a is false || b is false ) return Wert.Merkmal( false );
                if( a is not null && b is not null ) return Wert.Merkmal( true );
                return Wert.Null;
            }
            case Binaerart.Oder:
            {
                bool? a = Ausdruck.Wahrheit( Links.Werte( k ) );
                bool? b = Ausdruck.Wahrheit( Rechts.Werte( k ) );
                // A true operand wins over NULL, so NULL OR 1 is 1 and NULL OR 0 is NULL.
                if( a is true || b is true ) return Wert.Merkmal( true );
                if( a is not null && b is not null ) return Wert.Merkmal( false );
                return Wert.Null;
            }
            default:
            {
                Wert a = Links.Werte( k );
                Wert b = Rechts.Werte( k );
                if( IstVergleich ) return Vergleiche( a, b );
                return Rechne( Art, a, b );
            }
        }
    }
    // Vergleiche: Null wird nur von Is/IsNot als vergleichbarer Wert
    // behandelt.
    Wert Vergleiche( Wert a, Wert b )
    {
        if( Art is Binaerart.Ist or Binaerart.NichtIst )
        {
            // IS treats NULL as an ordinary value: NULL IS NULL is true and 5 IS NULL is false.
            // Only when both sides are non-null does it fall back to the affinity-and-collation
            // comparison used by =.
            bool gleich = a.IstNull || b.IstNull
                ? a.IstNull && b.IstNull
                : Vergleich.Vergleiche(
                    Vergleich.Wende( a, Vergleich.Vergleichsaffinitaet(
                        Links.Affinitaet, Rechts.Affinitaet ) ),
                    Vergleich.Wende( b, Vergleich.Vergleichsaffinitaet(
                        Links.Affinitaet, Rechts.Affinitaet ) ),
                    _kollation ) == 0;
            return Wert.Merkmal( Art == Binaerart.Ist ? gleich : !gleich );
        }
        // For every operator except IS and IS NOT, any NULL operand yields NULL rather than false.
        if( a.IstNull || b.IstNull ) return Wert.Null;
        Affinitaetsart? va = Vergleich.Vergleichsaffinitaet(
            Links.Affinitaet, Rechts.Affinitaet );
        int c = Vergleich.Vergleiche(
            Vergleich.Wende( a, va ),
            Vergleich.Wende( b, va ), _kollation );
        // The default arm covers Ungleich, the only comparison left once the other five and IS/IS
        // NOT are handled.
        return Wert.Merkmal( Art switch
        {
            Binaerart.Kleiner => c < 0,
            Binaerart.KleinerGleich => c <= 0,
            Binaerart.Groesser => c > 0,
            Binaerart.GroesserGleich => c >= 0,
            Binaerart.Gleich => c == 0,
            _ => c != 0,
        } );
    }
    // Rechenoperationen nach der Normalform.
    internal static Wert Rechne( Binaerart art, Wert a, Wert b )
    {
        // NULL propagates through every arithmetic, bitwise and concatenation operator before any
        // conversion is tried.
        if( a.IstNull || b.IstNull ) return Wert.Null;
        switch( art )
        {
            case Binaerart.Verkettung:
                byte[] sa = Umwandlung.TextBytes( a );
                byte[] sb = Umwandlung.TextBytes( b );
                // The sum is taken as long so that two huge lengths cannot overflow int before the
                // limit check.
                if( (long)sa.Length + sb.Length > 1_000_000_000 )
                    throw new SqliteException(
                        "Der Text oder BLOB ist zu gross.", Sqlitecode.Toobig, null, -1 );
                // Concatenation works on the UTF-8 text bytes of both operands, so numbers are
                // joined by their text form.
                byte[] r = new byte[sa.Length + sb.Length];
                sa.CopyTo( r, 0 );
                sb.CopyTo( r, sa.Length );
                return Wert.TextUtf8( r );
            case Binaerart.BitUnd:
                return Wert.Ganzzahl(
                    Umwandlung.AlsGanzzahl( a ) & Umwandlung.AlsGanzzahl( b ) );
            case Binaerart.BitOder:
                return Wert.Ganzzahl(
                    Umwandlung.AlsGanzzahl( a ) | Umwandlung.AlsGanzzahl( b ) );
            // Shift operands are forced to integers; direction and out-of-range counts are handled
            // in Schiebe.
            case Binaerart.Links:
            case Binaerart.Rechts:
                return Wert.Ganzzahl( Schiebe(
                    art == Binaerart.Links,
                    Umwandlung.AlsGanzzahl( a ),
                    Umwandlung.AlsGanzzahl( b ) ) );
        }
        // Rechenoperation auf Zahlen:
        // number op number.
        // Ganzzahl op Ganzzahl bleibt Ganzzahl mit Ueberlauffehler ->
        // Real.
        Wert wa = Umwandlung.AlsZahl( a );
        Wert wb = Umwandlung.AlsZahl( b );
        // Only when both operands are integers after numeric conversion does the result stay an
        // integer; overflow switches the result to a real.
        if( wa.Klasse == Speicherklasse.Ganzzahl
            && wb.Klasse == Speicherklasse.Ganzzahl )
        {
            long xa = wa.AlsGanzzahl;
            long xb = wb.AlsGanzzahl;
            switch( art )
            {
                case Binaerart.Plus:
                    long p = xa + xb;
                    // Overflow happened exactly when the result's sign differs from both operands'
                    // signs. Example: long.MaxValue + 1 wraps to long.MinValue, both XORs are
                    // negative, so a real is returned instead.
                    return ((xa ^ p) & (xb ^ p)) >= 0
                        ? Wert.Ganzzahl( p )
                        // Ueberlauf: Real.
                        : Wert.Real( xa + (double)xb );
                case Binaerart.Minus:
                    long m = xa - xb;
                    // Subtraction can only overflow when the operands have different signs and the
                    // result's sign differs from xa.
                    return ((xa ^ xb) & (xa ^ m)) >= 0
                        ? Wert.Ganzzahl( m )
                        // Ueberlauf: Real.
                        : Wert.Real( xa - (double)xb );
                case Binaerart.Mal:
                    // BigMul gives the full 128-bit product; it fits in a long only when the high
                    // half is just the sign extension of the low half (0 with a non-negative low
                    // half, or -1 with a negative one).
                    long hoch = Math.BigMul( xa, xb, out long tief );
                    return (hoch == 0 && tief >= 0) || (hoch == -1 && tief < 0)
                        ? Wert.Ganzzahl( tief )
                        // Ueberlauf: Real.
                        : Wert.Real( xa * (double)xb );
                case Binaerart.Durch:
                    // Division by zero yields NULL instead of an exception.
                    if( xb == 0 ) return Wert.Null;
                    // long.MinValue / -1 is the one integer quotient that cannot be represented,
                    // so it becomes the real 9.223372036854775808E18.
                    return xb == -1 && xa == long.MinValue
                        ? Wert.Real( -(double)long.MinValue ) /* overflow */
                        : Wert.Ganzzahl( xa / xb );
                default:
                    // The default arm is the remainder operator. A divisor of -1 always leaves
                    // remainder 0, and returning it directly avoids the OverflowException C#
                    // raises for long.MinValue % -1.
                    if( xb == 0 ) return Wert.Null;
                    return xb == -1 ? Wert.Ganzzahl( 0 ) : Wert.Ganzzahl( xa % xb );
            }
        }
        // Sonderfall %: Operanden auf Ganzzahlen zwingen (bei reellen
        // Operanden etwa 5.9 % 2.2 ist gleich 1).
        if( art == Binaerart.Rest )
        {
            long xrest = Umwandlung.AlsGanzzahl( a );
            long yrest = Umwandlung.AlsGanzzahl( b );
            if( yrest == 0 ) return Wert.Null;
            // Replacing -1 by 1 keeps the result unchanged (any x % -1 is 0) while avoiding the
            // long.MinValue % -1 overflow.
            if( yrest == -1 ) yrest = 1;
            // The remainder of truncated integers is returned as a real, so 5.9 % 2.2 becomes 5 %
            // 2 = 1.0.
            return Wert.Real( xrest % yrest );
        }
        // Either operand may still be an integer here; it is widened to double so the operation
        // runs in floating point.
        double xr = wa.Klasse == Speicherklasse.Ganzzahl
            ? wa.AlsGanzzahl : wa.AlsReal;
        double yr = wb.Klasse == Speicherklasse.Ganzzahl
            ? wb.AlsGanzzahl : wb.AlsReal;
        switch( art )
        {
            case Binaerart.Plus: return Wert.Real( xr + yr );
            case Binaerart.Minus: return Wert.Real( xr - yr );
            case Binaerart.Mal: return Wert.Real( xr * yr );
            // Division is the remaining case; a zero divisor yields NULL, as in the integer
            // branch.
            default: return yr == 0 ? Wert.Null
                : Wert.Real( xr / yr );
        }
    }
    /// <summary>
    /// A negative count reverses the direction, and counts of 64 or more are handled explicitly
    /// because C# masks long shift counts to six bits. Examples: Schiebe(true, 1, -3) shifts right
    /// by 3 and gives 0; Schiebe(false, -8, 70) gives -1.
    /// </summary>
    static long Schiebe( bool links, long a, long n )
    {
        if( n < 0 )
        {
            links = !links;
            // Negating a count of -64 or below would reach or pass 64 anyway, and clamping to 64
            // also avoids negating long.MinValue.
            n = n > -64 ? -n : 64;
        }
        return n >= 64 ? a < 0 && !links ? -1 : 0
            : links ? a << (int)n : a >> (int)n;
    }
}

/// <summary>Baut einen Kollationsausdruck mit zugewiesenem Kind auf.</summary>
internal sealed class Kollationsausdruck: Ausdruck
{
    /// <summary>
    /// Wraps an expression with a collation name; evaluation and affinity pass straight through to
    /// the inner expression.
    /// </summary>
    public Kollationsausdruck( Ausdruck innen, string name )
    {
        Innen = innen;
        Name = name;
    }
    internal Ausdruck Innen { get; private set; }
    internal string Name { get; }
    internal override IEnumerable<Ausdruck> Kinder =>
        [ Innen ];
    internal override Affinitaetsart? Affinitaet => Innen.Affinitaet;
    protected override void BindeKinder( Binder b )
    {
        Innen = Innen.Binde( b );
    }
    internal override Wert Werte( Kontext k ) => Innen.Werte( k );
}

/// <summary>Baut einen Castausdruck mit zugewiesenem Kind auf.</summary>
internal sealed class Castausdruck: Ausdruck
{
    public Castausdruck( Ausdruck innen, string typ )
    {
        Innen = innen;
        Typ = typ;
    }
    internal Ausdruck Innen { get; private set; }
    internal string Typ { get; }
    internal override IEnumerable<Ausdruck> Kinder =>
        [ Innen ];
    /// <summary>
    /// An empty type name casts with numeric affinity; otherwise the affinity is derived from the
    /// type name.
    /// </summary>
    internal override Affinitaetsart? Affinitaet => Typ.Length == 0
        ? Affinitaetsart.Numeric : Schema.Affinitaet.Aus( Typ );
    protected override void BindeKinder( Binder b )
    {
        Innen = Innen.Binde( b );
    }
    internal override Wert Werte( Kontext k )
    {
        Wert x = Innen.Werte( k );
        // The cast uses the same affinity the node reports to its parent comparisons.
        return Umwandlung.Cast( x, Affinitaet!.Value );
    }
}

/// <summary>Baut einen Zwischenausdruck mit zugewiesenem Kind auf.</summary>
internal sealed class Zwischenausdruck: Ausdruck
{
    /// <summary>
    /// Separate collations for the lower and upper bound, since each pair of operands may resolve
    /// differently.
    /// </summary>
    Kollation _kollationVon, _kollationBis;
    public Zwischenausdruck(
        Ausdruck wert, Ausdruck von, Ausdruck bis, bool nicht )
    {
        Wert = wert;
        Von = von;
        Bis = bis;
        Nicht = nicht;
    }
    internal Ausdruck Wert { get; private set; }
    internal Ausdruck Von { get; private set; }
    internal Ausdruck Bis { get; private set; }
    internal bool Nicht { get; }
    internal override IEnumerable<Ausdruck> Kinder => [
        Wert, Von, Bis
    ];
    protected override void BindeKinder( Binder b )
    {
        Wert = Wert.Binde( b );
        Von = Von.Binde( b );
        Bis = Bis.Binde( b );
        _kollationVon = Ausdruck.Vergleichskollation( Wert, Von, Start + 1 );
        _kollationBis = Ausdruck.Vergleichskollation( Wert, Bis, Start + 1 );
    }
    internal override Wert Werte( Kontext k )
    {
        Wert x = Wert.Werte( k );
        Wert a = Von.Werte( k );
        Wert b = Bis.Werte( k );
        bool? ge = Teil( x, Wert.Affinitaet, a, Von.Affinitaet, _kollationVon,
            false );
        bool? le = Teil( x, Wert.Affinitaet, b, Bis.Affinitaet, _kollationBis,
            true );
        // A false half decides the result even if the other half is NULL. Example: 5 BETWEEN NULL
        // AND 3 gives ge = null, le = false, so false.
        bool? ist = ge is false || le is false
            ? false
            : ge is null || le is null ? null : true;
        // Dreiwertige Logik: Teil mit Null ist Null.
        if( Nicht && ist is not null ) ist = !ist.Value;
        return Ausdruck.AlsWert( ist );
    }
    private static bool? Teil( Wert x, Affinitaetsart? ax, Wert g,
        Affinitaetsart? ag, Kollation kollation, bool oben )
    {
        if( x.IstNull || g.IstNull ) return null;
        Affinitaetsart? a = Vergleich.Vergleichsaffinitaet( ax, ag );
        int c = Vergleich.Vergleiche( Vergleich.Wende( x, a ),
            Vergleich.Wende( g, a ), kollation );
        // oben selects the upper-bound test x <= g; otherwise the lower-bound test x >= g.
        return oben ? c <= 0 : c >= 0;
    }
}

/// <summary>Baut einen Inausdruck mit zugewiesenem Kind auf.</summary>
internal sealed class Inausdruck: Ausdruck
{
    /// <summary>
    /// One collation per list element, aligned by index with Liste and filled during binding.
    /// </summary>
    Kollation[] _kollationen = [];
    public Inausdruck( Ausdruck wert, List<Ausdruck> liste,
        bool nicht )
    {
        Wert = wert;
        Liste = liste;
        Nicht = nicht;
    }
    internal Ausdruck Wert { get; private set; }
    internal List<Ausdruck> Liste { get; }
    internal bool Nicht { get; }
    internal override IEnumerable<Ausdruck> Kinder
    {
        get
        {
            yield return Wert;
            foreach( Ausdruck b in Liste ) yield return b;
        }
    }
    protected override void BindeKinder( Binder b )
    {
        Wert = Wert.Binde( b );
        _kollationen = new Kollation[Liste.Count];
        for( int i = 0; i < Liste.Count; i++ )
        {
            Liste[i] = Liste[i].Binde( b );
            _kollationen[i] = Ausdruck.Vergleichskollation(
                Wert, Liste[i], Start + 1 );
        }
    }
    internal override Wert Werte( Kontext k )
    {
        Wert x = Wert.Werte( k );
        // An empty list decides the result before the left value is checked, so even NULL IN () is
        // false and NULL NOT IN () is true.
        if( Liste.Count == 0 )
            return Schema.Wert.Merkmal( Nicht );
        if( x.IstNull ) return Schema.Wert.Null;
        // Only the left operand's affinity is applied, to both the left value and each list value.
        Affinitaetsart? a = Wert.Affinitaet;
        Wert va = Vergleich.Wende( x, a );
        bool findetNull = false;
        for( int i = 0; i < Liste.Count; i++ )
        {
            Wert g = Liste[i].Werte( k );
            // A NULL element cannot match, but it turns a failed search into NULL: 1 IN (2, NULL)
            // is NULL, while 1 IN (1, NULL) is true.
            if( g.IstNull ) { findetNull = true; continue; }
            Wert vg = Vergleich.Wende( g, a );
            if( Vergleich.Vergleiche( va, vg, _kollationen[i] ) == 0 )
                return Schema.Wert.Merkmal( !Nicht );
        }
        return findetNull ? Schema.Wert.Null : Schema.Wert.Merkmal( Nicht );
    }
}

/// <summary>Baut einen Likeausdruck mit zugewiesenem Kind auf.</summary>
internal sealed class Likeausdruck: Ausdruck
{
    public Likeausdruck( Ausdruck wert, Ausdruck muster, Ausdruck flucht,
        bool nicht, bool glob )
    {
        Wert = wert;
        Muster = muster;
        Flucht = flucht;
        Nicht = nicht;
        Glob = glob;
    }
    internal Ausdruck Wert { get; private set; }
    internal Ausdruck Muster { get; private set; }
    internal Ausdruck Flucht { get; private set; }
    internal bool Nicht { get; }
    internal bool Glob { get; }
    /// <summary>
    /// The escape child is listed only when an ESCAPE expression exists.
    /// </summary>
    internal override IEnumerable<Ausdruck> Kinder => Flucht != null
        ? [ Muster, Wert, Flucht ]
        : [ Muster, Wert ];
    protected override void BindeKinder( Binder b )
    {
        Wert = Wert.Binde( b );
        Muster = Muster.Binde( b );
        Flucht = Flucht?.Binde( b );
    }
    internal override Wert Werte( Kontext k )
    {
        Wert m = Muster.Werte( k );
        Wert s = Wert.Werte( k );
        // The flag tells Like whether an escape expression exists; GLOB never receives one.
        Wert x = Glob
            ? Funktionen.Glob( m, s )
            : Funktionen.Like( m, s, Flucht?.Werte( k ), Flucht != null );
        // NOT inverts a non-null match result by testing it against 0; a NULL result passes
        // through unchanged.
        return Nicht && !x.IstNull
            ? Schema.Wert.Merkmal( x.AlsGanzzahl == 0 ) : x;
    }
}

/// <summary>Baut einen Nullausdruck mit zugewiesenem Kind auf.</summary>
internal sealed class Nullausdruck: Ausdruck
{
    public Nullausdruck( Ausdruck wert, bool nicht )
    {
        Wert = wert;
        Nicht = nicht;
    }
    internal Ausdruck Wert { get; private set; }
    internal bool Nicht { get; }
    internal override IEnumerable<Ausdruck> Kinder =>
        [ Wert ];
    protected override void BindeKinder( Binder b )
    {
        Wert = Wert.Binde( b );
    }
    internal override Wert Werte( Kontext k )
    {
        // Never NULL: IS NULL is true for a NULL value, and Nicht inverts that for IS NOT NULL.
        return Schema.Wert.Merkmal( Wert.Werte( k ).IstNull != Nicht );
    }
}

/// <summary>Baut einen Wahrheitsausdruck mit zugewiesenem Kind auf.</summary>
internal sealed class Wahrheitsausdruck: Ausdruck
{
    public Wahrheitsausdruck( Ausdruck wert, bool wahr, bool nicht )
    {
        Wert = wert;
        Wahr = wahr;
        Nicht = nicht;
    }
    internal Ausdruck Wert { get; private set; }
    internal bool Wahr { get; }
    internal bool Nicht { get; }
    internal override IEnumerable<Ausdruck> Kinder =>
        [ Wert ];
    protected override void BindeKinder( Binder b )
    {
        Wert = Wert.Binde( b );
    }
    internal override Wert Werte( Kontext k )
    {
        Wert x = Wert.Werte( k );
        bool? w = Ausdruck.Wahrheit( x );
        // Nie Null; Not wirkt auch auf NULL.
        return Schema.Wert.Merkmal( ( w == Wahr ) != Nicht );
    }
}

/// <summary>Baut einen Fallausdruck mit zugewiesenen Kindern auf.</summary>
internal sealed class Fallausdruck: Ausdruck
{
    /// <summary>
    /// Only filled when a base expression exists; entries are indexed like Wenn.
    /// </summary>
    Kollation[] _kollationen = [];
    public Fallausdruck( Ausdruck? basis, List<Ausdruck> wenn,
        List<Ausdruck> dann, Ausdruck? sonst )
    {
        Basis = basis;
        Wenn = wenn;
        Dann = dann;
        Sonst = sonst;
    }
    internal Ausdruck? Basis { get; private set; }
    internal List<Ausdruck> Wenn { get; }
    internal List<Ausdruck> Dann { get; }
    internal Ausdruck? Sonst { get; private set; }
    /// <summary>
    /// Children come in source order: base, then each WHEN with its THEN, then ELSE.
    /// </summary>
    internal override IEnumerable<Ausdruck> Kinder
    {
        get
        {
            if( Basis != null ) yield return Basis;
            for( int i = 0; i < Wenn.Count; i++ )
            {
                yield return Wenn[i];
                yield return Dann[i];
            }
            if( Sonst != null ) yield return Sonst;
        }
    }
    protected override void BindeKinder( Binder b )
    {
        Basis = Basis?.Binde( b );
        // Wenn and Dann are paired by index, so Dann must have at least as many entries as Wenn.
        _kollationen = new Kollation[Wenn.Count];
        for( int i = 0; i < Wenn.Count; i++ )
        {
            Wenn[i] = Wenn[i].Binde( b );
            Dann[i] = Dann[i].Binde( b );
            if( Basis != null )
                _kollationen[i] = Ausdruck.Vergleichskollation(
                    Basis, Wenn[i], Start + 1 );
        }
        Sonst = Sonst?.Binde( b );
    }
    internal override Wert Werte( Kontext k )
    {
        // The base is evaluated once and reused for every WHEN.
        Wert basis = Basis?.Werte( k ) ?? Wert.Null;
        for( int i = 0; i < Wenn.Count; i++ )
        {
            Wert w = Wenn[i].Werte( k );
            bool treffer;
            if( Basis == null )
                treffer = Ausdruck.Wahrheit( w ) ?? false;
            else
            {
                // Case x when: gleich nach der Vergleichsregel.
                if( basis.IstNull || w.IstNull ) continue;
                Affinitaetsart? a = Vergleich.Vergleichsaffinitaet(
                    Basis.Affinitaet, Wenn[i].Affinitaet );
                Wert x = Vergleich.Wende( basis, a );
                Wert y = Vergleich.Wende( w, a );
                treffer = Vergleich.Vergleiche( x, y, _kollationen[i] ) == 0;
            }
            if( treffer ) return Dann[i].Werte( k );
        }
        // With no matching branch and no ELSE the result is NULL.
        return Sonst?.Werte( k ) ?? Wert.Null;
    }
}

/// <summary>Baut einen Aufrufausdruck mit zugewiesenem Kind auf.</summary>
internal sealed class Aufrufausdruck: Ausdruck
{
    public Aufrufausdruck( string name, List<Ausdruck> argumente,
        bool distinct, bool stern )
    {
        Name = name;
        Argumente = argumente;
        Distinct = distinct;
        Stern = stern;
    }
    internal string Name { get; }
    internal List<Ausdruck> Argumente { get; }
    internal bool Distinct { get; }
    internal bool Stern { get; }
    internal override IEnumerable<Ausdruck> Kinder => Argumente;
    /// <summary>
    /// Binding replaces this node with whatever the binder resolves the call to.
    /// </summary>
    internal override Ausdruck Binde( Binder b ) => b.LoeseAufruf( this );
    /// <summary>
    /// An unresolved call cannot be evaluated; it must be bound first.
    /// </summary>
    internal override Wert Werte( Kontext k )
        => throw new InvalidOperationException( "Ungebundener Aufruf." );
}

/// <summary>Das Ergebnis einer Anweisung.</summary>
internal sealed class Ergebnis
{
    /// <summary>
    /// Column names are fixed at construction; rows are appended to Zeilen afterwards.
    /// </summary>
    internal Ergebnis( params string[] spalten )
    {
        Spalten = spalten;
    }
    /// <summary>Die Namen der Ergebnisspalten.</summary>
    internal string[] Spalten { get; }
    /// <summary>Die Zeilen des Ergebnisses.</summary>
    internal List<Wert[]> Zeilen { get; } = [];
}
