/*
 * Provides 354 accessors without parameters, GetString356 through GetString709. Each returns the
 * string in Cache at its own index or, when that slot is null, the result of DecodeAndCache called
 * with that index and two integers. The second integer of each call equals the previous call's
 * second integer plus its third. So, taken in index order, the calls walk one unbroken range from
 * 3207 to 5495, and each third integer is the distance to the next entry's start. The accessors
 * share no state but Cache, and none of them calls another, so they can be used in any order.
 */
namespace App.Strings
{
    internal partial class StringTable
    {
        /// <summary>
        /// Entry 356 opens this range: when slot 356 of Cache is null it calls DecodeAndCache with
        /// start 3207 and width 7, and 3207 + 7 = 3214 is where entry 357 starts.
        /// </summary>
        public static string GetString356()
        {
            // The ?? operator reads Cache[356] once and returns it as soon as it is non-null, so
            // DecodeAndCache runs only on a miss; whatever DecodeAndCache returns, null included,
            // goes straight back to the caller with no further check.
            return Cache[356] ?? DecodeAndCache(356, 3207, 7);
        }

        public static string GetString357()
        {
            // No lock covers the read and the call, so two threads that both find slot 357 null
            // will each call DecodeAndCache with the same three arguments; nothing in this method
            // prevents that.
            return Cache[357] ?? DecodeAndCache(357, 3214, 6);
        }

        /// <summary>
        /// Start 3220 is the previous start 3214 plus its width 6, and this entry's width of 9
        /// carries the next start to 3229.
        /// </summary>
        public static string GetString358()
        {
            // Changing a width such as this 9 moves the end of the slice, so every later start in
            // the file must shift by the same difference, or adjacent slices would overlap or
            // leave a gap.
            return Cache[358] ?? DecodeAndCache(358, 3220, 9);
        }

        public static string GetString359()
        {
            return Cache[359] ?? DecodeAndCache(359, 3229, 6);
        }

        /// <summary>
        /// The number 360 appears in the name, the Cache index and the first argument; in every
        /// accessor here these three agree, and an edit must keep them equal so each accessor reads
        /// its own slot and passes its own index.
        /// </summary>
        public static string GetString360()
        {
            return Cache[360] ?? DecodeAndCache(360, 3235, 10);
        }

        public static string GetString361()
        {
            return Cache[361] ?? DecodeAndCache(361, 3245, 6);
        }

        /// <summary>
        /// Width 4 from 3251 ends at 3255, which entry 363 then takes as its start.
        /// </summary>
        public static string GetString362()
        {
            return Cache[362] ?? DecodeAndCache(362, 3251, 4);
        }

        /// <summary>
        /// Entry 363 starts at 3255 and spans 6, putting entry 364 at 3261.
        /// </summary>
        public static string GetString363()
        {
            return Cache[363] ?? DecodeAndCache(363, 3255, 6);
        }

        public static string GetString364()
        {
            // Width 9 from 3261 reaches 3270, the start of entry 365.
            return Cache[364] ?? DecodeAndCache(364, 3261, 9);
        }

        public static string GetString365()
        {
            return Cache[365] ?? DecodeAndCache(365, 3270, 6);
        }

        /// <summary>
        /// Width 4 from 3276 gives 3280 for entry 367.
        /// </summary>
        public static string GetString366()
        {
            return Cache[366] ?? DecodeAndCache(366, 3276, 4);
        }

        public static string GetString367()
        {
            return Cache[367] ?? DecodeAndCache(367, 3280, 6);
        }

        public static string GetString368()
        {
            // Width 5 from 3286 ends at 3291.
            return Cache[368] ?? DecodeAndCache(368, 3286, 5);
        }

        public static string GetString369()
        {
            return Cache[369] ?? DecodeAndCache(369, 3291, 6);
        }

        /// <summary>
        /// Entry 370 takes width 11: 3297 + 11 = 3308, the start of entry 371.
        /// </summary>
        public static string GetString370()
        {
            return Cache[370] ?? DecodeAndCache(370, 3297, 11);
        }

        public static string GetString371()
        {
            return Cache[371] ?? DecodeAndCache(371, 3308, 6);
        }

        public static string GetString372()
        {
            return Cache[372] ?? DecodeAndCache(372, 3314, 4);
        }

        /// <summary>
        /// Width 8 from 3318 ends at 3326, and the range stays unbroken because entry 374 starts
        /// there.
        /// </summary>
        public static string GetString373()
        {
            return Cache[373] ?? DecodeAndCache(373, 3318, 8);
        }

        public static string GetString374()
        {
            return Cache[374] ?? DecodeAndCache(374, 3326, 6);
        }

        public static string GetString375()
        {
            // Width 7 from 3332 gives 3339 for entry 376.
            return Cache[375] ?? DecodeAndCache(375, 3332, 7);
        }

        public static string GetString376()
        {
            return Cache[376] ?? DecodeAndCache(376, 3339, 6);
        }

        public static string GetString377()
        {
            return Cache[377] ?? DecodeAndCache(377, 3345, 9);
        }

        public static string GetString378()
        {
            // Entries 378, 379 and 380 all have width 6, so their starts step evenly through 3354,
            // 3360 and 3366, and entry 381 begins at 3372.
            return Cache[378] ?? DecodeAndCache(378, 3354, 6);
        }

        public static string GetString379()
        {
            return Cache[379] ?? DecodeAndCache(379, 3360, 6);
        }

        public static string GetString380()
        {
            return Cache[380] ?? DecodeAndCache(380, 3366, 6);
        }

        public static string GetString381()
        {
            return Cache[381] ?? DecodeAndCache(381, 3372, 5);
        }

        public static string GetString382()
        {
            return Cache[382] ?? DecodeAndCache(382, 3377, 6);
        }

        public static string GetString383()
        {
            // Width 5 from 3383 ends at 3388.
            return Cache[383] ?? DecodeAndCache(383, 3383, 5);
        }

        public static string GetString384()
        {
            return Cache[384] ?? DecodeAndCache(384, 3388, 6);
        }

        public static string GetString385()
        {
            // Width 8 from 3394 ends at 3402.
            return Cache[385] ?? DecodeAndCache(385, 3394, 8);
        }

        public static string GetString386()
        {
            return Cache[386] ?? DecodeAndCache(386, 3402, 6);
        }

        /// <summary>
        /// Entry 387 spans 13 units, from 3408 up to 3421, one of the wider entries in the early
        /// part of the range.
        /// </summary>
        public static string GetString387()
        {
            return Cache[387] ?? DecodeAndCache(387, 3408, 13);
        }

