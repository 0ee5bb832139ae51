namespace AlnoTo.Office.Mail;

/// <summary>MAPI-Property-Typkennungen.</summary>
public static class MapiTyp
{
    /// <summary>
    /// Mehrwertig is a flag OR'd onto a base type, e.g. 0x1003 is multivalued Long, so ImStrom
    /// holds for every multivalued type.
    /// </summary>
    public const ushort Short = 0x0002, Long = 0x0003, Float = 0x0004, Double = 0x0005, Currency = 0x0006,
        AppTime = 0x0007, Error = 0x000A, Boolean = 0x000B, Object = 0x000D, LongLong = 0x0014,
        String8 = 0x001E, Unicode = 0x001F, SysTime = 0x0040, Clsid = 0x0048, Binary = 0x0102, Mehrwertig = 0x1000;

    /// <summary>Typen mit variabler Länge, deren Wert in einem eigenen Stream statt direkt im Eintrag steht.</summary>
    public static bool ImStrom(ushort typ) => (typ & Mehrwertig) != 0 || typ is Object or String8 or Unicode or Binary or Clsid;
}
