using System;
using System.Collections.Generic;
using System.IO;

namespace Wellavik.PDFTools.Archives;

/// <summary>
/// Kodiert einen Datenstrom in einen Zstandard-Rahmen. Der Rahmen ist die Gegenstelle zum
/// <see cref="ZstdDecoder"/>.
/// </summary>
/// <remarks>
/// <para>
/// Inhalte bis acht Mebibyte bekommen einen Rahmen mit Einzelsegment, größere einen Fensterlogarithmus,
/// der den Inhalt deckt, höchstens aber <see cref="MaxFensterLog"/>. Der Rahmenkopf trägt die Inhaltsgröße,
/// auf Wunsch folgt am Ende die Prüfsumme.
/// </para>
/// <para>
/// Jeder Block wird als Wiederholung eines einzigen Bytes geschrieben, wenn er nur aus diesem besteht,
/// sonst gepackt, wenn das kleiner wird, und andernfalls roh.
/// </para>
/// </remarks>
public static class ZstdEncoder
{
  /// <summary>Größte Menge Inhalt je Block.</summary>
  public const int Blockgroesse = 64 * 1024;

  /// <summary>
  /// Frame magic number; Encode writes it lowest byte first, as 28 B5 2F FD.
  /// </summary>
  private const uint Kennung = 0xFD2FB528;
  /// <summary>Größter Fensterlogarithmus, den der Kodierer im Fensterbyte meldet.</summary>
  private const int MaxFensterLog = 27;

  /// <summary>Größte Inhaltsmenge, für die der Kodierer einen Einzelsegment-Rahmen schreibt.</summary>
  private const int EinzelsegmentGrenze = 8 * 1024 * 1024;

  /// <summary>Kodiert den Datenstrom in einen Zstandard-Rahmen.</summary>
  public static byte[] Encode(ReadOnlySpan<byte> daten) => Encode(daten, null);

  /// <summary>Kodiert den Datenstrom mit den gegebenen Optionen (<see cref="ZstdEncodeOptions"/>: Prüfsumme und Suchtiefe).</summary>
  public static byte[] Encode(
    ReadOnlySpan<byte> daten,
    ZstdEncodeOptions optionen)
  {
    var optionenEcht = optionen ?? new ZstdEncodeOptions();
    // The match finder and the checksum take an array, so the span is copied once here.
    var daten0 = daten.ToArray();
    using var aus = new MemoryStream();
    //
    // Rahmenkopf: die Kennung und der Größenkopf
    //
    aus.WriteByte(0x28);
    aus.WriteByte(0xB5);
    aus.WriteByte(0x2F);
    aus.WriteByte(0xFD);
    // Up to 8 MiB the frame is single-segment: no window byte is written, and the decoder takes
    // the content size as the window.
    var einzelsegment = daten0.Length <= EinzelsegmentGrenze;
    var fensterLog = 10;
    if (!einzelsegment)
    {
      // Only larger content gets a window. Such content exceeds 2^23 bytes, so the loop ends at 24
      // or more: 9 MiB gives 24, a 16 MiB window. Content beyond 2^27 bytes is capped at 27.
      while (fensterLog < MaxFensterLog && (1L << fensterLog) < daten0.Length)
        fensterLog++;
    }
    var inhaltsgroesse = daten0.Length;
    // Size kind 0 is one byte and is valid only with the single-segment flag, which any content
    // under 256 bytes has. Kind 1 stores the size minus 256 in two bytes. Kind 2 uses four bytes.
    var groessenArt = inhaltsgroesse < 256 ? 0
      : inhaltsgroesse <= 256 + 0xFFFF ? 1 : 2;
    // Descriptor byte: size kind in bits 7-6, single segment in bit 5, checksum in bit 2. For
    // example, 300 bytes with a checksum give 0x64.
    aus.WriteByte((byte)((groessenArt << 6) | (einzelsegment ? 32 : 0)
      | (optionenEcht.Pruefsumme ? 4 : 0)));
    if (!einzelsegment)
      aus.WriteByte((byte)((fensterLog - 10) << 3));
    switch (groessenArt)
    {
      case 0:
        aus.WriteByte((byte)inhaltsgroesse);
        break;
      case 1:
        // For example, 300 is written as 0x2C, 0x00.
        var klein = inhaltsgroesse - 256;
        aus.WriteByte((byte)klein);
        aus.WriteByte((byte)(klein >> 8));
        break;
      default:
        aus.WriteByte((byte)inhaltsgroesse);
        aus.WriteByte((byte)(inhaltsgroesse >> 8));
        aus.WriteByte((byte)(inhaltsgroesse >> 16));
        aus.WriteByte((byte)(inhaltsgroesse >> 24));
        break;
    }
    //
    // Blöcke kodieren: je Block die am wenigsten kostende Form der Drei
    //
    var fenster = einzelsegment ? Math.Max(1, daten0.Length) : 1 << fensterLog;
    var sucher = new ZstdUebereinstimmungssucher(daten0, fenster, optionenEcht.Suchtiefe);
    if (daten0.Length == 0)
    {
      // Even empty content needs one block: an empty raw last block with header bytes 01 00 00.
      SchreibeBlockkopf(aus, 0, 0, true);
    }
    else
    {
      var position = 0;
      while (position < daten0.Length)
      {
        // Blocks stay below the Zstandard limit of 128 KiB per block, and 65536 fits the 21-bit
        // size field of the block header.
        var laenge = Math.Min(Blockgroesse, daten0.Length - position);
        var letzter = position + laenge >= daten0.Length;
        SchreibeBlock(aus, daten0, position, laenge, letzter, sucher);
        position += laenge;
      }
    }
    //
    // Unterste 32 Bits der xxHash64-Prüfsumme ohne Startwert, auf den Inhalt berechnet
    //
    if (optionenEcht.Pruefsumme)
    {
      // The frame checksum is the low 32 bits of XXH64 with seed 0 over the uncompressed content,
      // written little-endian after the last block.
      var pruefsumme = (uint)(XxHash64.Berechne(daten0, 0) & 0xFFFFFFFFUL);
      aus.WriteByte((byte)pruefsumme);
      aus.WriteByte((byte)(pruefsumme >> 8));
      aus.WriteByte((byte)(pruefsumme >> 16));
      aus.WriteByte((byte)(pruefsumme >> 24));
    }
    return aus.ToArray();
  }

