using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Wellavik.PDFTools.Archives.Legacy;

/// <summary>
/// Liest das klassische Unix-<c>ar</c>-Archivformat der <c>.a</c>-Archive.
///
/// <para><b>Archivkopfe in einem Satz.</b> Das Archiv beginnt mit der acht
/// Bytes langen Signatur <c>!&lt;arch&gt;\n</c>. Jeder Mitgliedskopf sind 60 Bytes: der
/// Name auf 16 mit <c>' '</c> aufgefuellten Bytes, dahinter Datum (12, dezimal),
/// numerischer Nutzer- und Gruppenkennung (je 6, dezimal), Modus (8, <b>oktal</b>)
/// und Groesse (10, dezimal), abgeschlossen von der Endmarke <c>`\n</c>. Nach diesem
/// Kopf steht der Mitgliedsinhalt. Ungerade Groessen tragen ein nachgestelltes
/// <c>\n</c>, die Nutzdaten zaehlt die Groessenangabe ohne es.</para>
///
/// <para>Der Rufname <c>//</c> ist die GNU-Namenstabelle; <c>/&lt;n&gt;</c> verweist
/// auf den Langnamen an Versatz <c>n</c> dieser Tabelle.
/// <c>#1/&lt;n&gt;</c> nennt BSD-Langnamen, die die 16 Feldplaetze nicht fassen:
/// der Name steht in den ersten <c>n</c> Inhaltsbytes, ein <c>\0</c> darin beendet
/// ihn.</para>
///
/// <para><b>Symboltabellen</b> werden in drei Formen erkannt:
/// GNU <c>/</c>, GNU <c>/SYM64/</c> und BSD <c>__.SYMDEF</c>. Ihre Versaetze
/// zeigen auf den Kopf des jeweiligen Mitglieds. Eine 64-Bit-Nummer ab 2^63 wird
/// auf <c>long.MaxValue</c> begrenzt.</para>
///
/// <para>Duenne Archive (<c>!&lt;thin&gt;</c>) werden nicht unterstuetzt.</para>
/// </summary>
public static class ArReader
{
  private static readonly byte[] Signatur = "!<arch>\n"u8.ToArray();
  private static readonly byte[] SignaturDuenn = "!<thin>\n"u8.ToArray();
  private const int KopfLaenge = 60;

  /// <summary>Traegt die Bytefolge die Signatur eines Archives?</summary>
  public static bool IstAr(ReadOnlySpan<byte> bytes)
    => bytes.StartsWith(Signatur);

  /// <summary>
  /// Die Mitglieder des Archives: der Name ist ohne den nachgestellten
  /// GNU-Schraegstrich; die Nummern (Groesse, Mtime, Besitz, Modus) die des
  /// Einzelkopfes.
  /// </summary>
  /// <exception cref="NotSupportedException">Ein duennes Archiv (<c>!&lt;thin&gt;</c>) — es nennt seine Mitglieder nur per Pfad, die Daten liegen nicht im Archiv.</exception>
  /// <exception cref="InvalidDataException">Die Signatur oder ein Mitgliedskopf ist falsch oder abgeschnitten.</exception>
  public static IReadOnlyList<ArchiveEntry> List(ReadOnlyMemory<byte> daten)
  {
    ReadOnlySpan<byte> bytes = daten.Span;
    Archiv archiv = Lies(bytes);
    List<ArchiveEntry> ergebnis = [];
    foreach (Mitglied m in archiv.Mitglieder)
    {
      // Members are stored uncompressed, so the stored size equals the size and the method is
      // "Store".
      ergebnis.Add(new ArchiveEntry(
        Name: m.Name,
        Size: m.Laenge,
        Modified: m.Mtime,
        IsDirectory: false,
        PackedSize: m.Laenge,
        CryptoSalt: null,
        IsEncrypted: false,
        EncryptionMethod: null,
        CompressionMethod: "Store",
        Attributes: null,
        UnixMode: m.Rechte,
        Owner: null,
        Group: null,
        Uid: m.Uid,
        Gid: m.Gid));
    }
    return ergebnis;
  }

