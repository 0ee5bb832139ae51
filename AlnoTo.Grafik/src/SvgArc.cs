/*
 * Converts an SVG elliptical arc, given by endpoints, radii, rotation and two flags, into segments
 * appended to the caller's list. AppendTo finds the centre, start angle and swept angle, falling
 * back to a line for zero radii or non-finite results. TeileOeffnendenBogenBeiIn then emits cubic
 * curves of at most a quarter turn each.
 */
using System;
using System.Collections.Generic;

namespace AlnoTo.Grafik;

/// <summary>
/// Umwandlung einer SVG-Ellipsenbogenkurve in Bézierkurven.
/// </summary>
public static class SvgArc
{
	/// <summary>Höchster Winkel (ein Viertelkreis) je Bézierstück.</summary>
	private const double MaxWinkelJeStueck = Math.PI / 2;

	public static void AppendTo(double x1, double y1, double rxIn, double ryIn, double rotationDegrees,
		bool largeArc, bool sweep, double x2, double y2, List<SvgPathSegment> output)
	{
		// Identical endpoints add nothing.
		if (x1 == x2 && y1 == y2)
		{
			return;
		}
		double rx = Math.Abs(rxIn);
		double ry = Math.Abs(ryIn);
		if (rx == 0 || ry == 0)
		{
			output.Add(SvgPathSegment.Line(x2, y2));
			return;
		}
		double phi = rotationDegrees * Math.PI / 180.0;
		double cosPhi = Math.Cos(phi);
		double sinPhi = Math.Sin(phi);

		// Transformation in das Ellipsen-Lokalsystem, Vergrösserung zu kleiner Radien
		double x1p = (x1 - x2) / 2;
		double y1p = (y1 - y2) / 2;
		// This is half the chord, rotated by -phi into the ellipse axes.
		double x1t = cosPhi * x1p + sinPhi * y1p;
		double y1t = -sinPhi * x1p + cosPhi * y1p;
		double lambda = (x1t * x1t) / (rx * rx) + (y1t * y1t) / (ry * ry);
		// Radii too small to reach both endpoints are scaled up just enough. For example,
		// endpoints (0,0) and (4,0) with rx = ry = 1 give lambda = 4, so the radii become 2 and
		// the centre lands at (2,0).
		if (lambda > 1)
		{
			double faktor = Math.Sqrt(lambda);
			rx *= faktor;
			ry *= faktor;
		}

		// Berechnung des Mittelpunkts
		double rx2 = rx * rx;
		double ry2 = ry * ry;
		double quotient = rx2 * ry2 - rx2 * y1t * y1t - ry2 * x1t * x1t;
		double rest = rx2 * y1t * y1t + ry2 * x1t * x1t;
		// Rounding can push quotient slightly below zero after scaling, hence Math.Max. rest is
		// zero only for coinciding endpoints.
		double radikand = rest <= 0 ? 0 : Math.Sqrt(Math.Max(0, quotient / rest));
		// Equal flags place the centre on the other side of the chord.
		if (largeArc == sweep)
		{
			radikand = -radikand;
		}
		double cxp = radikand * rx * y1t / ry;
		double cyp = -radikand * ry * x1t / rx;

		double cx = cosPhi * cxp - sinPhi * cyp + (x1 + x2) / 2;
		double cy = sinPhi * cxp + cosPhi * cyp + (y1 + y2) / 2;
		double theta = ReinwinkelBestimmen(1, 0, (x1t - cxp) / rx, (y1t - cyp) / ry);
		double dtheta = ReinwinkelBestimmen((x1t - cxp) / rx, (y1t - cyp) / ry, (-x1t - cxp) / rx, (-y1t - cyp) / ry);
		// Adds or removes a full turn so that dtheta is negative without sweep and positive with
		// it.
		if (!sweep && dtheta > 0)
		{
			dtheta -= 2 * Math.PI;
		}
		else if (sweep && dtheta < 0)
		{
			dtheta += 2 * Math.PI;
		}

		if (!double.IsFinite(cx) || !double.IsFinite(cy) || !double.IsFinite(theta) || !double.IsFinite(dtheta))
		{
			output.Add(SvgPathSegment.Line(x2, y2));
			return;
		}
		TeileOeffnendenBogenBeiIn(cx, cy, rx, ry, cosPhi, sinPhi, theta, dtheta, x2, y2, output);
	}

