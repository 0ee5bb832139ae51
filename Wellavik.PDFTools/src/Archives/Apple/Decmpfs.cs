using global::System;
using global::System.Buffers.Binary;
using global::System.Collections.Generic;
using global::System.IO;
using global::System.IO.Compression;

namespace Wellavik.PDFTools.Archives.Apple;

// das decmpfs-Verfahren komprimierter Dateien: der Kopf im Attribut nennt Verfahren und
// entpackte Groesse. Kleine Dateien tragen ihre Daten im Attribut selbst, die anderen im
// Ressourcenzweig in Stuecken zu je 64 KiB, gefunden ueber eine Stuecktafel (.4/.10) oder
// eine Versatztafel (.8/.12). Jedes Stueck wird nach dem Verfahren der Datei entpackt:
// zlib (.3/.4), LZVN (.7/.8), Klartext (.9/.10) oder LZFSE (.11/.12)
internal static class Decmpfs {
    private const int Stueck = 65536;
    /// <summary>
    /// keeps every accepted size castable to int, which the (int)groesse cast for attribute data
    /// and the byte-array result rely on
    /// </summary>
    private const long HoechsteGroesse = int.MaxValue - 64L;

    // die entpackte Groesse aus dem Kopf oder null, wenn der Kopf kein decmpfs-Kopf ist
    // oder die Groesse zu gross ist
    public static long? Groesse(byte[] kopf) {
        // a header shorter than 16 bytes cannot hold the tag, the method at offset 4 and the size
        // at offset 8
        if (kopf == null || kopf.Length < 16 || !kopf.AsSpan(0, 4).SequenceEqual("fpmc"u8)) {
            return null;
        }
        ulong g = BinaryPrimitives.ReadUInt64LittleEndian(kopf.AsSpan(8));
        return g <= HoechsteGroesse ? (long)g : null;
    }

    // entpackt eine als komprimiert markierte Datei; ressourcenZweig liest den
    // Ressourcenzweig der Datei, wenn das Verfahren ihre Daten dort ablegt
    public static byte[] Entpacke(string name, byte[] kopf, Func<byte[]> ressourcenZweig) {
        if (kopf == null) {
            throw new InvalidDataException($"Die Datei '{name}' ist als komprimiert markiert, traegt aber kein decmpfs-Attribut.");
        }
        if (kopf.Length < 16 || !kopf.AsSpan(0, 4).SequenceEqual("fpmc"u8)) {
            throw new InvalidDataException($"Das decmpfs-Attribut der Datei '{name}' traegt nicht die Kennung 'fpmc'.");
        }
        uint verfahren = BinaryPrimitives.ReadUInt32LittleEndian(kopf.AsSpan(4));
        long groesse = Groesse(kopf) ?? throw new InvalidDataException($"Die Datei '{name}' nennt eine unmoegliche entpackte Groesse.");

        byte[] ergebnis;
        switch (verfahren) {
            case 3: case 7: case 9: case 11: // im Attribut kommt das Einzelstueck
                // the attribute's payload begins right after its 16-byte header
                ergebnis = StueckEntpacken(verfahren, kopf.AsSpan(16), (int)groesse);
                break;
            case 4: case 10: { // Stuecke im Ressourcenzweig ueber die Stuecktafel
                var zweig = Zweig(name, ressourcenZweig);
                ergebnis = Stuecke(verfahren, KlassischeTafel(zweig, groesse), groesse);
                break;
            }
            case 8: case 12: // Stuecke im Ressourcenzweig ueber die Versatztafel
                ergebnis = Stuecke(verfahren, VersatzTafel(Zweig(name, ressourcenZweig), groesse), groesse);
                break;
            case 13: case 14: // LZBITMAP, unveroeffentlicht
                throw new NotSupportedException($"Die Datei '{name}' ist mit LZBITMAP komprimiert; das Verfahren ist unveroeffentlicht und nicht umgesetzt.");
            default:
                throw new NotSupportedException($"Die Datei '{name}' nutzt das decmpfs-Verfahren {verfahren}; das ist nicht umgesetzt.");
        }
        // the attribute case returns its piece unchecked, so a short or long result is only caught
        // here
        if (ergebnis.Length != groesse) {
            throw new InvalidDataException($"Die Datei '{name}' entpackt zu {ergebnis.Length} statt {groesse} Bytes.");
        }
        return ergebnis;
    }

