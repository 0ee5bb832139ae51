using System;
using System.Collections.Generic;
using AlnoTo.Imaging.Farbe;

namespace AlnoTo.Layout.Pdf.Prepress;

/// <summary>
/// Ein im CIELAB-Farbraum beschriebener Farbwert.
/// </summary>
/// <param name="L">Die Helligkeit; sie liegt zwischen 0 und 100.</param>
/// <param name="A">Der Grün-Rot-Anteil.</param>
/// <param name="B">Der Blau-Gelb-Anteil.</param>
/// <exception cref="ArgumentException">Mindestens einer der Werte ist keine endliche Zahl.</exception>
public readonly record struct LabColor(double L, double A, double B)
{
    /// <summary>
    /// The property initializers reuse the positional parameters, so construction through the
    /// primary constructor rejects NaN and infinities before a value is stored.
    /// </summary>
    public double L { get; } = double.IsFinite(L) ? L : throw new ArgumentException("L* muss endlich sein.", nameof(L));

    public double A { get; } = double.IsFinite(A) ? A : throw new ArgumentException("a* muss endlich sein.", nameof(A));

    public double B { get; } = double.IsFinite(B) ? B : throw new ArgumentException("b* muss endlich sein.", nameof(B));
}

/// <summary>
/// Ein einzelnes Farbfeld eines Messstreifens: die aufgetragenen
/// Flächendeckungen als CMYK-Werte, eine lesbare Beschriftung und – falls bekannt – der
/// <c>L* a* b*</c>-Referenzwert. Ist
/// <paramref name="referenceLab"/> nicht gesetzt, wird das Feld beim späteren Vergleich
/// übersprungen, statt einen geratenen oder sinnlos aus dem
/// RGB-Raum abgeleiteten Wert anzunehmen.
/// </summary>
/// <param name="cyan">Der Cyan-Anteil; er liegt zwischen 0 und 1.</param>
/// <param name="magenta">Der Magenta-Anteil; er liegt zwischen 0 und 1.</param>
/// <param name="yellow">Der Gelb-Anteil; er liegt zwischen 0 und 1.</param>
/// <param name="black">Der Schwarz-Anteil; er liegt zwischen 0 und 1.</param>
/// <param name="label">Die sichtbare Beschriftung des Feldes im Streifen.</param>
/// <param name="referenceLab">Der Referenzwert oder <c>null</c>.</param>
/// <exception cref="ArgumentOutOfRangeException">Ein Farbwert liegt außerhalb von 0 bis 1.</exception>
public sealed class MeasurementPatch
{
    public MeasurementPatch(double cyan, double magenta, double yellow, double black, string? label = null, LabColor? referenceLab = null)
    {
        Cyan = Check(cyan, nameof(cyan));
        Magenta = Check(magenta, nameof(magenta));
        Yellow = Check(yellow, nameof(yellow));
        Black = Check(black, nameof(black));
        Label = label;
        ReferenceLab = referenceLab;
    }

    public double Cyan { get; }

    public double Magenta { get; }

    public double Yellow { get; }

    public double Black { get; }

    public string? Label { get; }

    public LabColor? ReferenceLab { get; }

    private static double Check(double value, string name)
    {
        // The IsFinite test is needed because NaN fails both range comparisons and would otherwise
        // be accepted.
        if (!double.IsFinite(value) || value < 0 || value > 1)
        {
            throw new ArgumentOutOfRangeException(name, value, "Ein CMYK-Wert muss endlich sein und zwischen 0 und 1 liegen.");
        }

        return value;
    }
}

/// <summary>
/// Ein im Streifen platziertes Feld mit seiner absoluten Lage und der Flächendeckung.
/// </summary>
public sealed record PlacedPatch(double XMm, double YMm, double WidthMm, double HeightMm, MeasurementPatch Patch);

