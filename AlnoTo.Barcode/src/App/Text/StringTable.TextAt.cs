/*
 * Exposes 202 parameterless static accessors, TextAt1117 through TextAt1318, and each one returns
 * the string in the shared static Cache array at the slot its name carries. When that slot is
 * null, the accessor returns the result of DecodeString for the same slot instead. Every accessor
 * hard-codes three integers: the slot index, a start position and a span. The index passed to
 * DecodeString always equals the Cache index read just before it. The start positions tile with no
 * gaps or overlaps, since each one equals the previous accessor's start plus the previous span,
 * running from 19256 for slot 1117 to an end of 22517 after slot 1318. None of these methods
 * writes to Cache, and they take no arguments, so callers may invoke them in any order.
 */
namespace App.Text
{
    internal partial class StringTable
    {
        /// <summary>
        /// The `??` operator falls through to DecodeString only when slot 1117 is null, so a slot
        /// that already holds an empty string is returned as is. The start 19256 plus span 70 gives
        /// 19326, exactly where TextAt1118 begins, so editing either number alone would make this
        /// span overlap or leave a gap before the next one.
        /// </summary>
        public static string TextAt1117 () =>
            Cache [1117] ?? DecodeString (1117, 19256,  70);

        /// <summary>
        /// Index 1118 appears twice, once for the Cache lookup and once as the first DecodeString
        /// argument. If only one of them is edited, the lookup and the fallback refer to different
        /// slots, and a null slot would yield text belonging to another index.
        /// </summary>
        public static string TextAt1118 () =>
            Cache [1118] ?? DecodeString (1118, 19326,  25);

        /// <summary>
        /// The chain can be checked from any accessor to the next: 19351 + 41 = 19392, which is the
        /// start used by TextAt1120 below.
        /// </summary>
        public static string TextAt1119 () =>
            Cache [1119] ?? DecodeString (1119, 19351,  41);

        /// <summary>
        /// 19392 + 37 = 19429, the start of TextAt1121. Inserting a new accessor here would mean
        /// shifting every later start by the new span to keep the chain intact.
        /// </summary>
        public static string TextAt1120 () =>
            Cache [1120] ?? DecodeString (1120, 19392,  37);

        public static string TextAt1121 () =>
            Cache [1121] ?? DecodeString (1121, 19429,  24);

        /// <summary>
        /// One of the longer early spans: 19453 + 78 = 19531, which TextAt1123 then takes as its
        /// start.
        /// </summary>
        public static string TextAt1122 () =>
            Cache [1122] ?? DecodeString (1122, 19453,  78);

        public static string TextAt1123 () =>
            Cache [1123] ?? DecodeString (1123, 19531,  17);

        /// <summary>
        /// A short span of 6 moves the position only from 19548 to 19554, where TextAt1125 starts.
        /// </summary>
        public static string TextAt1124 () =>
            Cache [1124] ?? DecodeString (1124, 19548,   6);

        public static string TextAt1125 () =>
            Cache [1125] ?? DecodeString (1125, 19554,  25);

        public static string TextAt1126 () =>
            Cache [1126] ?? DecodeString (1126, 19579,  14);

        /// <summary>
        /// Span 100 is among the largest in this file: 19593 + 100 = 19693, the start of
        /// TextAt1128.
        /// </summary>
        public static string TextAt1127 () =>
            Cache [1127] ?? DecodeString (1127, 19593, 100);

        /// <summary>
        /// 19693 + 86 = 19779, matching the start of TextAt1129, so the two long spans in a row
        /// still meet end to end.
        /// </summary>
        public static string TextAt1128 () =>
            Cache [1128] ?? DecodeString (1128, 19693,  86);

        public static string TextAt1129 () =>
            Cache [1129] ?? DecodeString (1129, 19779,  24);

        public static string TextAt1130 () =>
            Cache [1130] ?? DecodeString (1130, 19803,  20);

        public static string TextAt1131 () =>
            Cache [1131] ?? DecodeString (1131, 19823,  26);

        public static string TextAt1132 () =>
            Cache [1132] ?? DecodeString (1132, 19849,  11);

