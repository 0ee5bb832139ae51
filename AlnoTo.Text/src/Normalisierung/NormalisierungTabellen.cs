using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace AlnoTo.Text.Normalisierung;

/// <summary>
/// Gepackte Normalisierungsdaten fuer <see cref="Normalform"/>. Sie werden beim ersten Zugriff aus
/// den eingebetteten Unicode-Dateien gebaut (Auszug aus UnicodeData.txt und CompositionExclusions.txt,
/// Unicode 15.0.0 aus dem Debian-Paket unicode-data).
/// </summary>
internal static class NormalisierungTabellen
{
    /// <summary>
    /// Kanonische Zerlegungen, nach Zeichen sortiert: das Zeichen ab Bit 42, der erste Teil ab Bit 21,
    /// der zweite Teil in den unteren 21 Bit (0 bei einer Zerlegung in ein einziges Zeichen).
    /// </summary>
    internal static readonly ulong[] Zerlegungen;

    /// <summary>
    /// Primaere Zusammensetzungen, nach Paar sortiert: das Paar (erstes Zeichen &lt;&lt; 21 | zweites)
    /// ab Bit 21, das zusammengesetzte Zeichen in den unteren 21 Bit.
    /// </summary>
    internal static readonly ulong[] Kompositionen;

    /// <summary>
    /// Kombinationsklassen ungleich 0, nach Zeichen sortiert: das Zeichen ab Bit 8, die Klasse im
    /// unteren Byte.
    /// </summary>
    internal static readonly uint[] Kombinationsklassen;

    private const string Praefix = "AlnoTo.Text.Normalisierung.";

    static NormalisierungTabellen()
    {
        HashSet<int> ausgeschlossen = new();
        foreach (string zeile in LiesZeilen("CompositionExclusions.txt"))
        {
            string wert = zeile.Split('#')[0].Trim();
            if (wert.Length > 0) ausgeschlossen.Add(Hex(wert));
        }

        Dictionary<int, int> klassen = new();
        List<(int Zeichen, int Erstes, int Zweites)> zerlegungen = new();
        foreach (string zeile in LiesZeilen("UnicodeData.txt"))
        {
            if (zeile.Length == 0 || zeile[0] == '#') continue;

            string[] felder = zeile.Split(';');
            int cp = Hex(felder[0]);
            int klasse = int.Parse(felder[3], CultureInfo.InvariantCulture);
            if (klasse != 0) klassen[cp] = klasse;

            // Kompatibilitaetszerlegungen (<font>, <compat> ...) gehoeren nicht zu NFC und NFD.
            if (felder[5].Length == 0 || felder[5][0] == '<') continue;
            string[] teile = felder[5].Split(' ');
            zerlegungen.Add((cp, Hex(teile[0]), teile.Length > 1 ? Hex(teile[1]) : 0));
        }

        List<ulong> zerlegt = new(zerlegungen.Count);
        List<ulong> komponiert = new(zerlegungen.Count);
        foreach (var (zeichen, erstes, zweites) in zerlegungen)
        {
            zerlegt.Add((ulong)zeichen << 42 | (ulong)erstes << 21 | (uint)zweites);

            // Nur Paare setzen sich wieder zusammen; ausgenommen sind die Ausschlussliste und
            // Zerlegungen, die selbst kein Starter sind oder mit keinem Starter beginnen.
            if (zweites == 0 || ausgeschlossen.Contains(zeichen)) continue;
            if (klassen.ContainsKey(zeichen) || klassen.ContainsKey(erstes)) continue;
            komponiert.Add(((ulong)erstes << 21 | (uint)zweites) << 21 | (uint)zeichen);
        }

        List<uint> klassenListe = new(klassen.Count);
        foreach (var (zeichen, klasse) in klassen) klassenListe.Add((uint)zeichen << 8 | (uint)klasse);

        zerlegt.Sort();
        komponiert.Sort();
        klassenListe.Sort();
        Zerlegungen = [.. zerlegt];
        Kompositionen = [.. komponiert];
        Kombinationsklassen = [.. klassenListe];
    }

    private static int Hex(string text) => int.Parse(text, NumberStyles.HexNumber, CultureInfo.InvariantCulture);

    private static IEnumerable<string> LiesZeilen(string datei)
    {
        using Stream stream = typeof(NormalisierungTabellen).Assembly.GetManifestResourceStream(Praefix + datei)
            ?? throw new InvalidOperationException($"Die Normalisierungsdaten '{datei}' sind nicht eingebettet.");
        using StreamReader reader = new(stream, Encoding.UTF8);
        string? zeile;
        while ((zeile = reader.ReadLine()) is not null) yield return zeile;
    }
}
