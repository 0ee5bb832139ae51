/*
 * Provides 374 static accessors, numbered 375 through 748, each returning one entry of the partial
 * class StringTable by its number. Every accessor reads Cache at its own number and, only when
 * that slot holds null, calls DecodeString with the same number, a start position and a count.
 * Read in order, the start positions form one unbroken run: each start equals the previous start
 * plus the previous count, beginning at 5092 and ending after the last count of 5 at 9915. The
 * accessors share no state apart from Cache and DecodeString, and none of them needs another to
 * have been called first.
 */
namespace App.Text
{
    internal partial class StringTable
    {
        #pragma warning disable
        public static string GetText375()
        {
            return Cache[375] ?? DecodeString(375, 5092, 9);
        }
        
        /// <summary>
        /// The three values must stay in step: the method number, the Cache index and the first
        /// argument to DecodeString are the same in every accessor. An accessor that changed only
        /// one of them would check one slot but pass a different number to DecodeString. Entry 376
        /// starts at 5101, which is 5092 plus the count 9 of entry 375.
        /// </summary>
        public static string GetText376()
        {
            return Cache[376] ?? DecodeString(376, 5101, 9);
        }
        
        /// <summary>
        /// Entries 375 to 387 all have a count of 9, so their starts rise by 9 each time: 5092,
        /// 5101, 5110, 5119 and so on. Entry 377 sits two steps of 9 past 5092, at 5110.
        /// </summary>
        public static string GetText377()
        {
            return Cache[377] ?? DecodeString(377, 5110, 9);
        }
        
        public static string GetText378()
        {
            return Cache[378] ?? DecodeString(378, 5119, 9);
        }
        
        /// <summary>
        /// Each accessor is public, static and takes no arguments, so a caller reaches entry 379
        /// directly without creating a StringTable instance. Its start, 5128, is 5101 plus three
        /// counts of 9, that is 5101 + 27.
        /// </summary>
        public static string GetText379()
        {
            return Cache[379] ?? DecodeString(379, 5128, 9);
        }
        
        public static string GetText380()
        {
            return Cache[380] ?? DecodeString(380, 5137, 9);
        }
        
        public static string GetText381()
        {
            return Cache[381] ?? DecodeString(381, 5146, 9);
        }
        
        /// <summary>
        /// Changing the count of any entry shifts the start of every later entry. Entry 382 covers
        /// 5155 through 5163 with its count of 9. If it took 10 instead, its last position would be
        /// 5164, which is where entry 383 begins, so every following start would have to rise by
        /// one to keep entries from overlapping.
        /// </summary>
        public static string GetText382()
        {
            return Cache[382] ?? DecodeString(382, 5155, 9);
        }
        
        public static string GetText383()
        {
            return Cache[383] ?? DecodeString(383, 5164, 9);
        }
        
        public static string GetText384()
        {
            return Cache[384] ?? DecodeString(384, 5173, 9);
        }
        
        public static string GetText385()
        {
            return Cache[385] ?? DecodeString(385, 5182, 9);
        }
        
        public static string GetText386()
        {
            return Cache[386] ?? DecodeString(386, 5191, 9);
        }
        
        /// <summary>
        /// Entry 387 is the last of the thirteen entries with count 9 that open this part of the
        /// table. Together entries 375 through 387 cover 13 × 9 = 117 positions, from 5092 up to
        /// 5208, so the next entry must start at 5209.
        /// </summary>
        public static string GetText387()
        {
            return Cache[387] ?? DecodeString(387, 5200, 9);
        }
        
        /// <summary>
        /// The count jumps to 50 here, so entry 388 covers 5209 through 5258. Entry 389 therefore
        /// begins at 5259, which is 5209 + 50.
        /// </summary>
        public static string GetText388()
        {
            return Cache[388] ?? DecodeString(388, 5209, 50);
        }
        
        /// <summary>
        /// Entry 389 has a count of 2, covering only 5259 and 5260. The next start, 5261, follows
        /// from 5259 + 2.
        /// </summary>
        public static string GetText389()
        {
            return Cache[389] ?? DecodeString(389, 5259, 2);
        }
        
        public static string GetText390()
        {
            return Cache[390] ?? DecodeString(390, 5261, 6);
        }
        
        /// <summary>
        /// Entries 390, 391 and 392 have counts 6, 7 and 3. Together these add up to 16, which
        /// carries the start from 5261 to 5277, where entry 393 begins.
        /// </summary>
        public static string GetText391()
        {
            return Cache[391] ?? DecodeString(391, 5267, 7);
        }
        
        public static string GetText392()
        {
            return Cache[392] ?? DecodeString(392, 5274, 3);
        }
        
        /// <summary>
        /// Entries 393 through 397 use longer counts: 32, 17, 33, 57 and 97. Their total of 236
        /// takes the start from 5277 to 5513, which is the start of entry 398.
        /// </summary>
        public static string GetText393()
        {
            return Cache[393] ?? DecodeString(393, 5277, 32);
        }
        
        public static string GetText394()
        {
            return Cache[394] ?? DecodeString(394, 5309, 17);
        }
        
        /// <summary>
        /// Entry 395 begins at 5326, which is 5309 from entry 394 plus its count of 17. Its own
        /// count of 33 puts its last position at 5358.
        /// </summary>
        public static string GetText395()
        {
            return Cache[395] ?? DecodeString(395, 5326, 33);
        }
        
        public static string GetText396()
        {
            return Cache[396] ?? DecodeString(396, 5359, 57);
        }
        
        /// <summary>
        /// With a count of 97, entry 397 spans 5416 through 5512. The 351 entries after it, 398
        /// through 748, all have starts written so that each follows the one before. An error in
        /// this single count would therefore misplace every one of them.
        /// </summary>
        public static string GetText397()
        {
            return Cache[397] ?? DecodeString(397, 5416, 97);
        }
        
        /// <summary>
        /// A run of 47 entries with count 6 begins here, covering entries 398 through 444. Their
        /// starts go up by 6 from 5513, and 5513 + 47 × 6 = 5795 is where entry 445 starts.
        /// </summary>
        public static string GetText398()
        {
            return Cache[398] ?? DecodeString(398, 5513, 6);
        }
        
        public static string GetText399()
        {
            return Cache[399] ?? DecodeString(399, 5519, 6);
        }
        
        public static string GetText400()
        {
            return Cache[400] ?? DecodeString(400, 5525, 6);
        }
        
        public static string GetText401()
        {
            return Cache[401] ?? DecodeString(401, 5531, 6);
        }
        
        public static string GetText402()
        {
            return Cache[402] ?? DecodeString(402, 5537, 6);
        }
        
        public static string GetText403()
        {
            return Cache[403] ?? DecodeString(403, 5543, 6);
        }
        
