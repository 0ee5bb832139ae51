/*
 * The string table that BlaetterSeiten and the Export classes (SvgWriter, SceneBookmarkExporter,
 * DestinationRegistry, FontEmbedder, ImageAssetCache, MarkupFormat) read their markup, file names
 * and messages from. Its data is not part of the source: the table keeps its shape (byte array,
 * cache, one accessor per entry used) and holds nothing, so an accessor fails at run time.
 */
namespace Strings;

/// <summary>
/// The class is not static yet declares only static members, so an instance carries no state. All
/// access goes through the shared data and cache arrays, which every accessor below reads.
/// </summary>
internal class StringTable {
    /// <summary>
    /// Holds the UTF-8 bytes from which Decode cuts each string by offset and length. It must be
    /// assigned before the first accessor whose slot is still null, because Encoding.UTF8.GetString
    /// throws ArgumentNullException on a null array and ArgumentOutOfRangeException when offset
    /// plus length runs past its end. The null! initializer only quiets nullable analysis and gives
    /// the field no value.
    /// </summary>
    internal static byte[] data = null!;

    /// <summary>
    /// Has one slot per string index, filled lazily by Decode. It must be assigned before any
    /// accessor runs and be at least 363 long, because the highest accessor reads index 362. Being
    /// internal, it can be pre-filled by other code in the assembly, and a filled slot is returned
    /// without touching data.
    /// </summary>
    internal static string[] cache = null!;

    /// <summary>
    /// Decodes length bytes of data, starting at offset, as UTF-8; malformed sequences become
    /// U+FFFD under the default decoder. It then stores the string in cache[index] before returning
    /// it, so the same accessor's next call hits the cache. If GetString throws, nothing is stored
    /// and the slot stays null, so a later call tries again.
    /// </summary>
    private static string Decode(int index, int offset, int length) {
        string value = System.Text.Encoding.UTF8.GetString(data, offset, length);
        // Storing before the return is what lets the ?? in each accessor skip decoding from then
        // on; without it, every call would decode again. With no lock, two threads making a first
        // call at once may both decode and both write the slot, and the later write replaces the
        // earlier.
        cache[index] = value;
        return value;
    }

    /// <summary>
    /// Each accessor returns its slot if it is non-null and otherwise decodes into it, passing its
    /// own number both as the cache index and as Decode's index, so the two always match. Example:
    /// the first call of GetString0 finds cache[0] null and calls Decode(0, …), which fills
    /// cache[0]; the second call returns cache[0] at once.
    /// </summary>
    public static string GetString0() => cache[0] ?? Decode(0, 0, 0);

    /// <summary>
    /// Accessors differ only in their index. A new one needs an index below cache.Length, whose
    /// bytes data holds at the given offset and length, with the same number used in both places.
    /// </summary>
    public static string GetString1() => cache[1] ?? Decode(1, 0, 0);

    public static string GetString2() => cache[2] ?? Decode(2, 0, 0);

    public static string GetString3() => cache[3] ?? Decode(3, 0, 0);

    public static string GetString4() => cache[4] ?? Decode(4, 0, 0);

    public static string GetString5() => cache[5] ?? Decode(5, 0, 0);

    public static string GetString6() => cache[6] ?? Decode(6, 0, 0);

    public static string GetString7() => cache[7] ?? Decode(7, 0, 0);

    /// <summary>
    /// GetString8 closes the first run of indices, 0 to 8 without gaps; there are no accessors for
    /// 9 and 10, so this class never writes those slots.
    /// </summary>
    public static string GetString8() => cache[8] ?? Decode(8, 0, 0);

    /// <summary>
    /// A second run starts at 11 and goes without gaps up to 55.
    /// </summary>
    public static string GetString11() => cache[11] ?? Decode(11, 0, 0);

    public static string GetString12() => cache[12] ?? Decode(12, 0, 0);

    public static string GetString13() => cache[13] ?? Decode(13, 0, 0);

    public static string GetString14() => cache[14] ?? Decode(14, 0, 0);

    public static string GetString15() => cache[15] ?? Decode(15, 0, 0);

