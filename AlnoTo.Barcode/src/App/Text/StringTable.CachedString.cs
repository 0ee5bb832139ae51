/*
 * Gives each listed slot of the shared Cache its own accessor: a slot that already holds a string
 * is returned as it is, and only a null slot is sent to DecodeString.
 */
namespace App.Text
{
    internal partial class StringTable
    {
        /// <summary>
        /// The accessors of the block 749 to 1116 that the code calls. Their spans in the packed
        /// run are not known, as the block itself is absent, so each reads its slot and otherwise
        /// hands DecodeString an empty span at the start of the run.
        /// </summary>
        public static string CachedString911 () =>
            Cache [911] ?? DecodeString (911, 0, 0);

        /// <summary>
        /// The number in the method name, the Cache index and the first DecodeString argument are
        /// the same value, and any new accessor must keep all three equal, or it would return one
        /// slot's cached text but decode another's. These accessors never write Cache themselves.
        /// Whether a later call finds the slot filled therefore depends only on what DecodeString
        /// does with Cache, so each call can decode again if the slot stays null.
        /// </summary>
        public static string CachedString1075 () =>
            Cache [1075] ?? DecodeString (1075, 0, 0);

        public static string CachedString1077 () =>
            Cache [1077] ?? DecodeString (1077, 0, 0);

        public static string CachedString1079 () =>
            Cache [1079] ?? DecodeString (1079, 0, 0);

        /// <summary>
        /// The slot numbers are not a dense range: values such as 1076, 1078 and 1080 to 1082 have
        /// no accessor here. A slot gets one only by adding its own method in this same pattern.
        /// </summary>
        public static string CachedString1083 () =>
            Cache [1083] ?? DecodeString (1083, 0, 0);

        public static string CachedString1086 () =>
            Cache [1086] ?? DecodeString (1086, 0, 0);

        public static string CachedString1093 () =>
            Cache [1093] ?? DecodeString (1093, 0, 0);

        public static string CachedString1094 () =>
            Cache [1094] ?? DecodeString (1094, 0, 0);

        public static string CachedString1095 () =>
            Cache [1095] ?? DecodeString (1095, 0, 0);

        public static string CachedString1096 () =>
            Cache [1096] ?? DecodeString (1096, 0, 0);

        public static string CachedString1097 () =>
            Cache [1097] ?? DecodeString (1097, 0, 0);

        public static string CachedString1098 () =>
            Cache [1098] ?? DecodeString (1098, 0, 0);

        public static string CachedString1099 () =>
            Cache [1099] ?? DecodeString (1099, 0, 0);

        public static string CachedString1100 () =>
            Cache [1100] ?? DecodeString (1100, 0, 0);

        public static string CachedString1101 () =>
            Cache [1101] ?? DecodeString (1101, 0, 0);

        public static string CachedString1103 () =>
            Cache [1103] ?? DecodeString (1103, 0, 0);

        public static string CachedString1104 () =>
            Cache [1104] ?? DecodeString (1104, 0, 0);

        public static string CachedString1105 () =>
            Cache [1105] ?? DecodeString (1105, 0, 0);

        public static string CachedString1106 () =>
            Cache [1106] ?? DecodeString (1106, 0, 0);

        public static string CachedString1107 () =>
            Cache [1107] ?? DecodeString (1107, 0, 0);

        public static string CachedString1108 () =>
            Cache [1108] ?? DecodeString (1108, 0, 0);

        public static string CachedString1109 () =>
            Cache [1109] ?? DecodeString (1109, 0, 0);

        public static string CachedString1110 () =>
            Cache [1110] ?? DecodeString (1110, 0, 0);

        public static string CachedString1111 () =>
            Cache [1111] ?? DecodeString (1111, 0, 0);

        public static string CachedString1112 () =>
            Cache [1112] ?? DecodeString (1112, 0, 0);

        public static string CachedString1113 () =>
            Cache [1113] ?? DecodeString (1113, 0, 0);

        public static string CachedString1114 () =>
            Cache [1114] ?? DecodeString (1114, 0, 0);

        public static string CachedString1115 () =>
            Cache [1115] ?? DecodeString (1115, 0, 0);

        /// <summary>
        /// 1116 is the highest slot reached through this file; any index past it needs its own
        /// accessor written the same way.
        /// </summary>
        public static string CachedString1116 () =>
            Cache [1116] ?? DecodeString (1116, 0, 0);
    }
}