        /// <summary>
        /// Within the count-6 run, the start of entry n can be checked as 5513 + 6 × (n − 398). For
        /// entry 404 that gives 5513 + 36 = 5549, which matches the literal below.
        /// </summary>
        public static string GetText404()
        {
            return Cache[404] ?? DecodeString(404, 5549, 6);
        }
        
        public static string GetText405()
        {
            return Cache[405] ?? DecodeString(405, 5555, 6);
        }
        
        public static string GetText406()
        {
            return Cache[406] ?? DecodeString(406, 5561, 6);
        }
        
        public static string GetText407()
        {
            return Cache[407] ?? DecodeString(407, 5567, 6);
        }
        
        public static string GetText408()
        {
            return Cache[408] ?? DecodeString(408, 5573, 6);
        }
        
        public static string GetText409()
        {
            return Cache[409] ?? DecodeString(409, 5579, 6);
        }
        
        public static string GetText410()
        {
            return Cache[410] ?? DecodeString(410, 5585, 6);
        }
        
        public static string GetText411()
        {
            return Cache[411] ?? DecodeString(411, 5591, 6);
        }
        
        public static string GetText412()
        {
            return Cache[412] ?? DecodeString(412, 5597, 6);
        }
        
        public static string GetText413()
        {
            return Cache[413] ?? DecodeString(413, 5603, 6);
        }
        
        public static string GetText414()
        {
            return Cache[414] ?? DecodeString(414, 5609, 6);
        }
        
        /// <summary>
        /// Applying the same check to entry 415 gives 5513 + 6 × 17 = 5513 + 102 = 5615. Entry 415
        /// covers 5615 through 5620.
        /// </summary>
        public static string GetText415()
        {
            return Cache[415] ?? DecodeString(415, 5615, 6);
        }
        
        public static string GetText416()
        {
            return Cache[416] ?? DecodeString(416, 5621, 6);
        }
        
        public static string GetText417()
        {
            return Cache[417] ?? DecodeString(417, 5627, 6);
        }
        
        public static string GetText418()
        {
            return Cache[418] ?? DecodeString(418, 5633, 6);
        }
        
        public static string GetText419()
        {
            return Cache[419] ?? DecodeString(419, 5639, 6);
        }
        
        public static string GetText420()
        {
            return Cache[420] ?? DecodeString(420, 5645, 6);
        }
        
        public static string GetText421()
        {
            return Cache[421] ?? DecodeString(421, 5651, 6);
        }
        
        public static string GetText422()
        {
            return Cache[422] ?? DecodeString(422, 5657, 6);
        }
        
        public static string GetText423()
        {
            return Cache[423] ?? DecodeString(423, 5663, 6);
        }
        
        public static string GetText424()
        {
            return Cache[424] ?? DecodeString(424, 5669, 6);
        }
        
        public static string GetText425()
        {
            return Cache[425] ?? DecodeString(425, 5675, 6);
        }
        
        public static string GetText426()
        {
            return Cache[426] ?? DecodeString(426, 5681, 6);
        }
        
        public static string GetText427()
        {
            return Cache[427] ?? DecodeString(427, 5687, 6);
        }
        
        public static string GetText428()
        {
            return Cache[428] ?? DecodeString(428, 5693, 6);
        }
        
        public static string GetText429()
        {
            return Cache[429] ?? DecodeString(429, 5699, 6);
        }
        
        /// <summary>
        /// For entry 430 the run formula gives 5513 + 6 × 32 = 5513 + 192 = 5705, matching the
        /// argument below. Entry 431 then starts six positions later, at 5711.
        /// </summary>
        public static string GetText430()
        {
            return Cache[430] ?? DecodeString(430, 5705, 6);
        }
        
        public static string GetText431()
        {
            return Cache[431] ?? DecodeString(431, 5711, 6);
        }
        
        public static string GetText432()
        {
            return Cache[432] ?? DecodeString(432, 5717, 6);
        }
        
        public static string GetText433()
        {
            return Cache[433] ?? DecodeString(433, 5723, 6);
        }
        
        public static string GetText434()
        {
            return Cache[434] ?? DecodeString(434, 5729, 6);
        }
        
        public static string GetText435()
        {
            return Cache[435] ?? DecodeString(435, 5735, 6);
        }
        
        public static string GetText436()
        {
            return Cache[436] ?? DecodeString(436, 5741, 6);
        }
        
        public static string GetText437()
        {
            return Cache[437] ?? DecodeString(437, 5747, 6);
        }
        
        public static string GetText438()
        {
            return Cache[438] ?? DecodeString(438, 5753, 6);
        }
        
        public static string GetText439()
        {
            return Cache[439] ?? DecodeString(439, 5759, 6);
        }
        
        public static string GetText440()
        {
            return Cache[440] ?? DecodeString(440, 5765, 6);
        }
        
        public static string GetText441()
        {
            return Cache[441] ?? DecodeString(441, 5771, 6);
        }
        
        public static string GetText442()
        {
            return Cache[442] ?? DecodeString(442, 5777, 6);
        }
        
        public static string GetText443()
        {
            return Cache[443] ?? DecodeString(443, 5783, 6);
        }
        
        /// <summary>
        /// Entry 444 closes the count-6 run at 5789 and covers 5789 through 5794. The entry that
        /// follows must therefore start at 5795.
        /// </summary>
        public static string GetText444()
        {
            return Cache[444] ?? DecodeString(444, 5789, 6);
        }
        
        /// <summary>
        /// Entry 445 has a count of 4, moving the start from 5795 to 5799 for entry 446. Entry 446
        /// then has a count of 11, which moves the start on to 5810.
        /// </summary>
        public static string GetText445()
        {
            return Cache[445] ?? DecodeString(445, 5795, 4);
        }
        
        public static string GetText446()
        {
            return Cache[446] ?? DecodeString(446, 5799, 11);
        }
        
        /// <summary>
        /// Entries 447 to 450 have counts 60, 84, 41 and 108. The count of 108 on entry 450 is the
        /// largest in this file, so that entry spans 5995 through 6102.
        /// </summary>
        public static string GetText447()
        {
            return Cache[447] ?? DecodeString(447, 5810, 60);
        }
        
        public static string GetText448()
        {
            return Cache[448] ?? DecodeString(448, 5870, 84);
        }
        
        public static string GetText449()
        {
            return Cache[449] ?? DecodeString(449, 5954, 41);
        }
        
        /// <summary>
        /// Cache[450] is read before DecodeString on each call. Once Cache holds a non-null value
        /// at 450, later calls return that value without reaching DecodeString, whatever its count
        /// of 108 would cost to process.
        /// </summary>
        public static string GetText450()
        {
            return Cache[450] ?? DecodeString(450, 5995, 108);
        }
        
