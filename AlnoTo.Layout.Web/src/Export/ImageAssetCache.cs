/*
 * Stores images and other bytes for export, keeping each distinct content only once. The SHA-256
 * hex digest of the bytes is the key in nachHash, which maps to the stored path and pixel size,
 * while dateien holds the bytes by path. ImportRaster and StoreBytes share both maps and one
 * running counter, so paths are numbered across both kinds of content.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;

using AlnoTo.Imaging;
using Strings;

namespace Export;

/// <summary>Sammelt eingebettete Bilddateien und legt jeden Inhalt nur einmal ab.</summary>
internal sealed class ImageAssetCache
{
  /// <summary>
  /// Maps each hash to its path and size; entries made by StoreBytes record a size of 0 by 0.
  /// </summary>
  private readonly Dictionary<String, (String Pfad, Int32 Breite, Int32 Hoehe)> nachHash = new(StringComparer.Ordinal);
  private readonly SortedDictionary<String, Byte[]> dateien = new(StringComparer.Ordinal);

  /// <summary>Die abgelegten Dateien nach Pfad.</summary>
  internal IReadOnlyDictionary<String, Byte[]> Files => dateien;

  /// <summary>Legt ein Rasterbild ab; gibt bei Erfolg <c>null</c>, sonst eine Fehlermeldung zurück.</summary>
  internal String? ImportRaster(ReadOnlyMemory<Byte> daten, out String pfad, out Int32 breite, out Int32 hoehe)
  {
    String hash = Convert.ToHexString(SHA256.HashData(daten.Span));
    // Content seen before returns the earlier path and size, and no second copy is stored.
    if (nachHash.TryGetValue(hash, out (String Pfad, Int32 Breite, Int32 Hoehe) bekannt))
    {
      (pfad, breite, hoehe) = bekannt;
      return null;
    }

    // These are set before the attempt so that the path stays empty if recognition fails.
    pfad = String.Empty;
    breite = hoehe = 0;
    Byte[] bytes;
    String endung;
    try
    {
      // PNG, JPEG, GIF and WebP are kept byte for byte; every other recognised format is decoded
      // and re-encoded as PNG.
      Rasterformat format = Rasterbild.Erkenne(daten.Span);
      (breite, hoehe) = Rasterbild.Masse(daten);
      (bytes, endung) = format switch
      {
        Rasterformat.Png  => (daten.ToArray(), StringTable.GetString0()),
        Rasterformat.Jpeg => (daten.ToArray(), StringTable.GetString1()),
        Rasterformat.Gif  => (daten.ToArray(), StringTable.GetString2()),
        Rasterformat.WebP => (daten.ToArray(), StringTable.GetString3()),
        _                 => (AlsPng(Rasterbild.Dekodiere(format, daten)), StringTable.GetString0()),
      };
    }
    catch (Exception fehler) when (fehler is InvalidDataException or NotSupportedException)
    {
      // Only these two exception types become a message, and other exceptions propagate. Nothing
      // is added to the maps, so the counter does not advance.
      return StringTable.GetString4() + fehler.GetType().Name;
    }

    // The number is the count of stored entries plus one, so the first stored content gets 1 and
    // the second gets 2.
    pfad = StringTable.GetString5() + (nachHash.Count + 1).ToString(StringTable.GetString6(), CultureInfo.InvariantCulture) + StringTable.GetString7() + endung;
    nachHash[hash] = (pfad, breite, hoehe);
    dateien[pfad] = bytes;
    return null;
  }

  /// <summary>Legt beliebige Bytes ab und gibt ihren Pfad zurück.</summary>
  internal String StoreBytes(ReadOnlyMemory<Byte> daten)
  {
    String hash = Convert.ToHexString(SHA256.HashData(daten.Span));
    if (nachHash.TryGetValue(hash, out (String Pfad, Int32 Breite, Int32 Hoehe) bekannt))
      return bekannt.Pfad;

    String pfad = StringTable.GetString5() + (nachHash.Count + 1).ToString(StringTable.GetString6(), CultureInfo.InvariantCulture) + StringTable.GetString8();
    nachHash[hash] = (pfad, 0, 0);
    dateien[pfad] = daten.ToArray();
    return pfad;
  }

  /// <summary>Schreibt ein RGBA-Bild als PNG; die Deckung entfällt, wenn alle Pixel deckend sind.</summary>
  private static Byte[] AlsPng(RgbaImage bild)
  {
    ReadOnlySpan<Byte> pixel = bild.Pixels;
    Int32 anzahl = bild.Width * bild.Height;
    Byte[] farben = new Byte[anzahl * 3];
    Byte[] deckung = new Byte[anzahl];
    // This turns false as soon as any pixel has an alpha below 255.
    Boolean undurchsichtig = true;
    for (Int32 index = 0; index < anzahl; index++)
    {
      // Each RGBA pixel is split into colour and alpha. For pixel 1, source bytes 4 to 6 go to
      // colour bytes 3 to 5, and source byte 7 goes to deckung[1].
      farben[index * 3]     = pixel[index * 4];
      farben[index * 3 + 1] = pixel[index * 4 + 1];
      farben[index * 3 + 2] = pixel[index * 4 + 2];
      deckung[index] = pixel[index * 4 + 3];
      undurchsichtig &= deckung[index] == 255;
    }
    // For a fully opaque image the alpha array is passed as null, so the PNG carries colour only.
    return PngEncoder.WriteTrueColor(bild.Width, bild.Height, farben, 3, undurchsichtig ? null : deckung, null, false);
  }
}