/// <summary>
/// Die Ausgabe der <see cref="MeasurementStrip.Compose"/>-Methode: die platzierten Felder
/// in ihrer Reihenfolge sowie die Gesamtabmessungen des Streifens.
/// </summary>
/// <param name="Patches">Die platzierten Felder in ihrer Reihenfolge.</param>
/// <param name="WidthMm">Die Gesamtbreite des Streifens in Millimetern.</param>
/// <param name="HeightMm">Die Gesamthöhe des Streifens in Millimetern.</param>
public sealed record MeasurementStripLayout(IReadOnlyList<PlacedPatch> Patches, double WidthMm, double HeightMm);

/// <summary>
/// Ein linearer Prozessfarbstreifen: die Basis der Farbmessung.
/// Ein Messgerät erfasst je Feld ein
/// <c>L*a*b*</c>-Messtripel. Dieses Messtripel wird gegen die im
/// Streifen hinterlegte Referenz verglichen.
/// </summary>
/// <exception cref="ArgumentNullException"><paramref name="patches"/> ist <c>null</c>.</exception>
/// <exception cref="ArgumentException"><paramref name="patches"/> ist leer.</exception>
public sealed class MeasurementStrip
{
    public MeasurementStrip(IReadOnlyList<MeasurementPatch> patches)
    {
        ArgumentNullException.ThrowIfNull(patches);

        if (patches.Count == 0)
        {
            throw new ArgumentException("Ein Messstreifen braucht mindestens ein Feld.", nameof(patches));
        }

        // The patches are copied into a new array, so later changes to the caller's list do not
        // alter the strip. A null entry is rejected here rather than during layout.
        var copy = new MeasurementPatch[patches.Count];

        for (var i = 0; i < patches.Count; i++)
        {
            copy[i] = patches[i] ?? throw new ArgumentNullException(nameof(patches), "Ein Feld ist null.");
        }

        Patches = copy;
    }

    /// <summary>
    /// Die Breite eines einzelnen Farbfeldes in Millimetern (Vorgabe: 5 mm).
    /// </summary>
    public double PatchWidthMm { get; init; } = 5;

    /// <summary>
    /// Die Höhe eines einzelnen Farbfeldes in Millimetern (Vorgabe: 5 mm).
    /// </summary>
    public double PatchHeightMm { get; init; } = 5;

    /// <summary>
    /// Der Abstand zwischen den Farbfeldern in Millimetern.
    /// </summary>
    public double GapMm { get; init; }

    /// <summary>
    /// Die Anzahl der Spalten, in denen die Felder umbrochen werden. Ist die Anzahl nicht
    /// positiv, steht alles in einer Zeile; die Felder sind stets von links nach rechts
    /// unten wachsend durchnummeriert.
    /// </summary>
    public int Columns { get; init; }

    /// <summary>
    /// Die Schriftgröße der Feldbeschriftungen in Punkt (Vorgabe: 4pt).
    /// </summary>
    public double LabelFontSizePoints { get; init; } = 4;

    /// <summary>
    /// Ob die Beschriftungen unter den Feldern geschrieben werden sollen.
    /// </summary>
    public bool ShowLabels { get; init; }

    /// <summary>
    /// Die Herkunft der Farbfelder.
    /// </summary>
    public string Source { get; init; } = string.Empty;

    /// <summary>Die Messfelder, aus denen der Streifen angelegt wird.</summary>
    public IReadOnlyList<MeasurementPatch> Patches { get; }

    /// <summary>
    /// Kennzeichnet, ob der Messstreifen ein Geräterecht braucht.
    /// </summary>
    public bool RequiresLicense { get; init; }

    /// <summary>
    /// Die Kennung des Geräterechts, über das der Messstreifen angelegt werden durfte,
    /// sofern er eines braucht.
    /// </summary>
    public string? LicenseId { get; init; }

    /// <summary>
    /// Der Hinweistext über den Lizenzinhalt des Messstreifens.
    /// </summary>
    public string? LicenseNotice { get; init; }