        /// <summary>
        /// Entry 451 has a count of 4, short next to the long entries around it. Its start, 6103,
        /// is 5995 + 108 from entry 450, and 6103 + 4 = 6107 gives the start of entry 452.
        /// </summary>
        public static string GetText451()
        {
            return Cache[451] ?? DecodeString(451, 6103, 4);
        }
        
        /// <summary>
        /// Entries 452 to 457 have counts 76, 41, 39, 40, 52 and 76, totalling 324. That total
        /// moves the start from 6107 to 6431 for entry 458.
        /// </summary>
        public static string GetText452()
        {
            return Cache[452] ?? DecodeString(452, 6107, 76);
        }
        
        public static string GetText453()
        {
            return Cache[453] ?? DecodeString(453, 6183, 41);
        }
        
        public static string GetText454()
        {
            return Cache[454] ?? DecodeString(454, 6224, 39);
        }
        
        public static string GetText455()
        {
            return Cache[455] ?? DecodeString(455, 6263, 40);
        }
        
        public static string GetText456()
        {
            return Cache[456] ?? DecodeString(456, 6303, 52);
        }
        
        public static string GetText457()
        {
            return Cache[457] ?? DecodeString(457, 6355, 76);
        }
        
        /// <summary>
        /// A second run with count 9 starts here and lasts for 113 entries, 458 through 570. The
        /// start of entry n in this run is 6431 + 9 × (n − 458).
        /// </summary>
        public static string GetText458()
        {
            return Cache[458] ?? DecodeString(458, 6431, 9);
        }
        
        public static string GetText459()
        {
            return Cache[459] ?? DecodeString(459, 6440, 9);
        }
        
        public static string GetText460()
        {
            return Cache[460] ?? DecodeString(460, 6449, 9);
        }
        
        public static string GetText461()
        {
            return Cache[461] ?? DecodeString(461, 6458, 9);
        }
        
        public static string GetText462()
        {
            return Cache[462] ?? DecodeString(462, 6467, 9);
        }
        
        public static string GetText463()
        {
            return Cache[463] ?? DecodeString(463, 6476, 9);
        }
        
        public static string GetText464()
        {
            return Cache[464] ?? DecodeString(464, 6485, 9);
        }
        
        public static string GetText465()
        {
            return Cache[465] ?? DecodeString(465, 6494, 9);
        }
        
        public static string GetText466()
        {
            return Cache[466] ?? DecodeString(466, 6503, 9);
        }
        
        public static string GetText467()
        {
            return Cache[467] ?? DecodeString(467, 6512, 9);
        }
        
        public static string GetText468()
        {
            return Cache[468] ?? DecodeString(468, 6521, 9);
        }
        
        public static string GetText469()
        {
            return Cache[469] ?? DecodeString(469, 6530, 9);
        }
        
        public static string GetText470()
        {
            return Cache[470] ?? DecodeString(470, 6539, 9);
        }
        
        public static string GetText471()
        {
            return Cache[471] ?? DecodeString(471, 6548, 9);
        }
        
        public static string GetText472()
        {
            return Cache[472] ?? DecodeString(472, 6557, 9);
        }
        
        /// <summary>
        /// For entry 473 the formula gives 6431 + 9 × 15 = 6431 + 135 = 6566, which agrees with the
        /// start passed below.
        /// </summary>
        public static string GetText473()
        {
            return Cache[473] ?? DecodeString(473, 6566, 9);
        }
        
        public static string GetText474()
        {
            return Cache[474] ?? DecodeString(474, 6575, 9);
        }
        
        public static string GetText475()
        {
            return Cache[475] ?? DecodeString(475, 6584, 9);
        }
        
        public static string GetText476()
        {
            return Cache[476] ?? DecodeString(476, 6593, 9);
        }
        
        public static string GetText477()
        {
            return Cache[477] ?? DecodeString(477, 6602, 9);
        }
        
        public static string GetText478()
        {
            return Cache[478] ?? DecodeString(478, 6611, 9);
        }
        
        public static string GetText479()
        {
            return Cache[479] ?? DecodeString(479, 6620, 9);
        }
        
        public static string GetText480()
        {
            return Cache[480] ?? DecodeString(480, 6629, 9);
        }
        
        public static string GetText481()
        {
            return Cache[481] ?? DecodeString(481, 6638, 9);
        }
        
        public static string GetText482()
        {
            return Cache[482] ?? DecodeString(482, 6647, 9);
        }
        
        public static string GetText483()
        {
            return Cache[483] ?? DecodeString(483, 6656, 9);
        }
        
        public static string GetText484()
        {
            return Cache[484] ?? DecodeString(484, 6665, 9);
        }
        
        public static string GetText485()
        {
            return Cache[485] ?? DecodeString(485, 6674, 9);
        }
        
        public static string GetText486()
        {
            return Cache[486] ?? DecodeString(486, 6683, 9);
        }
        
        public static string GetText487()
        {
            return Cache[487] ?? DecodeString(487, 6692, 9);
        }
        
        public static string GetText488()
        {
            return Cache[488] ?? DecodeString(488, 6701, 9);
        }
        
        public static string GetText489()
        {
            return Cache[489] ?? DecodeString(489, 6710, 9);
        }
        
        public static string GetText490()
        {
            return Cache[490] ?? DecodeString(490, 6719, 9);
        }
        
        public static string GetText491()
        {
            return Cache[491] ?? DecodeString(491, 6728, 9);
        }
        
        public static string GetText492()
        {
            return Cache[492] ?? DecodeString(492, 6737, 9);
        }
        
        public static string GetText493()
        {
            return Cache[493] ?? DecodeString(493, 6746, 9);
        }
        
        public static string GetText494()
        {
            return Cache[494] ?? DecodeString(494, 6755, 9);
        }
        
        public static string GetText495()
        {
            return Cache[495] ?? DecodeString(495, 6764, 9);
        }
        
        public static string GetText496()
        {
            return Cache[496] ?? DecodeString(496, 6773, 9);
        }
        
        public static string GetText497()
        {
            return Cache[497] ?? DecodeString(497, 6782, 9);
        }
        
        public static string GetText498()
        {
            return Cache[498] ?? DecodeString(498, 6791, 9);
        }
        
        public static string GetText499()
        {
            return Cache[499] ?? DecodeString(499, 6800, 9);
        }
        
        /// <summary>
        /// Entry 500 lies 42 steps into the count-9 run, so its start is 6431 + 378 = 6809. It
        /// covers 6809 through 6817.
        /// </summary>
        public static string GetText500()
        {
            return Cache[500] ?? DecodeString(500, 6809, 9);
        }
        