	/// <summary>
	/// Zerlegung des Bogens in Bézierstücke von höchstens einem Viertelkreis; das letzte Stück endet genau im Zielpunkt.
	/// </summary>
	private static void TeileOeffnendenBogenBeiIn(double cx, double cy, double rx, double ry,
		double cosPhi, double sinPhi, double theta, double dtheta,
		double x2, double y2, List<SvgPathSegment> output)
	{
		// No piece exceeds a quarter turn. For example, dtheta = π gives 2 pieces of π/2 and a
		// factor of 4/3·tan(π/8) ≈ 0.552.
		int segmentAnzahl = Math.Max(1, (int)Math.Ceiling(Math.Abs(dtheta) / MaxWinkelJeStueck));
		double winkelSchritt = dtheta / segmentAnzahl;
		// Steuerungspunktfaktor je Bézierstück
		double steuerFaktor = (4.0 / 3.0) * Math.Tan(winkelSchritt / 4);
		for (int i = 0; i < segmentAnzahl; i++)
		{
			double anfangswinkel = theta + i * winkelSchritt;
			double endwinkel = anfangswinkel + winkelSchritt;
			double cosA1 = Math.Cos(anfangswinkel);
			double sinA1 = Math.Sin(anfangswinkel);
			double cosA2 = Math.Cos(endwinkel);
			double sinA2 = Math.Sin(endwinkel);
			(double x1, double y1) = Elliptisch(cx, cy, rx, ry, cosPhi, sinPhi, cosA1, sinA1);
			(double x2p, double y2p) = Elliptisch(cx, cy, rx, ry, cosPhi, sinPhi, cosA2, sinA2);
			(double dx1, double dy1) = AbleitungBeiWinkel(rx, ry, cosPhi, sinPhi, -sinA1, cosA1);
			(double dx2, double dy2) = AbleitungBeiWinkel(rx, ry, cosPhi, sinPhi, -sinA2, cosA2);
			// The last piece ends exactly on (x2, y2), so rounding in cos and sin leaves no gap.
			bool letztesSegment = i == segmentAnzahl - 1;
			// Control points lie along the end tangents. A negative step makes the factor
			// negative, which matches the reversed direction.
			output.Add(SvgPathSegment.Curve(
				x1 + steuerFaktor * dx1, y1 + steuerFaktor * dy1,
				x2p - steuerFaktor * dx2, y2p - steuerFaktor * dy2,
				letztesSegment ? x2 : x2p, letztesSegment ? y2 : y2p));
		}
	}

	/// <summary>Der Punkt der gedrehten Ellipse zum Winkel.</summary>
	private static (double X, double Y) Elliptisch(double cx, double cy, double rx, double ry,
		double cosPhi, double sinPhi, double cosWinkel, double sinWinkel)
	{
		return (cx + cosPhi * rx * cosWinkel - sinPhi * ry * sinWinkel,
			cy + sinPhi * rx * cosWinkel + cosPhi * ry * sinWinkel);
	}

	/// <summary>
	/// Die Tangentenrichtung der gedrehten Ellipse zum Winkel; entspricht <see cref="Elliptisch"/>
	/// ohne Verschiebung um den Mittelpunkt.
	/// </summary>
	private static (double X, double Y) AbleitungBeiWinkel(double rx, double ry, double cosPhi, double sinPhi, double X, double Y)
	{
		// Called with (-sin, cos), this is the derivative of Elliptisch with respect to the angle.
		return (cosPhi * rx * X - sinPhi * ry * Y, sinPhi * rx * X + cosPhi * ry * Y);
	}

	/// <summary>Vorzeichenbehafteter Winkel zwischen zwei Richtungsvektoren in Bogenmaß.</summary>
	private static double ReinwinkelBestimmen(double X1, double Y1, double X2, double Y2)
	{
		double skalarprodukt = X1 * X2 + Y1 * Y2;
		double produktBetraege = Math.Sqrt((X1 * X1 + Y1 * Y1) * (X2 * X2 + Y2 * Y2));
		if (produktBetraege == 0)
		{
			return 0;
		}
		double cosWinkel = skalarprodukt / produktBetraege;
		// The clamp keeps rounding from pushing the cosine outside -1..1, where Acos gives NaN.
		// The sign of the cross product gives the direction.
		double winkel = Math.Acos(Math.Clamp(cosWinkel, -1, 1));
		return X1 * Y2 - Y1 * X2 < 0 ? -winkel : winkel;
	}
}
