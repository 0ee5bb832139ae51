/*
 * Record of a rectangle given by X, Y, Breite and Hoehe, with a string Adresse.
 */
namespace AlnoTo.Layout;

public sealed record SzenenVerweis(
	double X,
	double Y,
	double Breite,
	double Hoehe,
	string Adresse
);