        /// <summary>
        /// Span 2 is the smallest third argument in this file. 19860 + 2 = 19862, and TextAt1134
        /// starts right there.
        /// </summary>
        public static string TextAt1133 () =>
            Cache [1133] ?? DecodeString (1133, 19860,   2);

        /// <summary>
        /// Span 110 follows the smallest one: 19862 + 110 = 19972, the start of TextAt1135.
        /// </summary>
        public static string TextAt1134 () =>
            Cache [1134] ?? DecodeString (1134, 19862, 110);

        public static string TextAt1135 () =>
            Cache [1135] ?? DecodeString (1135, 19972,  37);

        /// <summary>
        /// Span 3 moves the position from 20009 to 20012, where TextAt1137 begins.
        /// </summary>
        public static string TextAt1136 () =>
            Cache [1136] ?? DecodeString (1136, 20009,   3);

        public static string TextAt1137 () =>
            Cache [1137] ?? DecodeString (1137, 20012,  60);

        public static string TextAt1138 () =>
            Cache [1138] ?? DecodeString (1138, 20072,  51);

        public static string TextAt1139 () =>
            Cache [1139] ?? DecodeString (1139, 20123,  71);

        public static string TextAt1140 () =>
            Cache [1140] ?? DecodeString (1140, 20194,  73);

        /// <summary>
        /// Slots 1141, 1142 and 1143 use spans of 3, 4 and 3, so the starts advance 20267, 20270,
        /// 20274 and then 20277.
        /// </summary>
        public static string TextAt1141 () =>
            Cache [1141] ?? DecodeString (1141, 20267,   3);

        public static string TextAt1142 () =>
            Cache [1142] ?? DecodeString (1142, 20270,   4);

        public static string TextAt1143 () =>
            Cache [1143] ?? DecodeString (1143, 20274,   3);

        public static string TextAt1144 () =>
            Cache [1144] ?? DecodeString (1144, 20277,  11);

        public static string TextAt1145 () =>
            Cache [1145] ?? DecodeString (1145, 20288,  22);

        public static string TextAt1146 () =>
            Cache [1146] ?? DecodeString (1146, 20310,  21);

        /// <summary>
        /// Span 134 is the largest in this file. 20331 + 134 = 20465 is where TextAt1148 starts, so
        /// a miscounted span here would shift the start of every later accessor by the difference.
        /// </summary>
        public static string TextAt1147 () =>
            Cache [1147] ?? DecodeString (1147, 20331, 134);

        public static string TextAt1148 () =>
            Cache [1148] ?? DecodeString (1148, 20465,   4);

        public static string TextAt1149 () =>
            Cache [1149] ?? DecodeString (1149, 20469,   3);

        public static string TextAt1150 () =>
            Cache [1150] ?? DecodeString (1150, 20472,  14);

        public static string TextAt1151 () =>
            Cache [1151] ?? DecodeString (1151, 20486,  71);

        /// <summary>
        /// 20557 + 30 = 20587, the start of TextAt1153, which in turn covers only 8 up to 20595.
        /// </summary>
        public static string TextAt1152 () =>
            Cache [1152] ?? DecodeString (1152, 20557,  30);

        public static string TextAt1153 () =>
            Cache [1153] ?? DecodeString (1153, 20587,   8);

        public static string TextAt1154 () =>
            Cache [1154] ?? DecodeString (1154, 20595,  38);

        public static string TextAt1155 () =>
            Cache [1155] ?? DecodeString (1155, 20633,  40);

        public static string TextAt1156 () =>
            Cache [1156] ?? DecodeString (1156, 20673,  22);

        public static string TextAt1157 () =>
            Cache [1157] ?? DecodeString (1157, 20695,  23);

        public static string TextAt1158 () =>
            Cache [1158] ?? DecodeString (1158, 20718,  39);

        public static string TextAt1159 () =>
            Cache [1159] ?? DecodeString (1159, 20757,  12);

