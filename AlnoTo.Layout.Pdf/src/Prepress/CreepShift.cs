/*
 * Records how far a sheet, counted from the outside, shifts toward the spine.
 */
namespace AlnoTo.Layout.Pdf.Prepress
{
    public sealed record CreepShift(int SheetFromOutside, double ShiftTowardSpineMm);
}