        public static string GetString388()
        {
            return Cache[388] ?? DecodeAndCache(388, 3421, 6);
        }

        public static string GetString389()
        {
            // Width 9 from 3427 reaches 3436.
            return Cache[389] ?? DecodeAndCache(389, 3427, 9);
        }

        public static string GetString390()
        {
            return Cache[390] ?? DecodeAndCache(390, 3436, 6);
        }

        /// <summary>
        /// Width 12 from 3442 places entry 392 at 3454.
        /// </summary>
        public static string GetString391()
        {
            return Cache[391] ?? DecodeAndCache(391, 3442, 12);
        }

        public static string GetString392()
        {
            return Cache[392] ?? DecodeAndCache(392, 3454, 6);
        }

        public static string GetString393()
        {
            return Cache[393] ?? DecodeAndCache(393, 3460, 9);
        }

        public static string GetString394()
        {
            return Cache[394] ?? DecodeAndCache(394, 3469, 6);
        }

        public static string GetString395()
        {
            // Width 10 from 3475 ends at 3485.
            return Cache[395] ?? DecodeAndCache(395, 3475, 10);
        }

        public static string GetString396()
        {
            return Cache[396] ?? DecodeAndCache(396, 3485, 6);
        }

        public static string GetString397()
        {
            return Cache[397] ?? DecodeAndCache(397, 3491, 9);
        }

        public static string GetString398()
        {
            return Cache[398] ?? DecodeAndCache(398, 3500, 6);
        }

        /// <summary>
        /// Entry 399 is the widest from 356 through 455: 3506 + 20 = 3526, where entry 400 begins.
        /// </summary>
        public static string GetString399()
        {
            return Cache[399] ?? DecodeAndCache(399, 3506, 20);
        }

        public static string GetString400()
        {
            return Cache[400] ?? DecodeAndCache(400, 3526, 6);
        }

        public static string GetString401()
        {
            return Cache[401] ?? DecodeAndCache(401, 3532, 9);
        }

        public static string GetString402()
        {
            return Cache[402] ?? DecodeAndCache(402, 3541, 6);
        }

        public static string GetString403()
        {
            // Width 10 from 3547 ends at 3557.
            return Cache[403] ?? DecodeAndCache(403, 3547, 10);
        }

        public static string GetString404()
        {
            return Cache[404] ?? DecodeAndCache(404, 3557, 6);
        }

        public static string GetString405()
        {
            return Cache[405] ?? DecodeAndCache(405, 3563, 9);
        }

        /// <summary>
        /// Entries 405 and 406 both have width 9, so their starts 3563 and 3572 differ by 9, and
        /// entry 407 follows at 3581.
        /// </summary>
        public static string GetString406()
        {
            return Cache[406] ?? DecodeAndCache(406, 3572, 9);
        }

        public static string GetString407()
        {
            return Cache[407] ?? DecodeAndCache(407, 3581, 6);
        }

        public static string GetString408()
        {
            // Width 11 from 3587 ends at 3598.
            return Cache[408] ?? DecodeAndCache(408, 3587, 11);
        }

        public static string GetString409()
        {
            return Cache[409] ?? DecodeAndCache(409, 3598, 6);
        }

        /// <summary>
        /// Width 13 from 3604 ends at 3617.
        /// </summary>
        public static string GetString410()
        {
            return Cache[410] ?? DecodeAndCache(410, 3604, 13);
        }

        public static string GetString411()
        {
            return Cache[411] ?? DecodeAndCache(411, 3617, 6);
        }

        public static string GetString412()
        {
            // Width 12 from 3623 ends at 3635.
            return Cache[412] ?? DecodeAndCache(412, 3623, 12);
        }

        public static string GetString413()
        {
            return Cache[413] ?? DecodeAndCache(413, 3635, 6);
        }

        /// <summary>
        /// Width 14 from 3641 ends at 3655.
        /// </summary>
        public static string GetString414()
        {
            return Cache[414] ?? DecodeAndCache(414, 3641, 14);
        }

        public static string GetString415()
        {
            return Cache[415] ?? DecodeAndCache(415, 3655, 6);
        }

        /// <summary>
        /// Entries 416 and 417 each span 14 units back to back, 3661 to 3675 and 3675 to 3689, so
        /// entry 418 begins at 3689.
        /// </summary>
        public static string GetString416()
        {
            return Cache[416] ?? DecodeAndCache(416, 3661, 14);
        }

        public static string GetString417()
        {
            return Cache[417] ?? DecodeAndCache(417, 3675, 14);
        }

        public static string GetString418()
        {
            return Cache[418] ?? DecodeAndCache(418, 3689, 6);
        }

        public static string GetString419()
        {
            // Width 11 from 3695 ends at 3706.
            return Cache[419] ?? DecodeAndCache(419, 3695, 11);
        }

        public static string GetString420()
        {
            return Cache[420] ?? DecodeAndCache(420, 3706, 6);
        }

        /// <summary>
        /// Width 4 from 3712 gives 3716 for entry 422.
        /// </summary>
        public static string GetString421()
        {
            return Cache[421] ?? DecodeAndCache(421, 3712, 4);
        }

        public static string GetString422()
        {
            return Cache[422] ?? DecodeAndCache(422, 3716, 6);
        }

        public static string GetString423()
        {
            return Cache[423] ?? DecodeAndCache(423, 3722, 9);
        }

        public static string GetString424()
        {
            return Cache[424] ?? DecodeAndCache(424, 3731, 6);
        }

        public static string GetString425()
        {
            // Width 5 from 3737 ends at 3742.
            return Cache[425] ?? DecodeAndCache(425, 3737, 5);
        }

        public static string GetString426()
        {
            return Cache[426] ?? DecodeAndCache(426, 3742, 6);
        }

        public static string GetString427()
        {
            // Width 7 from 3748 ends at 3755.
            return Cache[427] ?? DecodeAndCache(427, 3748, 7);
        }

        public static string GetString428()
        {
            return Cache[428] ?? DecodeAndCache(428, 3755, 6);
        }

        public static string GetString429()
        {
            return Cache[429] ?? DecodeAndCache(429, 3761, 6);
        }

        /// <summary>
        /// Entry 430 spans 16 units, from 3767 to 3783.
        /// </summary>
        public static string GetString430()
        {
            return Cache[430] ?? DecodeAndCache(430, 3767, 16);
        }