        /// <summary>
        /// 20769 + 52 = 20821 is the start of TextAt1161, the last longer span before a long run of
        /// short ones.
        /// </summary>
        public static string TextAt1160 () =>
            Cache [1160] ?? DecodeString (1160, 20769,  52);

        public static string TextAt1161 () =>
            Cache [1161] ?? DecodeString (1161, 20821,  17);

        public static string TextAt1162 () =>
            Cache [1162] ?? DecodeString (1162, 20838,  11);

        /// <summary>
        /// From here through TextAt1288, every third argument is an even number between 6 and 14.
        /// The starts therefore climb by small steps, for example 20849, 20861 and 20871 for slots
        /// 1163, 1164 and 1165.
        /// </summary>
        public static string TextAt1163 () =>
            Cache [1163] ?? DecodeString (1163, 20849,  12);

        public static string TextAt1164 () =>
            Cache [1164] ?? DecodeString (1164, 20861,  10);

        public static string TextAt1165 () =>
            Cache [1165] ?? DecodeString (1165, 20871,   8);

        public static string TextAt1166 () =>
            Cache [1166] ?? DecodeString (1166, 20879,  10);

        public static string TextAt1167 () =>
            Cache [1167] ?? DecodeString (1167, 20889,  10);

        public static string TextAt1168 () =>
            Cache [1168] ?? DecodeString (1168, 20899,   8);

        public static string TextAt1169 () =>
            Cache [1169] ?? DecodeString (1169, 20907,   8);

        public static string TextAt1170 () =>
            Cache [1170] ?? DecodeString (1170, 20915,  12);

        public static string TextAt1171 () =>
            Cache [1171] ?? DecodeString (1171, 20927,   8);

        public static string TextAt1172 () =>
            Cache [1172] ?? DecodeString (1172, 20935,  10);

        public static string TextAt1173 () =>
            Cache [1173] ?? DecodeString (1173, 20945,   8);

        public static string TextAt1174 () =>
            Cache [1174] ?? DecodeString (1174, 20953,  10);

        public static string TextAt1175 () =>
            Cache [1175] ?? DecodeString (1175, 20963,  10);

        public static string TextAt1176 () =>
            Cache [1176] ?? DecodeString (1176, 20973,  10);

        public static string TextAt1177 () =>
            Cache [1177] ?? DecodeString (1177, 20983,  10);

        public static string TextAt1178 () =>
            Cache [1178] ?? DecodeString (1178, 20993,  12);

        public static string TextAt1179 () =>
            Cache [1179] ?? DecodeString (1179, 21005,  10);

        public static string TextAt1180 () =>
            Cache [1180] ?? DecodeString (1180, 21015,   8);

        /// <summary>
        /// Span 6 is the lowest value in the even run: 21023 + 6 = 21029, the start of TextAt1182.
        /// </summary>
        public static string TextAt1181 () =>
            Cache [1181] ?? DecodeString (1181, 21023,   6);

        public static string TextAt1182 () =>
            Cache [1182] ?? DecodeString (1182, 21029,  12);

        public static string TextAt1183 () =>
            Cache [1183] ?? DecodeString (1183, 21041,   8);

        public static string TextAt1184 () =>
            Cache [1184] ?? DecodeString (1184, 21049,  10);

        public static string TextAt1185 () =>
            Cache [1185] ?? DecodeString (1185, 21059,  10);

        public static string TextAt1186 () =>
            Cache [1186] ?? DecodeString (1186, 21069,  10);

        public static string TextAt1187 () =>
            Cache [1187] ?? DecodeString (1187, 21079,   8);

        public static string TextAt1188 () =>
            Cache [1188] ?? DecodeString (1188, 21087,  12);

        public static string TextAt1189 () =>
            Cache [1189] ?? DecodeString (1189, 21099,  10);

        public static string TextAt1190 () =>
            Cache [1190] ?? DecodeString (1190, 21109,  10);

        public static string TextAt1191 () =>
            Cache [1191] ?? DecodeString (1191, 21119,  12);

        public static string TextAt1192 () =>
            Cache [1192] ?? DecodeString (1192, 21131,  10);

