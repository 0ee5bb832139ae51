using System.Globalization;
using System.Text;

namespace Wellavik.PDFTools.Archives.Legacy;

/// <summary>
/// Schreibt ein cpio-Archiv in der newc-Form (Magic <c>070701</c>): je Datei ein 110-Byte-Kopf aus
/// 13 achtstelligen Hexfeldern, der Name mit Nullbyte, die Daten, jeweils auf 4 Byte aufgefuellt;
/// am Ende der Eintrag <c>TRAILER!!!</c>.
/// </summary>
public static class CpioWriter
{
    /// <summary>Regulaere Datei mit den Rechten 0644.</summary>
    private const int DateiModus = 0x81A4;

    /// <summary>Baut das Archiv aus den Dateien in ihrer Reihenfolge.</summary>
    public static byte[] Create(IReadOnlyList<ArchiveWriter.ArchiveInputEntry> dateien)
    {
        ArgumentNullException.ThrowIfNull(dateien);
        using MemoryStream aus = new();
        int inode = 1;
        foreach (ArchiveWriter.ArchiveInputEntry datei in dateien)
        {
            long zeit = Math.Clamp(datei.Geaendert.ToUnixTimeSeconds(), 0, uint.MaxValue);
            Eintrag(aus, datei.Name, datei.Inhalt, inode++, DateiModus, 1, zeit);
        }
        Eintrag(aus, "TRAILER!!!", [], 0, 0, 1, 0);
        return aus.ToArray();
    }

    private static void Eintrag(MemoryStream aus, string name, byte[] daten, int inode, int modus, int links, long zeit)
    {
        byte[] namensBytes = Encoding.UTF8.GetBytes(name);
        var kopf = new StringBuilder("070701");
        foreach (long feld in new long[] { inode, modus, 0, 0, links, zeit, daten.Length, 0, 0, 0, 0, namensBytes.Length + 1, 0 })
        {
            kopf.Append(feld.ToString("X8", CultureInfo.InvariantCulture));
        }
        aus.Write(Encoding.ASCII.GetBytes(kopf.ToString()));
        aus.Write(namensBytes);
        aus.WriteByte(0);
        Auffuellen(aus);
        aus.Write(daten);
        Auffuellen(aus);
    }

    private static void Auffuellen(MemoryStream aus)
    {
        while (aus.Length % 4 != 0)
        {
            aus.WriteByte(0);
        }
    }
}