  //
  // ===================================================================
  // Ein Block
  // ===================================================================
  //

  private static void SchreibeBlock(
    MemoryStream aus,
    byte[] inhalt,
    int von,
    int laenge,
    bool letzter,
    ZstdUebereinstimmungssucher sucher)
  {
    var (sequenzen, literale) = sucher.Suche(von, von + laenge);
    //
    // Besteht der Block aus einem einzigen Bytewert, so wird er als Wiederholung geschrieben
    //
    var gleich = true;
    // A one-byte block counts as uniform and becomes a run block.
    for (var i = 1; i < laenge; i++)
      if (inhalt[von + i] != inhalt[von])
      {
        gleich = false;
        break;
      }
    if (gleich)
    {
      SchreibeBlockkopf(aus, laenge, 1, letzter);
      aus.WriteByte(inhalt[von]);
      return;
    }
    var gepackt = PackeBlock(sequenzen, literale);
    // A packed block is kept only when it is strictly shorter than the raw content. If either
    // section cannot be encoded, PackeBlock gives null and the block goes out raw.
    if (gepackt != null && gepackt.Length < laenge)
    {
      SchreibeBlockkopf(aus, gepackt.Length, 2, letzter);
      aus.Write(gepackt, 0, gepackt.Length);
      return;
    }
    SchreibeBlockkopf(aus, laenge, 0, letzter);
    aus.Write(inhalt, von, laenge);
  }

  /// <summary>
  /// Blockkopf: 24 Bits; Bit 0 letzter Block, Bits 1-2 Form, Bits 3-23 Menge (Inhaltsmenge bei Formen 0 und 1,
  /// gepackte Menge bei Form 2).
  /// </summary>
  private static void SchreibeBlockkopf(MemoryStream aus, int groesse, int art, bool letzter)
  {
    // For example, a 65536-byte raw last block gives 0x080001, written as 01 00 08.
    var wert = (groesse << 3) | (art << 1) | (letzter ? 1 : 0);
    aus.WriteByte((byte)wert);
    aus.WriteByte((byte)(wert >> 8));
    aus.WriteByte((byte)(wert >> 16));
  }

  // ===================================================================
  // Die packende Form
  // ===================================================================