  /// <summary>
  /// Die Bytes eines Mitgliedes <paramref name="name"/>, oder <c>null</c> wenn
  /// das Archiv es nicht nennt — die Symboltabellen (<c>/</c>, <c>/SYM64/</c>,
  /// <c>__.SYMDEF</c>) gelten nicht als Mitglied.
  /// </summary>
  /// <exception cref="NotSupportedException">Ein duennes Archiv (<c>!&lt;thin&gt;</c>) — es nennt seine Mitglieder nur per Pfad, die Daten liegen nicht im Archiv.</exception>
  /// <exception cref="InvalidDataException">Die Signatur oder ein Mitgliedskopf ist falsch oder abgeschnitten.</exception>
  public static byte[]? Extract(ReadOnlyMemory<byte> daten, string name)
  {
    ArgumentNullException.ThrowIfNull(name);
    ReadOnlySpan<byte> bytes = daten.Span;
    Archiv archiv = Lies(bytes);
    foreach (Mitglied m in archiv.Mitglieder)
    {
      // The comparison is ordinal and the first matching member wins if names repeat.
      if (m.Name == name)
      {
        // For BSD long names, Start already points past the name bytes, so only the member data is
        // returned.
        return bytes.Slice(m.Start, m.Laenge).ToArray();
      }
    }
    return null;
  }

  /// <summary>Die Symboltabelle des Archives, falls es eine mitfuehrt — die Tabellensorten sind GNU <c>/</c>, die 64-Bit-Folge <c>/SYM64/</c> und BSD <c>__.SYMDEF</c>.</summary>
  /// <exception cref="InvalidDataException">Ein Symboltabellenmitglied verweist auf einen Mitgliedskopf, den es nicht gibt.</exception>
  public static IReadOnlyList<ArSymbol> ListSymbols(ReadOnlyMemory<byte> daten)
  {
    ReadOnlySpan<byte> bytes = daten.Span;
    Archiv archiv = Lies(bytes);
    // An archive without a symbol table yields an empty list rather than an error.
    if (archiv.Symboltabelle is not { } tabelle)
    {
      return [];
    }
    // Header offsets strictly increase while reading, so the keys are unique and ToDictionary
    // cannot throw on duplicates. The name and symbol tables are not members, so a symbol pointing
    // at them has no entry.
    Dictionary<long, string> nachKopf = archiv.Mitglieder.ToDictionary(m => (long)m.KopfVersatz, m => m.Name);
    ReadOnlySpan<byte> inhalt = bytes.Slice(tabelle.Start, tabelle.Laenge);
    return tabelle.Art switch
    {
      SymbolArt.Gnu32 => GnuSymbole(inhalt, 4, nachKopf),
      SymbolArt.Gnu64 => GnuSymbole(inhalt, 8, nachKopf),
      _ => BsdSymbole(inhalt, nachKopf),
    };
  }

