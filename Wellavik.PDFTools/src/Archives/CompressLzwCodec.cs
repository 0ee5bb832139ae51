namespace Wellavik.PDFTools.Archives;

/// <summary>
/// Das LZW-Format des Unix-Programms <c>compress</c> (.Z): Kennung <c>1F 9D</c>, ein Byte mit der
/// hoechsten Codebreite (9 bis 16) und dem Blockmodus-Bit 0x80, dann Codes ab 9 Bit, LSB zuerst.
/// Im Blockmodus leert Code 256 die Tabelle. Waechst die Codebreite oder wird geleert, beginnt der
/// naechste Code an der naechsten Grenze einer Gruppe von acht Codes der bisherigen Breite.
/// </summary>
public static class CompressLzwCodec
{
  private const int Leeren = 256;
  private const int Anfangsbreite = 9;

  /// <summary>Ob die Bytes mit der .Z-Kennung und einer gueltigen Codebreite beginnen.</summary>
  public static bool IsCompressStream(ReadOnlySpan<byte> daten)
    => daten.Length >= 3 && daten[0] == 0x1F && daten[1] == 0x9D && (daten[2] & 0x1F) is >= 9 and <= 16;

  /// <summary>Entpackt den Strom und haelt ab, sobald <paramref name="hoechstens"/> Byte vorliegen.</summary>
  public static byte[] Decode(ReadOnlySpan<byte> daten, int hoechstens = int.MaxValue)
  {
    if (!IsCompressStream(daten))
      throw new InvalidDataException("Kein compress-Strom (.Z) — die Kennung 1F 9D oder die Codebreite fehlt.");
    int hoechsteBreite = daten[2] & 0x1F;
    bool blockmodus = (daten[2] & 0x80) != 0;
    int tabellenEnde = 1 << hoechsteBreite;
    var vorgaenger = new int[tabellenEnde];
    var zeichen = new byte[tabellenEnde];
    for (int i = 0; i < 256; i++)
      zeichen[i] = (byte)i;
    var stapel = new byte[tabellenEnde];

    using var aus = new MemoryStream();
    int breite = Anfangsbreite;
    int hoechsterCode = (1 << breite) - 1;
    int frei = blockmodus ? 257 : 256;
    int alt = -1;
    byte letztes = 0;
    // Bitstelle relativ zum Beginn des laufenden Abschnitts gleicher Codebreite.
    long basis = 3;
    long stelle = 0;
    long bits = (daten.Length - basis) * 8;
    while (aus.Length < hoechstens)
    {
      if (frei > hoechsterCode)
      {
        NaechsteGruppe(ref basis, ref stelle, breite);
        breite++;
        hoechsterCode = breite == hoechsteBreite ? tabellenEnde : (1 << breite) - 1;
        bits = (daten.Length - basis) * 8;
      }
      if (bits - stelle < breite)
        break;
      int code = LiesCode(daten, basis, stelle, breite);
      stelle += breite;

      if (alt == -1)
      {
        if (code >= 256)
          throw new InvalidDataException("Der compress-Strom beginnt nicht mit einem Zeichen.");
        alt = code;
        letztes = (byte)code;
        aus.WriteByte(letztes);
        continue;
      }
      if (code == Leeren && blockmodus)
      {
        Array.Clear(vorgaenger);
        frei = 256;
        NaechsteGruppe(ref basis, ref stelle, breite);
        breite = Anfangsbreite;
        hoechsterCode = (1 << breite) - 1;
        bits = (daten.Length - basis) * 8;
        continue;
      }
      int eingang = code;
      int oben = stapel.Length;
      if (code >= frei)
      {
        // Der Fall KwKwK: der Code wird gerade erst angelegt.
        if (code > frei)
          throw new InvalidDataException("Der compress-Strom nennt einen Code, den es noch nicht gibt.");
        stapel[--oben] = letztes;
        code = alt;
      }
      while (code >= 256)
      {
        if (oben == 0)
          throw new InvalidDataException("Eine Zeichenkette des compress-Stroms ist zu lang.");
        stapel[--oben] = zeichen[code];
        code = vorgaenger[code];
      }
      letztes = zeichen[code];
      stapel[--oben] = letztes;
      aus.Write(stapel, oben, stapel.Length - oben);
      if (frei < tabellenEnde)
      {
        vorgaenger[frei] = alt;
        zeichen[frei] = letztes;
        frei++;
      }
      alt = eingang;
    }
    return aus.ToArray();
  }