  /// <summary>
  /// Baut aus Sequenzen und losen Literalen den Nutzdatenteil eines gepackten Blocks; <c>null</c>, wenn einer der
  /// beiden Teile nicht darstellbar ist (siehe <see cref="PackeLiterale"/>, <see cref="PackeSequenzen"/>).
  /// </summary>
  private static byte[] PackeBlock(List<ZstdSequenz> sequenzen, byte[] literale)
  {
    var lits = PackeLiterale(literale);
    var seqs = PackeSequenzen(sequenzen);
    if (lits == null || seqs == null)
      return null;
    var nutz = new byte[lits.Length + seqs.Length];
    lits.CopyTo(nutz, 0);
    seqs.CopyTo(nutz, lits.Length);
    return nutz;
  }

  /// <summary>
  /// Packt die losen Literale eines Blocks: leer, als Wiederholung eines einzigen Bytes, Huffman-gepackt, wenn das
  /// kleiner wird, sonst roh. <c>null</c>, wenn der Abschnitt für den Literalkopf zu groß ist.
  /// </summary>
  private static byte[] PackeLiterale(byte[] literale)
  {
    using var aus = new MemoryStream();
    if (literale.Length == 0)
    {
      // With no literals the section is a raw header with size 0, the single byte 0x00.
      SchreibeLiteralkopf(aus, 0, 0);
      return aus.ToArray();
    }
    // Above 20 bits the size no longer fits the three-byte header.
    if (literale.Length > 0xFFFFF)
      return null;
    //
    // Alles ein einziges Bytezeichen
    //
    var gleich = true;
    for (var i = 1; i < literale.Length; i++)
      if (literale[i] != literale[0])
      {
        gleich = false;
        break;
      }
    if (gleich)
    {
      SchreibeLiteralkopf(aus, 1, literale.Length);
      aus.WriteByte(literale[0]);
      return aus.ToArray();
    }
    //
    // Sonst lose oder gepackt, je nachdem, was kleiner wird
    //
    var haeufigkeiten = new int[256];
    foreach (var b in literale)
      haeufigkeiten[b]++;
    var kodierer = ZstdHuffmanKodierer.Baue(haeufigkeiten);
    if (kodierer != null)
    {
      var nutz = BaueHuffmanNutzlast(kodierer, literale, out var form);
      // A compressed-literals header takes up to five bytes, so Huffman is used only if the
      // payload plus that still undercuts the literal count.
      if (nutz != null && nutz.Length + 5 < literale.Length)
      {
        SchreibeGepacktenLiteralkopf(aus, form, literale.Length, nutz.Length);
        aus.Write(nutz, 0, nutz.Length);
        return aus.ToArray();
      }
    }
    SchreibeLiteralkopf(aus, 0, literale.Length);
    aus.Write(literale, 0, literale.Length);
    return aus.ToArray();
  }

  /// <summary>
  /// Baut den Nutzdatenteil eines gepackten Literalabschnitts: die Huffman-Beschreibung und dahinter einen Strom
  /// oder die drei Streifenlängen und vier Streifen. <c>null</c>, wenn eine Größe das Feld des Kopfes überläuft.
  /// </summary>
  private static byte[] BaueHuffmanNutzlast(
    ZstdHuffmanKodierer kodierer,
    byte[] literale,
    out int form)
  {
    using var aus = new MemoryStream();
    aus.Write(kodierer.Beschreibung, 0, kodierer.Beschreibung.Length);
    int grenze;
    // Up to 1023 literals use one stream with 10-bit sizes. Above that come four streams, with
    // 14-bit sizes up to 16383 and 18-bit sizes otherwise.
    if (literale.Length <= 1023)
    {
      form = 0;
      grenze = 1023;
      var strom = kodierer.KodiereStrom(literale);
      aus.Write(strom, 0, strom.Length);
    }
    else
    {
      form = literale.Length <= 16383 ? 2 : 3;
      grenze = form == 2 ? 16383 : 262143;
      // The first three streams get a rounded-up quarter and the fourth gets the rest, so 1025
      // literals split into 257, 257, 257 and 254.
      var viertel = (literale.Length + 3) / 4;
      var streifen = new byte[4][];
      for (var i = 0; i < 4; i++)
      {
        var anfang = i * viertel;
        var laenge = i < 3 ? viertel : literale.Length - 3 * viertel;
        streifen[i] = kodierer.KodiereStrom(literale.AsSpan(anfang, laenge));
      }
      //
      // Die Längen der ersten drei Streifen haben je sechzehn Bits.
      //
      for (var i = 0; i < 3; i++)
      {
        // The jump table holds only the first three sizes, 16 bits each; the fourth follows from
        // the total.
        if (streifen[i].Length > 0xFFFF)
        {
          //
          // Ein überlaufender Streifen scheidet die Form aus.
          //
          return null;
        }
        aus.WriteByte((byte)streifen[i].Length);
        aus.WriteByte((byte)(streifen[i].Length >> 8));
      }
      foreach (var st in streifen)
        aus.Write(st, 0, st.Length);
    }
    var ergebnis = aus.ToArray();
    // The whole payload, including the description and the jump table, must fit the
    // compressed-size field of the chosen header.
    return ergebnis.Length <= grenze ? ergebnis : null;
  }