  /// <summary>Archiv in Signatur, Mitgliederfolge und die (eine) mitgefuehrte Symboltabelle zerlegt.</summary>
  private static Archiv Lies(ReadOnlySpan<byte> bytes)
  {
    // The thin signature is tested first, so such input raises NotSupportedException rather than
    // the signature error.
    if (bytes.StartsWith(SignaturDuenn))
    {
      throw new NotSupportedException("Das ist ein duennes ar-Archiv (!<thin>) — es nennt seine Mitglieder nur per Pfad, die Daten liegen nicht im Archiv.");
    }
    if (!IstAr(bytes))
    {
      throw new InvalidDataException("Die Bytes tragen keine gueltige ar-Signatur (\"!<arch>\\n\").");
    }

    List<Mitglied> mitglieder = [];
    Tabelle? symboltabelle = null;
    ReadOnlySpan<byte> namenstabelle = default;
    // Members start right after the 8-byte signature.
    int versatz = Signatur.Length;
    // Ein einzelnes abschliessendes `\n` beendet die Mitgliederfolge.
    while (versatz < bytes.Length)
    {
      // Only a single newline as the very last byte counts as the terminator; anything else must
      // be a full 60-byte header.
      if (bytes.Length - versatz == 1 && bytes[versatz] == (byte)'\n')
      {
        break;
      }
      if (versatz + KopfLaenge > bytes.Length)
      {
        throw new InvalidDataException("Der ar-Mitgliedskopf ist unvollstaendig (abgeschnittenes Archiv).");
      }
      ReadOnlySpan<byte> kopf = bytes.Slice(versatz, KopfLaenge);
      if (kopf[58] != (byte)'`' || kopf[59] != (byte)'\n')
      {
        throw new InvalidDataException($"Der ar-Mitgliedskopf bei Versatz {versatz} traegt nicht die vorgeschriebene Endmarke \"`\\n\".");
      }

      // Der 16 Bytes lange Namensteil, ohne die auffuellenden Leerzeichen.
      string roherName = Encoding.UTF8.GetString(kopf[..16]).TrimEnd(' ');
      long? groesse = Dezimal(kopf.Slice(48, 10));
      if (groesse is null)
      {
        throw new InvalidDataException("Die Groessenangabe im ar-Kopf ist ungueltig.");
      }
      int nutzStart = versatz + KopfLaenge;
      // The size is compared as a long before the cast below. Up to 18 digits would otherwise
      // overflow int, and the data must fit in what is left of the buffer.
      if (groesse.Value > bytes.Length - nutzStart)
      {
        throw new InvalidDataException("Das ar-Mitglied ist laenger angegeben, als das Archiv Bytes traegt.");
      }
      int laenge = (int)groesse.Value;
      // Odd sizes are followed by one padding byte that belongs to no member, so a size of 5 puts
      // the next header 6 bytes after the data start. If the padding is missing after the last
      // member, the position lands past the end and the loop stops.
      int naechstePosition = nutzStart + laenge + (laenge & 1);
      ReadOnlySpan<byte> inhalt = bytes.Slice(nutzStart, laenge);

      // The name table applies only to members after it. A "/n" name before it meets an empty
      // table and throws.
      if (roherName == "//")
      {
        // Die GNU-Namenstabelle gilt fuer alle folgenden Mitglieder; eine weitere
        // ersetzt sie.
        namenstabelle = inhalt;
      }
      else if (roherName == "/" || roherName == "/SYM64/")
      {
        // Only the first symbol table is kept; later ones are neither stored nor listed as
        // members.
        symboltabelle ??= new Tabelle(roherName == "/" ? SymbolArt.Gnu32 : SymbolArt.Gnu64, nutzStart, laenge);
      }
      else
      {
        (string name, int inhaltStart, int inhaltLaenge) = LoeseNamen(roherName, namenstabelle, bytes, nutzStart, laenge);
        // This check runs after name resolution so that BSD tables written with a "#1/" long name
        // are also recognized. Their range then excludes the name bytes.
        if (name == "__.SYMDEF" || name == "__.SYMDEF SORTED")
        {
          symboltabelle ??= new Tabelle(SymbolArt.Bsd, inhaltStart, inhaltLaenge);
        }
        else
        {
          // Datum — ein ungueltiges oder zu grosses Feld ergibt die Unix-Epoche.
          DateTimeOffset mtime = Dezimal(kopf.Slice(16, 12)) is long sek && sek <= 253402300799L
            ? DateTimeOffset.FromUnixTimeSeconds(sek)
            : DateTimeOffset.UnixEpoch;
          // Six decimal digits are at most 999999, so the cast to int cannot overflow.
          int? uid = Dezimal(kopf.Slice(28, 6)) is long u ? (int)u : null;
          int? gid = Dezimal(kopf.Slice(34, 6)) is long g ? (int)g : null;
          // Modus ist NUR oktal; uebernommen werden die unteren 12 Bits.
          UnixFileMode? modus = Oktal(kopf.Slice(40, 8)) is long o ? (UnixFileMode)(o & 4095L) : null;
          // The header offset is stored because symbol tables point at headers, not at data.
          mitglieder.Add(new Mitglied(name, versatz, inhaltStart, inhaltLaenge, mtime, modus, uid, gid));
        }
      }
      versatz = naechstePosition;
    }
    return new Archiv(mitglieder, symboltabelle);
  }

