using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace AlnoTo.Fonts;

/// <summary>
/// Textuelle Type-2-Charstring-Darstellung. Es sind dieselben Operatoren
/// wie in einem binaeren Charstring, nur als Klartext lesbar. Ein Glyph ist
/// eine kurze Folge von Operanden und Operatoren:
/// <list type="bullet">
///   <item>Start: <c>dx dy rmoveto</c>.</item>
///   <item>Gerade Strecke: <c>dx dy rlineto</c>.</item>
///   <item>Kubische Kurve:
///         <c>dx1 dy1 dx2 dy2 dx3 dy3 rrcurveto</c>,
///         relativ zum letzten Endpunkt.</item>
///   <item>Ende: <c>endchar</c>.</item>
/// </list>
/// Teilpfade werden durch <c>rmoveto</c> getrennt. Zwischen den Zeichen
/// stehen Leerzeichen.
/// </summary>
public static class Type2CharstringText
{
	/// <summary>
	/// Schreibt einen Pfad als Type-2-Charstring-Text. Der Pfad wird zuerst
	/// in kubische Segmente umgewandelt; alle relativen Schritte werden auf
	/// ganze Zahlen gerundet. Leere Konturen werden uebersprungen, am Ende
	/// steht immer <c>endchar</c>.
	/// Wirft <see cref="ArgumentNullException"/>, wenn <paramref name="path"/>
	/// <c>null</c> ist.
	/// </summary>
	public static string Write(GlyphPath path)
	{
		// Math.Round rounds half to even by default, so 2.5 becomes 2 and -2.5 becomes -2. The
		// invariant culture writes digits and a minus sign that Parse reads back.
		static string N(double v, CultureInfo ic2)
			=> ((long)System.Math.Round(v)).ToString(ic2);

		ArgumentNullException.ThrowIfNull(path);
		var ci = CultureInfo.InvariantCulture;
		var t  = path.ToCubic();

		var sb = new StringBuilder();

		// The first rmoveto is relative to the origin, which matches Parse starting at (0, 0).
		double cx = 0, cy = 0; // Cursor
		foreach (var contour in t.Contours)
		{
			// A skipped contour writes nothing and leaves the cursor where it is, so the next
			// rmoveto is measured from the last written point.
			if (contour.Segments.Count == 0)
				continue;
			// Teilpfadstart: rmoveto relativ zur aktuellen Position.
			sb.Append(N(System.Math.Round(contour.Start.X) - cx, ci)).Append(' ')
			  .Append(N(System.Math.Round(contour.Start.Y) - cy, ci)).Append(" rmoveto ");
			// The cursor keeps the rounded coordinates, so each written step is the difference
			// of two rounded points and the written outline stays on the rounded contour.
			cx = System.Math.Round(contour.Start.X);
			cy = System.Math.Round(contour.Start.Y);

			foreach (var s in contour.Segments)
			{
				// Every segment kind other than Cubic is written as a straight line to its end
				// point.
				if (s.Kind == GlyphSegmentKind.Cubic)
				{
					// rrcurveto: relativ zum letzten Endpunkt.
					sb.Append(N(System.Math.Round(s.Control1.X) - cx, ci)).Append(' ')
					  .Append(N(System.Math.Round(s.Control1.Y) - cy, ci)).Append(' ')
					  .Append(N(System.Math.Round(s.Control2.X) - System.Math.Round(s.Control1.X), ci)).Append(' ')
					  .Append(N(System.Math.Round(s.Control2.Y) - System.Math.Round(s.Control1.Y), ci)).Append(' ')
					  .Append(N(System.Math.Round(s.End.X) - System.Math.Round(s.Control2.X), ci)).Append(' ')
					  .Append(N(System.Math.Round(s.End.Y) - System.Math.Round(s.Control2.Y), ci)).Append(" rrcurveto ");
				}
				else
				{
					sb.Append(N(System.Math.Round(s.End.X) - cx, ci)).Append(' ')
					  .Append(N(System.Math.Round(s.End.Y) - cy, ci)).Append(" rlineto ");
				}
				cx = System.Math.Round(s.End.X);
				cy = System.Math.Round(s.End.Y);
			}
		}

		sb.Append("endchar");
		return sb.ToString();
	}