    public static string GetString16() => cache[16] ?? Decode(16, 0, 0);

    public static string GetString17() => cache[17] ?? Decode(17, 0, 0);

    public static string GetString18() => cache[18] ?? Decode(18, 0, 0);

    public static string GetString19() => cache[19] ?? Decode(19, 0, 0);

    public static string GetString20() => cache[20] ?? Decode(20, 0, 0);

    public static string GetString21() => cache[21] ?? Decode(21, 0, 0);

    public static string GetString22() => cache[22] ?? Decode(22, 0, 0);

    /// <summary>
    /// Like every accessor, this one reads cache before data, so once cache[23] is set, later
    /// changes to data no longer alter what it returns.
    /// </summary>
    public static string GetString23() => cache[23] ?? Decode(23, 0, 0);

    public static string GetString24() => cache[24] ?? Decode(24, 0, 0);

    public static string GetString25() => cache[25] ?? Decode(25, 0, 0);

    public static string GetString26() => cache[26] ?? Decode(26, 0, 0);

    public static string GetString27() => cache[27] ?? Decode(27, 0, 0);

    public static string GetString28() => cache[28] ?? Decode(28, 0, 0);

    public static string GetString29() => cache[29] ?? Decode(29, 0, 0);

    public static string GetString30() => cache[30] ?? Decode(30, 0, 0);

    public static string GetString31() => cache[31] ?? Decode(31, 0, 0);

    public static string GetString32() => cache[32] ?? Decode(32, 0, 0);

    public static string GetString33() => cache[33] ?? Decode(33, 0, 0);

    /// <summary>
    /// A slot set back to null from outside, which is possible because cache is internal, makes the
    /// next call decode it again and store the fresh result.
    /// </summary>
    public static string GetString34() => cache[34] ?? Decode(34, 0, 0);

    public static string GetString35() => cache[35] ?? Decode(35, 0, 0);

    public static string GetString36() => cache[36] ?? Decode(36, 0, 0);

    public static string GetString37() => cache[37] ?? Decode(37, 0, 0);

    public static string GetString38() => cache[38] ?? Decode(38, 0, 0);

    public static string GetString39() => cache[39] ?? Decode(39, 0, 0);

    /// <summary>
    /// Decode is private, so within this class these accessors are the only path from data into
    /// cache; nothing here fills slots in bulk.
    /// </summary>
    public static string GetString40() => cache[40] ?? Decode(40, 0, 0);

    public static string GetString41() => cache[41] ?? Decode(41, 0, 0);

    public static string GetString42() => cache[42] ?? Decode(42, 0, 0);

    public static string GetString43() => cache[43] ?? Decode(43, 0, 0);

    /// <summary>
    /// Strings decode one at a time on demand: calling this accessor leaves every other slot
    /// untouched, so no decoding work is done for strings never asked for.
    /// </summary>
    public static string GetString44() => cache[44] ?? Decode(44, 0, 0);

    public static string GetString45() => cache[45] ?? Decode(45, 0, 0);

    public static string GetString46() => cache[46] ?? Decode(46, 0, 0);

    public static string GetString47() => cache[47] ?? Decode(47, 0, 0);

    public static string GetString48() => cache[48] ?? Decode(48, 0, 0);

    public static string GetString49() => cache[49] ?? Decode(49, 0, 0);

    public static string GetString50() => cache[50] ?? Decode(50, 0, 0);

    public static string GetString51() => cache[51] ?? Decode(51, 0, 0);

    public static string GetString52() => cache[52] ?? Decode(52, 0, 0);

    public static string GetString53() => cache[53] ?? Decode(53, 0, 0);

    public static string GetString54() => cache[54] ?? Decode(54, 0, 0);

    /// <summary>
    /// GetString55 ends the second run; slots 56 to 87 have no accessor here.
    /// </summary>
    public static string GetString55() => cache[55] ?? Decode(55, 0, 0);

    /// <summary>
    /// After 55 the indices become sparse: 88, 94, 125, 132, 141, 142 and 144, with no accessor for
    /// the numbers between them.
    /// </summary>
    public static string GetString88() => cache[88] ?? Decode(88, 0, 0);