        public static string GetString431()
        {
            return Cache[431] ?? DecodeAndCache(431, 3783, 6);
        }

        public static string GetString432()
        {
            // Width 10 from 3789 ends at 3799.
            return Cache[432] ?? DecodeAndCache(432, 3789, 10);
        }

        public static string GetString433()
        {
            return Cache[433] ?? DecodeAndCache(433, 3799, 6);
        }

        public static string GetString434()
        {
            // Entries 434 and 436 both take 12 units, 3805 to 3817 and 3823 to 3835, with the
            // 6-unit entry 435 between them.
            return Cache[434] ?? DecodeAndCache(434, 3805, 12);
        }

        public static string GetString435()
        {
            return Cache[435] ?? DecodeAndCache(435, 3817, 6);
        }

        public static string GetString436()
        {
            return Cache[436] ?? DecodeAndCache(436, 3823, 12);
        }

        public static string GetString437()
        {
            return Cache[437] ?? DecodeAndCache(437, 3835, 6);
        }

        /// <summary>
        /// Width 14 from 3841 ends at 3855.
        /// </summary>
        public static string GetString438()
        {
            return Cache[438] ?? DecodeAndCache(438, 3841, 14);
        }

        public static string GetString439()
        {
            return Cache[439] ?? DecodeAndCache(439, 3855, 6);
        }

        /// <summary>
        /// Width 15 from 3861 gives 3876.
        /// </summary>
        public static string GetString440()
        {
            return Cache[440] ?? DecodeAndCache(440, 3861, 15);
        }

        public static string GetString441()
        {
            return Cache[441] ?? DecodeAndCache(441, 3876, 6);
        }

        /// <summary>
        /// Entry 442 has width 17, from 3882 to 3899; no entry from 400 through 632 is wider.
        /// </summary>
        public static string GetString442()
        {
            return Cache[442] ?? DecodeAndCache(442, 3882, 17);
        }

        public static string GetString443()
        {
            return Cache[443] ?? DecodeAndCache(443, 3899, 6);
        }

        /// <summary>
        /// Entries 444 and 446 each take 15 units, from 3905 and from 3926, separated by the 6-unit
        /// entry 445.
        /// </summary>
        public static string GetString444()
        {
            return Cache[444] ?? DecodeAndCache(444, 3905, 15);
        }

        public static string GetString445()
        {
            return Cache[445] ?? DecodeAndCache(445, 3920, 6);
        }

        public static string GetString446()
        {
            return Cache[446] ?? DecodeAndCache(446, 3926, 15);
        }

        public static string GetString447()
        {
            return Cache[447] ?? DecodeAndCache(447, 3941, 6);
        }

        public static string GetString448()
        {
            // Width 12 from 3947 ends at 3959.
            return Cache[448] ?? DecodeAndCache(448, 3947, 12);
        }

        public static string GetString449()
        {
            return Cache[449] ?? DecodeAndCache(449, 3959, 6);
        }

        public static string GetString450()
        {
            return Cache[450] ?? DecodeAndCache(450, 3965, 9);
        }

        public static string GetString451()
        {
            return Cache[451] ?? DecodeAndCache(451, 3974, 6);
        }

        public static string GetString452()
        {
            return Cache[452] ?? DecodeAndCache(452, 3980, 9);
        }

        public static string GetString453()
        {
            return Cache[453] ?? DecodeAndCache(453, 3989, 6);
        }

        public static string GetString454()
        {
            // Width 8 from 3995 ends at 4003.
            return Cache[454] ?? DecodeAndCache(454, 3995, 8);
        }

        public static string GetString455()
        {
            return Cache[455] ?? DecodeAndCache(455, 4003, 6);
        }

        /// <summary>
        /// Width 11 from 4009 ends at 4020.
        /// </summary>
        public static string GetString456()
        {
            return Cache[456] ?? DecodeAndCache(456, 4009, 11);
        }

        public static string GetString457()
        {
            return Cache[457] ?? DecodeAndCache(457, 4020, 6);
        }

        /// <summary>
        /// A width of 4 from 4026 gives 4030.
        /// </summary>
        public static string GetString458()
        {
            return Cache[458] ?? DecodeAndCache(458, 4026, 4);
        }

        public static string GetString459()
        {
            return Cache[459] ?? DecodeAndCache(459, 4030, 6);
        }

        public static string GetString460()
        {
            // Width 7 from 4036 ends at 4043.
            return Cache[460] ?? DecodeAndCache(460, 4036, 7);
        }

        public static string GetString461()
        {
            return Cache[461] ?? DecodeAndCache(461, 4043, 6);
        }

        public static string GetString462()
        {
            // Width 5 from 4049 ends at 4054.
            return Cache[462] ?? DecodeAndCache(462, 4049, 5);
        }

        public static string GetString463()
        {
            return Cache[463] ?? DecodeAndCache(463, 4054, 6);
        }

        public static string GetString464()
        {
            return Cache[464] ?? DecodeAndCache(464, 4060, 9);
        }

        public static string GetString465()
        {
            return Cache[465] ?? DecodeAndCache(465, 4069, 6);
        }

        /// <summary>
        /// Entries 466 and 467 both take 6 units from 4075, so entry 468 starts at 4087.
        /// </summary>
        public static string GetString466()
        {
            return Cache[466] ?? DecodeAndCache(466, 4075, 6);
        }

        public static string GetString467()
        {
            return Cache[467] ?? DecodeAndCache(467, 4081, 6);
        }

        /// <summary>
        /// Width 9 from 4087 ends at 4096.
        /// </summary>
        public static string GetString468()
        {
            return Cache[468] ?? DecodeAndCache(468, 4087, 9);
        }

        public static string GetString469()
        {
            return Cache[469] ?? DecodeAndCache(469, 4096, 6);
        }

        public static string GetString470()
        {
            return Cache[470] ?? DecodeAndCache(470, 4102, 6);
        }

        public static string GetString471()
        {
            return Cache[471] ?? DecodeAndCache(471, 4108, 6);
        }

        /// <summary>
        /// Width 13 from 4114 reaches 4127.
        /// </summary>
        public static string GetString472()
        {
            return Cache[472] ?? DecodeAndCache(472, 4114, 13);
        }

        public static string GetString473()
        {
            return Cache[473] ?? DecodeAndCache(473, 4127, 6);
        }

        public static string GetString474()
        {
            return Cache[474] ?? DecodeAndCache(474, 4133, 9);
        }

        public static string GetString475()
        {
            return Cache[475] ?? DecodeAndCache(475, 4142, 6);
        }

