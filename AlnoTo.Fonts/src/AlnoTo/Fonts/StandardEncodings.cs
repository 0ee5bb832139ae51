/*
 * Turns named simple-font base encodings into code-to-Unicode tables on first use. Each encoding
 * is stored as one space-separated string of 256 glyph names. GetMap splits that string, resolves
 * each name through GlyphNames and caches the resulting 256-char array in Maps, so later calls
 * return the same array. TryDecode checks the code range and the encoding name before it reads
 * from GetMap, and treats '\0' as "no character". A code ends up as '\0' when its name is .notdef,
 * when GlyphNames cannot resolve the name, or when the name resolves to more than one UTF-16 char;
 * callers cannot tell these three cases apart.
 */
namespace AlnoTo.Fonts;

/// <summary>
/// The simple-font base encodings by name, code to glyph name as Ghostscript defines them
/// (gs_std_e.ps, gs_mro_e.ps, gs_wan_e.ps, gs_pdf_e.ps, gs_mex_e.ps, gs_sym_e.ps, gs_il1_e.ps;
/// Debian package libgs10-common), glyph names to Unicode through <see cref="GlyphNames"/>.
/// </summary>
internal static class StandardEncodings
{
    // 256 glyph names per encoding, separated by spaces; .notdef marks an unused code.
    private static readonly Dictionary<string, string> Names = new(StringComparer.Ordinal)
    {
        ["StandardEncoding"] =
            ".notdef .notdef .notdef .notdef .notdef .notdef .notdef .notdef .notdef .notdef .notdef .notdef " +
            ".notdef .notdef .notdef .notdef .notdef .notdef .notdef .notdef .notdef .notdef .notdef .notdef " +
            ".notdef .notdef .notdef .notdef .notdef .notdef .notdef .notdef space exclam quotedbl numbersign " +
            "dollar percent ampersand quoteright parenleft parenright asterisk plus comma hyphen period slash " +
            "zero one two three four five six seven eight nine colon semicolon less equal greater question at A " +
            "B C D E F G H I J K L M N O P Q R S T U V W X Y Z bracketleft backslash bracketright asciicircum " +
            "underscore quoteleft a b c d e f g h i j k l m n o p q r s t u v w x y z braceleft bar braceright " +
            "asciitilde .notdef .notdef .notdef .notdef .notdef .notdef .notdef .notdef .notdef .notdef .notdef " +
            ".notdef .notdef .notdef .notdef .notdef .notdef .notdef .notdef .notdef .notdef .notdef .notdef " +
            ".notdef .notdef .notdef .notdef .notdef .notdef .notdef .notdef .notdef .notdef .notdef exclamdown " +
            "cent sterling fraction yen florin section currency quotesingle quotedblleft guillemotleft " +
            "guilsinglleft guilsinglright fi fl .notdef endash dagger daggerdbl periodcentered .notdef paragraph " +
            "bullet quotesinglbase quotedblbase quotedblright guillemotright ellipsis perthousand .notdef " +
            "questiondown .notdef grave acute circumflex tilde macron breve dotaccent dieresis .notdef ring " +
            "cedilla .notdef hungarumlaut ogonek caron emdash .notdef .notdef .notdef .notdef .notdef .notdef " +
            ".notdef .notdef .notdef .notdef .notdef .notdef .notdef .notdef .notdef .notdef AE .notdef " +
            "ordfeminine .notdef .notdef .notdef .notdef Lslash Oslash OE ordmasculine .notdef .notdef .notdef " +
            ".notdef .notdef ae .notdef .notdef .notdef dotlessi .notdef .notdef lslash oslash oe germandbls " +
            ".notdef .notdef .notdef .notdef ",
        ["MacRomanEncoding"] =
            ".notdef .notdef .notdef .notdef .notdef .notdef .notdef .notdef .notdef .notdef .notdef .notdef " +
            ".notdef .notdef .notdef .notdef .notdef .notdef .notdef .notdef .notdef .notdef .notdef .notdef " +
            ".notdef .notdef .notdef .notdef .notdef .notdef .notdef .notdef space exclam quotedbl numbersign " +
            "dollar percent ampersand quotesingle parenleft parenright asterisk plus comma hyphen period slash " +
            "zero one two three four five six seven eight nine colon semicolon less equal greater question at A " +
            "B C D E F G H I J K L M N O P Q R S T U V W X Y Z bracketleft backslash bracketright asciicircum " +
            "underscore grave a b c d e f g h i j k l m n o p q r s t u v w x y z braceleft bar braceright " +
            "asciitilde .notdef Adieresis Aring Ccedilla Eacute Ntilde Odieresis Udieresis aacute agrave " +
            "acircumflex adieresis atilde aring ccedilla eacute egrave ecircumflex edieresis iacute igrave " +
            "icircumflex idieresis ntilde oacute ograve ocircumflex odieresis otilde uacute ugrave ucircumflex " +
            "udieresis dagger degree cent sterling section bullet paragraph germandbls registered copyright " +
            "trademark acute dieresis .notdef AE Oslash .notdef plusminus .notdef .notdef yen mu .notdef .notdef " +
            ".notdef .notdef .notdef ordfeminine ordmasculine .notdef ae oslash questiondown exclamdown " +
            "logicalnot .notdef florin .notdef .notdef guillemotleft guillemotright ellipsis space Agrave Atilde " +
            "Otilde OE oe endash emdash quotedblleft quotedblright quoteleft quoteright divide .notdef ydieresis " +
            "Ydieresis fraction currency guilsinglleft guilsinglright fi fl daggerdbl periodcentered " +
            "quotesinglbase quotedblbase perthousand Acircumflex Ecircumflex Aacute Edieresis Egrave Iacute " +
            "Icircumflex Idieresis Igrave Oacute Ocircumflex .notdef Ograve Uacute Ucircumflex Ugrave dotlessi " +
            "circumflex tilde macron breve dotaccent ring cedilla hungarumlaut ogonek caron ",
        ["WinAnsiEncoding"] =
            ".notdef .notdef .notdef .notdef .notdef .notdef .notdef .notdef .notdef .notdef .notdef .notdef " +
            ".notdef .notdef .notdef .notdef .notdef .notdef .notdef .notdef .notdef .notdef .notdef .notdef " +
            ".notdef .notdef .notdef .notdef .notdef .notdef .notdef .notdef space exclam quotedbl numbersign " +
            "dollar percent ampersand quotesingle parenleft parenright asterisk plus comma hyphen period slash " +
            "zero one two three four five six seven eight nine colon semicolon less equal greater question at A " +
            "B C D E F G H I J K L M N O P Q R S T U V W X Y Z bracketleft backslash bracketright asciicircum " +
            "underscore grave a b c d e f g h i j k l m n o p q r s t u v w x y z braceleft bar braceright " +
            "asciitilde bullet Euro bullet quotesinglbase florin quotedblbase ellipsis dagger daggerdbl " +
            "circumflex perthousand Scaron guilsinglleft OE bullet Zcaron bullet bullet quoteleft quoteright " +
            "quotedblleft quotedblright bullet endash emdash tilde trademark scaron guilsinglright oe bullet " +
            "zcaron Ydieresis space exclamdown cent sterling currency yen brokenbar section dieresis copyright " +
            "ordfeminine guillemotleft logicalnot hyphen registered macron degree plusminus twosuperior " +
            "threesuperior acute mu paragraph periodcentered cedilla onesuperior ordmasculine guillemotright " +
            "onequarter onehalf threequarters questiondown Agrave Aacute Acircumflex Atilde Adieresis Aring AE " +
            "Ccedilla Egrave Eacute Ecircumflex Edieresis Igrave Iacute Icircumflex Idieresis Eth Ntilde Ograve " +
            "Oacute Ocircumflex Otilde Odieresis multiply Oslash Ugrave Uacute Ucircumflex Udieresis Yacute " +
            "Thorn germandbls agrave aacute acircumflex atilde adieresis aring ae ccedilla egrave eacute " +
            "ecircumflex edieresis igrave iacute icircumflex idieresis eth ntilde ograve oacute ocircumflex " +
            "otilde odieresis divide oslash ugrave uacute ucircumflex udieresis yacute thorn ydieresis ",
        ["PDFDocEncoding"] =
            ".notdef .notdef .notdef .notdef .notdef .notdef .notdef .notdef .notdef .notdef .notdef .notdef " +
            ".notdef .notdef .notdef .notdef .notdef .notdef .notdef .notdef .notdef .notdef .notdef .notdef " +
            "breve caron circumflex dotaccent hungarumlaut ogonek ring tilde space exclam quotedbl numbersign " +
            "dollar percent ampersand quotesingle parenleft parenright asterisk plus comma hyphen period slash " +
            "zero one two three four five six seven eight nine colon semicolon less equal greater question at A " +
            "B C D E F G H I J K L M N O P Q R S T U V W X Y Z bracketleft backslash bracketright asciicircum " +
            "underscore grave a b c d e f g h i j k l m n o p q r s t u v w x y z braceleft bar braceright " +
            "asciitilde .notdef bullet dagger daggerdbl ellipsis emdash endash florin fraction guilsinglleft " +
            "guilsinglright minus perthousand quotedblbase quotedblleft quotedblright quoteleft quoteright " +
            "quotesinglbase trademark fi fl Lslash OE Scaron Ydieresis Zcaron dotlessi lslash oe scaron zcaron " +
            ".notdef Euro exclamdown cent sterling currency yen brokenbar section dieresis copyright ordfeminine " +
            "guillemotleft logicalnot .notdef registered macron degree plusminus twosuperior threesuperior acute " +
            "mu paragraph periodcentered cedilla onesuperior ordmasculine guillemotright onequarter onehalf " +
            "threequarters questiondown Agrave Aacute Acircumflex Atilde Adieresis Aring AE Ccedilla Egrave " +
            "Eacute Ecircumflex Edieresis Igrave Iacute Icircumflex Idieresis Eth Ntilde Ograve Oacute " +
            "Ocircumflex Otilde Odieresis multiply Oslash Ugrave Uacute Ucircumflex Udieresis Yacute Thorn " +
            "germandbls agrave aacute acircumflex atilde adieresis aring ae ccedilla egrave eacute ecircumflex " +
            "edieresis igrave iacute icircumflex idieresis eth ntilde ograve oacute ocircumflex otilde odieresis " +
            "divide oslash ugrave uacute ucircumflex udieresis yacute thorn ydieresis ",
        ["MacExpertEncoding"] =
            ".notdef .notdef .notdef .notdef .notdef .notdef .notdef .notdef .notdef .notdef .notdef .notdef " +
            ".notdef .notdef .notdef .notdef .notdef .notdef .notdef .notdef .notdef .notdef .notdef .notdef " +
            ".notdef .notdef .notdef .notdef .notdef .notdef .notdef .notdef space exclamsmall Hungarumlautsmall " +
            "centoldstyle dollaroldstyle dollarsuperior ampersandsmall Acutesmall parenleftsuperior " +
            "parenrightsuperior twodotenleader onedotenleader comma hyphen period fraction zerooldstyle " +
            "oneoldstyle twooldstyle threeoldstyle fouroldstyle fiveoldstyle sixoldstyle sevenoldstyle " +
            "eightoldstyle nineoldstyle colon semicolon .notdef threequartersemdash .notdef questionsmall " +
            ".notdef .notdef .notdef .notdef Ethsmall .notdef .notdef onequarter onehalf threequarters oneeighth " +
            "threeeighths fiveeighths seveneighths onethird twothirds .notdef .notdef .notdef .notdef .notdef " +
            ".notdef ff fi fl ffi ffl parenleftinferior .notdef parenrightinferior Circumflexsmall " +
            "hypheninferior Gravesmall Asmall Bsmall Csmall Dsmall Esmall Fsmall Gsmall Hsmall Ismall Jsmall " +
            "Ksmall Lsmall Msmall Nsmall Osmall Psmall Qsmall Rsmall Ssmall Tsmall Usmall Vsmall Wsmall Xsmall " +
            "Ysmall Zsmall colonmonetary onefitted rupiah Tildesmall .notdef .notdef asuperior centsuperior " +
            ".notdef .notdef .notdef .notdef Aacutesmall Agravesmall Acircumflexsmall Adieresissmall Atildesmall " +
            "Aringsmall Ccedillasmall Eacutesmall Egravesmall Ecircumflexsmall Edieresissmall Iacutesmall " +
            "Igravesmall Icircumflexsmall Idieresissmall Ntildesmall Oacutesmall Ogravesmall Ocircumflexsmall " +
            "Odieresissmall Otildesmall Uacutesmall Ugravesmall Ucircumflexsmall Udieresissmall .notdef " +
            "eightsuperior fourinferior threeinferior sixinferior eightinferior seveninferior Scaronsmall " +
            ".notdef centinferior twoinferior .notdef Dieresissmall .notdef Caronsmall osuperior fiveinferior " +
            ".notdef commainferior periodinferior Yacutesmall .notdef dollarinferior .notdef .notdef Thornsmall " +
            ".notdef nineinferior zeroinferior Zcaronsmall AEsmall Oslashsmall questiondownsmall oneinferior " +
            "Lslashsmall .notdef .notdef .notdef .notdef .notdef .notdef Cedillasmall .notdef .notdef .notdef " +
            ".notdef .notdef OEsmall figuredash hyphensuperior .notdef .notdef .notdef .notdef exclamdownsmall " +
            ".notdef Ydieresissmall .notdef onesuperior twosuperior threesuperior foursuperior fivesuperior " +
            "sixsuperior sevensuperior ninesuperior zerosuperior .notdef esuperior rsuperior tsuperior .notdef " +
            ".notdef isuperior ssuperior dsuperior .notdef .notdef .notdef .notdef .notdef lsuperior Ogoneksmall " +
            "Brevesmall Macronsmall bsuperior nsuperior msuperior commasuperior periodsuperior Dotaccentsmall " +
            "Ringsmall .notdef .notdef .notdef .notdef ",
        ["SymbolEncoding"] =
            ".notdef .notdef .notdef .notdef .notdef .notdef .notdef .notdef .notdef .notdef .notdef .notdef " +
            ".notdef .notdef .notdef .notdef .notdef .notdef .notdef .notdef .notdef .notdef .notdef .notdef " +
            ".notdef .notdef .notdef .notdef .notdef .notdef .notdef .notdef space exclam universal numbersign " +
            "existential percent ampersand suchthat parenleft parenright asteriskmath plus comma minus period " +
            "slash zero one two three four five six seven eight nine colon semicolon less equal greater question " +
            "congruent Alpha Beta Chi Delta Epsilon Phi Gamma Eta Iota theta1 Kappa Lambda Mu Nu Omicron Pi " +
            "Theta Rho Sigma Tau Upsilon sigma1 Omega Xi Psi Zeta bracketleft therefore bracketright " +
            "perpendicular underscore radicalex alpha beta chi delta epsilon phi gamma eta iota phi1 kappa " +
            "lambda mu nu omicron pi theta rho sigma tau upsilon omega1 omega xi psi zeta braceleft bar " +
            "braceright similar .notdef .notdef .notdef .notdef .notdef .notdef .notdef .notdef .notdef .notdef " +
            ".notdef .notdef .notdef .notdef .notdef .notdef .notdef .notdef .notdef .notdef .notdef .notdef " +
            ".notdef .notdef .notdef .notdef .notdef .notdef .notdef .notdef .notdef .notdef .notdef Euro " +
            "Upsilon1 minute lessequal fraction infinity florin club diamond heart spade arrowboth arrowleft " +
            "arrowup arrowright arrowdown degree plusminus second greaterequal multiply proportional partialdiff " +
            "bullet divide notequal equivalence approxequal ellipsis arrowvertex arrowhorizex carriagereturn " +
            "aleph Ifraktur Rfraktur weierstrass circlemultiply circleplus emptyset intersection union " +
            "propersuperset reflexsuperset notsubset propersubset reflexsubset element notelement angle gradient " +
            "registerserif copyrightserif trademarkserif product radical dotmath logicalnot logicaland logicalor " +
            "arrowdblboth arrowdblleft arrowdblup arrowdblright arrowdbldown lozenge angleleft registersans " +
            "copyrightsans trademarksans summation parenlefttp parenleftex parenleftbt bracketlefttp " +
            "bracketleftex bracketleftbt bracelefttp braceleftmid braceleftbt braceex .notdef angleright " +
            "integral integraltp integralex integralbt parenrighttp parenrightex parenrightbt bracketrighttp " +
            "bracketrightex bracketrightbt bracerighttp bracerightmid bracerightbt .notdef ",
        ["ISOLatin1Encoding"] =
            ".notdef .notdef .notdef .notdef .notdef .notdef .notdef .notdef .notdef .notdef .notdef .notdef " +
            ".notdef .notdef .notdef .notdef .notdef .notdef .notdef .notdef .notdef .notdef .notdef .notdef " +
            ".notdef .notdef .notdef .notdef .notdef .notdef .notdef .notdef space exclam quotedbl numbersign " +
            "dollar percent ampersand quoteright parenleft parenright asterisk plus comma minus period slash " +
            "zero one two three four five six seven eight nine colon semicolon less equal greater question at A " +
            "B C D E F G H I J K L M N O P Q R S T U V W X Y Z bracketleft backslash bracketright asciicircum " +
            "underscore quoteleft a b c d e f g h i j k l m n o p q r s t u v w x y z braceleft bar braceright " +
            "asciitilde .notdef .notdef .notdef .notdef .notdef .notdef .notdef .notdef .notdef .notdef .notdef " +
            ".notdef .notdef .notdef .notdef .notdef .notdef dotlessi grave acute circumflex tilde macron breve " +
            "dotaccent dieresis .notdef ring cedilla .notdef hungarumlaut ogonek caron space exclamdown cent " +
            "sterling currency yen brokenbar section dieresis copyright ordfeminine guillemotleft logicalnot " +
            "hyphen registered macron degree plusminus twosuperior threesuperior acute mu paragraph " +
            "periodcentered cedilla onesuperior ordmasculine guillemotright onequarter onehalf threequarters " +
            "questiondown Agrave Aacute Acircumflex Atilde Adieresis Aring AE Ccedilla Egrave Eacute Ecircumflex " +
            "Edieresis Igrave Iacute Icircumflex Idieresis Eth Ntilde Ograve Oacute Ocircumflex Otilde Odieresis " +
            "multiply Oslash Ugrave Uacute Ucircumflex Udieresis Yacute Thorn germandbls agrave aacute " +
            "acircumflex atilde adieresis aring ae ccedilla egrave eacute ecircumflex edieresis igrave iacute " +
            "icircumflex idieresis eth ntilde ograve oacute ocircumflex otilde odieresis divide oslash ugrave " +
            "uacute ucircumflex udieresis yacute thorn ydieresis "
    };

