using System.Diagnostics.CodeAnalysis;
using System.Text;
using Wellavik.Data.Tds;
using Wellavik.Data.Tds.Protokoll;

namespace Wellavik.Data.Ksql.Profil;

/// <summary>Der Typ einer Anfragespalte, deren Werte der Server als Text liefert: JSON, Wahrheitswerte und die Ksql-Typen, die der Leser selbst bindet.</summary>
internal sealed class Spaltenprofil
{
    /// <summary>
    /// These user-type numbers mark an nvarchar column as JSON and a bit column as BOOLEAN. Any
    /// other user type on those columns gets no profile.
    /// </summary>
    internal const uint JsonBenutzertyp = 244;
    internal const uint BooleanBenutzertyp = 16;

    private static readonly Spaltenprofil Json = new(null, "json");
    /// <summary>
    /// These are kept as single instances because ClrTyp recognises BOOLEAN by reference, so a
    /// second instance would report string.
    /// </summary>
    private static readonly Spaltenprofil Boolean = new(null, "BOOLEAN");

    /// <param name="typname">nur bei den Profilen ohne Ksql-Typ – bei einem Ksql-Typ steht der in <see cref="Typ"/>.</param>
    private Spaltenprofil(Typangabe? typ, string? typname = null)
    {
        Typ = typ;
        _name = typname;
    }

    public Typangabe? Typ { get; }
    private readonly string? _name;

    /// <summary>Der Typtext der Spalte.</summary>
    public string? Typname => Typ?.Text ?? _name;

    /// <summary>Der .NET-Typ der Spalte: Intervall, decfloat, Zeile, Feld und Multimenge sind Ksql-Typen mit ihrer eigenen Darstellung, Wahrheitswerte bool, sonst String.</summary>
    [DynamicallyAccessedMembers(DynamicallyAccessedMemberTypes.PublicProperties | DynamicallyAccessedMemberTypes.PublicFields)]
    public Type ClrTyp => Typ?.Art switch
    {
        Wertart.Intervall => typeof(KsqlInterval),
        Wertart.Dezimalgleitkomma => typeof(KsqlDecfloat),
        Wertart.Zeile => typeof(KsqlRow),
        Wertart.Feld => typeof(KsqlArray),
        Wertart.Multimenge => typeof(KsqlMultiset),
        _ => ReferenceEquals(this, Boolean) ? typeof(bool) : typeof(string),
    };

    /// <summary>Die Spaltenprofile der Anfrageergebnis-Spalten – null, wenn keine davon ein Profil hat: dann reicht <see cref="TdsDataReader.GetValue"/>.</summary>
    public static Spaltenprofil?[]? Lies(TdsDataReader leser)
    {
        // The array is allocated only at the first column with a profile, so null means no column
        // has one. Columns without a profile stay null entries.
        Spaltenprofil?[]? profile = null;
        for (var i = 0; i < leser.FieldCount; i++)
        {
            var profil = Von(leser.Spalte(i));
            if (profil is not null)
                (profile ??= new Spaltenprofil?[leser.FieldCount])[i] = profil;
        }
        return profile;
    }

    /// <summary>Das Profil einer Spalte, falls sie eines hat.</summary>
    private static Spaltenprofil? Von(TdsSpalte? spalte)
    {
        if (spalte is null) return null;
        if (spalte.Art == TdsArt.NVarChar) return spalte.Benutzertyp == JsonBenutzertyp ? Json : null;
        if (spalte.Art == TdsArt.Bit) return spalte.Benutzertyp == BooleanBenutzertyp ? Boolean : null;
        if (spalte.Art != TdsArt.Udt || !spalte.WellavikTyp || spalte.UdtName is not { } name) return null;

        var typ = Typangabe.Lies(name);
        // Other Ksql types get no profile and are read by the reader as usual.
        return typ?.Art is Wertart.Intervall or Wertart.Dezimalgleitkomma or Wertart.Zeile or Wertart.Feld or Wertart.Multimenge
            ? new Spaltenprofil(typ)
            : null;
    }

    /// <summary>Der Text einer textbasierten Spalte unverändert.</summary>
    public string Text(TdsDataReader leser, int ordinal) => Typ is not null ? Encoding.UTF8.GetString(leser.Roh(ordinal)) : leser.GetString(ordinal);

    /// <summary>Der Skalarwert (ExecuteScalar): der der ersten Spalte je nach ihrem Typ.</summary>
    public static object Skalar(TdsDataReader leser)
    {
        var profile = Lies(leser);
        // A NULL in the first column bypasses the profile and comes from the reader unchanged.
        return profile?[0] is { } profil && !leser.IsDBNull(0) ? profil.Wert(leser, 0) : leser.GetValue(0);
    }

    /// <summary>Der Wert der Spalte: bei einem Ksql-Typ aus seinem Text gebunden, sonst der des Lesers.</summary>
    public object Wert(TdsDataReader leser, int ordinal)
    {
        var typ = Typ;
        // JSON and BOOLEAN profiles have no Typ, so their values come from the reader. Ksql types
        // are bound from the raw bytes decoded as UTF-8.
        return typ is not null ? Textform.Wert(Text(leser, ordinal), typ)! : leser.GetValue(ordinal);
    }
}
