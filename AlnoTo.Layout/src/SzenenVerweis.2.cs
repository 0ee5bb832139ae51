/*
 * A rectangle given by position and size, paired with an address string.
 */
namespace AlnoTo.Layout;

public sealed record SzenenVerweis(double X, double Y,
                                    double Breite, double Hoehe,
                                    string Adresse);
