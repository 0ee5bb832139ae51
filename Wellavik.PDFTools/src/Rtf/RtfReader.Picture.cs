using AlnoTo.Layout;

namespace Wellavik.PDFTools.Rtf;

public static partial class RtfReader
  {
    private sealed partial class Parser
      {
        /// <summary>Setzt ein abgeschlossenes <c>\pict</c> als Bild in den Fluss: PNG und JPEG
        /// in der Zielgroesse (<c>\picwgoal</c>/<c>\pichgoal</c>, sonst Pixel zu 0,75 pt);
        /// Metadateien und unlesbare Bilder meldet der Bericht.</summary>
        private void EmitPicture(PictureState bild)
          {
            if (bild.Kind is not ("png" or "jpeg"))
              {
                _notes.Add("Bilder ausser PNG/JPEG wurden uebergangen.");
                return;
              }
            byte[] daten = new byte[bild.Hex.Length / 2];
            for (int k = 0; k < daten.Length; k++)
              {
                daten[k] = (byte)(HexVal((byte)bild.Hex[2 * k]) * 16 + HexVal((byte)bild.Hex[2 * k + 1]));
              }
            double breite = bild.WidthTwips > 0 ? bild.WidthTwips / TwipsPerPoint : bild.WidthPixels * 0.75;
            double hoehe = bild.HeightTwips > 0 ? bild.HeightTwips / TwipsPerPoint : bild.HeightPixels * 0.75;
            if (daten.Length == 0 || !(breite > 0) || !(hoehe > 0))
              {
                _notes.Add("Ein Bild ohne Daten oder Groesse wurde uebergangen.");
                return;
              }
            // Text before the picture stays in its own paragraph ahead of it.
            FlushParagraph();
            _flow.Image(daten, breite, hoehe);
          }
      }
  }
