/*
 * Encodes ASCII text as a Telepen linear barcode. Each character's code selects a pattern string
 * from a 128-entry table, and these patterns are placed between a start string and a stop string
 * from the string table. A modulo-127 check character is appended before the stop string.
 * RenderPattern then turns the digit sequence into alternating bar and space modules.
 */
using System.Text;
using App.Text;

namespace AlnoTo.Barcode;

/// <summary>
/// Erstellt Telepen-Barcodes für ASCII-Daten.
/// </summary>
public static class Telepen
{
    /// <summary>
    /// Has 16 rows of 8, which is 128 entries, indexed directly by character code 0 to 127. Each
    /// string is a run of width digits. Entry 95 comes from the same string-table call that Encode
    /// uses as its start pattern.
    /// </summary>
    private static readonly string[] characters =
    {
        StringTable.TextAt1163 (), StringTable.TextAt1164 (), StringTable.TextAt1165 (), StringTable.TextAt1166 (), StringTable.TextAt1167 (), StringTable.TextAt1168 (), StringTable.TextAt1169 (), StringTable.TextAt1170 (),
        StringTable.TextAt1171 (), StringTable.TextAt1172 (), StringTable.TextAt1173 (), StringTable.TextAt1174 (), StringTable.TextAt1175 (), StringTable.TextAt1176 (), StringTable.TextAt1177 (), StringTable.TextAt1178 (),
        StringTable.TextAt1179 (), StringTable.TextAt1180 (), StringTable.TextAt1181 (), StringTable.TextAt1182 (), StringTable.TextAt1183 (), StringTable.TextAt1184 (), StringTable.TextAt1185 (), StringTable.TextAt1186 (),
        StringTable.TextAt1187 (), StringTable.TextAt1188 (), StringTable.TextAt1189 (), StringTable.TextAt1190 (), StringTable.TextAt1191 (), StringTable.TextAt1192 (), StringTable.TextAt1193 (), StringTable.TextAt1194 (),
        StringTable.TextAt1195 (), StringTable.TextAt1196 (), StringTable.TextAt1197 (), StringTable.TextAt1198 (), StringTable.TextAt1199 (), StringTable.TextAt1200 (), StringTable.TextAt1201 (), StringTable.TextAt1202 (),
        StringTable.TextAt1203 (), StringTable.TextAt1204 (), StringTable.TextAt1205 (), StringTable.TextAt1206 (), StringTable.TextAt1207 (), StringTable.TextAt1208 (), StringTable.TextAt1209 (), StringTable.TextAt1210 (),
        StringTable.TextAt1211 (), StringTable.TextAt1212 (), StringTable.TextAt1213 (), StringTable.TextAt1214 (), StringTable.TextAt1215 (), StringTable.TextAt1216 (), StringTable.TextAt1217 (), StringTable.TextAt1218 (),
        StringTable.TextAt1219 (), StringTable.TextAt1220 (), StringTable.TextAt1221 (), StringTable.TextAt1222 (), StringTable.TextAt1223 (), StringTable.TextAt1224 (), StringTable.TextAt1225 (), StringTable.TextAt1226 (),
        StringTable.TextAt1227 (), StringTable.TextAt1228 (), StringTable.TextAt1229 (), StringTable.TextAt1230 (), StringTable.TextAt1231 (), StringTable.TextAt1232 (), StringTable.TextAt1233 (), StringTable.TextAt1234 (),
        StringTable.TextAt1235 (), StringTable.TextAt1236 (), StringTable.TextAt1237 (), StringTable.TextAt1238 (), StringTable.TextAt1239 (), StringTable.TextAt1240 (), StringTable.TextAt1241 (), StringTable.TextAt1242 (),
        StringTable.TextAt1243 (), StringTable.TextAt1244 (), StringTable.TextAt1245 (), StringTable.TextAt1246 (), StringTable.TextAt1247 (), StringTable.TextAt1248 (), StringTable.TextAt1249 (), StringTable.TextAt1250 (),
        StringTable.TextAt1251 (), StringTable.TextAt1252 (), StringTable.TextAt1253 (), StringTable.TextAt1254 (), StringTable.TextAt1255 (), StringTable.TextAt1256 (), StringTable.TextAt1257 (), StringTable.TextAt1159 (),
        StringTable.TextAt1258 (), StringTable.TextAt1259 (), StringTable.TextAt1260 (), StringTable.TextAt1261 (), StringTable.TextAt1262 (), StringTable.TextAt1263 (), StringTable.TextAt1264 (), StringTable.TextAt1265 (),
        StringTable.TextAt1266 (), StringTable.TextAt1267 (), StringTable.TextAt1268 (), StringTable.TextAt1269 (), StringTable.TextAt1270 (), StringTable.TextAt1271 (), StringTable.TextAt1272 (), StringTable.TextAt1273 (),
        StringTable.TextAt1274 (), StringTable.TextAt1275 (), StringTable.TextAt1276 (), StringTable.TextAt1277 (), StringTable.TextAt1278 (), StringTable.TextAt1279 (), StringTable.TextAt1280 (), StringTable.TextAt1281 (),
        StringTable.TextAt1282 (), StringTable.TextAt1283 (), StringTable.TextAt1284 (), StringTable.TextAt1285 (), StringTable.TextAt1286 (), StringTable.TextAt1287 (), StringTable.TextAt1288 (), StringTable.TextAt1289 (),
    };