        /// <summary>
        /// Entries 476 and 478 each take 13 units, 4148 to 4161 and 4167 to 4180, with the 6-unit
        /// entry 477 between them.
        /// </summary>
        public static string GetString476()
        {
            return Cache[476] ?? DecodeAndCache(476, 4148, 13);
        }

        public static string GetString477()
        {
            return Cache[477] ?? DecodeAndCache(477, 4161, 6);
        }

        public static string GetString478()
        {
            return Cache[478] ?? DecodeAndCache(478, 4167, 13);
        }

        public static string GetString479()
        {
            return Cache[479] ?? DecodeAndCache(479, 4180, 6);
        }

        public static string GetString480()
        {
            // Width 10 from 4186 ends at 4196.
            return Cache[480] ?? DecodeAndCache(480, 4186, 10);
        }

        public static string GetString481()
        {
            return Cache[481] ?? DecodeAndCache(481, 4196, 6);
        }

        public static string GetString482()
        {
            return Cache[482] ?? DecodeAndCache(482, 4202, 9);
        }

        public static string GetString483()
        {
            return Cache[483] ?? DecodeAndCache(483, 4211, 6);
        }

        /// <summary>
        /// Entries 484, 486 and 488 each take width 4, at 4217, 4227 and 4237, and alternate with
        /// width-6 entries 485, 487 and 489.
        /// </summary>
        public static string GetString484()
        {
            return Cache[484] ?? DecodeAndCache(484, 4217, 4);
        }

        public static string GetString485()
        {
            return Cache[485] ?? DecodeAndCache(485, 4221, 6);
        }

        public static string GetString486()
        {
            return Cache[486] ?? DecodeAndCache(486, 4227, 4);
        }

        public static string GetString487()
        {
            return Cache[487] ?? DecodeAndCache(487, 4231, 6);
        }

        public static string GetString488()
        {
            return Cache[488] ?? DecodeAndCache(488, 4237, 4);
        }

        public static string GetString489()
        {
            return Cache[489] ?? DecodeAndCache(489, 4241, 6);
        }

        public static string GetString490()
        {
            // Width 10 from 4247 ends at 4257.
            return Cache[490] ?? DecodeAndCache(490, 4247, 10);
        }

        public static string GetString491()
        {
            return Cache[491] ?? DecodeAndCache(491, 4257, 6);
        }

        public static string GetString492()
        {
            return Cache[492] ?? DecodeAndCache(492, 4263, 6);
        }

        public static string GetString493()
        {
            return Cache[493] ?? DecodeAndCache(493, 4269, 6);
        }

        public static string GetString494()
        {
            // Width 13 from 4275 ends at 4288.
            return Cache[494] ?? DecodeAndCache(494, 4275, 13);
        }

        public static string GetString495()
        {
            return Cache[495] ?? DecodeAndCache(495, 4288, 6);
        }

        /// <summary>
        /// Entry 496 spans only 3 units, 4294 to 4297.
        /// </summary>
        public static string GetString496()
        {
            return Cache[496] ?? DecodeAndCache(496, 4294, 3);
        }

        public static string GetString497()
        {
            return Cache[497] ?? DecodeAndCache(497, 4297, 6);
        }

        public static string GetString498()
        {
            return Cache[498] ?? DecodeAndCache(498, 4303, 9);
        }

        public static string GetString499()
        {
            return Cache[499] ?? DecodeAndCache(499, 4312, 6);
        }

        public static string GetString500()
        {
            return Cache[500] ?? DecodeAndCache(500, 4318, 9);
        }

        public static string GetString501()
        {
            return Cache[501] ?? DecodeAndCache(501, 4327, 6);
        }

        /// <summary>
        /// Width 11 from 4333 ends at 4344.
        /// </summary>
        public static string GetString502()
        {
            return Cache[502] ?? DecodeAndCache(502, 4333, 11);
        }

        public static string GetString503()
        {
            return Cache[503] ?? DecodeAndCache(503, 4344, 6);
        }

        public static string GetString504()
        {
            return Cache[504] ?? DecodeAndCache(504, 4350, 6);
        }

        public static string GetString505()
        {
            return Cache[505] ?? DecodeAndCache(505, 4356, 6);
        }

        public static string GetString506()
        {
            // Width 10 from 4362 ends at 4372.
            return Cache[506] ?? DecodeAndCache(506, 4362, 10);
        }

        public static string GetString507()
        {
            return Cache[507] ?? DecodeAndCache(507, 4372, 6);
        }

        /// <summary>
        /// Entries 508 and 510 both have width 8, at 4378 and 4392, and the 6-unit entry 509 fills
        /// 4386 to 4392 between them.
        /// </summary>
        public static string GetString508()
        {
            return Cache[508] ?? DecodeAndCache(508, 4378, 8);
        }

        public static string GetString509()
        {
            return Cache[509] ?? DecodeAndCache(509, 4386, 6);
        }

        public static string GetString510()
        {
            return Cache[510] ?? DecodeAndCache(510, 4392, 8);
        }

        /// <summary>
        /// Entries 511 through 515 all have width 6, so their starts step evenly through 4400,
        /// 4406, 4412, 4418 and 4424.
        /// </summary>
        public static string GetString511()
        {
            return Cache[511] ?? DecodeAndCache(511, 4400, 6);
        }

        public static string GetString512()
        {
            return Cache[512] ?? DecodeAndCache(512, 4406, 6);
        }

        public static string GetString513()
        {
            return Cache[513] ?? DecodeAndCache(513, 4412, 6);
        }

        public static string GetString514()
        {
            return Cache[514] ?? DecodeAndCache(514, 4418, 6);
        }

        public static string GetString515()
        {
            return Cache[515] ?? DecodeAndCache(515, 4424, 6);
        }

        public static string GetString516()
        {
            // Width 7 from 4430 ends at 4437.
            return Cache[516] ?? DecodeAndCache(516, 4430, 7);
        }

        public static string GetString517()
        {
            return Cache[517] ?? DecodeAndCache(517, 4437, 6);
        }

        /// <summary>
        /// Entries 518, 520 and 522 each take width 9, starting at 4443, 4458 and 4473.
        /// </summary>
        public static string GetString518()
        {
            return Cache[518] ?? DecodeAndCache(518, 4443, 9);
        }

        public static string GetString519()
        {
            return Cache[519] ?? DecodeAndCache(519, 4452, 6);
        }