    public static string GetString94() => cache[94] ?? Decode(94, 0, 0);

    public static string GetString125() => cache[125] ?? Decode(125, 0, 0);

    public static string GetString132() => cache[132] ?? Decode(132, 0, 0);

    public static string GetString141() => cache[141] ?? Decode(141, 0, 0);

    public static string GetString142() => cache[142] ?? Decode(142, 0, 0);

    public static string GetString144() => cache[144] ?? Decode(144, 0, 0);

    /// <summary>
    /// From 180 the indices run without gaps to 362, the highest one.
    /// </summary>
    public static string GetString180() => cache[180] ?? Decode(180, 0, 0);

    public static string GetString181() => cache[181] ?? Decode(181, 0, 0);

    public static string GetString182() => cache[182] ?? Decode(182, 0, 0);

    public static string GetString183() => cache[183] ?? Decode(183, 0, 0);

    public static string GetString184() => cache[184] ?? Decode(184, 0, 0);

    public static string GetString185() => cache[185] ?? Decode(185, 0, 0);

    public static string GetString186() => cache[186] ?? Decode(186, 0, 0);

    public static string GetString187() => cache[187] ?? Decode(187, 0, 0);

    public static string GetString188() => cache[188] ?? Decode(188, 0, 0);

    public static string GetString189() => cache[189] ?? Decode(189, 0, 0);

    public static string GetString190() => cache[190] ?? Decode(190, 0, 0);

    /// <summary>
    /// Once Decode has run, the slot is non-null, because GetString returns a string and never
    /// null; so after one successful call the slot is settled.
    /// </summary>
    public static string GetString191() => cache[191] ?? Decode(191, 0, 0);

    public static string GetString192() => cache[192] ?? Decode(192, 0, 0);

    public static string GetString193() => cache[193] ?? Decode(193, 0, 0);

    public static string GetString194() => cache[194] ?? Decode(194, 0, 0);

    public static string GetString195() => cache[195] ?? Decode(195, 0, 0);

    public static string GetString196() => cache[196] ?? Decode(196, 0, 0);

    public static string GetString197() => cache[197] ?? Decode(197, 0, 0);

    public static string GetString198() => cache[198] ?? Decode(198, 0, 0);

    public static string GetString199() => cache[199] ?? Decode(199, 0, 0);

    public static string GetString200() => cache[200] ?? Decode(200, 0, 0);

    public static string GetString201() => cache[201] ?? Decode(201, 0, 0);

    public static string GetString202() => cache[202] ?? Decode(202, 0, 0);

    public static string GetString203() => cache[203] ?? Decode(203, 0, 0);

    public static string GetString204() => cache[204] ?? Decode(204, 0, 0);

    /// <summary>
    /// The table keeps two stages, raw bytes and decoded strings, and a call whose slot is already
    /// set reads only the second.
    /// </summary>
    public static string GetString205() => cache[205] ?? Decode(205, 0, 0);

    public static string GetString206() => cache[206] ?? Decode(206, 0, 0);

    public static string GetString207() => cache[207] ?? Decode(207, 0, 0);

    public static string GetString208() => cache[208] ?? Decode(208, 0, 0);

    public static string GetString209() => cache[209] ?? Decode(209, 0, 0);

    public static string GetString210() => cache[210] ?? Decode(210, 0, 0);

    public static string GetString211() => cache[211] ?? Decode(211, 0, 0);

    public static string GetString212() => cache[212] ?? Decode(212, 0, 0);

    public static string GetString213() => cache[213] ?? Decode(213, 0, 0);

    public static string GetString214() => cache[214] ?? Decode(214, 0, 0);

    public static string GetString215() => cache[215] ?? Decode(215, 0, 0);

    /// <summary>
    /// Decode receives the offset and length exactly as written at each call site rather than
    /// looking them up, so the bytes for a slot come only from what its accessor passes.
    /// </summary>
    public static string GetString216() => cache[216] ?? Decode(216, 0, 0);

    public static string GetString217() => cache[217] ?? Decode(217, 0, 0);

    public static string GetString218() => cache[218] ?? Decode(218, 0, 0);

