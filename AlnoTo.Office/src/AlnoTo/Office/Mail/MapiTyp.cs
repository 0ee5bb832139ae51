namespace AlnoTo.Office.Mail {

   /// <summary>MAPI-Eigenschaftstypen (PT_*); Mehrwertigkeit liegt im Flag MV.</summary>
   public static partial class MapiTyp {

      public const ushort Short = 0x0002;
      public const ushort Long = 0x0003;
      public const ushort Float = 0x0004;
      public const ushort Double = 0x0005;
      public const ushort Currency = 0x0006;
      public const ushort AppTime = 0x0007;
      public const ushort Error = 0x000A;
      public const ushort Boolean = 0x000B;
      public const ushort Object = 0x000D;
      public const ushort LongLong = 0x0014;
      public const ushort String8 = 0x001E;
      public const ushort Unicode = 0x001F;
      public const ushort SysTime = 0x0040;
      public const ushort Clsid = 0x0048;
      public const ushort Binary = 0x0102;
      /// <summary>
      /// Flag ORed onto a base type for multi-valued properties: 0x1003 is a list of Long and
      /// 0x101F a list of Unicode strings. ImStrom places every such type in its own stream.
      /// </summary>
      public const ushort Mehrwertig = 0x1000;

      /// <summary>
      /// Ob eine Eigenschaft dieses Typs in einem eigenen Strom liegt statt im
      /// Eigenschaftsstrom: alle mehrwertigen Typen sowie Objekt, Zeichenketten,
      /// CLSID und Binärdaten.
      /// </summary>
      public static bool ImStrom( ushort typ )
         => ( typ & Mehrwertig ) != 0
            || typ is Object or String8 or Unicode or Clsid or Binary;
   }
}
