/*
 * Converts text to Unicode NFC or NFD. Zerlege turns every scalar value into its full canonical
 * decomposition and reorders combining marks by class. Nfd returns that list as a string, while
 * Nfc first recomposes it in place with Setze. Klasse, Suche and Zusammen look values up by binary
 * search in the sorted tables of NormalisierungTabellen, and Hangul syllables are handled by
 * arithmetic instead. Both entry points return the input unchanged when no char reaches their
 * threshold.
 */
using System.Collections.Generic;
using System.Text;

namespace AlnoTo.Text.Normalisierung;

/// <summary>
/// Unicode-Normalisierung in die Formen NFC und NFD.
/// </summary>
public static class Normalform
{
    /// <summary>
    /// Hangul.
    /// </summary>
    private const int SBase = 0xAC00;
    private const int LBase = 0x1100;
    private const int VBase = 0x1161;
    private const int TBase = 0x11A7;
    private const int LCount = 19;
    private const int VCount = 21;
    private const int TCount = 28;
    /// <summary>
    /// NCount = 21 * 28 = 588 syllables per leading consonant; SCount = 19 * 588 = 11172
    /// precomposed syllables.
    /// </summary>
    private const int NCount = VCount * TCount;
    private const int SCount = LCount * NCount;

    /// <summary>
    /// Erstes Zeichen mit einem Sortierschlüssel.
    /// </summary>
    private const int KleinsterKandidat = 0x0300;

    /// <summary>
    /// Bringt den Text in die kanonisch zusammengesetzte Normalform (NFC).
    /// </summary>
    /// <param name="text">Übergebener Text.</param>
    /// <returns>Ergebnis als Normalform.</returns>
    public static string Nfc(string text)
    {
        ArgumentNullException.ThrowIfNull(text);

        if (BrauchtNichts(text)) return text;

        List<int> cps = Zerlege(text);
        Setze(cps);
        return AlsText(cps);
    }

    /// <summary>
    /// Bringt den Text in die kanonisch zerlegte Normalform (NFD).
    /// </summary>
    /// <param name="text">Übergebener Text.</param>
    /// <returns>Ergebnis als Normalform.</returns>
    public static string Nfd(string text)
    {
        ArgumentNullException.ThrowIfNull(text);

        // Gibt es keine Zeichen ab 0x00C0, wird nicht zerlegt.
        foreach (char c in text)
            if (c >= '\u00C0') 
                return AlsText(Zerlege(text));

        return text;
    }

    private static bool BrauchtNichts(string text)
    {
        foreach (char rune in text) if (rune >= KleinsterKandidat) return false;

        return true;
    }

    private static List<int> Zerlege(string text)
    {
        List<int> cps = new(text.Length + 8);
        // EnumerateRunes joins surrogate pairs into one scalar value and yields U+FFFD for a lone
        // surrogate.
        foreach (Rune r in text.EnumerateRunes()) ZerlegeZeichen(r.Value, cps);

        // Kombinierende Zeichen nach ihrer Klasse ordnen.
        for (int i = 1; i < cps.Count; i++)
        {
            // Stable insertion sort: a mark moves left only past higher classes, and starters have
            // class 0, so marks never cross a starter.
            int nk = Klasse(cps[i]);
            if (nk == 0) continue;

            for (int j = i; j > 0 && Klasse(cps[j - 1]) > nk; j--) 
                (cps[j], cps[j - 1]) = (cps[j - 1], cps[j]);
        }

        return cps;
    }

    private static void ZerlegeZeichen(int cp, List<int> ziel)
    {
        int pos = cp - SBase;
        if (pos is >= 0 and < SCount)
        {
            // Example U+AC01: pos = 1, giving L = 0x1100, V = 0x1161 + (1 % 588) / 28 = 0x1161 and
            // T = 0x11A7 + 1 = 0x11A8.
            ziel.Add(LBase + pos / NCount);
            ziel.Add(VBase + pos % NCount / TCount);
            if (pos % TCount != 0) ziel.Add(TBase + pos % TCount);
            return;
        }

        // Each entry holds the key above bit 42, the first part in bits 21–41 and the second part
        // in bits 0–20; a second part of 0 marks a single-character mapping.
        int index = Suche(NormalisierungTabellen.Zerlegungen, (uint)cp, verschiebung: 42);
        if (index < 0)
        {
            ziel.Add(cp);
            return;
        }

        ulong packed = NormalisierungTabellen.Zerlegungen[index];

        // Recursing on both parts yields the full decomposition, not just one level.
        ZerlegeZeichen((int)((packed >> 21) & 0x1FFFFF), ziel);

        int zweites = (int)(packed & 0x1FFFFF);
        if (zweites != 0) ZerlegeZeichen(zweites, ziel);
    }