        public static string TextAt1193 () =>
            Cache [1193] ?? DecodeString (1193, 21141,  10);

        /// <summary>
        /// Span 14 is the highest value in the even run: 21151 + 14 = 21165, which TextAt1195 uses
        /// as its start.
        /// </summary>
        public static string TextAt1194 () =>
            Cache [1194] ?? DecodeString (1194, 21151,  14);

        public static string TextAt1195 () =>
            Cache [1195] ?? DecodeString (1195, 21165,   8);

        public static string TextAt1196 () =>
            Cache [1196] ?? DecodeString (1196, 21173,  10);

        public static string TextAt1197 () =>
            Cache [1197] ?? DecodeString (1197, 21183,   8);

        public static string TextAt1198 () =>
            Cache [1198] ?? DecodeString (1198, 21191,  10);

        public static string TextAt1199 () =>
            Cache [1199] ?? DecodeString (1199, 21201,  10);

        public static string TextAt1200 () =>
            Cache [1200] ?? DecodeString (1200, 21211,   8);

        public static string TextAt1201 () =>
            Cache [1201] ?? DecodeString (1201, 21219,   8);

        public static string TextAt1202 () =>
            Cache [1202] ?? DecodeString (1202, 21227,  12);

        public static string TextAt1203 () =>
            Cache [1203] ?? DecodeString (1203, 21239,   8);

        public static string TextAt1204 () =>
            Cache [1204] ?? DecodeString (1204, 21247,  10);

        public static string TextAt1205 () =>
            Cache [1205] ?? DecodeString (1205, 21257,   8);

        public static string TextAt1206 () =>
            Cache [1206] ?? DecodeString (1206, 21265,  10);

        public static string TextAt1207 () =>
            Cache [1207] ?? DecodeString (1207, 21275,  10);

        /// <summary>
        /// Slots 1206 through 1209 each use span 10, so their starts step evenly from 21265 to
        /// 21295. Slot 1210 then begins at 21305.
        /// </summary>
        public static string TextAt1208 () =>
            Cache [1208] ?? DecodeString (1208, 21285,  10);

        public static string TextAt1209 () =>
            Cache [1209] ?? DecodeString (1209, 21295,  10);

        public static string TextAt1210 () =>
            Cache [1210] ?? DecodeString (1210, 21305,  12);

        public static string TextAt1211 () =>
            Cache [1211] ?? DecodeString (1211, 21317,  10);

        public static string TextAt1212 () =>
            Cache [1212] ?? DecodeString (1212, 21327,  10);

        public static string TextAt1213 () =>
            Cache [1213] ?? DecodeString (1213, 21337,   8);

        public static string TextAt1214 () =>
            Cache [1214] ?? DecodeString (1214, 21345,  12);

        public static string TextAt1215 () =>
            Cache [1215] ?? DecodeString (1215, 21357,  10);

        public static string TextAt1216 () =>
            Cache [1216] ?? DecodeString (1216, 21367,  10);

        public static string TextAt1217 () =>
            Cache [1217] ?? DecodeString (1217, 21377,  10);

        public static string TextAt1218 () =>
            Cache [1218] ?? DecodeString (1218, 21387,  12);

        public static string TextAt1219 () =>
            Cache [1219] ?? DecodeString (1219, 21399,  10);

        public static string TextAt1220 () =>
            Cache [1220] ?? DecodeString (1220, 21409,  12);

        public static string TextAt1221 () =>
            Cache [1221] ?? DecodeString (1221, 21421,  10);

        public static string TextAt1222 () =>
            Cache [1222] ?? DecodeString (1222, 21431,  12);

        /// <summary>
        /// Slots 1223, 1224 and 1225 each take span 12, so the starts run 21443, 21455 and 21467,
        /// and TextAt1226 then starts at 21479.
        /// </summary>
        public static string TextAt1223 () =>
            Cache [1223] ?? DecodeString (1223, 21443,  12);

        public static string TextAt1224 () =>
            Cache [1224] ?? DecodeString (1224, 21455,  12);

        public static string TextAt1225 () =>
            Cache [1225] ?? DecodeString (1225, 21467,  12);

