/*
 * Maps animation progress to eased output for the CSS timing functions and parses their text form.
 * TryParse trims and lowercases the input and resolves keywords to fixed curves. Otherwise it
 * splits a function call into comma-separated arguments and builds one of three private
 * subclasses: a step function, a piecewise linear function or a cubic Bezier curve. Each subclass
 * implements Evaluate on its own; the Bezier one first solves the curve parameter for the given
 * time and then reads the output coordinate. Linear and Ease are shared static instances that
 * every access returns.
 */
using System.Globalization;

namespace AlnoTo.Html;

/// <summary>
/// CSS-Zeitfunktion (<c>transition-timing-function</c>/<c>animation-timing-function</c>). <see cref="Evaluate"/> bildet
/// den Fortschritt der Zeitachse in den abgebildeten Fortschritt ab; <see cref="TryParse"/> liest die CSS-Syntax.
/// Abgebildet: <c>linear</c>, <c>ease</c>, <c>ease-in</c>, <c>ease-out</c>, <c>ease-in-out</c>,
/// <c>step-start</c>/<c>step-end</c>, <c>steps()</c>, <c>cubic-bezier()</c> sowie
/// <c>linear([&lt;Stützpunkte&gt;])</c>. Die Kurvenzeit der Bezier-Kurve wird näherungsweise (Newton mit
/// Bisections-Fallback) gelöst.
/// </summary>
public abstract class CssEasing
{
  /// <summary>Gleichförmige Zeit (CSS <c>linear</c>).</summary>
  public static CssEasing Linear => linear;

  /// <summary>Standard-<c>ease</c> (CSS <c>ease</c> = <c>cubic-bezier(0.25, 0.1, 0.25, 1.0)</c>).</summary>
  public static CssEasing Ease => ease;

  /// <summary>
  /// Bildet den Zeitfortschritt in den abgebildeten Fortschritt ab.
  /// </summary>
  public abstract double Evaluate(double progress);

  /// <summary>
  /// Linear is the Bezier curve (0, 0, 1, 1), which Evaluate returns unchanged through its
  /// straight-line shortcut.
  /// </summary>
  private static readonly CssEasing linear = new CubicBezierEasing(0, 0, 1, 1);

  private static readonly CssEasing ease = new CubicBezierEasing(0.25, 0.1, 0.25, 1);