        public static string GetString520()
        {
            return Cache[520] ?? DecodeAndCache(520, 4458, 9);
        }

        public static string GetString521()
        {
            return Cache[521] ?? DecodeAndCache(521, 4467, 6);
        }

        public static string GetString522()
        {
            return Cache[522] ?? DecodeAndCache(522, 4473, 9);
        }

        public static string GetString523()
        {
            // Width 4 from 4482 ends at 4486.
            return Cache[523] ?? DecodeAndCache(523, 4482, 4);
        }

        public static string GetString524()
        {
            return Cache[524] ?? DecodeAndCache(524, 4486, 6);
        }

        /// <summary>
        /// Width 11 from 4492 ends at 4503.
        /// </summary>
        public static string GetString525()
        {
            return Cache[525] ?? DecodeAndCache(525, 4492, 11);
        }

        public static string GetString526()
        {
            return Cache[526] ?? DecodeAndCache(526, 4503, 6);
        }

        public static string GetString527()
        {
            return Cache[527] ?? DecodeAndCache(527, 4509, 9);
        }

        public static string GetString528()
        {
            return Cache[528] ?? DecodeAndCache(528, 4518, 6);
        }

        /// <summary>
        /// Width 3 from 4524 ends at 4527.
        /// </summary>
        public static string GetString529()
        {
            return Cache[529] ?? DecodeAndCache(529, 4524, 3);
        }

        public static string GetString530()
        {
            return Cache[530] ?? DecodeAndCache(530, 4527, 6);
        }

        public static string GetString531()
        {
            return Cache[531] ?? DecodeAndCache(531, 4533, 4);
        }

        public static string GetString532()
        {
            return Cache[532] ?? DecodeAndCache(532, 4537, 6);
        }

        public static string GetString533()
        {
            // Width 7 from 4543 ends at 4550.
            return Cache[533] ?? DecodeAndCache(533, 4543, 7);
        }

        public static string GetString534()
        {
            return Cache[534] ?? DecodeAndCache(534, 4550, 6);
        }

        public static string GetString535()
        {
            return Cache[535] ?? DecodeAndCache(535, 4556, 6);
        }

        public static string GetString536()
        {
            return Cache[536] ?? DecodeAndCache(536, 4562, 6);
        }

        public static string GetString537()
        {
            // Width 9 from 4568 ends at 4577.
            return Cache[537] ?? DecodeAndCache(537, 4568, 9);
        }

        public static string GetString538()
        {
            return Cache[538] ?? DecodeAndCache(538, 4577, 6);
        }

        public static string GetString539()
        {
            return Cache[539] ?? DecodeAndCache(539, 4583, 6);
        }

        public static string GetString540()
        {
            return Cache[540] ?? DecodeAndCache(540, 4589, 6);
        }

        /// <summary>
        /// Entries 541 and 543 both take 5 units, from 4595 and from 4606.
        /// </summary>
        public static string GetString541()
        {
            return Cache[541] ?? DecodeAndCache(541, 4595, 5);
        }

        public static string GetString542()
        {
            return Cache[542] ?? DecodeAndCache(542, 4600, 6);
        }

        public static string GetString543()
        {
            return Cache[543] ?? DecodeAndCache(543, 4606, 5);
        }

        public static string GetString544()
        {
            return Cache[544] ?? DecodeAndCache(544, 4611, 6);
        }

        /// <summary>
        /// Width 10 from 4617 ends at 4627.
        /// </summary>
        public static string GetString545()
        {
            return Cache[545] ?? DecodeAndCache(545, 4617, 10);
        }

        public static string GetString546()
        {
            return Cache[546] ?? DecodeAndCache(546, 4627, 6);
        }

        public static string GetString547()
        {
            return Cache[547] ?? DecodeAndCache(547, 4633, 6);
        }

        public static string GetString548()
        {
            return Cache[548] ?? DecodeAndCache(548, 4639, 6);
        }

        /// <summary>
        /// Width 11 from 4645 reaches 4656.
        /// </summary>
        public static string GetString549()
        {
            return Cache[549] ?? DecodeAndCache(549, 4645, 11);
        }

        public static string GetString550()
        {
            return Cache[550] ?? DecodeAndCache(550, 4656, 6);
        }

        public static string GetString551()
        {
            return Cache[551] ?? DecodeAndCache(551, 4662, 5);
        }

        public static string GetString552()
        {
            return Cache[552] ?? DecodeAndCache(552, 4667, 6);
        }

        public static string GetString553()
        {
            return Cache[553] ?? DecodeAndCache(553, 4673, 4);
        }

        /// <summary>
        /// Width 3 from 4677 gives 4680.
        /// </summary>
        public static string GetString554()
        {
            return Cache[554] ?? DecodeAndCache(554, 4677, 3);
        }

        public static string GetString555()
        {
            return Cache[555] ?? DecodeAndCache(555, 4680, 5);
        }

        /// <summary>
        /// Entry 556 spans 2 units, 4685 to 4687.
        /// </summary>
        public static string GetString556()
        {
            return Cache[556] ?? DecodeAndCache(556, 4685, 2);
        }

        public static string GetString557()
        {
            return Cache[557] ?? DecodeAndCache(557, 4687, 6);
        }

        public static string GetString558()
        {
            return Cache[558] ?? DecodeAndCache(558, 4693, 3);
        }

        /// <summary>
        /// Entry 559 has width 1, the smallest in this file: it covers only 4696, and entry 560
        /// starts at 4697.
        /// </summary>
        public static string GetString559()
        {
            return Cache[559] ?? DecodeAndCache(559, 4696, 1);
        }

        public static string GetString560()
        {
            return Cache[560] ?? DecodeAndCache(560, 4697, 4);
        }

        public static string GetString561()
        {
            return Cache[561] ?? DecodeAndCache(561, 4701, 6);
        }

        public static string GetString562()
        {
            return Cache[562] ?? DecodeAndCache(562, 4707, 2);
        }

        /// <summary>
        /// Entries 563 and 564 both take 7 units, so the starts run 4709, 4716 and then 4723.
        /// </summary>
        public static string GetString563()
        {
            return Cache[563] ?? DecodeAndCache(563, 4709, 7);
        }

        public static string GetString564()
        {
            return Cache[564] ?? DecodeAndCache(564, 4716, 7);
        }

        /// <summary>
        /// Entries 565 and 567 each take 2 units, at 4723 and 4730, around the 5-unit entry 566.
        /// </summary>
        public static string GetString565()
        {
            return Cache[565] ?? DecodeAndCache(565, 4723, 2);
        }