  /// <summary>Der wirkliche Mitgliedsname aus den 16 Kopffeldbytes, samt Inhaltsbereich (ohne angehaengten BSD-Langnamen).</summary>
  private static (string Name, int InhaltStart, int InhaltLaenge) LoeseNamen(
    string roherName, ReadOnlySpan<byte> namenstabelle, ReadOnlySpan<byte> bytes, int datenStart, int laenge)
  {
    if (roherName.StartsWith("#1/", StringComparison.Ordinal))
    {
      // BSD-Langname: der Name steht in den ersten Inhaltsbytes; seine Laenge
      // nennt der Feldrest.
      if (Dezimal(Encoding.ASCII.GetBytes(roherName[3..])) is not long namensLaenge || namensLaenge > laenge)
      {
        throw new InvalidDataException($"Der BSD-Langname \"{roherName}\" ist laenger angegeben, als das Mitglied Bytes traegt.");
      }
      // For example, "#1/20" with a size of 120 holds the name in the first 20 bytes, and the
      // member data is the remaining 100 bytes.
      ReadOnlySpan<byte> nachKopf = bytes.Slice(datenStart, (int)namensLaenge);
      // Ein `\0` im Langnamen trennt ihn von den Fuellbytes dahinter.
      int endeNull = nachKopf.IndexOf((byte)0);
      string name = Encoding.UTF8.GetString(endeNull >= 0 ? nachKopf[..endeNull] : nachKopf);
      return (name, datenStart + (int)namensLaenge, laenge - (int)namensLaenge);
    }
    // A plain "/" and "//" were handled by the caller. A slash followed by non-digits falls
    // through to the fixed name.
    if (roherName.Length > 1 && roherName[0] == '/'
      && Dezimal(Encoding.ASCII.GetBytes(roherName[1..])) is long versatz)
    {
      // GNU-Langname: Versatz in die Namenstabelle — dezimal nach dem `/`.
      if (versatz >= namenstabelle.Length)
      {
        throw new InvalidDataException("Das ar-Mitglied verweist auf eine GNU-Namenstabelle, die es nicht (oder nicht so lang) gibt.");
      }
      ReadOnlySpan<byte> ab = namenstabelle[(int)versatz..];
      // Ein `\n` schliesst den Langnamen ab; ein nachgestelltes `/` faellt weg.
      int ende = ab.IndexOf((byte)10);
      string langName = Encoding.UTF8.GetString(ende >= 0 ? ab[..ende] : ab);
      // GNU long names end in "/\n"; the newline bounds the read and the slash is dropped here.
      return ((langName.EndsWith('/') ? langName[..^1] : langName), datenStart, laenge);
    }
    // Fester 16-Feld-Name; ein nachgestellter `/` faellt weg.
    return (roherName.EndsWith('/') ? roherName[..^1] : roherName, datenStart, laenge);
  }

  /// <summary>
  /// Die GNU-Symboltabelle der 32-Bit-Form (<c>/</c>) oder der 64-Bit-Form
  /// (<c>/SYM64/</c>) — zuerst die Anzahl, dann die Kopfversaetze, beides
  /// big-endian in der Zaehlbreite, danach die <c>\0</c>-beendeten Namen.
  /// </summary>
  /// <exception cref="InvalidDataException">Die Symboltabelle ist abgeschnitten oder nennt Symbole, die nirgends stehen.</exception>
  private static List<ArSymbol> GnuSymbole(ReadOnlySpan<byte> inhalt, int breite, Dictionary<long, string> nachKopf)
  {
    if (inhalt.Length < breite)
    {
      throw new InvalidDataException("Die ar-Symboltabelle ist kuerzer als ihre Zaehlangabe.");
    }
    ulong zaehlung = breite == 4
      ? BinaryPrimitives.ReadUInt32BigEndian(inhalt)
      : BinaryPrimitives.ReadUInt64BigEndian(inhalt);
    // The division avoids overflowing count times width. With width 4 and 20 content bytes, at
    // most 4 offsets fit. This also keeps the int casts below in range.
    if (zaehlung > (ulong)((inhalt.Length - breite) / breite))
    {
      throw new InvalidDataException("Die ar-Symboltabelle nennt mehr Symbole, als sie Bytes traegt.");
    }
    ReadOnlySpan<byte> namen = inhalt[(breite + (int)zaehlung * breite)..];
    List<ArSymbol> ergebnis = new((int)zaehlung);
    for (int i = 0; i < (int)zaehlung; i++)
    {
      ReadOnlySpan<byte> eintrag = inhalt.Slice(breite + i * breite, breite);
      // A clamped 64-bit offset can never match a header key, so it ends in the exception below.
      long kopfVersatz = breite == 4
        ? BinaryPrimitives.ReadUInt32BigEndian(eintrag)
        : (long)Math.Min(BinaryPrimitives.ReadUInt64BigEndian(eintrag), long.MaxValue);
      // Names are taken in order, one per offset, with each name consuming its bytes through its
      // terminating zero.
      int ende = namen.IndexOf((byte)0);
      if (ende < 0)
      {
        throw new InvalidDataException("Die ar-Symboltabelle endet mitten in einem Symbolnamen.");
      }
      string name = Encoding.UTF8.GetString(namen[..ende]);
      namen = namen[(ende + 1)..];
      if (!nachKopf.TryGetValue(kopfVersatz, out string? mitglied))
      {
        throw new InvalidDataException($"Das Symbol \"{name}\" verweist auf keinen Mitgliedskopf (Versatz {kopfVersatz}).");
      }
      ergebnis.Add(new ArSymbol(name, mitglied));
    }
    return ergebnis;
  }

