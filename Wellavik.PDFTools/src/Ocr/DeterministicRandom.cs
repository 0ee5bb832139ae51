namespace Wellavik.PDFTools.Ocr;

/// <summary>
/// SplitMix64 mit Box-Muller-Normalverteilung: reproduzierbare Zufallszahlen
/// fuer die Initialisierung, ohne <c>System.Random</c>. Der zweite Wert eines
/// Box-Muller-Paares wird fuer den naechsten Aufruf aufgehoben.
/// </summary>
public sealed class DeterministicRandom
{
  private const double TwoPi = 2.0 * Math.PI;

  private ulong _state;
  private double _spare;
  private bool _hasSpare;

  public DeterministicRandom(ulong seed) => _state = seed;

  public ulong NextUInt64()
  {
    unchecked
    {
      _state += 0x9E3779B97F4A7C15UL;
      ulong z = _state;
      z = (z ^ (z >> 30)) * 0xBF58476D1CE4E5B9UL;
      z = (z ^ (z >> 27)) * 0x94D049BB133111EBUL;
      return z ^ (z >> 31);
    }
  }

  /// <summary>
  /// The top 53 bits map to [0, 1); the largest result is 1 - 2^-53, never 1.0.
  /// </summary>
  public double NextDouble() => (NextUInt64() >> 11) * (1.0 / (1UL << 53));

  public double NextGaussian()
  {
    // Two calls in a row share one u1/u2 pair, so the state advances only on every other call.
    if (_hasSpare)
    {
      _hasSpare = false;
      return _spare;
    }
    double u1 = NextDouble();
    // Rejecting u1 near 0 keeps Log finite; r stays below sqrt(-2 ln 1e-12), which is about 7.43.
    while (u1 <= 1e-12)
    {
      u1 = NextDouble();
    }
    double u2 = NextDouble();
    double r = Math.Sqrt(-2.0 * Math.Log(u1));
    _spare = r * Math.Sin(TwoPi * u2);
    _hasSpare = true;
    return r * Math.Cos(TwoPi * u2);
  }
}