        public static string GetText501()
        {
            return Cache[501] ?? DecodeString(501, 6818, 9);
        }
        
        public static string GetText502()
        {
            return Cache[502] ?? DecodeString(502, 6827, 9);
        }
        
        public static string GetText503()
        {
            return Cache[503] ?? DecodeString(503, 6836, 9);
        }
        
        public static string GetText504()
        {
            return Cache[504] ?? DecodeString(504, 6845, 9);
        }
        
        public static string GetText505()
        {
            return Cache[505] ?? DecodeString(505, 6854, 9);
        }
        
        public static string GetText506()
        {
            return Cache[506] ?? DecodeString(506, 6863, 9);
        }
        
        public static string GetText507()
        {
            return Cache[507] ?? DecodeString(507, 6872, 9);
        }
        
        public static string GetText508()
        {
            return Cache[508] ?? DecodeString(508, 6881, 9);
        }
        
        public static string GetText509()
        {
            return Cache[509] ?? DecodeString(509, 6890, 9);
        }
        
        public static string GetText510()
        {
            return Cache[510] ?? DecodeString(510, 6899, 9);
        }
        
        public static string GetText511()
        {
            return Cache[511] ?? DecodeString(511, 6908, 9);
        }
        
        public static string GetText512()
        {
            return Cache[512] ?? DecodeString(512, 6917, 9);
        }
        
        public static string GetText513()
        {
            return Cache[513] ?? DecodeString(513, 6926, 9);
        }
        
        public static string GetText514()
        {
            return Cache[514] ?? DecodeString(514, 6935, 9);
        }
        
        public static string GetText515()
        {
            return Cache[515] ?? DecodeString(515, 6944, 9);
        }
        
        public static string GetText516()
        {
            return Cache[516] ?? DecodeString(516, 6953, 9);
        }
        
        public static string GetText517()
        {
            return Cache[517] ?? DecodeString(517, 6962, 9);
        }
        
        public static string GetText518()
        {
            return Cache[518] ?? DecodeString(518, 6971, 9);
        }
        
        public static string GetText519()
        {
            return Cache[519] ?? DecodeString(519, 6980, 9);
        }
        
        public static string GetText520()
        {
            return Cache[520] ?? DecodeString(520, 6989, 9);
        }
        
        public static string GetText521()
        {
            return Cache[521] ?? DecodeString(521, 6998, 9);
        }
        
        public static string GetText522()
        {
            return Cache[522] ?? DecodeString(522, 7007, 9);
        }
        
        public static string GetText523()
        {
            return Cache[523] ?? DecodeString(523, 7016, 9);
        }
        
        /// <summary>
        /// Entry 524 is 66 steps into the run, giving 6431 + 594 = 7025 as its start. This matches
        /// the argument below.
        /// </summary>
        public static string GetText524()
        {
            return Cache[524] ?? DecodeString(524, 7025, 9);
        }
        
        public static string GetText525()
        {
            return Cache[525] ?? DecodeString(525, 7034, 9);
        }
        
        public static string GetText526()
        {
            return Cache[526] ?? DecodeString(526, 7043, 9);
        }
        
        public static string GetText527()
        {
            return Cache[527] ?? DecodeString(527, 7052, 9);
        }
        
        public static string GetText528()
        {
            return Cache[528] ?? DecodeString(528, 7061, 9);
        }
        
        public static string GetText529()
        {
            return Cache[529] ?? DecodeString(529, 7070, 9);
        }
        
        public static string GetText530()
        {
            return Cache[530] ?? DecodeString(530, 7079, 9);
        }
        
        public static string GetText531()
        {
            return Cache[531] ?? DecodeString(531, 7088, 9);
        }
        
        public static string GetText532()
        {
            return Cache[532] ?? DecodeString(532, 7097, 9);
        }
        
        public static string GetText533()
        {
            return Cache[533] ?? DecodeString(533, 7106, 9);
        }
        
        public static string GetText534()
        {
            return Cache[534] ?? DecodeString(534, 7115, 9);
        }
        
        public static string GetText535()
        {
            return Cache[535] ?? DecodeString(535, 7124, 9);
        }
        
        public static string GetText536()
        {
            return Cache[536] ?? DecodeString(536, 7133, 9);
        }
        
        public static string GetText537()
        {
            return Cache[537] ?? DecodeString(537, 7142, 9);
        }
        
        public static string GetText538()
        {
            return Cache[538] ?? DecodeString(538, 7151, 9);
        }
        
        public static string GetText539()
        {
            return Cache[539] ?? DecodeString(539, 7160, 9);
        }
        
        public static string GetText540()
        {
            return Cache[540] ?? DecodeString(540, 7169, 9);
        }
        
        public static string GetText541()
        {
            return Cache[541] ?? DecodeString(541, 7178, 9);
        }
        
        public static string GetText542()
        {
            return Cache[542] ?? DecodeString(542, 7187, 9);
        }
        
        public static string GetText543()
        {
            return Cache[543] ?? DecodeString(543, 7196, 9);
        }
        
        public static string GetText544()
        {
            return Cache[544] ?? DecodeString(544, 7205, 9);
        }
        
        public static string GetText545()
        {
            return Cache[545] ?? DecodeString(545, 7214, 9);
        }
        
        public static string GetText546()
        {
            return Cache[546] ?? DecodeString(546, 7223, 9);
        }
        
        public static string GetText547()
        {
            return Cache[547] ?? DecodeString(547, 7232, 9);
        }
        
        public static string GetText548()
        {
            return Cache[548] ?? DecodeString(548, 7241, 9);
        }
        
        public static string GetText549()
        {
            return Cache[549] ?? DecodeString(549, 7250, 9);
        }
        
        public static string GetText550()
        {
            return Cache[550] ?? DecodeString(550, 7259, 9);
        }
        
        public static string GetText551()
        {
            return Cache[551] ?? DecodeString(551, 7268, 9);
        }
        
        public static string GetText552()
        {
            return Cache[552] ?? DecodeString(552, 7277, 9);
        }
        
        public static string GetText553()
        {
            return Cache[553] ?? DecodeString(553, 7286, 9);
        }
        
        public static string GetText554()
        {
            return Cache[554] ?? DecodeString(554, 7295, 9);
        }
        
        public static string GetText555()
        {
            return Cache[555] ?? DecodeString(555, 7304, 9);
        }
        
        public static string GetText556()
        {
            return Cache[556] ?? DecodeString(556, 7313, 9);
        }
        
        public static string GetText557()
        {
            return Cache[557] ?? DecodeString(557, 7322, 9);
        }
        
        public static string GetText558()
        {
            return Cache[558] ?? DecodeString(558, 7331, 9);
        }
        