    /// <summary>
    /// Codiert eine Zeichenkette als Telepen-Barcode.
    /// </summary>
    /// <param name="text">Der zu codierende Text.</param>
    /// <returns>Ein moduliertes lineares Barcode-Symbol.</returns>
    /// <exception cref="ArgumentNullException"><paramref name="text"/> ist <see langword="null"/>.</exception>
    /// <exception cref="BarcodeEncodingException">Der Text enthält unzulässige Zeichen oder ist leer.</exception>
    public static LinearBarcodeSymbol Encode(string text)
    {
        ArgumentNullException.ThrowIfNull (text);
        // Empty input is rejected even though a check character could still be computed for it.
        if (text.Length == 0)
        {
            throw new BarcodeEncodingException (StringTable.TextAt1158 ());
        }
        var checksum = 0;
        var patterns = new StringBuilder (StringTable.TextAt1159 ());
        foreach (var character in text)
        {
            // Codes above 127 would index past the 128-entry table, so only 0 to 127 pass.
            if (character > 127)
            {
                throw new BarcodeEncodingException (StringTable.TextAt1160 () + character + StringTable.TextAt1161 ());
            }
            patterns.Append (characters [character]);
            checksum += character;
        }
        // For example, "AB" gives 65 + 66 = 131, 131 % 127 = 4, and the check character is 127 - 4
        // = 123. A remainder of 0 uses entry 0, so the check character always falls in 0 to 126.
        var checkValue = checksum % 127;
        var checkCharacter = checkValue == 0 ? 0 : 127 - checkValue;
        patterns.Append (characters [checkCharacter]);
        patterns.Append (StringTable.TextAt1162 ());
        // The caller's text becomes the displayed and encoded characters; the check character is
        // not included in them.
        return RenderPattern (patterns.ToString (), text);
    }

    private static LinearBarcodeSymbol RenderPattern(string patterns, string data)
    {
        var modules = new List<bool>();
        var isBar = true;
        foreach (var run in patterns)
        {
            // Each digit is a run width in modules. Runs alternate starting with a bar, so "312"
            // gives bar bar bar, space, bar bar. A 0 adds nothing but still switches colour.
            var width = run - '0';
            for (var index = 0; index < width; index++)
            {
                modules.Add (isBar);
            }
            isBar = !isBar;
        }
        // An all-false array of the same length as the modules, so no bar is extended.
        var text = new bool[modules.Count];
        return new LinearBarcodeSymbol (
            modules: modules.ToArray(),
            extendedBars: text,
            quietZoneLeftModules: 10,
            quietZoneRightModules: 10,
            text: data,
            encodedCharacters: data,
            caption: []);
    }
}
