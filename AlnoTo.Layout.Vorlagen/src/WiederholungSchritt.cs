/*
 * Describes a list step that outputs one element per record of a data table. The constructor
 * enforces the required parts: a path, an element name and at least one column. Spacing, overflow
 * rules, filter, sorting, grouping, page value, totals and report head and foot are optional init
 * properties with defaults, so a step built without them still has a complete configuration.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using AlnoTo.Layout;

namespace AlnoTo.Layout.Vorlagen;

/// <summary>
/// Listen-Schritt: gibt je Datensatz der Datentabelle unter <see cref="Pfad"/>
/// das Element <see cref="Element"/> aus.
/// </summary>
public sealed record WiederholungSchritt : AblaufSchritt
{
    /// <summary>
    /// The rules apply in list order: first the next frame, then a follow-on page. Each new
    /// instance gets its own list.
    /// </summary>
    private readonly IReadOnlyList<UeberlaufRegel> ueberlauf =
        [UeberlaufRegel.NaechsterRahmen, UeberlaufRegel.Folgeseite()];

    /// <summary>
    /// Defaults to an empty list rather than null.
    /// </summary>
    private readonly IReadOnlyList<Summe> summen = [];

    /// <param name="pfad">Datentabelle, aus der die Datensätze kommen.</param>
    /// <param name="element">Name des Elements, das je Datensatz ausgegeben wird.</param>
    /// <param name="spalten">Spalten der Wiederholung; mindestens eine.</param>
    public WiederholungSchritt(DatenPfad pfad, string element, IReadOnlyList<Spalte> spalten)
    {
        // Checks run in parameter order, so with several bad arguments the exception names pfad
        // first. The column list is kept as passed, not copied.
        Pfad = pfad ?? throw new ArgumentNullException(nameof(pfad));
        Element = element ?? throw new ArgumentNullException(nameof(element));
        ArgumentNullException.ThrowIfNull(spalten);
        // Null was rejected on the line above, so only an empty list reaches this check.
        if (spalten.Count == 0)
        {
            throw new ArgumentException("Die Wiederholung verlangt mindestens eine Spalte.",
                nameof(spalten));
        }
        Spalten = spalten;
    }

    /// <summary>
    /// Datentabelle, aus der die Zeilen kommen.
    /// </summary>
    public DatenPfad Pfad { get; }

    /// <summary>
    /// Name des je Datensatz auszugebenden Elements.
    /// </summary>
    public string Element { get; }

    /// <summary>
    /// Spalten der Wiederholung.
    /// </summary>
    public IReadOnlyList<Spalte> Spalten { get; }

    /// <summary>
    /// Abstand zwischen den Zeilen.
    /// </summary>
    public double Abstand { get; init; }

    /// <summary>
    /// Regeln für den Fall, dass eine Zeile nicht mehr passt;
    /// standardmäßig der nächste Rahmen, dann die Folgeseite.
    /// </summary>
    public IReadOnlyList<UeberlaufRegel> Ueberlauf
    {
        get => ueberlauf;
        // Replaces the default rules completely; the new value is stored without checks.
        init => ueberlauf = value;
    }

    /// <summary>
    /// Optionaler Filter der Datensätze.
    /// </summary>
    public Filter? Filter { get; init; }

    /// <summary>
    /// Optionale Sortierung der Datensätze.
    /// </summary>
    public Sortierung? Sortierung { get; init; }

    /// <summary>
    /// Optionale Gruppierung der Datensätze.
    /// </summary>
    public GruppierungsAngabe? Gruppierung { get; init; }

    /// <summary>
    /// Optionaler Seitenwert.
    /// </summary>
    public Seitenwert? Seitenwert { get; init; }

    /// <summary>
    /// Summen der Datensätze.
    /// </summary>
    public IReadOnlyList<Summe> Summen
    {
        get => summen;
        init => summen = value;
    }

    /// <summary>
    /// Optionaler Kopf des Berichts.
    /// </summary>
    public string? Berichtskopf { get; init; }

    /// <summary>
    /// Optionaler Fuß des Berichts.
    /// </summary>
    public string? Berichtsfuss { get; init; }
}