        public static string GetText559()
        {
            return Cache[559] ?? DecodeString(559, 7340, 9);
        }
        
        public static string GetText560()
        {
            return Cache[560] ?? DecodeString(560, 7349, 9);
        }
        
        public static string GetText561()
        {
            return Cache[561] ?? DecodeString(561, 7358, 9);
        }
        
        public static string GetText562()
        {
            return Cache[562] ?? DecodeString(562, 7367, 9);
        }
        
        public static string GetText563()
        {
            return Cache[563] ?? DecodeString(563, 7376, 9);
        }
        
        public static string GetText564()
        {
            return Cache[564] ?? DecodeString(564, 7385, 9);
        }
        
        public static string GetText565()
        {
            return Cache[565] ?? DecodeString(565, 7394, 9);
        }
        
        public static string GetText566()
        {
            return Cache[566] ?? DecodeString(566, 7403, 9);
        }
        
        public static string GetText567()
        {
            return Cache[567] ?? DecodeString(567, 7412, 9);
        }
        
        public static string GetText568()
        {
            return Cache[568] ?? DecodeString(568, 7421, 9);
        }
        
        public static string GetText569()
        {
            return Cache[569] ?? DecodeString(569, 7430, 9);
        }
        
        /// <summary>
        /// Entry 570 ends the 113-entry run at 6431 + 9 × 112 = 7439. The run as a whole covers
        /// 1017 positions, so entry 571 must start at 6431 + 1017 = 7448.
        /// </summary>
        public static string GetText570()
        {
            return Cache[570] ?? DecodeString(570, 7439, 9);
        }
        
        /// <summary>
        /// Entries 571 to 574 each have a count of 2. They start at 7448, 7450, 7452 and 7454, and
        /// the run hands 7456 on to entry 575.
        /// </summary>
        public static string GetText571()
        {
            return Cache[571] ?? DecodeString(571, 7448, 2);
        }
        
        public static string GetText572()
        {
            return Cache[572] ?? DecodeString(572, 7450, 2);
        }
        
        public static string GetText573()
        {
            return Cache[573] ?? DecodeString(573, 7452, 2);
        }
        
        public static string GetText574()
        {
            return Cache[574] ?? DecodeString(574, 7454, 2);
        }
        
        /// <summary>
        /// Entry 575 has a count of 3 and entry 576 a count of 6. This carries the start from 7456
        /// to 7459 and then to 7465.
        /// </summary>
        public static string GetText575()
        {
            return Cache[575] ?? DecodeString(575, 7456, 3);
        }
        
        public static string GetText576()
        {
            return Cache[576] ?? DecodeString(576, 7459, 6);
        }
        
        /// <summary>
        /// Entry 577 has the smallest count in this file, 1, so it occupies only the single
        /// position 7465. Entry 578 then starts at 7466.
        /// </summary>
        public static string GetText577()
        {
            return Cache[577] ?? DecodeString(577, 7465, 1);
        }
        
        public static string GetText578()
        {
            return Cache[578] ?? DecodeString(578, 7466, 4);
        }
        
        /// <summary>
        /// Entry 578, with a count of 4 from 7466, hands 7470 to entry 579. Entry 579 has a count
        /// of 5, so the next start is 7475.
        /// </summary>
        public static string GetText579()
        {
            return Cache[579] ?? DecodeString(579, 7470, 5);
        }
        
        /// <summary>
        /// A run of 30 entries with count 7 begins here, covering 580 through 609. The start of
        /// entry n in this run is 7475 + 7 × (n − 580).
        /// </summary>
        public static string GetText580()
        {
            return Cache[580] ?? DecodeString(580, 7475, 7);
        }
        
        public static string GetText581()
        {
            return Cache[581] ?? DecodeString(581, 7482, 7);
        }
        
        public static string GetText582()
        {
            return Cache[582] ?? DecodeString(582, 7489, 7);
        }
        
        public static string GetText583()
        {
            return Cache[583] ?? DecodeString(583, 7496, 7);
        }
        
        public static string GetText584()
        {
            return Cache[584] ?? DecodeString(584, 7503, 7);
        }
        
        public static string GetText585()
        {
            return Cache[585] ?? DecodeString(585, 7510, 7);
        }
        
        public static string GetText586()
        {
            return Cache[586] ?? DecodeString(586, 7517, 7);
        }
        
        public static string GetText587()
        {
            return Cache[587] ?? DecodeString(587, 7524, 7);
        }
        
        public static string GetText588()
        {
            return Cache[588] ?? DecodeString(588, 7531, 7);
        }
        
        public static string GetText589()
        {
            return Cache[589] ?? DecodeString(589, 7538, 7);
        }
        
        public static string GetText590()
        {
            return Cache[590] ?? DecodeString(590, 7545, 7);
        }
        
        public static string GetText591()
        {
            return Cache[591] ?? DecodeString(591, 7552, 7);
        }
        
        public static string GetText592()
        {
            return Cache[592] ?? DecodeString(592, 7559, 7);
        }
        
        public static string GetText593()
        {
            return Cache[593] ?? DecodeString(593, 7566, 7);
        }
        
        public static string GetText594()
        {
            return Cache[594] ?? DecodeString(594, 7573, 7);
        }
        
        /// <summary>
        /// For entry 595 the formula gives 7475 + 7 × 15 = 7475 + 105 = 7580, which matches the
        /// literal below.
        /// </summary>
        public static string GetText595()
        {
            return Cache[595] ?? DecodeString(595, 7580, 7);
        }
        
        public static string GetText596()
        {
            return Cache[596] ?? DecodeString(596, 7587, 7);
        }
        
        public static string GetText597()
        {
            return Cache[597] ?? DecodeString(597, 7594, 7);
        }
        
        public static string GetText598()
        {
            return Cache[598] ?? DecodeString(598, 7601, 7);
        }
        
        public static string GetText599()
        {
            return Cache[599] ?? DecodeString(599, 7608, 7);
        }
        
        public static string GetText600()
        {
            return Cache[600] ?? DecodeString(600, 7615, 7);
        }
        
        public static string GetText601()
        {
            return Cache[601] ?? DecodeString(601, 7622, 7);
        }
        
        public static string GetText602()
        {
            return Cache[602] ?? DecodeString(602, 7629, 7);
        }
        
        public static string GetText603()
        {
            return Cache[603] ?? DecodeString(603, 7636, 7);
        }
        
        public static string GetText604()
        {
            return Cache[604] ?? DecodeString(604, 7643, 7);
        }
        
        public static string GetText605()
        {
            return Cache[605] ?? DecodeString(605, 7650, 7);
        }
        
        public static string GetText606()
        {
            return Cache[606] ?? DecodeString(606, 7657, 7);
        }
        
