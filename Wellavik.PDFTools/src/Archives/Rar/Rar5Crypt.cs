using System.Security.Cryptography;
using System.Text;

namespace Wellavik.PDFTools.Archives.Rar;

/// <summary>Die Verschluesselungsangaben zu einem Dateikopf.</summary>
/// <param name="Lg2Zaehler">Zweierlogarithmus der Runden der PBKDF2-Ableitung.</param>
/// <param name="Salz">Das Salz der Ableitung.</param>
/// <param name="Startwert">Der Initialisierungsvektor fuer den Datenstrom, 16 Byte.</param>
/// <param name="Pruefwert">Der Pruefwert, verglichen werden seine ersten 8 Byte; null oder kuerzer, wenn das Archiv keinen mitfuehrt.</param>
internal sealed record Rar5Verschluesselung(int Lg2Zaehler, byte[] Salz, byte[] Startwert, byte[] Pruefwert);

/// <summary>
/// Die Verschluesselung von RAR-Archiven der Fassung 5: AES-256 im Verkettungsmodus mit einem Schluessel, den
/// PBKDF2-HMAC-SHA-256 aus dem Kennwort und einem Salz ableitet. Die Pruefsumme im Dateikopf gehoert zum Entpacker,
/// nicht hierher, weil sie erst nach dem Entpacken der Datei stimmt.
/// </summary>
internal static class Rar5Crypt
{
    /// <summary>
    /// Mehr Runden der Schluesselableitung werden nicht gerechnet: ein groesserer Wert kaeme nur aus einer
    /// verfaelschten Datei und wuerde den Aufrufer sehr lange blockieren.
    /// </summary>
    private const int Lg2Hoechstens = 24;
    private const int PruefwertLaenge = 8;

    /// <summary>
    /// Prueft, ob das Kennwort zu den Verschluesselungsangaben passt. Ohne Pruefwert ist das nicht moeglich; dann
    /// liefert die Pruefung wahr, und erst der Strom selbst zeigt ein falsches Kennwort.
    /// </summary>
    public static bool PasswortStimmt(Rar5Verschluesselung angaben, string passwort)
    {
        if (angaben.Pruefwert == null || angaben.Pruefwert.Length < PruefwertLaenge)
        {
            return true;
        }

        (byte[] _, byte[] berechnet) = LeiteAb(angaben, passwort);
        return CryptographicOperations.FixedTimeEquals(berechnet, angaben.Pruefwert.AsSpan(0, PruefwertLaenge));
    }

    /// <summary>
    /// Entschluesselt einen Datenstrom. Nur ganze Bloecke zu 16 Byte werden entschluesselt; ein Rest dahinter
    /// bleibt weg.
    /// </summary>
    public static byte[] Entschluessele(Rar5Verschluesselung angaben, ReadOnlySpan<byte> daten, string passwort)
    {
        (byte[] schluessel, byte[] _) = LeiteAb(angaben, passwort);
        int kappen = daten.Length / 16 * 16;
        if (kappen == 0)
        {
            return [];
        }

        try
        {
            using Aes aes = Aes.Create();
            aes.Key = schluessel;
            aes.IV = angaben.Startwert;
            aes.Mode = CipherMode.CBC;
            aes.Padding = PaddingMode.None;
            using ICryptoTransform umformer = aes.CreateDecryptor();
            byte[] zeile = new byte[kappen];
            umformer.TransformBlock(daten[..kappen].ToArray(), 0, kappen, zeile, 0);
            return zeile;
        }
        catch (CryptographicException ex)
        {
            throw new InvalidDataException("RAR5: der verschluesselte Strom liess sich nicht entschluesseln.", ex);
        }
    }

    /// <summary>Der Schluessel und der 8-Byte-Pruefwert, beides aus einem Lauf der Schluesselableitung.</summary>
    internal static (byte[] Schluessel, byte[] Pruefwert) SchluesselUndPruefwert(Rar5Verschluesselung angaben, string passwort)
        => LeiteAb(angaben, passwort);

    /// <summary>
    /// Die PBKDF2-Ableitung fuer RAR 5: U1 = HMAC(Kennwort, Salz + 0x00000001), dann Ui = HMAC(Kennwort, U(i-1))
    /// und Ergebnis = Xor aller Ui. Der Schluessel ist der Stand nach 2^Lg2Zaehler Runden, der Pruefwert entsteht
    /// aus dem Stand nach weiteren 32 Runden.
    /// </summary>
    private static (byte[] Schluessel, byte[] Pruefwert) LeiteAb(Rar5Verschluesselung angaben, string passwort)
    {
        int lg2 = angaben.Lg2Zaehler;
        if (lg2 is < 0 or > Lg2Hoechstens)
        {
            throw new NotSupportedException(
                $"RAR5: das Archiv verlangt 2^{angaben.Lg2Zaehler} Runden der Schluesselableitung. " +
                $"Zulaessig sind hoechstens 2^{Lg2Hoechstens}.");
        }

        int zaehler = 1 << angaben.Lg2Zaehler;
        byte[] kennwort = Encoding.UTF8.GetBytes(passwort);

        // Erste Lage: Salz + der Zaehler 1 hinten dran, gehasht mit dem Kennwort.
        byte[] salzUndZaehler = new byte[angaben.Salz.Length + 4];
        angaben.Salz.CopyTo(salzUndZaehler, 0);
        salzUndZaehler[^1] = 1;
        byte[] u = HMACSHA256.HashData(kennwort, salzUndZaehler);
        byte[] xor = (byte[])u.Clone();

        byte[]? schluessel1 = null; byte[]? schluessel2 = null;
        for (int stufe = 0; stufe < 3; stufe++)
        {
            // U1 ist schon gerechnet, daher in der ersten Stufe eine Runde weniger.
            int lagen = stufe == 0 ? zaehler - 1 : 16;
            for (int lage = 0; lage < lagen; lage++)
            {
                u = HMACSHA256.HashData(kennwort, u);
                for (int i = 0; i < xor.Length; i++)
                {
                    xor[i] ^= u[i];
                }
            }
            if (stufe == 0)
            {
                schluessel1 = (byte[])xor.Clone();
            }
            else if (stufe == 2)
            {
                schluessel2 = (byte[])xor.Clone();
            }
        }

        // Der Pruefwert ist der Stand der dritten Stufe, per Xor auf acht Byte zusammengelegt.
        byte[] vergleich = new byte[PruefwertLaenge];
        for (int i = 0; i < schluessel2!.Length; i++)
        {
            vergleich[i % PruefwertLaenge] ^= schluessel2[i];
        }
        return (schluessel1!, vergleich);
    }
}