  /// <summary>
  /// Parst eine CSS-Zeitfunktion (Schlüsselwort oder Funktionsschreibweise).
  /// </summary>
  /// <returns><c>false</c>, wenn der Wert keine gültige Zeitfunktion ist.</returns>
  public static bool TryParse(string value, out CssEasing easing)
  {
    // On every failing path the out value stays at Ease, so callers always receive a usable curve.
    easing = Ease;
    string text = value.Trim().ToLowerInvariant();
    switch (text)
    {
      case "linear":
        easing = Linear;
        return true;
      case "ease":
        easing = Ease;
        return true;
      case "ease-in":
        easing = new CubicBezierEasing(0.42, 0, 1, 1);
        return true;
      case "ease-out":
        easing = new CubicBezierEasing(0, 0, 0.58, 1);
        return true;
      case "ease-in-out":
        easing = new CubicBezierEasing(0.42, 0, 0.58, 1);
        return true;
      case "step-start":
        easing = new StepsEasing(1, "start");
        return true;
      case "step-end":
        easing = new StepsEasing(1, "end");
        return true;
    }

    // Only the first opening parenthesis counts, and the text must end in one closing parenthesis;
    // everything before the parenthesis is the function name.
    int klammer = text.IndexOf('(');
    if (klammer < 0 || !text.EndsWith(')'))
    {
      return false;
    }

    string funktion = text[..klammer].Trim();
    // An empty argument list such as "steps()" still yields one empty entry, which the numeric
    // parsers below reject.
    string[] parameter = text[(klammer + 1)..^1].Split(',', StringSplitOptions.TrimEntries);
    switch (funktion)
    {
      case "cubic-bezier":
        // Only the first and third numbers (the x control coordinates) must lie in [0, 1]. This
        // keeps the x curve increasing, which SolveT relies on; the y values may overshoot.
        if (parameter.Length == 4 && TryParseZahlen(parameter, out double[] zahlen)
          && zahlen[0] is >= 0 and <= 1 && zahlen[2] is >= 0 and <= 1)
        {
          easing = new CubicBezierEasing(zahlen[0], zahlen[1], zahlen[2], zahlen[3]);
          return true;
        }

        return false;
      case "steps":
        if (parameter.Length is < 1 or > 2 || !int.TryParse(parameter[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out int schritte))
        {
          return false;
        }

        // One argument means "end"; jump-start and jump-end become the same internal names as
        // start and end.
        string richtung = (parameter.Length == 2 ? parameter[1] : "end") switch
        {
          "jump-start" => "start",
          "jump-end" => "end",
          var andere => andere,
        };
        // jump-none with one step would divide by zero in Evaluate (divisor 0), hence the minimum
        // of two.
        if (richtung is not ("start" or "end" or "jump-none" or "jump-both") || schritte < 1 || (richtung == "jump-none" && schritte < 2))
        {
          return false;
        }

        // Counts above 100000 are capped rather than rejected.
        easing = new StepsEasing(Math.Min(schritte, 100000), richtung);
        return true;
      case "linear":
        return PiecewiseLinearEasing.ParsePiecewise(parameter, out easing);
      default:
        return false;
    }
  }

  /// <summary>
  /// Fails on the first entry that is not an invariant-culture number or is NaN or infinite.
  /// </summary>
  private static bool TryParseZahlen(string[] texte, out double[] zahlen)
  {
    zahlen = new double[texte.Length];
    for (int i = 0; i < texte.Length; i++)
    {
      if (!double.TryParse(texte[i], NumberStyles.Float, CultureInfo.InvariantCulture, out zahlen[i]) || !double.IsFinite(zahlen[i]))
      {
        return false;
      }
    }

    return true;
  }

  /// <summary>Stufenfunktion (CSS <c>steps()</c>) mit Sprungposition.</summary>
  private sealed class StepsEasing(int schritte, string richtung) : CssEasing
  {
    public override double Evaluate(double progress)
    {
      // Example steps(4, end) at 0.3: floor(1.2) = 1, divisor 4, result 0.25.
      double schneide = Math.Floor(progress * schritte);
      // Jumping at the start moves every interval one step up; steps(2, jump-both) at 0.3 gives 1
      // / 3.
      if (richtung is "start" or "jump-both")
      {
        schneide += 1;
      }

      // Negative floors are clamped only for progress of 0 or more, so progress before the start
      // can still go below zero.
      if (progress >= 0 && schneide < 0)
      {
        schneide = 0;
      }

      // The divisor counts the distinct levels after the first: jump-none has one fewer, jump-both
      // one more.
      int schritteObenStrich = richtung switch
      {
        "jump-none" => schritte - 1,
        "jump-both" => schritte + 1,
        _ => schritte,
      };
      // Example steps(3, jump-none) at 1: floor(3) = 3 is clamped to 2, giving 2 / 2 = 1.
      if (progress <= 1 && schneide > schritteObenStrich)
      {
        schneide = schritteObenStrich;
      }

      return schneide / schritteObenStrich;
    }
  }

  /// <summary>Lineare Stützpunktfunktion (CSS-Easing-1 <c>linear()</c>) mit teils ausgelassenen Zeitpunkten.</summary>
  private sealed class PiecewiseLinearEasing : CssEasing
  {
    private readonly double[] zeit, wert;

    private PiecewiseLinearEasing(double[] zeit, double[] wert)
    {
      this.zeit = zeit;
      this.wert = wert;
    }

    /// <summary>
    /// Parst die <c>linear()</c>-Stützpunkte; fehlende Zeitpunkte werden interpoliert.
    /// </summary>
    /// <returns><c>false</c>, wenn die Stützpunkte nicht parsbar sind.</returns>
    public static bool ParsePiecewise(string[] parameter, out CssEasing easing)
    {
      easing = Linear;
      List<double> werte = new();
      List<double?> zeiten = new();

      foreach (string eintrag in parameter)
      {
        // Each entry splits on whitespace: an output number followed by zero, one or two
        // percentages. Two percentages add two points with the same output.
        string[] wert = eintrag.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        if (wert.Length is < 1 or > 3 || !double.TryParse(wert[0], NumberStyles.Float, CultureInfo.InvariantCulture, out double ausgabe) || !double.IsFinite(ausgabe))
        {
          return false;
        }

        if (wert.Length == 1)
        {
          werte.Add(ausgabe);
          zeiten.Add(null);
          continue;
        }

        for (int i = 1; i < wert.Length; i++)
        {
          string zeit = wert[i];
          if (!zeit.EndsWith('%') || !double.TryParse(zeit[..^1], NumberStyles.Float, CultureInfo.InvariantCulture, out double ergebnis) || !double.IsFinite(ergebnis))
          {
            return false;
          }

          werte.Add(ausgabe);
          zeiten.Add(ergebnis / 100);
        }
      }

      // At least two points are needed so Evaluate always has one segment.
      if (werte.Count < 2)
      {
        return false;
      }

      double[] stützpunktzeit = new double[zeiten.Count];
      // Missing first and last times default to 0 and 1; the first entry must be set so the gap
      // filler below always has a left neighbour.
      zeiten[0] ??= 0;
      zeiten[^1] ??= 1;
      // The running maximum forces given times to be non-decreasing; for example 0, 50%, 30%
      // becomes 0, 0.5, 0.5.
      double max = double.NegativeInfinity;
      for (int i = 0; i < zeiten.Count; i++)
      {
        if (zeiten[i] is double z)
        {
          max = Math.Max(max, z);
          zeiten[i] = max;
        }
      }

      for (int i = 0; i < zeiten.Count; i++)
      {
        if (zeiten[i] is double z)
        {
          stützpunktzeit[i] = z;
          continue;
        }

        // Finds the next given time; the loop ends because the last time is always set.
        int latest = i;
        while (zeiten[latest] is null)
        {
          latest++;
        }

        // Gaps are spaced evenly. Times 0, missing, missing, 1 give schritte = 3, so the gaps get
        // 1/3 and 2/3.
        double unten = stützpunktzeit[i - 1], oben = zeiten[latest]!.Value;
        int schritte = latest - i + 1;
        for (int j = i; j < latest; j++)
        {
          stützpunktzeit[j] = unten + (oben - unten) * (j - i + 1) / schritte;
        }

        // Skips to just before the next given time, which the loop increment then reaches.
        i = latest - 1;
      }

      easing = new PiecewiseLinearEasing(stützpunktzeit, werte.ToArray());
      return true;
    }

    public override double Evaluate(double progress)
    {
      int stützpunkte = zeit.Length;
      int i = 0;
      // The linear scan stops at the last segment, so progress beyond either end extrapolates the
      // first or last segment.
      while (i < stützpunkte - 2 && zeit[i + 1] <= progress)
      {
        i++;
      }

      double spanne = zeit[i + 1] - zeit[i];
      // Equal neighbouring times form a jump: before that time the left value applies, at or after
      // it the right value.
      if (spanne <= 0)
      {
        return progress < zeit[i + 1] ? wert[i] : wert[i + 1];
      }

      double teil = (progress - zeit[i]) / spanne;
      return wert[i] + (wert[i + 1] - wert[i]) * teil;
    }
  }

  /// <summary>
  /// Kubische Bezier-Kurve (CSS <c>cubic-bezier()</c>).
  /// </summary>
  /// <remarks>
  /// Außerhalb des Intervalls <c>[0, 1]</c> wird die Kurve linear mit der Steigung am jeweiligen
  /// Kurvenende fortgesetzt.
  /// </remarks>
  private sealed class CubicBezierEasing : CssEasing
  {
    /// <summary>
    /// X2 and Y2 hold the two x control coordinates, X3 and Y3 the two y control coordinates, in
    /// the order the constructor receives them.
    /// </summary>
    private double X2, X3, Y2, Y3;

    public CubicBezierEasing(double a, double b, double c, double d)
    {
      X2 = a;
      X3 = b;
      Y2 = c;
      Y3 = d;
    }

    public override double Evaluate(double progress)
    {
      // When each control point lies on the diagonal (x equals y), the curve is the identity.
      if (X2 == X3 && Y2 == Y3)
      {
        // Gerade Linie: Ausgabe = Zeit.
        return progress;
      }

      if (progress <= 0)
      {
        // The start tangent uses the first control point, or the second when the first has x = 0;
        // with no usable point the slope is 0.
        double slopeStart = X2 > 0 ? X3 / X2 : Y2 > 0 ? Y3 / Y2 : 0;
        return slopeStart * progress;
      }

      if (progress >= 1)
      {
        // The end tangent works the same way from the end point (1, 1), using the second control
        // point first.
        double endSlope = Y2 < 1 ? (Y3 - 1) / (Y2 - 1) : X2 < 1 ? (X3 - 1) / (X2 - 1) : 0;
        return 1 + endSlope * (progress - 1);
      }

      double t = SolveT(progress);
      return CoordinateAt(X3, Y3, t);
    }

    /// <summary>
    /// Cubic Bezier coordinate with endpoints 0 and 1 and control values c1 and c2.
    /// </summary>
    private static double CoordinateAt(double c1, double c2, double t)
    {
      double u = 1 - t;
      return 3 * u * u * t * c1 + 3 * u * t * t * c2 + t * t * t;
    }

    private static double DerivativeAt(double c1, double c2, double t)
    {
      double u = 1 - t;
      return 3 * u * u * c1 + 6 * u * t * (c2 - c1) + 3 * t * t * (1 - c2);
    }

    /// <summary>
    /// Newton steps start at t = x and run at most 8 times. A flat derivative or missing
    /// convergence discards the Newton result and falls through to bisection.
    /// </summary>
    private double SolveT(double x)
    {
      double t = x;
      for (int i = 0; i < 8; i++)
      {
        double value = CoordinateAt(X2, Y2, t) - x;
        if (Math.Abs(value) < 1e-9)
        {
          return t;
        }

        double d = DerivativeAt(X2, Y2, t);
        if (Math.Abs(d) < 1e-6)
        {
          break;
        }

        t -= value / d;
      }

      // Bisection fallback keeps the monotone-curve assumption safe.
      double lo = 0, hi = 1;
      // Bisection over [0, 1] for up to 60 halvings assumes the x coordinate grows with t.
      t = x;
      for (int i = 0; i < 60; i++)
      {
        double value = CoordinateAt(X2, Y2, t);
        if (Math.Abs(value - x) < 1e-9)
        {
          break;
        }

        if (value < x)
        {
          lo = t;
        }
        else
        {
          hi = t;
        }
        t = (lo + hi) / 2;
      }

      return t;
    }
  }
}