        /// <summary>
        /// 21479 + 14 = 21493, where TextAt1227 begins.
        /// </summary>
        public static string TextAt1226 () =>
            Cache [1226] ?? DecodeString (1226, 21479,  14);

        public static string TextAt1227 () =>
            Cache [1227] ?? DecodeString (1227, 21493,  10);

        public static string TextAt1228 () =>
            Cache [1228] ?? DecodeString (1228, 21503,   8);

        public static string TextAt1229 () =>
            Cache [1229] ?? DecodeString (1229, 21511,   6);

        public static string TextAt1230 () =>
            Cache [1230] ?? DecodeString (1230, 21517,  12);

        public static string TextAt1231 () =>
            Cache [1231] ?? DecodeString (1231, 21529,   8);

        public static string TextAt1232 () =>
            Cache [1232] ?? DecodeString (1232, 21537,  10);

        public static string TextAt1233 () =>
            Cache [1233] ?? DecodeString (1233, 21547,  10);

        public static string TextAt1234 () =>
            Cache [1234] ?? DecodeString (1234, 21557,  10);

        /// <summary>
        /// Another span of 6: 21567 + 6 = 21573, the start of TextAt1236.
        /// </summary>
        public static string TextAt1235 () =>
            Cache [1235] ?? DecodeString (1235, 21567,   6);

        public static string TextAt1236 () =>
            Cache [1236] ?? DecodeString (1236, 21573,  12);

        public static string TextAt1237 () =>
            Cache [1237] ?? DecodeString (1237, 21585,  10);

        public static string TextAt1238 () =>
            Cache [1238] ?? DecodeString (1238, 21595,   8);

        public static string TextAt1239 () =>
            Cache [1239] ?? DecodeString (1239, 21603,  12);

        public static string TextAt1240 () =>
            Cache [1240] ?? DecodeString (1240, 21615,   8);

        public static string TextAt1241 () =>
            Cache [1241] ?? DecodeString (1241, 21623,   8);

        public static string TextAt1242 () =>
            Cache [1242] ?? DecodeString (1242, 21631,  14);

        public static string TextAt1243 () =>
            Cache [1243] ?? DecodeString (1243, 21645,   8);

        public static string TextAt1244 () =>
            Cache [1244] ?? DecodeString (1244, 21653,  10);

        public static string TextAt1245 () =>
            Cache [1245] ?? DecodeString (1245, 21663,   8);

        public static string TextAt1246 () =>
            Cache [1246] ?? DecodeString (1246, 21671,  10);

        public static string TextAt1247 () =>
            Cache [1247] ?? DecodeString (1247, 21681,  10);

        public static string TextAt1248 () =>
            Cache [1248] ?? DecodeString (1248, 21691,   8);

        public static string TextAt1249 () =>
            Cache [1249] ?? DecodeString (1249, 21699,   8);

        /// <summary>
        /// 21707 + 12 = 21719, the start of TextAt1251, so the Cache index and the start position
        /// grow together without any fixed ratio between them.
        /// </summary>
        public static string TextAt1250 () =>
            Cache [1250] ?? DecodeString (1250, 21707,  12);

        public static string TextAt1251 () =>
            Cache [1251] ?? DecodeString (1251, 21719,  10);

        public static string TextAt1252 () =>
            Cache [1252] ?? DecodeString (1252, 21729,  10);

        public static string TextAt1253 () =>
            Cache [1253] ?? DecodeString (1253, 21739,   8);

        public static string TextAt1254 () =>
            Cache [1254] ?? DecodeString (1254, 21747,  12);

        public static string TextAt1255 () =>
            Cache [1255] ?? DecodeString (1255, 21759,  10);

        public static string TextAt1256 () =>
            Cache [1256] ?? DecodeString (1256, 21769,  12);

        public static string TextAt1257 () =>
            Cache [1257] ?? DecodeString (1257, 21781,  12);

        public static string TextAt1258 () =>
            Cache [1258] ?? DecodeString (1258, 21793,   8);

        public static string TextAt1259 () =>
            Cache [1259] ?? DecodeString (1259, 21801,  12);