    // den Ressourcenzweig einer Datei verlangen; fehlt er, ist das ein Archivfehler
    private static byte[] Zweig(string name, Func<byte[]> ressourcenZweig) {
        // a null delegate counts the same as a missing fork
        byte[] zweig = ressourcenZweig?.Invoke();
        return zweig ?? throw new InvalidDataException($"Der Datei '{name}' fehlt der Ressourcenzweig, in dem ihre Daten liegen.");
    }

    // der Zweig nennt am Anfang im Big-Endian den Datenanfang; vier Byte dahinter stehen
    // die Stueckzahl und je Stueck {versatz, laenge} im Little-Endian, die Versaetze ab
    // der Stueckzahl gezaehlt
    private static (byte[] Zweig, List<(int Versatz, int Laenge)> Stuecke) KlassischeTafel(byte[] zweig, long groesse) {
        if (zweig.Length < 16) {
            throw new InvalidDataException("Der Ressourcenzweig ist zu kurz fuer seinen Kopf.");
        }
        uint start = BinaryPrimitives.ReadUInt32BigEndian(zweig);
        // long arithmetic so a short fork cannot wrap; start + 8 <= length leaves room for the
        // skipped dword and the four-byte piece count, and makes the int cast safe
        if (start > zweig.Length - 8L) {
            throw new InvalidDataException("Der Ressourcenzweig nennt einen Datenanfang ausserhalb.");
        }
        int tafel = (int)start + 4;
        uint anzahl = BinaryPrimitives.ReadUInt32LittleEndian(zweig.AsSpan(tafel));
        long stuecke = (groesse + Stueck - 1) / Stueck;
        // the count must equal the rounded-up piece count, e.g. 200000 bytes gives 4 pieces, and
        // its 8-byte entries must fit behind the count
        if (anzahl != (ulong)stuecke || anzahl > (zweig.Length - tafel - 4) / 8) {
            throw new InvalidDataException("Die Stuecktafel des Ressourcenzweigs passt nicht zur Dateigroesse.");
        }
        var liste = new List<(int, int)>((int)anzahl);
        for (int i = 0; i < (int)anzahl; i++) {
            uint versatz = BinaryPrimitives.ReadUInt32LittleEndian(zweig.AsSpan(tafel + 4 + i * 8));
            uint laenge = BinaryPrimitives.ReadUInt32LittleEndian(zweig.AsSpan(tafel + 8 + i * 8));
            // int plus uint widens to long, so a large offset cannot overflow; Pruefe rejects
            // anything outside the fork
            liste.Add(Pruefe(zweig, tafel + versatz, laenge));
        }
        return (zweig, liste);
    }

    // die Versatztafel am Anfang des Zweigs ist (Stuecke+1) Little-Endian-dwords lang;
    // je zwei benachbarte Eintraege grenzen ein Stueck ein
    private static (byte[] Zweig, List<(int Versatz, int Laenge)> Stuecke) VersatzTafel(byte[] zweig, long groesse) {
        int stuecke = (int)((groesse + Stueck - 1) / Stueck);
        // the size limit caps stuecke at 32768, so this product cannot overflow; an empty file
        // still needs the one closing dword
        if ((stuecke + 1) * 4 > zweig.Length) {
            throw new InvalidDataException("Die Versatztafel des Ressourcenzweigs ist abgeschnitten.");
        }
        var liste = new List<(int Versatz, int Laenge)>(stuecke);
        for (int i = 0; i < stuecke; i++) {
            uint versatz = BinaryPrimitives.ReadUInt32LittleEndian(zweig.AsSpan(i * 4));
            uint bis = BinaryPrimitives.ReadUInt32LittleEndian(zweig.AsSpan((i + 1) * 4));
            if (bis < versatz) {
                throw new InvalidDataException("Die Versatztafel des Ressourcenzweigs laeuft rueckwaerts.");
            }
            liste.Add(Pruefe(zweig, versatz, bis - versatz));
        }
        return (zweig, liste);
    }

