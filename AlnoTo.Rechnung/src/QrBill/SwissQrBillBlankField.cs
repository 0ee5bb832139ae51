/*
 * Position and size of a blank entry box, in millimetres.
 */
namespace AlnoTo.Rechnung.QrBill;

public readonly record struct SwissQrBillBlankField(double X, double Y, double Width, double Height);