        public static string TextAt1260 () =>
            Cache [1260] ?? DecodeString (1260, 21813,  10);

        public static string TextAt1261 () =>
            Cache [1261] ?? DecodeString (1261, 21823,  10);

        public static string TextAt1262 () =>
            Cache [1262] ?? DecodeString (1262, 21833,  12);

        public static string TextAt1263 () =>
            Cache [1263] ?? DecodeString (1263, 21845,   8);

        public static string TextAt1264 () =>
            Cache [1264] ?? DecodeString (1264, 21853,   8);

        public static string TextAt1265 () =>
            Cache [1265] ?? DecodeString (1265, 21861,  14);

        public static string TextAt1266 () =>
            Cache [1266] ?? DecodeString (1266, 21875,  10);

        public static string TextAt1267 () =>
            Cache [1267] ?? DecodeString (1267, 21885,  10);

        public static string TextAt1268 () =>
            Cache [1268] ?? DecodeString (1268, 21895,   8);

        public static string TextAt1269 () =>
            Cache [1269] ?? DecodeString (1269, 21903,  12);

        public static string TextAt1270 () =>
            Cache [1270] ?? DecodeString (1270, 21915,  10);

        public static string TextAt1271 () =>
            Cache [1271] ?? DecodeString (1271, 21925,  12);

        public static string TextAt1272 () =>
            Cache [1272] ?? DecodeString (1272, 21937,  12);

        /// <summary>
        /// Four consecutive spans of 12, for slots 1271 to 1274, carry the position from 21925 to
        /// 21973.
        /// </summary>
        public static string TextAt1273 () =>
            Cache [1273] ?? DecodeString (1273, 21949,  12);

        public static string TextAt1274 () =>
            Cache [1274] ?? DecodeString (1274, 21961,  12);

        public static string TextAt1275 () =>
            Cache [1275] ?? DecodeString (1275, 21973,  10);

        public static string TextAt1276 () =>
            Cache [1276] ?? DecodeString (1276, 21983,   8);

        /// <summary>
        /// 21991 + 14 = 22005, the start of TextAt1278.
        /// </summary>
        public static string TextAt1277 () =>
            Cache [1277] ?? DecodeString (1277, 21991,  14);

        public static string TextAt1278 () =>
            Cache [1278] ?? DecodeString (1278, 22005,  10);

        public static string TextAt1279 () =>
            Cache [1279] ?? DecodeString (1279, 22015,  12);

        public static string TextAt1280 () =>
            Cache [1280] ?? DecodeString (1280, 22027,  12);

        public static string TextAt1281 () =>
            Cache [1281] ?? DecodeString (1281, 22039,  12);

        public static string TextAt1282 () =>
            Cache [1282] ?? DecodeString (1282, 22051,  10);

        public static string TextAt1283 () =>
            Cache [1283] ?? DecodeString (1283, 22061,  14);

        public static string TextAt1284 () =>
            Cache [1284] ?? DecodeString (1284, 22075,  12);

        public static string TextAt1285 () =>
            Cache [1285] ?? DecodeString (1285, 22087,  12);

        public static string TextAt1286 () =>
            Cache [1286] ?? DecodeString (1286, 22099,  14);

        public static string TextAt1287 () =>
            Cache [1287] ?? DecodeString (1287, 22113,  12);

        /// <summary>
        /// The even run ends with this accessor: 22125 + 12 = 22137, where TextAt1289 starts.
        /// </summary>
        public static string TextAt1288 () =>
            Cache [1288] ?? DecodeString (1288, 22125,  12);

        /// <summary>
        /// Span 16 is the first value above 14 since TextAt1162: 22137 + 16 = 22153, the start of
        /// TextAt1290.
        /// </summary>
        public static string TextAt1289 () =>
            Cache [1289] ?? DecodeString (1289, 22137,  16);

        public static string TextAt1290 () =>
            Cache [1290] ?? DecodeString (1290, 22153,  30);

