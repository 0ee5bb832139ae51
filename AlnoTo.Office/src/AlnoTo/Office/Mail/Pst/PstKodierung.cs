namespace AlnoTo.Office.Mail.Pst;

/// <summary>Die Verschlüsselung der Datenblöcke (bCryptMethod, MS-PST 5.1 und 5.2): 0 keine,
/// 1 Permutation über eine Tabelle, 2 zyklisch mit der BID als Schlüssel.</summary>
internal static partial class PstKodierung
{
    /// <summary>Verschlüsselt einen Datenblock an Ort und Stelle.</summary>
    public static void Verschluessle(Span<byte> daten, byte art, ulong bid) => Wende(daten, art, bid, hin: true);

    /// <summary>Entschlüsselt einen Datenblock an Ort und Stelle.</summary>
    public static void Entschluessle(Span<byte> daten, byte art, ulong bid) => Wende(daten, art, bid, hin: false);

    private static void Wende(Span<byte> daten, byte art, ulong bid, bool hin)
    {
        switch (art)
        {
            case 0:
                return;
            case 1:
                var tabelle = hin ? Hin : Zurueck;
                for (var i = 0; i < daten.Length; i++)
                    daten[i] = tabelle[daten[i]];
                return;
            case 2:
                // Der Schlüssel ist das untere Doppelwort der BID; die zyklische Form ist ihre eigene Umkehrung.
                var schluessel = (uint)bid;
                var w = (ushort)(schluessel ^ (schluessel >> 16));
                for (var i = 0; i < daten.Length; i++)
                {
                    var b = (byte)(daten[i] + (byte)w);
                    b = Hin[b];
                    b = (byte)(b + (byte)(w >> 8));
                    b = Mitte[b];
                    b = (byte)(b - (byte)(w >> 8));
                    b = Zurueck[b];
                    daten[i] = (byte)(b - (byte)w);
                    w++;
                }
                return;
            default:
                throw new InvalidDataException($"Die Verschlüsselung {art} wird nicht unterstützt.");
        }
    }
}