  /// <summary>Packt die Daten mit Codes bis <paramref name="hoechsteBreite"/> Bit; im Blockmodus wird die volle Tabelle geleert.</summary>
  public static byte[] Encode(ReadOnlySpan<byte> daten, int hoechsteBreite = 16, bool blockmodus = true)
  {
    ArgumentOutOfRangeException.ThrowIfLessThan(hoechsteBreite, 9);
    ArgumentOutOfRangeException.ThrowIfGreaterThan(hoechsteBreite, 16);
    var schreiber = new Schreiber();
    schreiber.Kopf(0x1F, 0x9D, (byte)(hoechsteBreite | (blockmodus ? 0x80 : 0)));
    if (daten.IsEmpty)
      return schreiber.Bytes();
    int tabellenEnde = 1 << hoechsteBreite;
    var tabelle = new Dictionary<int, int>();
    int breite = Anfangsbreite;
    int grenze = 1 << breite;
    int frei = blockmodus ? 257 : 256;
    int kette = daten[0];
    for (int i = 1; i < daten.Length; i++)
    {
      byte c = daten[i];
      int schluessel = kette << 8 | c;
      if (tabelle.TryGetValue(schluessel, out int code))
      {
        kette = code;
        continue;
      }
      schreiber.Code(kette, breite);
      kette = c;
      if (frei < tabellenEnde)
      {
        tabelle[schluessel] = frei++;
        if (frei > grenze && breite < hoechsteBreite)
        {
          schreiber.Gruppenende(breite);
          breite++;
          grenze = breite < hoechsteBreite ? 1 << breite : tabellenEnde;
        }
      }
      else if (blockmodus)
      {
        schreiber.Code(Leeren, breite);
        schreiber.Gruppenende(breite);
        tabelle.Clear();
        frei = 257;
        breite = Anfangsbreite;
        grenze = 1 << breite;
      }
    }
    schreiber.Code(kette, breite);
    return schreiber.Bytes();
  }

  private static void NaechsteGruppe(ref long basis, ref long stelle, int breite)
  {
    long gruppe = breite * 8L;
    stelle = (stelle + gruppe - 1) / gruppe * gruppe;
    basis += stelle >> 3;
    stelle = 0;
  }

  private static int LiesCode(ReadOnlySpan<byte> daten, long basis, long stelle, int breite)
  {
    long bit = basis * 8 + stelle;
    int b = (int)(bit >> 3);
    int wert = 0;
    for (int i = 0; i < 3 && b + i < daten.Length; i++)
      wert |= daten[b + i] << (8 * i);
    return (wert >> (int)(bit & 7)) & ((1 << breite) - 1);
  }

  /// <summary>Schreibt Codes LSB zuerst; zaehlt die Bits des laufenden Abschnitts fuer die Gruppengrenzen.</summary>
  private sealed class Schreiber
  {
    private readonly MemoryStream _aus = new();
    private long _puffer;
    private int _pufferBits;
    private long _abschnittBits;

    public void Kopf(params byte[] bytes) => _aus.Write(bytes);

    public void Code(int code, int breite)
    {
      _puffer |= (long)code << _pufferBits;
      _pufferBits += breite;
      _abschnittBits += breite;
      while (_pufferBits >= 8)
      {
        _aus.WriteByte((byte)_puffer);
        _puffer >>= 8;
        _pufferBits -= 8;
      }
    }

    /// <summary>Fuellt mit Nullbits bis zur naechsten Gruppengrenze (acht Codes der Breite) auf.</summary>
    public void Gruppenende(int breite)
    {
      long gruppe = breite * 8L;
      long rest = (gruppe - _abschnittBits % gruppe) % gruppe;
      while (rest > 0)
      {
        int n = (int)Math.Min(rest, 8);
        Code(0, n);
        rest -= n;
      }
      _abschnittBits = 0;
    }

    public byte[] Bytes()
    {
      if (_pufferBits > 0)
        _aus.WriteByte((byte)_puffer);
      _puffer = 0;
      _pufferBits = 0;
      return _aus.ToArray();
    }
  }
}