    public static string GetString219() => cache[219] ?? Decode(219, 0, 0);

    public static string GetString220() => cache[220] ?? Decode(220, 0, 0);

    public static string GetString221() => cache[221] ?? Decode(221, 0, 0);

    public static string GetString222() => cache[222] ?? Decode(222, 0, 0);

    public static string GetString223() => cache[223] ?? Decode(223, 0, 0);

    public static string GetString224() => cache[224] ?? Decode(224, 0, 0);

    public static string GetString225() => cache[225] ?? Decode(225, 0, 0);

    /// <summary>
    /// Reading slot n requires cache.Length greater than n; for this accessor, a cache of length
    /// 271 or less raises IndexOutOfRangeException before any decode.
    /// </summary>
    public static string GetString226() => cache[226] ?? Decode(226, 0, 0);

    public static string GetString227() => cache[227] ?? Decode(227, 0, 0);

    public static string GetString228() => cache[228] ?? Decode(228, 0, 0);

    public static string GetString229() => cache[229] ?? Decode(229, 0, 0);

    public static string GetString230() => cache[230] ?? Decode(230, 0, 0);

    public static string GetString231() => cache[231] ?? Decode(231, 0, 0);

    public static string GetString232() => cache[232] ?? Decode(232, 0, 0);

    public static string GetString233() => cache[233] ?? Decode(233, 0, 0);

    public static string GetString234() => cache[234] ?? Decode(234, 0, 0);

    public static string GetString235() => cache[235] ?? Decode(235, 0, 0);

    public static string GetString236() => cache[236] ?? Decode(236, 0, 0);

    public static string GetString237() => cache[237] ?? Decode(237, 0, 0);

    public static string GetString238() => cache[238] ?? Decode(238, 0, 0);

    public static string GetString239() => cache[239] ?? Decode(239, 0, 0);

    public static string GetString240() => cache[240] ?? Decode(240, 0, 0);

    /// <summary>
    /// The index must stay within cache, and offset plus length within data. The two arrays are
    /// independent, so a cache that is long enough does not make data long enough.
    /// </summary>
    public static string GetString241() => cache[241] ?? Decode(241, 0, 0);

    public static string GetString242() => cache[242] ?? Decode(242, 0, 0);

    public static string GetString243() => cache[243] ?? Decode(243, 0, 0);

    public static string GetString244() => cache[244] ?? Decode(244, 0, 0);

    public static string GetString245() => cache[245] ?? Decode(245, 0, 0);

    public static string GetString246() => cache[246] ?? Decode(246, 0, 0);

    public static string GetString247() => cache[247] ?? Decode(247, 0, 0);

    public static string GetString248() => cache[248] ?? Decode(248, 0, 0);

    public static string GetString249() => cache[249] ?? Decode(249, 0, 0);

    public static string GetString250() => cache[250] ?? Decode(250, 0, 0);

    public static string GetString251() => cache[251] ?? Decode(251, 0, 0);

    public static string GetString252() => cache[252] ?? Decode(252, 0, 0);

    public static string GetString253() => cache[253] ?? Decode(253, 0, 0);

    public static string GetString254() => cache[254] ?? Decode(254, 0, 0);

    public static string GetString255() => cache[255] ?? Decode(255, 0, 0);

    public static string GetString256() => cache[256] ?? Decode(256, 0, 0);

    public static string GetString257() => cache[257] ?? Decode(257, 0, 0);

    public static string GetString258() => cache[258] ?? Decode(258, 0, 0);

    public static string GetString259() => cache[259] ?? Decode(259, 0, 0);

    public static string GetString260() => cache[260] ?? Decode(260, 0, 0);

    public static string GetString261() => cache[261] ?? Decode(261, 0, 0);

    public static string GetString262() => cache[262] ?? Decode(262, 0, 0);

    public static string GetString263() => cache[263] ?? Decode(263, 0, 0);

    public static string GetString264() => cache[264] ?? Decode(264, 0, 0);

    public static string GetString265() => cache[265] ?? Decode(265, 0, 0);