    /// <summary>
    /// Cache of built tables, keyed by encoding name with ordinal comparison, the same rule as
    /// Names. Every read and write happens inside lock (Maps) in GetMap, because a plain Dictionary
    /// must not be read and written by several threads at once. An entry is added only after its
    /// array is fully filled, and it is never replaced or removed, so each encoding is built at
    /// most once per process.
    /// </summary>
    private static readonly Dictionary<string, char[]> Maps = new(StringComparer.Ordinal);

    /// <summary>The Unicode character that <paramref name="code"/> stands for in the named encoding.</summary>
    public static bool TryDecode(string encoding, int code, out char value)
    {
        // An out parameter must be set before any return. Setting it here first means the early
        // false return hands back '\0', the same value an unused code yields.
        value = '\0';
        // The range check matches the 256 entries of every map, so a code outside 0..255 never
        // indexes the array. The name check runs before GetMap so that an unknown encoding makes
        // this method return false; GetMap would throw ArgumentException for the same name. For
        // example, code 300 or an encoding such as "Latin2" both return false with value '\0'.
        if (code < 0 || code > 255 || !Names.ContainsKey(encoding)) return false;
        // This may be the call that builds and caches the table, so the first TryDecode for an
        // encoding pays for splitting the string and resolving all 256 names. Later calls for that
        // encoding are a dictionary hit plus an array read.
        value = GetMap(encoding)[code];
        // '\0' doubles as the marker for unused codes, so a code that truly maps to U+0000 could
        // not be reported. Here is a worked case with code 24. In PDFDocEncoding the name at index
        // 24 is breve, the first name after 24 .notdef entries. Whether a char comes back still
        // depends on GlyphNames resolving that name. In StandardEncoding, index 24 is .notdef, so
        // the result is false.
        return value != '\0';
    }

