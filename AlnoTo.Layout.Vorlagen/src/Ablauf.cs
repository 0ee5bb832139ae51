using System;
using System.Collections.Generic;

namespace AlnoTo.Layout.Vorlagen;

public sealed record FeldSchritt(string Text, double X, double Y, double Breite, double Hoehe) : AblaufSchritt
{
    public TextStyle Stil { get; init; }
}

/// <summary>
/// Das Gefüge einer <see cref="WiederholungSchritt"/>-Verzeichung: für
/// jeden Datensatz unter <see cref="Pfad"/> ist der <see cref="Element"/>-Abschnitt
/// mit den <see cref="Spalten"/> anzulegen.
/// </summary>
public sealed record WiederholungSchritt : AblaufSchritt
{
    public WiederholungSchritt(DatenPfad pfad, string element, IReadOnlyList<Spalte> spalten)
    {
        Pfad = pfad ?? throw new ArgumentNullException(nameof(pfad));
        Element = element ?? throw new ArgumentNullException(nameof(element));
        ArgumentNullException.ThrowIfNull(spalten);
        // An empty column list is rejected, so every repetition has at least one column per
        // record. Null arguments fail before this check.
        if (spalten.Count == 0) throw new ArgumentException("Eine Wiederholung braucht mindestens eine Spalte.", nameof(spalten));
        Spalten = spalten;
    }

    /// <summary>
    /// Left unset, the spacing is zero.
    /// </summary>
    public double Abstand { get; init; }

    /// <summary>Was ein zu langer Datensatz tut.</summary>
    public IReadOnlyList<UeberlaufRegel> Ueberlauf { get; init; } = [ UeberlaufRegel.NaechsterRahmen, UeberlaufRegel.Folgeseite(null) ];

    public DatenPfad Pfad { get; }

    public string Element { get; }

    /// <summary>
    /// The list is stored as passed, not copied, so later changes by the caller show through.
    /// Record equality compares it by reference, so equal columns in two different lists make two
    /// unequal steps.
    /// </summary>
    public IReadOnlyList<Spalte> Spalten { get; }

    /// <summary>Welche Datensätze der Verzeichung gelten.</summary>
    public Filter? Filter { get; init; }

    /// <summary>In welcher Reihenfolge die Datensätze gebraucht werden.</summary>
    public Sortierung? Sortierung { get; init; }

    /// <summary>Gruppenwechsel mit Kopf und Fuß.</summary>
    public GruppierungsAngabe? Gruppierung { get; init; }

    public Seitenwert? Seitenwert { get; init; }

    /// <summary>
    /// Defaults to an empty list, so reports without totals need no null check unless an
    /// initializer sets null.
    /// </summary>
    public IReadOnlyList<Summe> Summen { get; init; } = [ ];

    public string? Berichtskopf { get; init; }

    public string? Berichtsfuss { get; init; }
}

public sealed record SeitenzahlSchritt(string Text, double X, double Y, double Breite, double Hoehe) : AblaufSchritt
{
    public TextStyle Stil { get; init; }
}

/// <summary>
/// Welche Felder des Datensatzes den Wechsel tragen und was an ihm
/// gesagt wird: vor dem Gruppenblock der Kopf, nach ihm der Fuß.
/// </summary>
public sealed record GruppierungsAngabe(
    DatenPfad Schluessel,
    string? Kopf = null,
    string? Fuss = null,
    bool KopfWiederholen = true);

/// <summary>
/// Welche Schritte stattfinden, je nachdem, ob der Wert unter
/// <see cref="Pfad"/> gleich <see cref="Gleich"/> ist.
/// </summary>
public sealed record BedingungSchritt(
    DatenPfad Pfad, string Gleich, IReadOnlyList<AblaufSchritt> Dann, IReadOnlyList<AblaufSchritt>? Sonst = null) : AblaufSchritt;
