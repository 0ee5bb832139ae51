/*
 * Holds one contact card as an immutable set of init-only properties, filled by the parser and
 * read by the writer. Only Uid is required; text properties default to the empty table string and
 * the lists to empty arrays. Equality compares every property, with lists and the photo compared
 * by content. Clone copies each property through a private constructor, so lists and the photo
 * array are shared with the source.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Localization;

namespace AlnoTo.Office.Mail;

public sealed class Visitenkarte : System.IEquatable<Visitenkarte>
{
    private System.Type n_ => typeof(Visitenkarte);

    /// <summary>
    /// Required on object creation; the copy constructor meets this via SetsRequiredMembers.
    /// </summary>
    public required string Uid { get; init; }

    public string Name { get; init; } = StringTable.GetString59();

    public string Vorname { get; init; } = StringTable.GetString59();

    public string Nachname { get; init; } = StringTable.GetString59();

    public string Firma { get; init; } = StringTable.GetString59();

    public string Abteilung { get; init; } = StringTable.GetString59();

    public string Position { get; init; } = StringTable.GetString59();

    public IReadOnlyList<string> Mails { get; init; } = System.Array.Empty<string>();

    /// <summary>
    /// Each entry pairs a label with a number, in the order they were read.
    /// </summary>
    public IReadOnlyList<(string Bezeichnung, string Nummer)> Telefone { get; init; } = System.Array.Empty<(string, string)>();

    public string Geschaeftsadresse { get; init; } = StringTable.GetString59();

    public string Privatadresse { get; init; } = StringTable.GetString59();

    public string Webseite { get; init; } = StringTable.GetString59();

    public string Notizen { get; init; } = StringTable.GetString59();

    public byte[]? Bild { get; init; }

    public System.DateOnly? Geburtstag { get; init; }

    /// <summary>
    /// Lists are compared element by element in order. A null photo differs from an empty array
    /// because null-ness is checked before the byte contents.
    /// </summary>
    public bool Equals(Visitenkarte? other)
    {
        return other is not null
            && Uid == other.Uid
            && Name == other.Name
            && Vorname == other.Vorname
            && Nachname == other.Nachname
            && Firma == other.Firma
            && Abteilung == other.Abteilung
            && Position == other.Position
            && Mails.SequenceEqual(other.Mails)
            && Telefone.SequenceEqual(other.Telefone)
            && Geschaeftsadresse == other.Geschaeftsadresse
            && Privatadresse == other.Privatadresse
            && Webseite == other.Webseite
            && Notizen == other.Notizen
            && Geburtstag == other.Geburtstag
            && (Bild is null) == (other.Bild is null)
            && (Bild ?? System.Array.Empty<byte>()).AsSpan().SequenceEqual(other.Bild ?? System.Array.Empty<byte>());
    }

    /// <summary>
    /// Hashes only Uid, Name and Firma, all compared in Equals, so equal cards always get equal
    /// hashes.
    /// </summary>
    public override int GetHashCode() => System.HashCode.Combine(Uid, Name, Firma);

    public override string ToString()
    {
        var sb = new System.Text.StringBuilder();
        sb.Append(StringTable.GetString299());
        sb.Append(StringTable.GetString7());
        // The helper always returns true, so a space is always added before the closing brace.
        if (InitializePrintMembers(sb))
        {
            sb.Append(' ');
        }

        sb.Append('}');
        return sb.ToString();
    }

    private bool InitializePrintMembers(System.Text.StringBuilder builder)
    {
        // Throws InsufficientExecutionStackException when little stack is left, instead of
        // overflowing during printing.
        System.Runtime.CompilerServices.RuntimeHelpers.EnsureSufficientExecutionStack();
        builder.Append(StringTable.GetString49()).Append(Uid);
        builder.Append(StringTable.GetString196()).Append(Name);
        builder.Append(StringTable.GetString300()).Append(Vorname);
        builder.Append(StringTable.GetString301()).Append(Nachname);
        builder.Append(StringTable.GetString302()).Append(Firma);
        builder.Append(StringTable.GetString303()).Append(Abteilung);
        builder.Append(StringTable.GetString304()).Append(Position);
        builder.Append(StringTable.GetString305()).Append(Mails);
        builder.Append(StringTable.GetString306()).Append(Telefone);
        builder.Append(StringTable.GetString307()).Append(Geschaeftsadresse);
        builder.Append(StringTable.GetString308()).Append(Privatadresse);
        builder.Append(StringTable.GetString309()).Append(Webseite);
        builder.Append(StringTable.GetString310()).Append(Notizen);
        builder.Append(StringTable.GetString311()).Append(Bild);
        builder.Append(StringTable.GetString312()).Append(Geburtstag);
        return true;
    }

    public static bool operator !=(Visitenkarte? left, Visitenkarte? right) => !(left == right);

    /// <summary>
    /// Two nulls are equal. A null left side with a non-null right gives null from the conditional
    /// call, which counts as not equal.
    /// </summary>
    public static bool operator ==(Visitenkarte? left, Visitenkarte? right) => ReferenceEquals(left, right) || left?.Equals(right) is true;

    public override bool Equals(object? obj) => Equals(obj as Visitenkarte);

    /// <summary>
    /// The copy is shallow: Mails, Telefone and Bild keep the same references as the source.
    /// </summary>
    public Visitenkarte Clone() => new(this);

    [System.Diagnostics.CodeAnalysis.SetsRequiredMembers]
    private Visitenkarte(Visitenkarte original)
    {
        Uid = original.Uid;
        this.Name = original.Name;
        Vorname = original.Vorname;
        this.Nachname = original.Nachname;
        Firma = original.Firma;
        Abteilung = original.Abteilung;
        Position = original.Position;
        Mails = original.Mails;
        Telefone = original.Telefone;
        Geschaeftsadresse = original.Geschaeftsadresse;
        Privatadresse = original.Privatadresse;
        Webseite = original.Webseite;
        Notizen = original.Notizen;
        Bild = original.Bild;
        Geburtstag = original.Geburtstag;
    }

    /// <summary>
    /// A public parameterless constructor for object initialisers, which must still set Uid.
    /// </summary>
    public Visitenkarte()
    {
    }
}