    /// <summary>
    /// Legt die Felder zeilenweise und mit überall konstantem Raster
    /// <c>PatchWidthMm</c> x <c>PatchHeightMm</c> an.
    /// <paramref name="originXmm"/> und <paramref name="originYmm"/> geben den Ursprung der
    /// Streifenbox an; vom linken oberen Eckpunkt aus werden die Felder angelegt.
    /// </summary>
    /// <exception cref="ArgumentException">Der Ursprung ist nicht endlich.</exception>
    public MeasurementStripLayout Compose(double originXmm, double originYmm)
    {
        if (!double.IsFinite(originXmm) || !double.IsFinite(originYmm))
        {
            throw new ArgumentException("Der Streifen-Ursprung muss endlich sein.");
        }

        // The constructor guarantees at least one patch, so columnsInUse is never zero and the
        // divisions below cannot divide by zero. A Columns value of zero or less puts every patch
        // in a single row.
        var columnsInUse = Columns > 0 ? Columns : Patches.Count;
        // This is ceiling division. For example, 22 patches in 8 columns give (22 + 7) / 8 = 3
        // rows.
        var rowsInUse = (Patches.Count + columnsInUse - 1) / columnsInUse;
        var placed = new List<PlacedPatch>(Patches.Count);
        var maxColumn = 0;

        for (var index = 0; index < Patches.Count; index++)
        {
            var column = index % columnsInUse;
            var row = index / columnsInUse;
            // maxColumn ends as the number of occupied columns. It is smaller than columnsInUse
            // only when there are fewer patches than Columns.
            maxColumn = Math.Max(maxColumn, column + 1);

            var left = originXmm + (column * (PatchWidthMm + GapMm));
            // Each row adds one pitch of height plus gap to the origin Y, so later rows get larger
            // Y values.
            var bottom = originYmm + (row * (PatchHeightMm + GapMm));

            placed.Add(new PlacedPatch(left, bottom, PatchWidthMm, PatchHeightMm, Patches[index]));
        }

        // The trailing gap is removed, so the width covers the occupied columns only. For example,
        // 3 columns of 5 mm with a 1 mm gap give 3 * 6 - 1 = 17 mm. There is always at least one
        // patch, so maxColumn is at least 1 and the subtraction always applies.
        var width = (maxColumn * (PatchWidthMm + GapMm)) - (maxColumn > 0 ? GapMm : 0);
        // The height is worked out the same way as the width. For example, 3 rows of 5 mm with a 1
        // mm gap give 17 mm.
        var height = (rowsInUse * (PatchHeightMm + GapMm)) - (rowsInUse > 0 ? GapMm : 0);

        return new MeasurementStripLayout(placed, width, height);
    }

    /// <summary>
    /// Legt einen Prozesskontrollstreifen an: Papierweiß, die Tonwertstufen 100, 75, 50 und
    /// 25 % je Prozessfarbe, die Übereinanderdrucke und ein Graufeld.
    /// </summary>
    public static MeasurementStrip ProcessControlWedge()
    {
        // The wedge holds 22 patches: paper white, four tone steps for each of the four inks,
        // three two-colour overprints, the three-colour overprint and grey.
        var patches = new List<MeasurementPatch>
        {
            new MeasurementPatch(0, 0, 0, 0, "Papier"),
        };

        foreach (var (channel, letter) in new[]
        {
            (0, "C"),
            (1, "M"),
            (2, "Y"),
            (3, "K"),
        })
        {
            foreach (var u in new[] { 1.0, 0.75, 0.5, 0.25 })
            {
                var c = new[] { 0.0, 0.0, 0.0, 0.0 };
                c[channel] = u;
                // The label joins the ink letter with the rounded percentage; for example, M and
                // 0.75 give "M75".
                patches.Add(new MeasurementPatch(c[0], c[1], c[2], c[3], $"{letter}{u * 100:0}"));
            }
        }

        patches.Add(new MeasurementPatch(1, 1, 0, 0, "CM"));
        patches.Add(new MeasurementPatch(1, 0, 1, 0, "CY"));
        patches.Add(new MeasurementPatch(0, 1, 1, 0, "MY"));
        patches.Add(new MeasurementPatch(1, 1, 1, 0, "CMY"));
        patches.Add(new MeasurementPatch(0.5, 0.4, 0.4, 0, "Grau"));

        // None of these patches carries a reference Lab value, so a comparison skips all of them.
        return new MeasurementStrip(patches) { Source = "ProcessControlWedge" };
    }
}