  /// <summary>
  /// Literalkopf für rohe (Form 0) und wiederholte (Form 1) Literale: ein, zwei oder drei Bytes je nach Größe.
  /// </summary>
  private static void SchreibeLiteralkopf(MemoryStream aus, int art, int groesse)
  {
    // The size format sits in bits 2-3: one byte holds 5 size bits, two bytes 12 and three bytes
    // 20. For example, 100 raw literals give 0x44, 0x06.
    if (groesse <= 31)
    {
      aus.WriteByte((byte)((groesse << 3) | art));
    }
    else if (groesse <= 4095)
    {
      aus.WriteByte((byte)(art | 4 | ((groesse & 0x0F) << 4)));
      aus.WriteByte((byte)(groesse >> 4));
    }
    else
    {
      aus.WriteByte((byte)(art | 12 | ((groesse & 0x0F) << 4)));
      aus.WriteByte((byte)((groesse >> 4) & 0xFF));
      aus.WriteByte((byte)((groesse >> 12) & 0xFF));
    }
  }

  /// <summary>Kopf gepackter Literale: Form 0 mit einem Strom und 10-Bit-Größen, Form 2 mit 14-Bit-, sonst mit 18-Bit-Größen.</summary>
  private static void SchreibeGepacktenLiteralkopf(
    MemoryStream aus,
    int form,
    int roh,
    int gepackt)
  {
    switch (form)
    {
      case 0:
      {
        // Type 2 goes in bits 0-1 and the size format in bits 2-3, followed by the regenerated and
        // then the compressed size. For example, 500 literals packed into 300 bytes give 42 1F 4B.
        var h = (uint)(2 | (roh << 4) | (gepackt << 14));
        aus.WriteByte((byte)h);
        aus.WriteByte((byte)(h >> 8));
        aus.WriteByte((byte)(h >> 16));
        break;
      }
      case 2:
      {
        var h = (uint)(10 | (roh << 4) | (gepackt << 18));
        aus.WriteByte((byte)h);
        aus.WriteByte((byte)(h >> 8));
        aus.WriteByte((byte)(h >> 16));
        aus.WriteByte((byte)(h >> 24));
        break;
      }
      default:
      {
        // Here 4 + 18 + 18 bits exceed 32, hence the 64-bit value.
        ulong h = 14 | ((uint)roh << 4) | ((ulong)gepackt << 22);
        for (var i = 0; i < 5; i++)
          aus.WriteByte((byte)(h >> (8 * i)));
        break;
      }
    }
  }