        /// <summary>
        /// A longer span appears again after the short run: 22183 + 74 = 22257, where TextAt1292
        /// begins.
        /// </summary>
        public static string TextAt1291 () =>
            Cache [1291] ?? DecodeString (1291, 22183,  74);

        public static string TextAt1292 () =>
            Cache [1292] ?? DecodeString (1292, 22257,  11);

        public static string TextAt1293 () =>
            Cache [1293] ?? DecodeString (1293, 22268,   7);

        public static string TextAt1294 () =>
            Cache [1294] ?? DecodeString (1294, 22275,  12);

        public static string TextAt1295 () =>
            Cache [1295] ?? DecodeString (1295, 22287,  11);

        public static string TextAt1296 () =>
            Cache [1296] ?? DecodeString (1296, 22298,  14);

        public static string TextAt1297 () =>
            Cache [1297] ?? DecodeString (1297, 22312,  11);

        /// <summary>
        /// Odd spans return here. 22323 + 9 = 22332, and then TextAt1299 covers 7 up to 22339.
        /// </summary>
        public static string TextAt1298 () =>
            Cache [1298] ?? DecodeString (1298, 22323,   9);

        public static string TextAt1299 () =>
            Cache [1299] ?? DecodeString (1299, 22332,   7);

        public static string TextAt1300 () =>
            Cache [1300] ?? DecodeString (1300, 22339,   9);

        public static string TextAt1301 () =>
            Cache [1301] ?? DecodeString (1301, 22348,   9);

        public static string TextAt1302 () =>
            Cache [1302] ?? DecodeString (1302, 22357,  17);

        public static string TextAt1303 () =>
            Cache [1303] ?? DecodeString (1303, 22374,  12);

        public static string TextAt1304 () =>
            Cache [1304] ?? DecodeString (1304, 22386,   6);

        public static string TextAt1305 () =>
            Cache [1305] ?? DecodeString (1305, 22392,  12);

        /// <summary>
        /// Spans 3 and 4 for slots 1306 and 1307 move the position from 22404 through 22407 to
        /// 22411.
        /// </summary>
        public static string TextAt1306 () =>
            Cache [1306] ?? DecodeString (1306, 22404,   3);

        public static string TextAt1307 () =>
            Cache [1307] ?? DecodeString (1307, 22407,   4);

        /// <summary>
        /// Slots 1308 and 1309 share span 16, so their starts are 22411 and 22427, and TextAt1310
        /// starts at 22443.
        /// </summary>
        public static string TextAt1308 () =>
            Cache [1308] ?? DecodeString (1308, 22411,  16);

        public static string TextAt1309 () =>
            Cache [1309] ?? DecodeString (1309, 22427,  16);

        public static string TextAt1310 () =>
            Cache [1310] ?? DecodeString (1310, 22443,   9);

        /// <summary>
        /// 22452 + 3 = 22455, the start of TextAt1312.
        /// </summary>
        public static string TextAt1311 () =>
            Cache [1311] ?? DecodeString (1311, 22452,   3);

        public static string TextAt1312 () =>
            Cache [1312] ?? DecodeString (1312, 22455,   7);

        public static string TextAt1313 () =>
            Cache [1313] ?? DecodeString (1313, 22462,   9);

        public static string TextAt1314 () =>
            Cache [1314] ?? DecodeString (1314, 22471,   9);

        public static string TextAt1315 () =>
            Cache [1315] ?? DecodeString (1315, 22480,  10);

        /// <summary>
        /// 22490 + 6 = 22496, the start of TextAt1317, which covers 11 up to 22507.
        /// </summary>
        public static string TextAt1316 () =>
            Cache [1316] ?? DecodeString (1316, 22490,   6);

        public static string TextAt1317 () =>
            Cache [1317] ?? DecodeString (1317, 22496,  11);

        /// <summary>
        /// The last accessor here starts at 22507 with span 10, so the covered range ends at 22517.
        /// A following accessor would keep the chain only if it started at 22517 and used index
        /// 1319 in both of its places.
        /// </summary>
        public static string TextAt1318 () =>
            Cache [1318] ?? DecodeString (1318, 22507,  10);
    }
}
