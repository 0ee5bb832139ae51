namespace Wellavik.PDFTools.Archives;

/// <summary>
/// Wörterbuch und Ausgabe des LZMA-Entpackers: wächst bis zur Obergrenze und kann das Wörterbuch
/// zuruecksetzen (<c>SetzeWoerterbuchZurueck</c>), wie LZMA2 es verlangt.
/// </summary>
internal sealed class LzmaFenster
{
  private readonly int _deckel;
  private byte[] _puffer;
  private int _laenge;
  private int _woerterbuchStart;

  public LzmaFenster(int deckel)
  {
    // A negative cap is treated as 0, so any write then throws.
    _deckel = deckel < 0 ? 0 : deckel;
    // The buffer starts at no more than 64 KiB and doubles up to the cap. For example, a cap of
    // 100000 gives 65536, then 100000.
    _puffer = new byte[Math.Min(Math.Max(_deckel, 1), 1 << 16)];
  }

  /// <summary>Die schon entpackte Bytezahl.</summary>
  public int Laenge => _laenge;

  /// <summary>
  /// Die Bytezahl seit dem letzten Zuruecksetzen des Wörterbuchs.
  /// </summary>
  public int Verfuegbar => _laenge - _woerterbuchStart;

  /// <summary>
  /// Das zuletzt geschriebene Byte des Wörterbuchs, oder 0, wenn es leer ist.
  /// </summary>
  public byte VorigesByte => _laenge > _woerterbuchStart ? _puffer[_laenge - 1] : (byte)0;

  /// <summary>
  /// Setzt das Wörterbuch zurueck: Rueckgriffe vor die jetzige Stelle sind danach nicht mehr erlaubt.
  /// </summary>
  public void SetzeWoerterbuchZurueck() => _woerterbuchStart = _laenge;

  public void Schreibe(byte wert)
  {
    // The cap is checked before the buffer grows, so the buffer never exceeds the cap.
    if (_laenge >= _deckel)
      throw new InvalidDataException($"Die entpackten Daten ueberschreiten die Grenze von {_deckel} Bytes.");
    if (_laenge >= _puffer.Length)
      Array.Resize(ref _puffer, (int)Math.Min((long)_puffer.Length * 2, _deckel));
    _puffer[_laenge++] = wert;
  }

  public void Schreibe(ReadOnlySpan<byte> daten)
  {
    foreach (var wert in daten)
      Schreibe(wert);
  }

  /// <summary>
  /// Liest ein Byte zurueck: Ein Abstand von <c>1</c> ist das zuletzt geschriebene Byte.
  /// </summary>
  public byte Zurueck(int abstand)
  {
    // Distances count back from the end and may not reach past the last dictionary reset.
    if (abstand < 1 || abstand > Verfuegbar)
      throw new InvalidDataException(
        $"Der LZMA-Rueckgriff um {abstand} zeigt vor den Anfang des Woerterbuchs.");

    return _puffer[_laenge - abstand];
  }

  public void Kopiere(int abstand, int anzahl)
  {
    // Copying one byte at a time makes overlapping copies work. For example, distance 1 and count
    // 4 repeats the last byte four times.
    for (var i = 0; i < anzahl; i++)
      Schreibe(Zurueck(abstand));
  }

  public byte[] Ergebnis() => _puffer.AsSpan(0, _laenge).ToArray();
}