    private static void Setze(List<int> cps)
    {
        if (cps.Count == 0) return;

        // starter is the output index of the last starter; laufK is the class of the last
        // character that was not absorbed.
        int starter = 0;
        int laufV = cps[0];

        // A leading non-starter gets 256, which is above any class, so nothing combines with it.
        int laufK = Klasse(laufV) == 0 ? 0 : 256;
        int ausgabe = 1;

        for (int i = 1; i < cps.Count; i++)
        {
            int cp = cps[i];
            int k = Klasse(cp);
            // Composition is allowed right after a starter or when no kept mark of equal or higher
            // class lies in between.
            int comp = laufK < k || laufK == 0 ? Zusammen(laufV, cp) : -1;

            if (comp >= 0)
            {
                // The composite overwrites the starter slot; ausgabe is not advanced, so the
                // absorbed character is dropped.
                cps[starter] = comp;
                laufV = comp;
                // laufK bleibt unverändert
            }
            else
            {
                if (k == 0)
                {
                    starter = ausgabe;
                    laufV = cp;
                }

                laufK = k;
                cps[ausgabe++] = cp;
            }
        }

        // Output shrank by one entry per composition, so the stale tail is cut off.
        if (ausgabe < cps.Count) cps.RemoveRange(ausgabe, cps.Count - ausgabe);
    }

    private static int Zusammen(int erster, int zweiter)
    {
        int li = erster - LBase;
        if (li is >= 0 and < LCount)
        {
            int vi = zweiter - VBase;
            // Example: 0x1100 + 0x1161 gives 0xAC00 + 0 = 0xAC00.
            return vi is < 0 or >= VCount ? -1 : SBase + (li * VCount + vi) * TCount;
        }

        int syl = erster - SBase;
        if (syl is >= 0 and < SCount && syl % TCount == 0)
        {
            int ti = zweiter - TBase;

            // ti <= 0 excludes TBase itself, which is no trailing consonant.
            return ti <= 0 || ti >= TCount ? -1 : erster + ti;
        }

        // The key uses the same layout as a table entry shifted right by 21; the composite sits in
        // the low 21 bits.
        ulong schluessel = (ulong)erster << 21 | (uint)zweiter;
        int index = Suche(NormalisierungTabellen.Kompositionen, schluessel, verschiebung: 21);

        return index >= 0 ? (int)(NormalisierungTabellen.Kompositionen[index] & 0x1FFFFF) : -1;
    }

    private static int Klasse(int cp)
    {
        if (cp < KleinsterKandidat) return 0;

        uint[] tabelle = NormalisierungTabellen.Kombinationsklassen;
        int lo = 0, hi = tabelle.Length - 1;
        while (lo <= hi)
        {
            int mid = (lo + hi) >>> 1;
            // The upper 24 bits hold the code point and the low 8 bits hold the class.
            int keyCp = (int)(tabelle[mid] >> 8);

            if (keyCp == cp)
                return (int)(tabelle[mid] & 0xFF);
            if (keyCp < cp)
                lo = mid + 1;
            else
                hi = mid - 1;
        }

        return 0;
    }

    private static int Suche(ulong[] tabelle, ulong schluessel, int verschiebung)
    {
        int lo = 0;
        int hi = tabelle.Length - 1;

        while (lo <= hi)
        {
            int mid = (lo + hi) >>> 1;
            // Shifting drops the payload bits so only the key is compared; this requires the table
            // to be sorted by key.
            ulong idx = tabelle[mid] >> verschiebung;

            if (idx == schluessel) return mid;

            if (idx < schluessel)
                lo = mid + 1;
            else
                hi = mid - 1;
        }
        
        return -1;
    }

    /// <summary>
    /// Setzt die Codepunkte wieder zu einem Text zusammen.
    /// </summary>
    /// <param name="cps">Codepunkte.</param>
    /// <returns>Text.</returns>
    private static string AlsText(List<int> cps)
    {
        StringBuilder sb = new(cps.Count + 4);
        foreach (int cp in cps) 
            sb.Append(new Rune(cp).ToString());

        return sb.ToString();
    }
}
