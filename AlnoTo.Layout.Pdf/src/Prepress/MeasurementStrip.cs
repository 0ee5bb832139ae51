/*
 * Holds an ordered set of measurement patches and lays them out as a grid in millimetres. The
 * constructor copies the given list into its own array, so later changes to the caller's list do
 * not affect the strip, and it rejects a null list, an empty list and null entries. Compose places
 * the patches row by row from an origin and measures the area they occupy. ProcessControlWedge
 * builds a fixed preset of paper white, four tone steps for each process colour, and overprint
 * patches.
 */
namespace AlnoTo.Layout.Pdf.Prepress;

public sealed class MeasurementStrip
{
    private readonly IReadOnlyList<MeasurementPatch> patches;

    public MeasurementStrip(IReadOnlyList<MeasurementPatch> patches)
    {
        ArgumentNullException.ThrowIfNull(patches);
        if (patches.Count == 0)
        {
            throw new ArgumentException("Ein Messstreifen benötigt mindestens ein Feld", nameof(patches));
        }

        var copy = new MeasurementPatch[patches.Count];
        for (var index = 0; index < patches.Count; index++)
        {
            copy[index] = patches[index] ?? throw new ArgumentNullException(nameof(patches), "Ein Messstreifenfeld darf nicht null sein");
        }
        this.patches = copy;
    }

    public IReadOnlyList<MeasurementPatch> Patches => patches;
    public double PatchWidthMm { get; init; } = 5d;
    public double PatchHeightMm { get; init; } = 5d;
    public double GapMm { get; init; }
    public int Columns { get; init; }
    public bool ShowLabels { get; init; }
    public double LabelFontSizePoints { get; init; } = 4d;
    public string Source { get; init; } = string.Empty;
    public bool RequiresLicense { get; init; }
    public string? LicenseId { get; init; }
    public string? LicenseNotice { get; init; }

    public MeasurementStripLayout Compose(double originXmm, double originYmm)
    {
        if (!double.IsFinite(originXmm) || !double.IsFinite(originYmm))
        {
            throw new ArgumentException("Der Ursprung des Messstreifens muss endliche Millimeterwerte besitzen");
        }

        // A Columns value of zero or less puts every patch in a single row.
        var columns = Columns > 0 ? Columns : Patches.Count;
        // Ceiling division, so 7 patches in 3 columns gives (7 + 2) / 3 = 3 rows.
        var rows = (Patches.Count + columns - 1) / columns;
        var placed = new List<PlacedPatch>(Patches.Count);
        var maxUsedColumns = 0;

        for (var index = 0; index < Patches.Count; index++)
        {
            var column = index % columns;
            var row = index / columns;
            // Tracks the widest row actually filled, so a short single row is measured by its own
            // width: 2 patches with Columns set to 5 count as 2 columns.
            maxUsedColumns = Math.Max(maxUsedColumns, column + 1);
            var x = originXmm + column * (PatchWidthMm + GapMm);
            var y = originYmm + row * (PatchHeightMm + GapMm);
            placed.Add(new PlacedPatch(x, y, PatchWidthMm, PatchHeightMm, Patches[index]));
        }

        // Gaps lie only between patches, so one trailing gap is removed: 3 columns of 5 mm with 1
        // mm gaps span 3 * 6 - 1 = 17 mm.
        var width = (maxUsedColumns * (PatchWidthMm + GapMm)) - (maxUsedColumns > 0 ? GapMm : 0d);
        var height = (rows * (PatchHeightMm + GapMm)) - (rows > 0 ? GapMm : 0d);
        return new MeasurementStripLayout(placed, width, height);
    }

    public static MeasurementStrip ProcessControlWedge()
    {
        var patches = new List<MeasurementPatch>
        {
            new(0d, 0d, 0d, 0d, "Papierweiss")
        };

        // Each process colour gets tones of 100, 75, 50 and 25 percent on its own channel, with
        // the other channels at zero; the label prints tone * 100 with no decimals, for example
        // "Cyan 75%".
        foreach (var (channel, name) in new[]
        {
            (0, "Cyan"), (1, "Magenta"), (2, "Gelb"), (3, "Schwarz")
        })
        {
            foreach (var tone in new[] { 1d, 0.75d, 0.5d, 0.25d })
            {
                var values = new double[4];
                values[channel] = tone;
                patches.Add(new MeasurementPatch(values[0], values[1], values[2], values[3], $"{name} {tone * 100d:0}%"));
            }
        }

        patches.Add(new MeasurementPatch(1d, 1d, 0d, 0d, "Blau (C+M)"));
        patches.Add(new MeasurementPatch(1d, 0d, 1d, 0d, "Gruen (C+Y)"));
        patches.Add(new MeasurementPatch(0d, 1d, 1d, 0d, "Rot (M+Y)"));
        patches.Add(new MeasurementPatch(1d, 1d, 1d, 0d, "Dreifarbschwarz"));
        patches.Add(new MeasurementPatch(0.5d, 0.4d, 0.4d, 0d, "Graubalance"));

        return new MeasurementStrip(patches)
        {
            Source = "ECI CMYK Process Control Wedge 2.0"
        };
    }
}