        public static string GetText607()
        {
            return Cache[607] ?? DecodeString(607, 7664, 7);
        }
        
        public static string GetText608()
        {
            return Cache[608] ?? DecodeString(608, 7671, 7);
        }
        
        /// <summary>
        /// Entry 609 closes the count-7 run at 7475 + 203 = 7678 and covers 7678 through 7684.
        /// Entry 610 therefore starts at 7685.
        /// </summary>
        public static string GetText609()
        {
            return Cache[609] ?? DecodeString(609, 7678, 7);
        }
        
        /// <summary>
        /// A run of 20 entries with count 6 covers entries 610 through 629. Here the start of entry
        /// n is 7685 + 6 × (n − 610).
        /// </summary>
        public static string GetText610()
        {
            return Cache[610] ?? DecodeString(610, 7685, 6);
        }
        
        public static string GetText611()
        {
            return Cache[611] ?? DecodeString(611, 7691, 6);
        }
        
        public static string GetText612()
        {
            return Cache[612] ?? DecodeString(612, 7697, 6);
        }
        
        public static string GetText613()
        {
            return Cache[613] ?? DecodeString(613, 7703, 6);
        }
        
        public static string GetText614()
        {
            return Cache[614] ?? DecodeString(614, 7709, 6);
        }
        
        public static string GetText615()
        {
            return Cache[615] ?? DecodeString(615, 7715, 6);
        }
        
        public static string GetText616()
        {
            return Cache[616] ?? DecodeString(616, 7721, 6);
        }
        
        public static string GetText617()
        {
            return Cache[617] ?? DecodeString(617, 7727, 6);
        }
        
        public static string GetText618()
        {
            return Cache[618] ?? DecodeString(618, 7733, 6);
        }
        
        public static string GetText619()
        {
            return Cache[619] ?? DecodeString(619, 7739, 6);
        }
        
        public static string GetText620()
        {
            return Cache[620] ?? DecodeString(620, 7745, 6);
        }
        
        public static string GetText621()
        {
            return Cache[621] ?? DecodeString(621, 7751, 6);
        }
        
        public static string GetText622()
        {
            return Cache[622] ?? DecodeString(622, 7757, 6);
        }
        
        public static string GetText623()
        {
            return Cache[623] ?? DecodeString(623, 7763, 6);
        }
        
        /// <summary>
        /// Entry 624 is 14 steps into the count-6 run, so it starts at 7685 + 84 = 7769. This
        /// agrees with the argument below.
        /// </summary>
        public static string GetText624()
        {
            return Cache[624] ?? DecodeString(624, 7769, 6);
        }
        
        public static string GetText625()
        {
            return Cache[625] ?? DecodeString(625, 7775, 6);
        }
        
        public static string GetText626()
        {
            return Cache[626] ?? DecodeString(626, 7781, 6);
        }
        
        public static string GetText627()
        {
            return Cache[627] ?? DecodeString(627, 7787, 6);
        }
        
        public static string GetText628()
        {
            return Cache[628] ?? DecodeString(628, 7793, 6);
        }
        
        public static string GetText629()
        {
            return Cache[629] ?? DecodeString(629, 7799, 6);
        }
        
        /// <summary>
        /// Ten entries with count 5 follow, 630 through 639, starting at 7805 and stepping to 7850.
        /// Their last position is 7854, so entry 640 begins at 7855.
        /// </summary>
        public static string GetText630()
        {
            return Cache[630] ?? DecodeString(630, 7805, 5);
        }
        
        public static string GetText631()
        {
            return Cache[631] ?? DecodeString(631, 7810, 5);
        }
        
        public static string GetText632()
        {
            return Cache[632] ?? DecodeString(632, 7815, 5);
        }
        
        public static string GetText633()
        {
            return Cache[633] ?? DecodeString(633, 7820, 5);
        }
        
        public static string GetText634()
        {
            return Cache[634] ?? DecodeString(634, 7825, 5);
        }
        
        public static string GetText635()
        {
            return Cache[635] ?? DecodeString(635, 7830, 5);
        }
        
        public static string GetText636()
        {
            return Cache[636] ?? DecodeString(636, 7835, 5);
        }
        
        public static string GetText637()
        {
            return Cache[637] ?? DecodeString(637, 7840, 5);
        }
        
        public static string GetText638()
        {
            return Cache[638] ?? DecodeString(638, 7845, 5);
        }
        
        public static string GetText639()
        {
            return Cache[639] ?? DecodeString(639, 7850, 5);
        }
        
        /// <summary>
        /// Entries 640 to 643 each have a count of 2, starting at 7855, 7857, 7859 and 7861. Entry
        /// 644 therefore begins at 7863.
        /// </summary>
        public static string GetText640()
        {
            return Cache[640] ?? DecodeString(640, 7855, 2);
        }
        
        public static string GetText641()
        {
            return Cache[641] ?? DecodeString(641, 7857, 2);
        }
        
        public static string GetText642()
        {
            return Cache[642] ?? DecodeString(642, 7859, 2);
        }
        
        public static string GetText643()
        {
            return Cache[643] ?? DecodeString(643, 7861, 2);
        }
        
        /// <summary>
        /// Entry 644 has a count of 23, so it covers 7863 through 7885 and hands 7886 to entry 645.
        /// </summary>
        public static string GetText644()
        {
            return Cache[644] ?? DecodeString(644, 7863, 23);
        }
        
        public static string GetText645()
        {
            return Cache[645] ?? DecodeString(645, 7886, 6);
        }
        
        public static string GetText646()
        {
            return Cache[646] ?? DecodeString(646, 7892, 5);
        }
        
        /// <summary>
        /// Entry 645 (count 6) and entry 646 (count 5) bring the start to 7897. Entry 647 then has
        /// a count of 70, so entry 648 begins at 7967.
        /// </summary>
        public static string GetText647()
        {
            return Cache[647] ?? DecodeString(647, 7897, 70);
        }
        
        public static string GetText648()
        {
            return Cache[648] ?? DecodeString(648, 7967, 29);
        }
        
        public static string GetText649()
        {
            return Cache[649] ?? DecodeString(649, 7996, 36);
        }
        
        public static string GetText650()
        {
            return Cache[650] ?? DecodeString(650, 8032, 36);
        }
        
        public static string GetText651()
        {
            return Cache[651] ?? DecodeString(651, 8068, 64);
        }
        
        /// <summary>
        /// From here counts vary from one entry to the next with no long runs, so each start can
        /// only be checked against the entry just before it. Entry 652 has a count of 3 at 8132,
        /// and entry 653 starts at 8135 with a count of 66, ending before 8201.
        /// </summary>
        public static string GetText652()
        {
            return Cache[652] ?? DecodeString(652, 8132, 3);
        }
        
