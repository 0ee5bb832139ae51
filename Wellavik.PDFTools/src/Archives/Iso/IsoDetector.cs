namespace Wellavik.PDFTools.Archives.Iso;

/// <summary>
/// Erkennt Scheibenabbilder an ihren Kennsaetzen ab Sektor 16 (2048 Byte je Sektor): ISO 9660 an
/// <c>CD001</c> im ersten Deskriptor, UDF an der Erkennungsfolge <c>BEA01</c> … <c>NSR02</c>/<c>NSR03</c>.
/// </summary>
public static class IsoDetector
{
    private const int Sektor = 2048;
    private const int ErsterDeskriptor = 16;

    /// <summary>Ob Sektor 16 einen ISO-9660-Deskriptor (<c>CD001</c>) traegt.</summary>
    public static bool IsIso9660(ReadOnlySpan<byte> daten)
        => Kennung(daten, ErsterDeskriptor).SequenceEqual("CD001"u8);

    /// <summary>Ob die Erkennungsfolge ab Sektor 16 einen UDF-Deskriptor (<c>NSR02</c>/<c>NSR03</c>) nennt.</summary>
    public static bool IsUdf(ReadOnlySpan<byte> daten)
    {
        bool erweitert = false;
        // Die Folge endet am ersten leeren oder unbekannten Deskriptor (hoechstens einige Sektoren).
        for (int sektor = ErsterDeskriptor; sektor < ErsterDeskriptor + 64; sektor++)
        {
            ReadOnlySpan<byte> kennung = Kennung(daten, sektor);
            if (kennung.SequenceEqual("BEA01"u8))
            {
                erweitert = true;
            }
            else if (kennung.SequenceEqual("NSR02"u8) || kennung.SequenceEqual("NSR03"u8))
            {
                return erweitert;
            }
            else if (kennung.SequenceEqual("TEA01"u8) || !(kennung.SequenceEqual("CD001"u8)
                     || kennung.SequenceEqual("BOOT2"u8) || kennung.SequenceEqual("CDW02"u8)))
            {
                return false;
            }
        }
        return false;
    }

    /// <summary>Die fuenf Kennbytes (ab Byte 1) des Deskriptors in diesem Sektor; leer jenseits des Endes.</summary>
    private static ReadOnlySpan<byte> Kennung(ReadOnlySpan<byte> daten, int sektor)
    {
        long stelle = (long)sektor * Sektor + 1;
        return stelle + 5 <= daten.Length ? daten.Slice((int)stelle, 5) : ReadOnlySpan<byte>.Empty;
    }
}