    /// <summary>
    /// After the slot is set, every caller of the same accessor receives the same string instance
    /// from cache, barring a concurrent first call.
    /// </summary>
    public static string GetString266() => cache[266] ?? Decode(266, 0, 0);

    public static string GetString267() => cache[267] ?? Decode(267, 0, 0);

    public static string GetString268() => cache[268] ?? Decode(268, 0, 0);

    public static string GetString269() => cache[269] ?? Decode(269, 0, 0);

    public static string GetString270() => cache[270] ?? Decode(270, 0, 0);

    public static string GetString271() => cache[271] ?? Decode(271, 0, 0);

    public static string GetString272() => cache[272] ?? Decode(272, 0, 0);

    public static string GetString273() => cache[273] ?? Decode(273, 0, 0);

    public static string GetString274() => cache[274] ?? Decode(274, 0, 0);

    public static string GetString275() => cache[275] ?? Decode(275, 0, 0);

    public static string GetString276() => cache[276] ?? Decode(276, 0, 0);

    public static string GetString277() => cache[277] ?? Decode(277, 0, 0);

    public static string GetString278() => cache[278] ?? Decode(278, 0, 0);

    public static string GetString279() => cache[279] ?? Decode(279, 0, 0);

    public static string GetString280() => cache[280] ?? Decode(280, 0, 0);

    public static string GetString281() => cache[281] ?? Decode(281, 0, 0);

    public static string GetString282() => cache[282] ?? Decode(282, 0, 0);

    public static string GetString283() => cache[283] ?? Decode(283, 0, 0);

    public static string GetString284() => cache[284] ?? Decode(284, 0, 0);

    public static string GetString285() => cache[285] ?? Decode(285, 0, 0);

    public static string GetString286() => cache[286] ?? Decode(286, 0, 0);

    public static string GetString287() => cache[287] ?? Decode(287, 0, 0);

    public static string GetString288() => cache[288] ?? Decode(288, 0, 0);

    public static string GetString289() => cache[289] ?? Decode(289, 0, 0);

    public static string GetString290() => cache[290] ?? Decode(290, 0, 0);

    public static string GetString291() => cache[291] ?? Decode(291, 0, 0);

    public static string GetString292() => cache[292] ?? Decode(292, 0, 0);

    public static string GetString293() => cache[293] ?? Decode(293, 0, 0);

    public static string GetString294() => cache[294] ?? Decode(294, 0, 0);

    public static string GetString295() => cache[295] ?? Decode(295, 0, 0);

    public static string GetString296() => cache[296] ?? Decode(296, 0, 0);

    public static string GetString297() => cache[297] ?? Decode(297, 0, 0);

    public static string GetString298() => cache[298] ?? Decode(298, 0, 0);

    public static string GetString299() => cache[299] ?? Decode(299, 0, 0);

    public static string GetString300() => cache[300] ?? Decode(300, 0, 0);

    public static string GetString301() => cache[301] ?? Decode(301, 0, 0);

    public static string GetString302() => cache[302] ?? Decode(302, 0, 0);

    public static string GetString303() => cache[303] ?? Decode(303, 0, 0);

    public static string GetString304() => cache[304] ?? Decode(304, 0, 0);

    public static string GetString305() => cache[305] ?? Decode(305, 0, 0);

    public static string GetString306() => cache[306] ?? Decode(306, 0, 0);

    public static string GetString307() => cache[307] ?? Decode(307, 0, 0);

    public static string GetString308() => cache[308] ?? Decode(308, 0, 0);

    public static string GetString309() => cache[309] ?? Decode(309, 0, 0);

    public static string GetString310() => cache[310] ?? Decode(310, 0, 0);

    /// <summary>
    /// An exception from Decode propagates straight out of this accessor; there is no fallback
    /// text, so callers see the GetString exception itself.
    /// </summary>
    public static string GetString311() => cache[311] ?? Decode(311, 0, 0);

    public static string GetString312() => cache[312] ?? Decode(312, 0, 0);

    public static string GetString313() => cache[313] ?? Decode(313, 0, 0);

    public static string GetString314() => cache[314] ?? Decode(314, 0, 0);