	/// <summary>
	/// Liest einen Type-2-Charstring-Text zurueck in einen Pfad. Unterstuetzt
	/// werden relative Bewegungen (<c>rmoveto</c>, <c>hmoveto</c>,
	/// <c>vmoveto</c>), Linien (<c>rlineto</c>, <c>hlineto</c>,
	/// <c>vlineto</c>) und Kurven (<c>rrcurveto</c>, <c>hhcurveto</c>,
	/// <c>vvcurveto</c>, <c>hvcurveto</c>, <c>vhcurveto</c>). <c>endchar</c>
	/// ohne Operanden wird akzeptiert; die letzte Kontur wird am Ende
	/// uebernommen. Hint-Operatoren (<c>hstem</c>/<c>vstem</c>/<c>hstemhm</c>/
	/// <c>vstemhm</c>/<c>hintmask</c>/<c>cntrmask</c>), Unterprogramme
	/// (<c>callgsubr</c>/<c>callsubr</c>/<c>return</c>), Flex (<c>flex</c>/
	/// <c>flex1</c>/<c>hflex</c>/<c>hflex1</c>), <c>endchar</c> mit Operanden
	/// (Akzentaufbau) und unbekannte Operatoren loesen eine
	/// <see cref="NotSupportedException"/> aus. Eine fuehrende Breite vor dem
	/// ersten Bewegungs- oder <c>endchar</c>-Operator wird verworfen.
	/// Wirft <see cref="ArgumentNullException"/>, wenn <paramref name="text"/>
	/// <c>null</c> ist.
	/// </summary>
	public static GlyphPath Parse(string text)
	{
		ArgumentNullException.ThrowIfNull(text);

		var path = new GlyphPath();
		var stack = new List<double>();
		double curX = 0, curY = 0;
		GlyphContour? current = null;
		bool sawMoveTo = false;
		bool gotWidth = false;

		void End()
		{
			// A contour without segments is dropped, so a bare moveto yields no contour. This
			// matches Write, which skips empty contours.
			if (current is not null && current.Segments is { Count: > 0 })
				path.Contours.Add(current);
			current = null;
		}

		void MoveTo(double dx, double dy)
		{
			End();
			curX += dx; curY += dy;
			current = new GlyphContour(new GlyphPoint(curX, curY));
			sawMoveTo = true;
		}

		void LineTo(double dx, double dy)
		{
			// Drawing before any moveto starts a contour at the origin. sawMoveTo stays set after
			// that.
			if (!sawMoveTo)
				MoveTo(0, 0);
			curX += dx; curY += dy;
			current!.Segments.Add(GlyphSegment.Line(new GlyphPoint(curX, curY)));
		}

		void CurveTo(double dxa, double dya, double dxb, double dyb, double dxc, double dyc)
		{
			if (!sawMoveTo)
				MoveTo(0, 0);
			double x1 = curX + dxa, y1 = curY + dya;
			double x2 = x1 + dxb, y2 = y1 + dyb;
			double x3 = x2 + dxc, y3 = y2 + dyc;
			current!.Segments.Add(GlyphSegment.Cubic(new GlyphPoint(x1, y1), new GlyphPoint(x2, y2), new GlyphPoint(x3, y3)));
			curX = x3; curY = y3;
		}

		double[] Take(int evenOdd)
		{
			var all = stack.ToArray();
			stack.Clear();
			if (!gotWidth)
			{
				gotWidth = true;
				// `%` binds tighter than `^`, so this compares the parity of the operand count
				// with the parity the operator expects: 0 for rmoveto and endchar, 1 for hmoveto
				// and vmoveto. Only the first Take call can drop a width, so "50 10 20 rmoveto"
				// moves by (10, 20).
				if (((evenOdd ^ all.Length % 2) & 1) != 0 && all.Length > 0)
				{
					// Fuehrende Breite: ueberzaehliger Operand, wird verworfen.
					all = all[1..];
				}
			}
			return all;
		}

		List<double> HCurveto(List<double> args, Action<double, double, double, double, double, double> curveTo)
		{
			if (args.Count < 4) throw new InvalidDataException("hvcurveto/vhcurveto: zu wenige Operanden.");
			double dx1 = args[0], dx2 = args[1], dy2 = args[2], dy3 = args[3];
			var rest = args.GetRange(4, args.Count - 4);
			double dyFinal;
			// Only a single leftover operand is the final extra delta. Any larger rest starts the
			// next alternating curve, so "10 20 30 40 5 hvcurveto" gives the steps (10, 0), (20,
			// 30), (5, 40).
			if (rest.Count == 1)
			{
				dyFinal = rest[0];
				rest = new List<double>();
			}
			else
			{
				dyFinal = 0;
			}
			curveTo(dx1, 0, dx2, dy2, dyFinal, dy3);
			return rest;
		}

		List<double> VCurveto(List<double> args, Action<double, double, double, double, double, double> curveTo)
		{
			if (args.Count < 4) throw new InvalidDataException("hvcurveto/vhcurveto: zu wenige Operanden.");
			double dy1 = args[0], dx2 = args[1], dy2 = args[2], dx3 = args[3];
			var rest = args.GetRange(4, args.Count - 4);
			double dxFinal;
			if (rest.Count == 1)
			{
				dxFinal = rest[0];
				rest = new List<double>();
			}
			else
			{
				dxFinal = 0;
			}
			curveTo(0, dy1, dx2, dy2, dx3, dxFinal);
			return rest;
		}

		// A null separator splits on any whitespace, and repeated spaces leave no empty tokens.
		foreach (var tok in text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries))
		{
			if (double.TryParse(tok, NumberStyles.Float, CultureInfo.InvariantCulture, out var num))
			{
				stack.Add(num);
				continue;
			}
			switch (tok)
			{
				case "rmoveto":
				{
					var a = Take(0);
					if (a.Length != 2) throw new InvalidDataException("rmoveto braucht zwei Operanden.");
					MoveTo(a[0], a[1]);
					break;
				}
				case "hmoveto":
				{
					var a = Take(1);
					if (a.Length != 1) throw new InvalidDataException("hmoveto braucht einen Operanden.");
					MoveTo(a[0], 0);
					break;
				}
				case "vmoveto":
				{
					var a = Take(1);
					if (a.Length != 1) throw new InvalidDataException("vmoveto braucht einen Operanden.");
					MoveTo(0, a[0]);
					break;
				}
				case "rlineto":
				{
					var a = stack.ToArray();
					stack.Clear();
					if (a.Length == 0 || a.Length % 2 != 0)
						throw new InvalidDataException("rlineto braucht ein Vielfaches von zwei Operanden.");
					for (int i = 0; i < a.Length; i += 2)
						LineTo(a[i], a[i + 1]);
					break;
				}
				case "hlineto":
				case "vlineto":
				{
					var a = stack.ToArray();
					stack.Clear();
					// Directions alternate, starting with the operator's own axis. An empty stack
					// draws nothing.
					bool horizontal = tok == "hlineto";
					foreach (var d in a)
					{
						if (horizontal) LineTo(d, 0);
						else            LineTo(0, d);
						horizontal = !horizontal;
					}
					break;
				}
				case "rrcurveto":
				{
					var a = stack.ToArray();
					stack.Clear();
					if (a.Length == 0 || a.Length % 6 != 0)
						throw new InvalidDataException("rrcurveto braucht ein Vielfaches von sechs Operanden.");
					for (int i = 0; i < a.Length; i += 6)
						CurveTo(a[i], a[i + 1], a[i + 2], a[i + 3], a[i + 4], a[i + 5]);
					break;
				}
				case "hhcurveto":
				{
					var args = new List<double>(stack);
					stack.Clear();
					double dy1 = 0;
					int start = 0;
					// A count that is not a multiple of four carries a leading dy1 that applies to
					// the first curve only. "7 1 2 3 4 hhcurveto" gives a first step of (1, 7).
					if (args.Count % 4 != 0)
					{
						if (args.Count == 0)
							throw new InvalidDataException("hhcurveto: keine Operanden.");
						dy1 = args[0];
						start = 1;
					}
					// This also rejects an empty stack, because 0 % 4 skips the branch above. Six
					// operands fail here, since five remain after the leading one.
					if ((args.Count - start) % 4 != 0 || args.Count == start)
						throw new InvalidDataException("hhcurveto: unpassende Operandenzahl.");
					for (int i = start; i < args.Count; i += 4)
					{
						CurveTo(args[i], dy1, args[i + 1], args[i + 2], args[i + 3], 0);
						dy1 = 0;
					}
					break;
				}
				case "vvcurveto":
				{
					var args = new List<double>(stack);
					stack.Clear();
					double dx1 = 0;
					int start = 0;
					// This mirrors hhcurveto, with a leading dx1 that applies to the first curve
					// only.
					if (args.Count % 4 != 0)
					{
						if (args.Count == 0)
							throw new InvalidDataException("vvcurveto: keine Operanden.");
						dx1 = args[0];
						start = 1;
					}
					if ((args.Count - start) % 4 != 0 || args.Count == start)
						throw new InvalidDataException("vvcurveto: unpassende Operandenzahl.");
					for (int i = start; i < args.Count; i += 4)
					{
						CurveTo(dx1, args[i], args[i + 1], args[i + 2], 0, args[i + 3]);
						dx1 = 0;
					}
					break;
				}
				case "hvcurveto":
				{
					var args = new List<double>(stack);
					stack.Clear();
					// Each pass uses four or five operands per curve and alternates between a
					// horizontal and a vertical start. A leftover of one to three operands that is
					// not a final delta makes the next call throw. Eight operands give two curves.
					while (args.Count > 0)
					{
						var rest = HCurveto(args, CurveTo);
						if (rest.Count > 0)
							rest = VCurveto(rest, CurveTo);
						args = rest;
					}
					break;
				}
				case "vhcurveto":
				{
					var args = new List<double>(stack);
					stack.Clear();
					while (args.Count > 0)
					{
						var rest = VCurveto(args, CurveTo);
						if (rest.Count > 0)
							rest = HCurveto(rest, CurveTo);
						args = rest;
					}
					break;
				}
				case "endchar":
				{
					// Take drops a single width before endchar. Any operand left after that is
					// treated as an accent build.
					var a = Take(0);
					if (a.Length > 0)
						throw new NotSupportedException("endchar mit Akzentaufbau (seac) wird nicht unterstuetzt.");
					break;
				}
				// Nicht unterstuetzt: Hint-Operatoren, Unterprogramme, Flex.
				case "hstemhm":
				case "vstemhm":
				case "hstem":
				case "vstem":
				case "hintmask":
				case "cntrmask":
					throw new NotSupportedException($"Hint-Operator \"{tok}\" wird nicht unterstuetzt.");
				case "callgsubr":
				case "callsubr":
				case "return":
					throw new NotSupportedException($"Unterprogramm-Operator \"{tok}\" wird nicht unterstuetzt.");
				case "hflex":
				case "flex1":
				case "hflex1":
				case "flex":
					throw new NotSupportedException($"Flex-Operator \"{tok}\" wird nicht unterstuetzt.");
				default:
					throw new NotSupportedException($"Unbekannter Type-2-Operator \"{tok}\".");
			}
		}
		// The last contour is added here, because endchar itself does not flush it.
		End();
		return path;
	}
}