        public static string GetString566()
        {
            return Cache[566] ?? DecodeAndCache(566, 4725, 5);
        }

        public static string GetString567()
        {
            return Cache[567] ?? DecodeAndCache(567, 4730, 2);
        }

        public static string GetString568()
        {
            return Cache[568] ?? DecodeAndCache(568, 4732, 6);
        }

        public static string GetString569()
        {
            return Cache[569] ?? DecodeAndCache(569, 4738, 4);
        }

        public static string GetString570()
        {
            return Cache[570] ?? DecodeAndCache(570, 4742, 2);
        }

        public static string GetString571()
        {
            return Cache[571] ?? DecodeAndCache(571, 4744, 4);
        }

        public static string GetString572()
        {
            // Width 4 from 4748 ends at 4752.
            return Cache[572] ?? DecodeAndCache(572, 4748, 4);
        }

        public static string GetString573()
        {
            return Cache[573] ?? DecodeAndCache(573, 4752, 6);
        }

        public static string GetString574()
        {
            return Cache[574] ?? DecodeAndCache(574, 4758, 2);
        }

        public static string GetString575()
        {
            return Cache[575] ?? DecodeAndCache(575, 4760, 7);
        }

        public static string GetString576()
        {
            return Cache[576] ?? DecodeAndCache(576, 4767, 6);
        }

        public static string GetString577()
        {
            return Cache[577] ?? DecodeAndCache(577, 4773, 2);
        }

        public static string GetString578()
        {
            return Cache[578] ?? DecodeAndCache(578, 4775, 6);
        }

        public static string GetString579()
        {
            return Cache[579] ?? DecodeAndCache(579, 4781, 2);
        }

        public static string GetString580()
        {
            return Cache[580] ?? DecodeAndCache(580, 4783, 4);
        }

        public static string GetString581()
        {
            // Width 3 from 4787 gives 4790.
            return Cache[581] ?? DecodeAndCache(581, 4787, 3);
        }

        public static string GetString582()
        {
            return Cache[582] ?? DecodeAndCache(582, 4790, 6);
        }

        public static string GetString583()
        {
            return Cache[583] ?? DecodeAndCache(583, 4796, 2);
        }

        public static string GetString584()
        {
            return Cache[584] ?? DecodeAndCache(584, 4798, 5);
        }

        public static string GetString585()
        {
            return Cache[585] ?? DecodeAndCache(585, 4803, 4);
        }

        /// <summary>
        /// Entry 586 spans 14 units, 4807 to 4821, wide among its short neighbours.
        /// </summary>
        public static string GetString586()
        {
            return Cache[586] ?? DecodeAndCache(586, 4807, 14);
        }

        public static string GetString587()
        {
            return Cache[587] ?? DecodeAndCache(587, 4821, 3);
        }

        public static string GetString588()
        {
            return Cache[588] ?? DecodeAndCache(588, 4824, 5);
        }

        public static string GetString589()
        {
            return Cache[589] ?? DecodeAndCache(589, 4829, 2);
        }

        public static string GetString590()
        {
            return Cache[590] ?? DecodeAndCache(590, 4831, 6);
        }

        public static string GetString591()
        {
            return Cache[591] ?? DecodeAndCache(591, 4837, 5);
        }

        public static string GetString592()
        {
            return Cache[592] ?? DecodeAndCache(592, 4842, 4);
        }

        public static string GetString593()
        {
            // Width 7 from 4846 ends at 4853.
            return Cache[593] ?? DecodeAndCache(593, 4846, 7);
        }

        public static string GetString594()
        {
            return Cache[594] ?? DecodeAndCache(594, 4853, 3);
        }

        public static string GetString595()
        {
            return Cache[595] ?? DecodeAndCache(595, 4856, 6);
        }

        public static string GetString596()
        {
            return Cache[596] ?? DecodeAndCache(596, 4862, 2);
        }

        public static string GetString597()
        {
            return Cache[597] ?? DecodeAndCache(597, 4864, 7);
        }

        public static string GetString598()
        {
            return Cache[598] ?? DecodeAndCache(598, 4871, 4);
        }

        public static string GetString599()
        {
            return Cache[599] ?? DecodeAndCache(599, 4875, 2);
        }

        public static string GetString600()
        {
            return Cache[600] ?? DecodeAndCache(600, 4877, 5);
        }

        /// <summary>
        /// Width 10 from 4882 ends at 4892.
        /// </summary>
        public static string GetString601()
        {
            return Cache[601] ?? DecodeAndCache(601, 4882, 10);
        }

        public static string GetString602()
        {
            return Cache[602] ?? DecodeAndCache(602, 4892, 3);
        }

        public static string GetString603()
        {
            return Cache[603] ?? DecodeAndCache(603, 4895, 5);
        }

        public static string GetString604()
        {
            return Cache[604] ?? DecodeAndCache(604, 4900, 3);
        }

        public static string GetString605()
        {
            return Cache[605] ?? DecodeAndCache(605, 4903, 7);
        }

        public static string GetString606()
        {
            return Cache[606] ?? DecodeAndCache(606, 4910, 3);
        }

        public static string GetString607()
        {
            return Cache[607] ?? DecodeAndCache(607, 4913, 4);
        }

        public static string GetString608()
        {
            return Cache[608] ?? DecodeAndCache(608, 4917, 2);
        }

        public static string GetString609()
        {
            // Width 8 from 4919 ends at 4927.
            return Cache[609] ?? DecodeAndCache(609, 4919, 8);
        }

        public static string GetString610()
        {
            return Cache[610] ?? DecodeAndCache(610, 4927, 3);
        }

        /// <summary>
        /// Width 11 from 4930 ends at 4941.
        /// </summary>
        public static string GetString611()
        {
            return Cache[611] ?? DecodeAndCache(611, 4930, 11);
        }

        public static string GetString612()
        {
            return Cache[612] ?? DecodeAndCache(612, 4941, 3);
        }

        public static string GetString613()
        {
            return Cache[613] ?? DecodeAndCache(613, 4944, 5);
        }

        public static string GetString614()
        {
            return Cache[614] ?? DecodeAndCache(614, 4949, 2);
        }

        public static string GetString615()
        {
            return Cache[615] ?? DecodeAndCache(615, 4951, 4);
        }

        public static string GetString616()
        {
            return Cache[616] ?? DecodeAndCache(616, 4955, 4);
        }

        public static string GetString617()
        {
            return Cache[617] ?? DecodeAndCache(617, 4959, 5);
        }