    // ein Stueck ausserhalb des Zweigs ist ein Archivfehler
    private static (int Versatz, int Laenge) Pruefe(byte[] zweig, long versatz, uint laenge) {
        // versatz equal to the length is allowed only with laenge 0; the subtraction stays in long
        if (versatz < 0 || versatz > zweig.Length || laenge > zweig.Length - versatz) {
            throw new InvalidDataException("Ein Stueck des Ressourcenzweigs liegt ausserhalb.");
        }
        return ((int)versatz, (int)laenge);
    }

    // die Stuecke je 64 KiB nach ihrem Verfahren entpacken und aneinanderhaengen
    private static byte[] Stuecke(uint verfahren, (byte[] Zweig, List<(int Versatz, int Laenge)> Stuecke) t, long groesse) {
        using var ergebnis = new MemoryStream();
        long rest = groesse;
        foreach (var (versatz, laenge) in t.Stuecke) {
            // every piece but the last yields a full 64 KiB, e.g. 200000 bytes give 65536 three
            // times, then 3392
            int soll = (int)Math.Min(Stueck, rest);
            byte[] stueck = StueckEntpacken(verfahren, t.Zweig.AsSpan(versatz, laenge), soll);
            if (stueck.Length != soll) {
                throw new InvalidDataException($"Ein decmpfs-Stueck liefert {stueck.Length} statt {soll} Bytes.");
            }
            ergebnis.Write(stueck);
            rest -= soll;
        }
        return ergebnis.ToArray();
    }

    // ein Stueck entpacken; ein Kennbyte vorn kann anzeigen, dass der Rest Klartext ist
    private static byte[] StueckEntpacken(uint verfahren, ReadOnlySpan<byte> d, int soll) {
        if (d.Length == 0) {
            // an empty piece is only valid when nothing is expected, such as an empty file
            return soll == 0 ? [] : throw new InvalidDataException("Ein decmpfs-Stueck ist leer.");
        }
        switch (verfahren) {
            case 3: case 4: // zlib; 0xF im unteren Halbbyte heisst Klartext
                return (d[0] & 0xF) != 0xF ? Zlib(d, soll) : d[1..].ToArray();
            case 7: case 8: // LZVN; 0x06 heisst Klartext
                return d[0] != 0x06 ? LzfseDecoder.DecodeLzvn(d, soll) : d[1..].ToArray();
            case 9: case 10: // Klartext hinter einem Kennbyte
                // the first byte is always dropped here, without looking at it
                return d[1..].ToArray();
            default: // .11/.12: LZFSE; 0xFF heisst Klartext
                return d[0] != 0xFF ? LzfseDecoder.Decode(d, soll) : d[1..].ToArray();
        }
    }

    // ein zlib-Strom; mehr Bytes als angekuendigt sind ein Fehler
    private static byte[] Zlib(ReadOnlySpan<byte> d, int soll) {
        try {
            using var quelle = new MemoryStream(d.ToArray());
            using var dekomp = new ZLibStream(quelle, CompressionMode.Decompress);
            using var ziel = new MemoryStream();
            var puffer = new byte[16384];
            int n;
            while ((n = dekomp.Read(puffer, 0, puffer.Length)) > 0) {
                // checked before writing, so an oversized stream is refused at the first surplus
                // chunk; short output is caught by the callers
                if (ziel.Length + n > soll) {
                    throw new InvalidDataException("Ein zlib-Stueck einer komprimierten Datei liefert mehr Bytes als angekuendigt.");
                }
                ziel.Write(puffer, 0, n);
            }
            return ziel.ToArray();
        } catch (Exception e) when (e is IOException or ArgumentException) {
            throw new InvalidDataException("Ein zlib-Stueck einer komprimierten Datei liess sich nicht entpacken.", e);
        }
    }
}
