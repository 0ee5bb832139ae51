/*
 * Gives the MAPI property type codes their PtypXxx names twice: as public members of MapiTyp and
 * as a separate internal class. All but PtypNull alias another MapiTyp constant, so both sets of
 * names compile to the same values and can be mixed freely, for example in switch labels.
 */
namespace AlnoTo.Office.Mail;

/// <summary>Die Typkennungen unter ihren Namen aus MS-OXCDATA (PtypInteger32 …), wie MsgWriter sie nennt.</summary>
public static partial class MapiTyp
{
    /// <summary>
    /// This is the only literal here; MapiPropertyType has no counterpart for it.
    /// </summary>
    public const ushort PtypNull = 0x0001;
    public const ushort PtypInteger16 = Short;
    public const ushort PtypInteger32 = Long;
    public const ushort PtypFloating32 = Float;
    public const ushort PtypFloating64 = Double;
    public const ushort PtypCurrency = Currency;
    public const ushort PtypFloatingTime = AppTime;
    public const ushort PtypErrorCode = Error;
    public const ushort PtypBoolean = Boolean;
    public const ushort PtypObject = Object;
    public const ushort PtypInteger64 = LongLong;
    public const ushort PtypString8 = String8;
    public const ushort PtypString = Unicode;
    public const ushort PtypTime = SysTime;
    public const ushort PtypGuid = Clsid;
    public const ushort PtypBinary = Binary;
    public const ushort PtypMultivalueFlag = Mehrwertig;
}

/// <summary>Die Typkennungen unter ihren Namen aus MS-OXCDATA, wie der PST-Schreibweg sie nennt.</summary>
internal static class MapiPropertyType
{
    public const ushort PtypInteger16 = MapiTyp.Short;
    public const ushort PtypInteger32 = MapiTyp.Long;
    public const ushort PtypFloating32 = MapiTyp.Float;
    public const ushort PtypFloating64 = MapiTyp.Double;
    public const ushort PtypCurrency = MapiTyp.Currency;
    public const ushort PtypFloatingTime = MapiTyp.AppTime;
    /// <summary>
    /// This constant is named PtypErrorCode in MapiTyp; both equal MapiTyp.Error.
    /// </summary>
    public const ushort PtypError = MapiTyp.Error;
    public const ushort PtypBoolean = MapiTyp.Boolean;
    public const ushort PtypObject = MapiTyp.Object;
    public const ushort PtypInteger64 = MapiTyp.LongLong;
    public const ushort PtypString8 = MapiTyp.String8;
    public const ushort PtypString = MapiTyp.Unicode;
    public const ushort PtypTime = MapiTyp.SysTime;
    public const ushort PtypGuid = MapiTyp.Clsid;
    public const ushort PtypBinary = MapiTyp.Binary;
    /// <summary>
    /// This constant is named PtypMultivalueFlag in MapiTyp; both equal MapiTyp.Mehrwertig.
    /// </summary>
    public const ushort MultiValueFlag = MapiTyp.Mehrwertig;
}