        public static string GetString618()
        {
            return Cache[618] ?? DecodeAndCache(618, 4964, 4);
        }

        public static string GetString619()
        {
            return Cache[619] ?? DecodeAndCache(619, 4968, 6);
        }

        public static string GetString620()
        {
            return Cache[620] ?? DecodeAndCache(620, 4974, 2);
        }

        public static string GetString621()
        {
            return Cache[621] ?? DecodeAndCache(621, 4976, 5);
        }

        public static string GetString622()
        {
            // Width 7 from 4981 ends at 4988.
            return Cache[622] ?? DecodeAndCache(622, 4981, 7);
        }

        public static string GetString623()
        {
            return Cache[623] ?? DecodeAndCache(623, 4988, 3);
        }

        public static string GetString624()
        {
            return Cache[624] ?? DecodeAndCache(624, 4991, 5);
        }

        public static string GetString625()
        {
            return Cache[625] ?? DecodeAndCache(625, 4996, 2);
        }

        public static string GetString626()
        {
            return Cache[626] ?? DecodeAndCache(626, 4998, 4);
        }

        public static string GetString627()
        {
            return Cache[627] ?? DecodeAndCache(627, 5002, 2);
        }

        public static string GetString628()
        {
            return Cache[628] ?? DecodeAndCache(628, 5004, 5);
        }

        public static string GetString629()
        {
            return Cache[629] ?? DecodeAndCache(629, 5009, 7);
        }

        public static string GetString630()
        {
            return Cache[630] ?? DecodeAndCache(630, 5016, 2);
        }

        public static string GetString631()
        {
            return Cache[631] ?? DecodeAndCache(631, 5018, 4);
        }

        public static string GetString632()
        {
            return Cache[632] ?? DecodeAndCache(632, 5022, 3);
        }

        /// <summary>
        /// Entry 633 has width 21, from 5025 to 5046.
        /// </summary>
        public static string GetString633()
        {
            return Cache[633] ?? DecodeAndCache(633, 5025, 21);
        }

        public static string GetString634()
        {
            return Cache[634] ?? DecodeAndCache(634, 5046, 3);
        }

        public static string GetString635()
        {
            // Width 8 from 5049 ends at 5057.
            return Cache[635] ?? DecodeAndCache(635, 5049, 8);
        }

        public static string GetString636()
        {
            return Cache[636] ?? DecodeAndCache(636, 5057, 3);
        }

        public static string GetString637()
        {
            return Cache[637] ?? DecodeAndCache(637, 5060, 7);
        }

        public static string GetString638()
        {
            return Cache[638] ?? DecodeAndCache(638, 5067, 2);
        }

        public static string GetString639()
        {
            return Cache[639] ?? DecodeAndCache(639, 5069, 6);
        }

        public static string GetString640()
        {
            return Cache[640] ?? DecodeAndCache(640, 5075, 2);
        }

        public static string GetString641()
        {
            return Cache[641] ?? DecodeAndCache(641, 5077, 7);
        }

        public static string GetString642()
        {
            return Cache[642] ?? DecodeAndCache(642, 5084, 6);
        }

        public static string GetString643()
        {
            return Cache[643] ?? DecodeAndCache(643, 5090, 2);
        }

        /// <summary>
        /// Entries 644 and 648 each take 8 units, 5092 to 5100 and 5110 to 5118.
        /// </summary>
        public static string GetString644()
        {
            return Cache[644] ?? DecodeAndCache(644, 5092, 8);
        }

        public static string GetString645()
        {
            return Cache[645] ?? DecodeAndCache(645, 5100, 3);
        }

        public static string GetString646()
        {
            return Cache[646] ?? DecodeAndCache(646, 5103, 5);
        }

        public static string GetString647()
        {
            return Cache[647] ?? DecodeAndCache(647, 5108, 2);
        }

        public static string GetString648()
        {
            return Cache[648] ?? DecodeAndCache(648, 5110, 8);
        }

        public static string GetString649()
        {
            return Cache[649] ?? DecodeAndCache(649, 5118, 2);
        }

        /// <summary>
        /// Width 10 from 5120 ends at 5130.
        /// </summary>
        public static string GetString650()
        {
            return Cache[650] ?? DecodeAndCache(650, 5120, 10);
        }

        public static string GetString651()
        {
            return Cache[651] ?? DecodeAndCache(651, 5130, 2);
        }

        public static string GetString652()
        {
            return Cache[652] ?? DecodeAndCache(652, 5132, 4);
        }

        public static string GetString653()
        {
            return Cache[653] ?? DecodeAndCache(653, 5136, 4);
        }

        public static string GetString654()
        {
            return Cache[654] ?? DecodeAndCache(654, 5140, 2);
        }

        public static string GetString655()
        {
            // Width 10 from 5142 ends at 5152.
            return Cache[655] ?? DecodeAndCache(655, 5142, 10);
        }

        /// <summary>
        /// From entry 656 through 686 every even-numbered entry has width 3, while the odd entries
        /// between them vary in width.
        /// </summary>
        public static string GetString656()
        {
            return Cache[656] ?? DecodeAndCache(656, 5152, 3);
        }

        public static string GetString657()
        {
            // Width 12 from 5155 ends at 5167.
            return Cache[657] ?? DecodeAndCache(657, 5155, 12);
        }

        public static string GetString658()
        {
            return Cache[658] ?? DecodeAndCache(658, 5167, 3);
        }

        public static string GetString659()
        {
            // Width 11 from 5170 ends at 5181.
            return Cache[659] ?? DecodeAndCache(659, 5170, 11);
        }

        public static string GetString660()
        {
            return Cache[660] ?? DecodeAndCache(660, 5181, 3);
        }

        public static string GetString661()
        {
            // Width 12 from 5184 ends at 5196.
            return Cache[661] ?? DecodeAndCache(661, 5184, 12);
        }

        public static string GetString662()
        {
            return Cache[662] ?? DecodeAndCache(662, 5196, 3);
        }

        /// <summary>
        /// Entry 663 spans 25 units, from 5199 to 5224.
        /// </summary>
        public static string GetString663()
        {
            return Cache[663] ?? DecodeAndCache(663, 5199, 25);
        }

        public static string GetString664()
        {
            return Cache[664] ?? DecodeAndCache(664, 5224, 3);
        }

        /// <summary>
        /// Width 22 from 5227 ends at 5249.
        /// </summary>
        public static string GetString665()
        {
            return Cache[665] ?? DecodeAndCache(665, 5227, 22);
        }

