using AlnoTo.Layout;

namespace AlnoTo.Rechnung.QrBill;
/// <summary>
/// A blank field (field outline) on the draw area of a Swiss QR-bill, given by its position and size.
/// </summary>
/// <param name="X">The X coordinate of the field.</param>
/// <param name="Y">The Y coordinate of the field.</param>
/// <param name="Width">The width of the field.</param>
/// <param name="Height">The height of the field.</param>
public readonly record struct SwissQrBillBlankField(double X, double Y, double Width, double Height);