        public static string GetText653()
        {
            return Cache[653] ?? DecodeString(653, 8135, 66);
        }
        
        public static string GetText654()
        {
            return Cache[654] ?? DecodeString(654, 8201, 53);
        }
        
        public static string GetText655()
        {
            return Cache[655] ?? DecodeString(655, 8254, 38);
        }
        
        public static string GetText656()
        {
            return Cache[656] ?? DecodeString(656, 8292, 4);
        }
        
        public static string GetText657()
        {
            return Cache[657] ?? DecodeString(657, 8296, 63);
        }
        
        public static string GetText658()
        {
            return Cache[658] ?? DecodeString(658, 8359, 4);
        }
        
        public static string GetText659()
        {
            return Cache[659] ?? DecodeString(659, 8363, 5);
        }
        
        public static string GetText660()
        {
            return Cache[660] ?? DecodeString(660, 8368, 41);
        }
        
        /// <summary>
        /// Entry 660 starts at 8368 with a count of 41, which puts this entry at 8409. Its own
        /// count of 40 leads to 8449 for entry 662.
        /// </summary>
        public static string GetText661()
        {
            return Cache[661] ?? DecodeString(661, 8409, 40);
        }
        
        public static string GetText662()
        {
            return Cache[662] ?? DecodeString(662, 8449, 4);
        }
        
        public static string GetText663()
        {
            return Cache[663] ?? DecodeString(663, 8453, 13);
        }
        
        public static string GetText664()
        {
            return Cache[664] ?? DecodeString(664, 8466, 25);
        }
        
        public static string GetText665()
        {
            return Cache[665] ?? DecodeString(665, 8491, 4);
        }
        
        public static string GetText666()
        {
            return Cache[666] ?? DecodeString(666, 8495, 45);
        }
        
        public static string GetText667()
        {
            return Cache[667] ?? DecodeString(667, 8540, 9);
        }
        
        public static string GetText668()
        {
            return Cache[668] ?? DecodeString(668, 8549, 41);
        }
        
        public static string GetText669()
        {
            return Cache[669] ?? DecodeString(669, 8590, 56);
        }
        
        /// <summary>
        /// Entry 669 starts at 8590 with a count of 56, giving 8646 for entry 670. Entry 670 has a
        /// count of 74, so entry 671 begins at 8720.
        /// </summary>
        public static string GetText670()
        {
            return Cache[670] ?? DecodeString(670, 8646, 74);
        }
        
        public static string GetText671()
        {
            return Cache[671] ?? DecodeString(671, 8720, 5);
        }
        
        /// <summary>
        /// Entry 672 has a count of 90 from 8725, covering positions up to 8814. Entry 673
        /// therefore starts at 8815.
        /// </summary>
        public static string GetText672()
        {
            return Cache[672] ?? DecodeString(672, 8725, 90);
        }
        
        public static string GetText673()
        {
            return Cache[673] ?? DecodeString(673, 8815, 8);
        }
        
        public static string GetText674()
        {
            return Cache[674] ?? DecodeString(674, 8823, 15);
        }
        
        public static string GetText675()
        {
            return Cache[675] ?? DecodeString(675, 8838, 17);
        }
        
        public static string GetText676()
        {
            return Cache[676] ?? DecodeString(676, 8855, 11);
        }
        
        public static string GetText677()
        {
            return Cache[677] ?? DecodeString(677, 8866, 16);
        }
        
        public static string GetText678()
        {
            return Cache[678] ?? DecodeString(678, 8882, 11);
        }
        
        public static string GetText679()
        {
            return Cache[679] ?? DecodeString(679, 8893, 29);
        }
        
        public static string GetText680()
        {
            return Cache[680] ?? DecodeString(680, 8922, 13);
        }
        
        /// <summary>
        /// Entry 681 has a count of 106, and entry 688 is the only other entry in this file with
        /// that count. Entry 681 spans 8935 through 9040, and entry 682 starts at 9041.
        /// </summary>
        public static string GetText681()
        {
            return Cache[681] ?? DecodeString(681, 8935, 106);
        }
        
        public static string GetText682()
        {
            return Cache[682] ?? DecodeString(682, 9041, 35);
        }
        
        public static string GetText683()
        {
            return Cache[683] ?? DecodeString(683, 9076, 103);
        }
        
        public static string GetText684()
        {
            return Cache[684] ?? DecodeString(684, 9179, 26);
        }
        
        public static string GetText685()
        {
            return Cache[685] ?? DecodeString(685, 9205, 36);
        }
        
        public static string GetText686()
        {
            return Cache[686] ?? DecodeString(686, 9241, 25);
        }
        
        public static string GetText687()
        {
            return Cache[687] ?? DecodeString(687, 9266, 21);
        }
        
        /// <summary>
        /// Entry 688 starts at 9287 and uses the same count of 106, so the next start is 9287 + 106
        /// = 9393.
        /// </summary>
        public static string GetText688()
        {
            return Cache[688] ?? DecodeString(688, 9287, 106);
        }
        
        public static string GetText689()
        {
            return Cache[689] ?? DecodeString(689, 9393, 6);
        }
        
        public static string GetText690()
        {
            return Cache[690] ?? DecodeString(690, 9399, 15);
        }
        
        public static string GetText691()
        {
            return Cache[691] ?? DecodeString(691, 9414, 26);
        }
        
        public static string GetText692()
        {
            return Cache[692] ?? DecodeString(692, 9440, 43);
        }
        
        public static string GetText693()
        {
            return Cache[693] ?? DecodeString(693, 9483, 19);
        }
        
        public static string GetText694()
        {
            return Cache[694] ?? DecodeString(694, 9502, 23);
        }
        
        /// <summary>
        /// Entry 695 has a count of 2 at 9525. Entry 696 then takes a count of 51 from 9527, which
        /// places entry 697 at 9578.
        /// </summary>
        public static string GetText695()
        {
            return Cache[695] ?? DecodeString(695, 9525, 2);
        }
        
        public static string GetText696()
        {
            return Cache[696] ?? DecodeString(696, 9527, 51);
        }
        
        public static string GetText697()
        {
            return Cache[697] ?? DecodeString(697, 9578, 6);
        }
        
        public static string GetText698()
        {
            return Cache[698] ?? DecodeString(698, 9584, 26);
        }
        
        public static string GetText699()
        {
            return Cache[699] ?? DecodeString(699, 9610, 28);
        }
        
        public static string GetText700()
        {
            return Cache[700] ?? DecodeString(700, 9638, 19);
        }
        
        public static string GetText701()
        {
            return Cache[701] ?? DecodeString(701, 9657, 18);
        }
        