    /// <summary>Code to Unicode for the named encoding: 256 entries, 0 where a code is unused.</summary>
    public static IReadOnlyList<char> GetMap(string encoding)
    {
        // The lock is held across the lookup, the build and the insert. Two threads asking for the
        // same unbuilt encoding therefore cannot both write to the dictionary; the second one
        // waits and then takes the cached array at the next line. The lock object is the private
        // cache itself, so no other class locks on it.
        lock (Maps)
        {
            // On a hit, the cached array is returned as IReadOnlyList<char>. Every caller shares
            // one instance per encoding rather than receiving a fresh copy.
            if (Maps.TryGetValue(encoding, out var map)) return map;
            // This is the only path that throws for a bad name. TryDecode avoids it by checking
            // Names first, but direct callers of GetMap get an ArgumentException naming the
            // encoding parameter.
            if (!Names.TryGetValue(encoding, out var names))
                throw new ArgumentException("Unbekannte Kodierung " + encoding + ".", nameof(encoding));
            // A new char array starts zero-filled, so each code that the loop below skips is left
            // as '\0', the unused marker, without any explicit write.
            map = new char[256];
            // Every name string ends with a trailing space, and some lines end with spaces between
            // the concatenated pieces. RemoveEmptyEntries drops the empty strings those spaces
            // would create, so glyphs holds exactly the names, in code order. Index 0 is code 0,
            // and for StandardEncoding index 32 is space.
            var glyphs = names.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // The loop indexes glyphs[0] to glyphs[255], so each string in Names must hold at
            // least 256 names; any names past the 256th would be ignored. Codes with the same name
            // map to the same char. WinAnsiEncoding lists bullet at several codes, and both
            // WinAnsiEncoding and MacRomanEncoding repeat space, so decoding is many-to-one. A
            // name whose Unicode text is two or more chars, such as a surrogate pair, is dropped
            // rather than truncated.
            for (var code = 0; code < 256; code++)
                if (glyphs[code] != ".notdef" && GlyphNames.TryToUnicode(glyphs[code], out var text) && text.Length == 1)
                    map[code] = text[0];
            // The map is published only after all 256 entries are set. Because readers also go
            // through the lock, no caller can ever see a half-filled array.
            Maps[encoding] = map;
            // The first caller receives the same array that was just cached, so a TryDecode or
            // GetMap call made after this one returns an identical instance.
            return map;
        }
    }
}