        public static string GetString666()
        {
            return Cache[666] ?? DecodeAndCache(666, 5249, 3);
        }

        /// <summary>
        /// Width 16 from 5252 ends at 5268.
        /// </summary>
        public static string GetString667()
        {
            return Cache[667] ?? DecodeAndCache(667, 5252, 16);
        }

        public static string GetString668()
        {
            return Cache[668] ?? DecodeAndCache(668, 5268, 3);
        }

        public static string GetString669()
        {
            return Cache[669] ?? DecodeAndCache(669, 5271, 6);
        }

        public static string GetString670()
        {
            return Cache[670] ?? DecodeAndCache(670, 5277, 3);
        }

        public static string GetString671()
        {
            return Cache[671] ?? DecodeAndCache(671, 5280, 7);
        }

        public static string GetString672()
        {
            return Cache[672] ?? DecodeAndCache(672, 5287, 3);
        }

        public static string GetString673()
        {
            // Width 10 from 5290 ends at 5300.
            return Cache[673] ?? DecodeAndCache(673, 5290, 10);
        }

        public static string GetString674()
        {
            return Cache[674] ?? DecodeAndCache(674, 5300, 3);
        }

        public static string GetString675()
        {
            return Cache[675] ?? DecodeAndCache(675, 5303, 7);
        }

        public static string GetString676()
        {
            return Cache[676] ?? DecodeAndCache(676, 5310, 3);
        }

        /// <summary>
        /// Entry 677 also takes 16 units, from 5313 to 5329.
        /// </summary>
        public static string GetString677()
        {
            return Cache[677] ?? DecodeAndCache(677, 5313, 16);
        }

        public static string GetString678()
        {
            return Cache[678] ?? DecodeAndCache(678, 5329, 3);
        }

        public static string GetString679()
        {
            return Cache[679] ?? DecodeAndCache(679, 5332, 5);
        }

        public static string GetString680()
        {
            return Cache[680] ?? DecodeAndCache(680, 5337, 3);
        }

        public static string GetString681()
        {
            // Width 10 from 5340 ends at 5350.
            return Cache[681] ?? DecodeAndCache(681, 5340, 10);
        }

        public static string GetString682()
        {
            return Cache[682] ?? DecodeAndCache(682, 5350, 3);
        }

        /// <summary>
        /// Entry 683 has width 32, the widest in this file, covering 5353 to 5385.
        /// </summary>
        public static string GetString683()
        {
            return Cache[683] ?? DecodeAndCache(683, 5353, 32);
        }

        public static string GetString684()
        {
            return Cache[684] ?? DecodeAndCache(684, 5385, 3);
        }

        public static string GetString685()
        {
            return Cache[685] ?? DecodeAndCache(685, 5388, 6);
        }

        public static string GetString686()
        {
            return Cache[686] ?? DecodeAndCache(686, 5394, 3);
        }

        public static string GetString687()
        {
            return Cache[687] ?? DecodeAndCache(687, 5397, 5);
        }

        /// <summary>
        /// After the width-3 even entries stop, entries 688 and 689 both take 4 units, from 5402 to
        /// 5406 and on to 5410.
        /// </summary>
        public static string GetString688()
        {
            return Cache[688] ?? DecodeAndCache(688, 5402, 4);
        }

        public static string GetString689()
        {
            return Cache[689] ?? DecodeAndCache(689, 5406, 4);
        }

        public static string GetString690()
        {
            return Cache[690] ?? DecodeAndCache(690, 5410, 3);
        }

        public static string GetString691()
        {
            return Cache[691] ?? DecodeAndCache(691, 5413, 7);
        }

        public static string GetString692()
        {
            return Cache[692] ?? DecodeAndCache(692, 5420, 3);
        }

        /// <summary>
        /// Entry 693 has width 3 like 692, so 5420, 5423 and 5426 are consecutive starts.
        /// </summary>
        public static string GetString693()
        {
            return Cache[693] ?? DecodeAndCache(693, 5423, 3);
        }

        public static string GetString694()
        {
            // Width 9 from 5426 ends at 5435.
            return Cache[694] ?? DecodeAndCache(694, 5426, 9);
        }

        public static string GetString695()
        {
            return Cache[695] ?? DecodeAndCache(695, 5435, 3);
        }

        public static string GetString696()
        {
            return Cache[696] ?? DecodeAndCache(696, 5438, 5);
        }

        /// <summary>
        /// Entries 697, 699 and 701 each have width 2 and alternate with the width-5 entries 698
        /// and 700.
        /// </summary>
        public static string GetString697()
        {
            return Cache[697] ?? DecodeAndCache(697, 5443, 2);
        }

        public static string GetString698()
        {
            return Cache[698] ?? DecodeAndCache(698, 5445, 5);
        }

        public static string GetString699()
        {
            return Cache[699] ?? DecodeAndCache(699, 5450, 2);
        }

        public static string GetString700()
        {
            return Cache[700] ?? DecodeAndCache(700, 5452, 5);
        }

        public static string GetString701()
        {
            return Cache[701] ?? DecodeAndCache(701, 5457, 2);
        }

        public static string GetString702()
        {
            // Width 7 from 5459 ends at 5466.
            return Cache[702] ?? DecodeAndCache(702, 5459, 7);
        }

        public static string GetString703()
        {
            return Cache[703] ?? DecodeAndCache(703, 5466, 3);
        }

        public static string GetString704()
        {
            return Cache[704] ?? DecodeAndCache(704, 5469, 5);
        }

        public static string GetString705()
        {
            return Cache[705] ?? DecodeAndCache(705, 5474, 3);
        }

        public static string GetString706()
        {
            return Cache[706] ?? DecodeAndCache(706, 5477, 6);
        }

        public static string GetString707()
        {
            return Cache[707] ?? DecodeAndCache(707, 5483, 3);
        }

        /// <summary>
        /// Width 7 from 5486 ends at 5493.
        /// </summary>
        public static string GetString708()
        {
            return Cache[708] ?? DecodeAndCache(708, 5486, 7);
        }

        /// <summary>
        /// Entry 709 is the last here: 5493 + 2 = 5495 closes the range that entry 356 opened at
        /// 3207, so these 354 entries cover 2288 units in all.
        /// </summary>
        public static string GetString709()
        {
            // Cache must accept index 709 for this line to run, since this accessor reads the
            // highest slot used here.
            return Cache[709] ?? DecodeAndCache(709, 5493, 2);
        }
    }
}