  /// <summary>
  /// Baut den Folgenteil eines gepackten Blocks: die Anzahl der Sequenzen, das Formbyte für Literallängen,
  /// Abstände und Übereinstimmungslängen, die Tabellenbeschreibungen und zuletzt den rückwärts zu lesenden
  /// Bitstrom. <c>null</c>, wenn ein Wert nicht darstellbar ist.
  /// </summary>
  private static byte[] PackeSequenzen(List<ZstdSequenz> sequenzen)
  {
    using var aus = new MemoryStream();
    var anzahl = sequenzen.Count;
    if (anzahl == 0)
    {
      // Without sequences the section is one zero byte, with no mode byte and no tables.
      aus.WriteByte(0);
      return aus.ToArray();
    }
    if (!SchreibeSequenzzahl(aus, anzahl))
      return null;
    var cs = new byte[anzahl];
    var cl = new byte[anzahl];
    var co = new byte[anzahl];
    var rl = new uint[anzahl];
    var rm = new uint[anzahl];
    var ro = new uint[anzahl];
    var zl = new int[anzahl];
    var zm = new int[anzahl];
    var zo = new int[anzahl];
    var zaehlLit = new int[36];
    var zaehlLang = new int[53];
    var zaehlAbst = new int[29];
    for (var i = 0; i < anzahl; i++)
    {
      var s = sequenzen[i];
      // Each length is split into a code and the extra bits above that code's base. A length that
      // cannot be represented drops the packed form.
      var lc = LiteralLaengenCode(s.LiteralLaenge);
      if (lc < 0)
        return null;
      cs[i] = (byte)lc;
      zl[i] = ZstdDecoder.LiteralZusatzbits[lc];
      rl[i] = (uint)(s.LiteralLaenge - ZstdDecoder.LiteralGrundwert[lc]);
      zaehlLit[lc]++;
      var mc = UebereinstimmungsCode(s.Laenge);
      if (mc < 0)
        return null;
      cl[i] = (byte)mc;
      zm[i] = ZstdDecoder.UebereinstimmungZusatzbits[mc];
      rm[i] = (uint)(s.Laenge - ZstdDecoder.UebereinstimmungGrundwert[mc]);
      zaehlLang[mc]++;
      // Offset values 1 to 3 stand for repeat offsets, which are never produced here, so a
      // distance is stored as distance + 3. Its code is the highest set bit, and the bits below it
      // are extra bits: distance 10 gives value 13, code 3 and extra 5 in three bits. Codes above
      // 28 lie outside the offset alphabet.
      var wert = s.Abstand + 3L;
      var hoechstes = ZstdRueckwaertsleser.HoechstesBit((uint)wert);
      if (s.Abstand <= 0 || hoechstes > 28)
        return null;
      co[i] = (byte)hoechstes;
      zo[i] = hoechstes;
      ro[i] = (uint)(wert - (1L << hoechstes));
      zaehlAbst[hoechstes]++;
    }
    // The alphabet limits 35, 28 and 52 and the accuracy limits 9, 8 and 9 are those of the
    // Zstandard format.
    var folgencodetabelle = BaueTabelle(zaehlLit, 35, 9, anzahl);
    var abstandscodetabelle = BaueTabelle(zaehlAbst, 28, 8, anzahl);
    var laengentabelle = BaueTabelle(zaehlLang, 52, 9, anzahl);
    // Mode byte: literal lengths in bits 7-6, offsets in bits 5-4, match lengths in bits 3-2. The
    // descriptions follow in that same order.
    aus.WriteByte((byte)((folgencodetabelle.Form << 6) | (abstandscodetabelle.Form << 4) | (laengentabelle.Form << 2)));
    aus.Write(folgencodetabelle.Beschreibung, 0, folgencodetabelle.Beschreibung.Length);
    aus.Write(abstandscodetabelle.Beschreibung, 0, abstandscodetabelle.Beschreibung.Length);
    aus.Write(laengentabelle.Beschreibung, 0, laengentabelle.Beschreibung.Length);
    //
    // Strom rückwärts schreiben, denn der Decodierer liest ihn von hinten;
    // die Anfangszustände kommen zuletzt und werden zuerst gelesen
    //
    var schreiber = new ZstdBitschreiber();
    // Encoding runs from the last sequence back to the first, so it starts in any state that
    // carries the last sequence's codes.
    var zf = folgencodetabelle.Kodierer.IrgendeinZustand(cs[anzahl - 1]);
    var za = abstandscodetabelle.Kodierer.IrgendeinZustand(co[anzahl - 1]);
    var zm2 = laengentabelle.Kodierer.IrgendeinZustand(cl[anzahl - 1]);
    // For each sequence the decoder reads the offset, match and literal extra bits, then updates
    // the literal, match and offset states. Because it reads backwards, they are written here in
    // the reverse order.
    for (var i = anzahl - 1; i >= 0; i--)
    {
      schreiber.Schreibe(rl[i], zl[i]);
      schreiber.Schreibe(rm[i], zm[i]);
      schreiber.Schreibe(ro[i], zo[i]);
      if (i > 0)
      {
        // This picks the state for the previous sequence's code whose transition lands in the
        // current state, and writes the bits that select it.
        za = abstandscodetabelle.Kodierer.Schreibe(schreiber, co[i - 1], za);
        zm2 = laengentabelle.Kodierer.Schreibe(schreiber, cl[i - 1], zm2);
        zf = folgencodetabelle.Kodierer.Schreibe(schreiber, cs[i - 1], zf);
      }
    }
    // After the loop each state carries the first sequence's code. They are written last, as
    // match, offset, literal, so they are read first, as literal, offset, match.
    schreiber.Schreibe((uint)zm2, laengentabelle.Kodierer.Genauigkeit);
    schreiber.Schreibe((uint)za, abstandscodetabelle.Kodierer.Genauigkeit);
    schreiber.Schreibe((uint)zf, folgencodetabelle.Kodierer.Genauigkeit);
    var strom = schreiber.Beende(); // mit Endmarke
    aus.Write(strom, 0, strom.Length);
    return aus.ToArray();
  }