    public static string GetString315() => cache[315] ?? Decode(315, 0, 0);

    public static string GetString316() => cache[316] ?? Decode(316, 0, 0);

    public static string GetString317() => cache[317] ?? Decode(317, 0, 0);

    public static string GetString318() => cache[318] ?? Decode(318, 0, 0);

    public static string GetString319() => cache[319] ?? Decode(319, 0, 0);

    public static string GetString320() => cache[320] ?? Decode(320, 0, 0);

    public static string GetString321() => cache[321] ?? Decode(321, 0, 0);

    public static string GetString322() => cache[322] ?? Decode(322, 0, 0);

    public static string GetString323() => cache[323] ?? Decode(323, 0, 0);

    public static string GetString324() => cache[324] ?? Decode(324, 0, 0);

    public static string GetString325() => cache[325] ?? Decode(325, 0, 0);

    public static string GetString326() => cache[326] ?? Decode(326, 0, 0);

    public static string GetString327() => cache[327] ?? Decode(327, 0, 0);

    public static string GetString328() => cache[328] ?? Decode(328, 0, 0);

    public static string GetString329() => cache[329] ?? Decode(329, 0, 0);

    public static string GetString330() => cache[330] ?? Decode(330, 0, 0);

    public static string GetString331() => cache[331] ?? Decode(331, 0, 0);

    public static string GetString332() => cache[332] ?? Decode(332, 0, 0);

    public static string GetString333() => cache[333] ?? Decode(333, 0, 0);

    public static string GetString334() => cache[334] ?? Decode(334, 0, 0);

    public static string GetString335() => cache[335] ?? Decode(335, 0, 0);

    public static string GetString336() => cache[336] ?? Decode(336, 0, 0);

    public static string GetString337() => cache[337] ?? Decode(337, 0, 0);

    public static string GetString338() => cache[338] ?? Decode(338, 0, 0);

    /// <summary>
    /// Decoding uses UTF-8 only; bytes written in another encoding come back as different
    /// characters, not as an error.
    /// </summary>
    public static string GetString339() => cache[339] ?? Decode(339, 0, 0);

    public static string GetString340() => cache[340] ?? Decode(340, 0, 0);

    public static string GetString341() => cache[341] ?? Decode(341, 0, 0);

    public static string GetString342() => cache[342] ?? Decode(342, 0, 0);

    public static string GetString343() => cache[343] ?? Decode(343, 0, 0);

    public static string GetString344() => cache[344] ?? Decode(344, 0, 0);

    public static string GetString345() => cache[345] ?? Decode(345, 0, 0);

    public static string GetString346() => cache[346] ?? Decode(346, 0, 0);

    public static string GetString347() => cache[347] ?? Decode(347, 0, 0);

    public static string GetString348() => cache[348] ?? Decode(348, 0, 0);

    public static string GetString349() => cache[349] ?? Decode(349, 0, 0);

    public static string GetString350() => cache[350] ?? Decode(350, 0, 0);

    public static string GetString351() => cache[351] ?? Decode(351, 0, 0);

    public static string GetString352() => cache[352] ?? Decode(352, 0, 0);

    public static string GetString353() => cache[353] ?? Decode(353, 0, 0);

    public static string GetString354() => cache[354] ?? Decode(354, 0, 0);

    public static string GetString355() => cache[355] ?? Decode(355, 0, 0);

    public static string GetString356() => cache[356] ?? Decode(356, 0, 0);

    public static string GetString357() => cache[357] ?? Decode(357, 0, 0);

    public static string GetString358() => cache[358] ?? Decode(358, 0, 0);

    public static string GetString359() => cache[359] ?? Decode(359, 0, 0);

    public static string GetString360() => cache[360] ?? Decode(360, 0, 0);

    public static string GetString361() => cache[361] ?? Decode(361, 0, 0);

    /// <summary>
    /// GetString362 reads the highest index used, which sets the minimum cache length at 363. The
    /// gaps below it (9–10, 56–87 and others before 180) still need array slots but are never
    /// filled here.
    /// </summary>
    public static string GetString362() => cache[362] ?? Decode(362, 0, 0);
}