        /// <summary>
        /// A run of 23 entries with count 2 covers 702 through 724. The start of entry n in this
        /// run is 9675 + 2 × (n − 702), so entry 724 starts at 9719.
        /// </summary>
        public static string GetText702()
        {
            return Cache[702] ?? DecodeString(702, 9675, 2);
        }
        
        public static string GetText703()
        {
            return Cache[703] ?? DecodeString(703, 9677, 2);
        }
        
        public static string GetText704()
        {
            return Cache[704] ?? DecodeString(704, 9679, 2);
        }
        
        public static string GetText705()
        {
            return Cache[705] ?? DecodeString(705, 9681, 2);
        }
        
        public static string GetText706()
        {
            return Cache[706] ?? DecodeString(706, 9683, 2);
        }
        
        public static string GetText707()
        {
            return Cache[707] ?? DecodeString(707, 9685, 2);
        }
        
        public static string GetText708()
        {
            return Cache[708] ?? DecodeString(708, 9687, 2);
        }
        
        public static string GetText709()
        {
            return Cache[709] ?? DecodeString(709, 9689, 2);
        }
        
        public static string GetText710()
        {
            return Cache[710] ?? DecodeString(710, 9691, 2);
        }
        
        public static string GetText711()
        {
            return Cache[711] ?? DecodeString(711, 9693, 2);
        }
        
        public static string GetText712()
        {
            return Cache[712] ?? DecodeString(712, 9695, 2);
        }
        
        /// <summary>
        /// Entry 713 is 11 steps into the count-2 run, giving 9675 + 22 = 9697 as its start.
        /// </summary>
        public static string GetText713()
        {
            return Cache[713] ?? DecodeString(713, 9697, 2);
        }
        
        public static string GetText714()
        {
            return Cache[714] ?? DecodeString(714, 9699, 2);
        }
        
        public static string GetText715()
        {
            return Cache[715] ?? DecodeString(715, 9701, 2);
        }
        
        public static string GetText716()
        {
            return Cache[716] ?? DecodeString(716, 9703, 2);
        }
        
        public static string GetText717()
        {
            return Cache[717] ?? DecodeString(717, 9705, 2);
        }
        
        public static string GetText718()
        {
            return Cache[718] ?? DecodeString(718, 9707, 2);
        }
        
        public static string GetText719()
        {
            return Cache[719] ?? DecodeString(719, 9709, 2);
        }
        
        public static string GetText720()
        {
            return Cache[720] ?? DecodeString(720, 9711, 2);
        }
        
        public static string GetText721()
        {
            return Cache[721] ?? DecodeString(721, 9713, 2);
        }
        
        public static string GetText722()
        {
            return Cache[722] ?? DecodeString(722, 9715, 2);
        }
        
        public static string GetText723()
        {
            return Cache[723] ?? DecodeString(723, 9717, 2);
        }
        
        public static string GetText724()
        {
            return Cache[724] ?? DecodeString(724, 9719, 2);
        }
        
        /// <summary>
        /// Thirteen entries with count 3 follow, 725 through 737, with starts of 9721 + 3 × (n −
        /// 725). Entry 737 starts at 9757, and the run ends before 9721 + 39 = 9760.
        /// </summary>
        public static string GetText725()
        {
            return Cache[725] ?? DecodeString(725, 9721, 3);
        }
        
        public static string GetText726()
        {
            return Cache[726] ?? DecodeString(726, 9724, 3);
        }
        
        public static string GetText727()
        {
            return Cache[727] ?? DecodeString(727, 9727, 3);
        }
        
        public static string GetText728()
        {
            return Cache[728] ?? DecodeString(728, 9730, 3);
        }
        
        public static string GetText729()
        {
            return Cache[729] ?? DecodeString(729, 9733, 3);
        }
        
        public static string GetText730()
        {
            return Cache[730] ?? DecodeString(730, 9736, 3);
        }
        
        public static string GetText731()
        {
            return Cache[731] ?? DecodeString(731, 9739, 3);
        }
        
        public static string GetText732()
        {
            return Cache[732] ?? DecodeString(732, 9742, 3);
        }
        
        public static string GetText733()
        {
            return Cache[733] ?? DecodeString(733, 9745, 3);
        }
        
        public static string GetText734()
        {
            return Cache[734] ?? DecodeString(734, 9748, 3);
        }
        
        public static string GetText735()
        {
            return Cache[735] ?? DecodeString(735, 9751, 3);
        }
        
        public static string GetText736()
        {
            return Cache[736] ?? DecodeString(736, 9754, 3);
        }
        
        public static string GetText737()
        {
            return Cache[737] ?? DecodeString(737, 9757, 3);
        }
        
        /// <summary>
        /// Entries 738 to 741 each have a count of 4, starting at 9760, 9764, 9768 and 9772. Entry
        /// 742 therefore begins at 9776.
        /// </summary>
        public static string GetText738()
        {
            return Cache[738] ?? DecodeString(738, 9760, 4);
        }
        
        public static string GetText739()
        {
            return Cache[739] ?? DecodeString(739, 9764, 4);
        }
        
        public static string GetText740()
        {
            return Cache[740] ?? DecodeString(740, 9768, 4);
        }
        
        public static string GetText741()
        {
            return Cache[741] ?? DecodeString(741, 9772, 4);
        }
        
        /// <summary>
        /// Entries 742 to 746 have counts 37, 44, 15, 21 and 13, totalling 130. That total carries
        /// the start from 9776 to 9906 for entry 747.
        /// </summary>
        public static string GetText742()
        {
            return Cache[742] ?? DecodeString(742, 9776, 37);
        }
        
        public static string GetText743()
        {
            return Cache[743] ?? DecodeString(743, 9813, 44);
        }
        
        public static string GetText744()
        {
            return Cache[744] ?? DecodeString(744, 9857, 15);
        }
        
        public static string GetText745()
        {
            return Cache[745] ?? DecodeString(745, 9872, 21);
        }
        
        public static string GetText746()
        {
            return Cache[746] ?? DecodeString(746, 9893, 13);
        }
        
        /// <summary>
        /// Entry 747 has a count of 4 from 9906, so entry 748 begins at 9910.
        /// </summary>
        public static string GetText747()
        {
            return Cache[747] ?? DecodeString(747, 9906, 4);
        }
        
        /// <summary>
        /// Entry 748 is the last entry here, with a count of 5 covering 9910 through 9914. Across
        /// all 374 accessors the counts sum to 4823, which is exactly the span from 5092 up to
        /// 9915. Under the same pattern, an entry 749 would start at 9915.
        /// </summary>
        public static string GetText748()
        {
            return Cache[748] ?? DecodeString(748, 9910, 5);
        }
        #pragma warning restore
    }
}