  /// <summary>Anzahl der Sequenzen: unter 128 ein Byte, unter 32512 zwei, sonst drei; <c>false</c>, wenn die Anzahl nicht darstellbar ist.</summary>
  private static bool SchreibeSequenzzahl(MemoryStream aus, int anzahl)
  {
    if (anzahl < 128)
    {
      aus.WriteByte((byte)anzahl);
      return true;
    }
    if (anzahl < 32512)
    {
      aus.WriteByte((byte)(128 + (anzahl >> 8)));
      aus.WriteByte((byte)anzahl);
      return true;
    }
    if (anzahl <= 32512 + 0xFFFF)
    {
      var klein = anzahl - 32512;
      aus.WriteByte(255);
      aus.WriteByte((byte)klein);
      aus.WriteByte((byte)(klein >> 8));
      return true;
    }
    return false;
  }

  /// <summary>
  /// Wählt die Form einer Folgentabelle: Wiederholung (Form 1), wenn nur ein Code vorkommt, sonst eine eigene
  /// FSE-Beschreibung (Form 2), und baut den Kodierer dazu.
  /// </summary>
  private static (ZstdFseKodierer Kodierer, int Form, byte[] Beschreibung) BaueTabelle(
    int[] zaehler,
    int maxSymbol,
    int maxGenauigkeit,
    int gesamt)
  {
    var verschiedene = 0;
    var groesstes = 0;
    for (var i = 0; i <= maxSymbol; i++)
    {
      if (zaehler[i] > 0)
      {
        verschiedene++;
        groesstes = i;
      }
    }
    // With only one code, RLE mode 1 is used: the code is the whole description, and the stream
    // holds no state bits.
    if (verschiedene == 1)
    {
      // Nur ein Code: als Wiederholung geschrieben
      var eintrag = ZstdFseKodierer.Einzelwert((byte)groesstes);
      return (eintrag, 1, new[] { (byte)groesstes });
    }
    //
    // Sonst eine eigene FSE-Tabelle mit wenigstens fünf Bits Genauigkeit
    //
    var norm = new short[maxSymbol + 1];
    var genauigkeit = ZstdFseKodierer.Normiere(zaehler, maxSymbol, gesamt, maxGenauigkeit, norm);
    // The description ends at the highest code present; the reader leaves all codes above it at
    // zero.
    var beschreibung = ZstdFseKodierer.SchreibeBeschreibung(norm, groesstes, genauigkeit);
    var kodierer = ZstdFseKodierer.Baue(norm, groesstes, genauigkeit);
    return (kodierer, 2, beschreibung);
  }

  /// <summary>Code der Literallänge; <c>-1</c>, wenn die Länge nicht darstellbar ist.</summary>
  private static int LiteralLaengenCode(int laenge)
  {
    // The highest code whose base does not exceed the length is taken. The result is -1 when the
    // rest does not fit that code's extra bits, or when the length lies below every base.
    for (var i = ZstdDecoder.LiteralGrundwert.Length - 1; i >= 0; i--)
    {
      if (ZstdDecoder.LiteralGrundwert[i] > laenge)
        continue;
      return laenge - ZstdDecoder.LiteralGrundwert[i] < (1 << ZstdDecoder.LiteralZusatzbits[i]) ? i : -1;
    }
    return -1;
  }

  /// <summary>Code der Übereinstimmungslänge; <c>-1</c>, wenn die Länge nicht darstellbar ist.</summary>
  private static int UebereinstimmungsCode(int laenge)
  {
    for (var i = ZstdDecoder.UebereinstimmungGrundwert.Length - 1; i >= 0; i--)
    {
      if (ZstdDecoder.UebereinstimmungGrundwert[i] > laenge)
        continue;
      return laenge - ZstdDecoder.UebereinstimmungGrundwert[i] < (1 << ZstdDecoder.UebereinstimmungZusatzbits[i]) ? i : -1;
    }
    return -1;
  }
}