  /// <summary>
  /// Die BSD-Symboltabelle (<c>__.SYMDEF</c>): die Laenge der Eintragstabelle,
  /// Paare aus Namens- und Kopfversatz (je 4 Bytes, little-endian), dann die
  /// Laenge der Namenstabelle und die Namen selbst.
  /// </summary>
  private static List<ArSymbol> BsdSymbole(ReadOnlySpan<byte> inhalt, Dictionary<long, string> nachKopf)
  {
    if (inhalt.Length < 8)
    {
      throw new InvalidDataException("Die BSD-Symboltabelle ist zu kurz.");
    }
    uint tabellenlaenge = BinaryPrimitives.ReadUInt32LittleEndian(inhalt);
    // Eine unpassende Tabellen- oder Namenslaenge liefert keine Symbole.
    if (tabellenlaenge % 8 != 0 || tabellenlaenge > inhalt.Length - 8)
    {
      return [];
    }
    // The name length sits directly after the entries, which follow the 4-byte entry length.
    uint namenslaenge = BinaryPrimitives.ReadUInt32LittleEndian(inhalt[(4 + (int)tabellenlaenge)..]);
    int namenStart = 8 + (int)tabellenlaenge;
    if (namenslaenge > inhalt.Length - namenStart)
    {
      return [];
    }
    ReadOnlySpan<byte> namen = inhalt.Slice(namenStart, (int)namenslaenge);
    List<ArSymbol> ergebnis = [];
    for (int i = 0; i < tabellenlaenge / 8; i++)
    {
      uint namensVersatz = BinaryPrimitives.ReadUInt32LittleEndian(inhalt[(4 + i * 8)..]);
      uint kopfVersatz = BinaryPrimitives.ReadUInt32LittleEndian(inhalt[(8 + i * 8)..]);
      if (namensVersatz >= namen.Length)
      {
        throw new InvalidDataException("Ein BSD-Symbol verweist hinter die Namenstabelle.");
      }
      ReadOnlySpan<byte> ab = namen[(int)namensVersatz..];
      // Gelesen wird bis zum `\0`, fehlt es, bis zum Ende der Namenstabelle.
      int ende = ab.IndexOf((byte)0);
      string name = Encoding.UTF8.GetString(ende >= 0 ? ab[..ende] : ab);
      if (!nachKopf.TryGetValue(kopfVersatz, out string? mitglied))
      {
        throw new InvalidDataException($"Das Symbol \"{name}\" verweist auf keinen Mitgliedskopf (Versatz {kopfVersatz}).");
      }
      ergebnis.Add(new ArSymbol(name, mitglied));
    }
    return ergebnis;
  }

  /// <summary>Der dezimale Wert eines mit <c>' '</c> gefuellten ASCII-Feldes.</summary>
  private static long? Dezimal(ReadOnlySpan<byte> feld)
  {
    long wert = 0;
    int ziffern = 0;
    foreach (byte b in feld)
    {
      if (b == (byte)' ')
      {
        if (ziffern > 0)
        {
          break;
        }
        continue;
      }
      // Eighteen digits stay below 10^18, so the value cannot overflow a long. Leading spaces are
      // skipped, the first space after a digit ends the field, and an all-space field yields null.
      if (b is < (byte)'0' or > (byte)'9' || ziffern >= 18)
      {
        return null;
      }
      wert = wert * 10 + (b - (byte)'0');
      ziffern++;
    }
    return ziffern == 0 ? null : wert;
  }

  /// <summary>Der oktale Wert eines mit <c>' '</c> gefuellten ASCII-Feldes.</summary>
  private static long? Oktal(ReadOnlySpan<byte> feld)
  {
    long wert = 0;
    int ziffern = 0;
    foreach (byte b in feld)
    {
      if (b == (byte)' ')
      {
        if (ziffern > 0)
        {
          break;
        }
        continue;
      }
      // Twenty octal digits are 60 bits, which fits in a long.
      if (b is < (byte)'0' or > (byte)'7' || ziffern >= 20)
      {
        return null;
      }
      wert = wert * 8 + (b - (byte)'0');
      ziffern++;
    }
    return ziffern == 0 ? null : wert;
  }

  /// <summary>Ein Mitglied: Name, Kopfversatz, Inhaltsbereich und die Kopfangaben.</summary>
  private readonly record struct Mitglied(string Name, int KopfVersatz, int Start, int Laenge, DateTimeOffset Mtime, UnixFileMode? Rechte, int? Uid, int? Gid);

  /// <summary>Die mitgefuehrte Symboltabelle samt ihrer Tabellenart.</summary>
  private readonly record struct Tabelle(SymbolArt Art, int Start, int Laenge);

  private enum SymbolArt { Gnu32, Gnu64, Bsd }

  private sealed record Archiv(List<Mitglied> Mitglieder, Tabelle? Symboltabelle);
}
