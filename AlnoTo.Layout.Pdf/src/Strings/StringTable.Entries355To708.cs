/*
 * Serves entries 355 through 708 of a packed string table through static accessors on the partial
 * StringTable class, one accessor per entry. A call reads aoy at the accessor's own index and
 * returns that value when it is not null; otherwise it passes the same index, a start position and
 * a length to aoz and returns whatever aoz gives back. Across this block the spans run from 7143
 * up to 21185, so together they cover 14042 positions. aoy has to exist before the first accessor
 * runs, because every accessor indexes it directly and checks nothing about it first.
 */
using AlnoTo.Layout.Pdf.Strings;
using AlnoTo.Pdf;

namespace  AlnoTo.Layout.Pdf.Strings
{
    internal partial class StringTable
    {
        /// <summary>
        /// Each accessor returns the cached entry from aoy at its own index and calls aoz only
        /// while that slot is still null. aoz gets the same index plus a start position and a
        /// length. Whether later calls skip decoding depends on aoz storing its result back into
        /// aoy at that index. Nothing here locks, so two threads reaching an empty slot together
        /// can both call aoz for the same index. The index runs 355, 356, 357 and so on, one per
        /// accessor in line order, so aoy must have more than 708 slots for this block. If two
        /// accessors shared an index, they would read and fill the same cache slot, and whichever
        /// ran first would decide what both return. Positions are packed end to end: every start
        /// equals the previous start plus the previous length. If an entry is inserted, removed or
        /// resized in the middle, every later start must shift by the same amount, or the entries
        /// after it will read the wrong span.
        /// </summary>
        public static string Dv(){ return aoy[355] ?? aoz(355, 7143, 17);}
        /// <summary>
        /// Worked example of the packing rule: Dv starts at 7143 and is 17 long, so DW starts at
        /// 7143 + 17 = 7160. DW is 11 long, so Dw starts at 7171.
        /// </summary>
        public static string DW(){ return aoy[356] ?? aoz(356, 7160, 11);}
        /// <summary>
        /// Dw, DX and Dx are each 4 long, so their starts step by four, 7171, 7175 and 7179, and DY
        /// begins at 7183.
        /// </summary>
        public static string Dw(){ return aoy[357] ?? aoz(357, 7171, 4);}
        public static string DX(){ return aoy[358] ?? aoz(358, 7175, 4);}
        public static string Dx(){ return aoy[359] ?? aoz(359, 7179, 4);}
        /// <summary>
        /// DY is 9 long and covers 7183 through 7191, which is why Dy picks up at 7192.
        /// </summary>
        public static string DY(){ return aoy[360] ?? aoz(360, 7183, 9);}
        public static string Dy(){ return aoy[361] ?? aoz(361, 7192, 4);}
        /// <summary>
        /// DZ and Dz are short entries of 2 and 3. 7196 + 2 gives 7198 for Dz, and 7198 + 3 gives
        /// 7201, where dA begins.
        /// </summary>
        public static string DZ(){ return aoy[362] ?? aoz(362, 7196, 2);}
        public static string Dz(){ return aoy[363] ?? aoz(363, 7198, 3);}
        /// <summary>
        /// Lengths vary widely, from 0 up to several hundred, so nothing here may assume a fixed
        /// width. dA covers 7201 to 7220 (20 long), and da starts right after it at 7221.
        /// </summary>
        public static string dA(){ return aoy[364] ?? aoz(364, 7201, 20);}
        /// <summary>
        /// Upper-case and lower-case names with the same letters, such as dA and da, are two
        /// separate methods because C# identifiers are case-sensitive. They read two separate
        /// slots, here 364 and 365.
        /// </summary>
        public static string da(){ return aoy[365] ?? aoz(365, 7221, 13);}
        public static string dB(){ return aoy[366] ?? aoz(366, 7234, 6);}
        public static string db(){ return aoy[367] ?? aoz(367, 7240, 7);}
        public static string dC(){ return aoy[368] ?? aoz(368, 7247, 8);}
        public static string dc(){ return aoy[369] ?? aoz(369, 7255, 7);}
        public static string dD(){ return aoy[370] ?? aoz(370, 7262, 8);}
        public static string dd(){ return aoy[371] ?? aoz(371, 7270, 12);}
        /// <summary>
        /// The index and the start grow independently. The index rises by one per accessor, while
        /// the start rises by the previous length. dE at index 372 sits at 7282, and de at index
        /// 373 sits at 7282 + 15 = 7297.
        /// </summary>
        public static string dE(){ return aoy[372] ?? aoz(372, 7282, 15);}
        public static string de(){ return aoy[373] ?? aoz(373, 7297, 19);}
        public static string dF(){ return aoy[374] ?? aoz(374, 7316, 16);}
        /// <summary>
        /// df, dG and dg shrink from 7 to 5 to 4 and start at 7332, 7339 and 7344, so dH starts at
        /// 7348.
        /// </summary>
        public static string df(){ return aoy[375] ?? aoz(375, 7332, 7);}
        public static string dG(){ return aoy[376] ?? aoz(376, 7339, 5);}
        public static string dg(){ return aoy[377] ?? aoz(377, 7344, 4);}
        public static string dH(){ return aoy[378] ?? aoz(378, 7348, 9);}
        public static string dh(){ return aoy[379] ?? aoz(379, 7357, 2);}
        public static string dI(){ return aoy[380] ?? aoz(380, 7359, 25);}
        public static string di(){ return aoy[381] ?? aoz(381, 7384, 7);}
        /// <summary>
        /// dJ is 41 long and runs from 7391 to just before 7432, the widest span so far in this
        /// block. Changing its length would move dj and every later start.
        /// </summary>
        public static string dJ(){ return aoy[382] ?? aoz(382, 7391, 41);}
        public static string dj(){ return aoy[383] ?? aoz(383, 7432, 14);}
        /// <summary>
        /// dK is a single position wide, only 7446, so dk follows directly at 7447.
        /// </summary>
        public static string dK(){ return aoy[384] ?? aoz(384, 7446, 1);}
        public static string dk(){ return aoy[385] ?? aoz(385, 7447, 10);}
        public static string dL(){ return aoy[386] ?? aoz(386, 7457, 7);}
        public static string dl(){ return aoy[387] ?? aoz(387, 7464, 10);}
        public static string dM(){ return aoy[388] ?? aoz(388, 7474, 6);}
        /// <summary>
        /// dm and dN are 2 long each, at 7480 and 7482. That puts the 29-long dn at 7484 and dO at
        /// 7484 + 29 = 7513.
        /// </summary>
        public static string dm(){ return aoy[389] ?? aoz(389, 7480, 2);}
        public static string dN(){ return aoy[390] ?? aoz(390, 7482, 2);}
        public static string dn(){ return aoy[391] ?? aoz(391, 7484, 29);}
        public static string dO(){ return aoy[392] ?? aoz(392, 7513, 10);}
        public static string @do(){ return aoy[393] ?? aoz(393, 7523, 2);}
        public static string dP(){ return aoy[394] ?? aoz(394, 7525, 3);}
        public static string dp(){ return aoy[395] ?? aoz(395, 7528, 10);}
        /// <summary>
        /// Like dK, dQ is 1 long, so dq's start of 7539 is one past dQ's 7538.
        /// </summary>
        public static string dQ(){ return aoy[396] ?? aoz(396, 7538, 1);}
        public static string dq(){ return aoy[397] ?? aoz(397, 7539, 5);}
        public static string dR(){ return aoy[398] ?? aoz(398, 7544, 5);}
        public static string dr(){ return aoy[399] ?? aoz(399, 7549, 7);}
        public static string dS(){ return aoy[400] ?? aoz(400, 7556, 7);}
        public static string ds(){ return aoy[401] ?? aoz(401, 7563, 7);}
        public static string dT(){ return aoy[402] ?? aoz(402, 7570, 6);}
        /// <summary>
        /// dt covers 7576 through 7593, 18 positions, which ends exactly where the 59-long dU
        /// starts.
        /// </summary>
        public static string dt(){ return aoy[403] ?? aoz(403, 7576, 18);}
        /// <summary>
        /// dU spans 59 positions from 7594. That puts du at 7594 + 59 = 7653.
        /// </summary>
        public static string dU(){ return aoy[404] ?? aoz(404, 7594, 59);}
        /// <summary>
        /// du is 49 long and moves the next start to 7653 + 49 = 7702, where dV's 2-long span
        /// begins.
        /// </summary>
        public static string du(){ return aoy[405] ?? aoz(405, 7653, 49);}
        public static string dV(){ return aoy[406] ?? aoz(406, 7702, 2);}
        public static string dv(){ return aoy[407] ?? aoz(407, 7704, 3);}
        public static string dW(){ return aoy[408] ?? aoz(408, 7707, 4);}
        public static string dw(){ return aoy[409] ?? aoz(409, 7711, 11);}
        public static string dX(){ return aoy[410] ?? aoz(410, 7722, 11);}
        public static string dx(){ return aoy[411] ?? aoz(411, 7733, 12);}
        /// <summary>
        /// dY is 9 long from 7745, so dy starts at 7754 and runs 12 positions to 7766, where dZ
        /// begins.
        /// </summary>
        public static string dY(){ return aoy[412] ?? aoz(412, 7745, 9);}
        public static string dy(){ return aoy[413] ?? aoz(413, 7754, 12);}
        public static string dZ(){ return aoy[414] ?? aoz(414, 7766, 15);}
        public static string dz(){ return aoy[415] ?? aoz(415, 7781, 21);}
        /// <summary>
        /// The names move on from dz to EA here, while the index continues at 416 and the position
        /// continues with dz's 7781 + 21 = 7802.
        /// </summary>
        public static string EA(){ return aoy[416] ?? aoz(416, 7802, 12);}
        public static string Ea(){ return aoy[417] ?? aoz(417, 7814, 6);}
        public static string EB(){ return aoy[418] ?? aoz(418, 7820, 9);}
        public static string Eb(){ return aoy[419] ?? aoz(419, 7829, 3);}
        public static string EC(){ return aoy[420] ?? aoz(420, 7832, 2);}
        public static string Ec(){ return aoy[421] ?? aoz(421, 7834, 24);}
        /// <summary>
        /// This entry has length 0. It takes up no room in the packed data, so the next entry
        /// starts at the same position, 7858. Because this one is 0 long, Ec (7834 + 24 = 7858) and
        /// Ed both line up on 7858.
        /// </summary>
        public static string ED(){ return aoy[422] ?? aoz(422, 7858, 0);}
        /// <summary>
        /// Ed shares its start with ED because ED is 0 long. Ed then runs 6 positions, to just
        /// before 7864, where EE begins.
        /// </summary>
        public static string Ed(){ return aoy[423] ?? aoz(423, 7858, 6);}
        /// <summary>
        /// From EE the lengths drop mostly to 2 and 3. EE, Ee, EF and Ef are each 2 long and start
        /// at 7864, 7866, 7868 and 7870, so EG follows at 7872.
        /// </summary>
        public static string EE(){ return aoy[424] ?? aoz(424, 7864, 2);}
        public static string Ee(){ return aoy[425] ?? aoz(425, 7866, 2);}
        public static string EF(){ return aoy[426] ?? aoz(426, 7868, 2);}
        public static string Ef(){ return aoy[427] ?? aoz(427, 7870, 2);}
        public static string EG(){ return aoy[428] ?? aoz(428, 7872, 6);}
        /// <summary>
        /// Eg is 1 long at 7878, so EH starts at 7879.
        /// </summary>
        public static string Eg(){ return aoy[429] ?? aoz(429, 7878, 1);}
        public static string EH(){ return aoy[430] ?? aoz(430, 7879, 3);}
        public static string Eh(){ return aoy[431] ?? aoz(431, 7882, 3);}
        /// <summary>
        /// EI is 3 long at 7885, Ei and EJ are 2 long at 7888 and 7890, and Ej starts at 7892.
        /// </summary>
        public static string EI(){ return aoy[432] ?? aoz(432, 7885, 3);}
        public static string Ei(){ return aoy[433] ?? aoz(433, 7888, 2);}
        public static string EJ(){ return aoy[434] ?? aoz(434, 7890, 2);}
        public static string Ej(){ return aoy[435] ?? aoz(435, 7892, 5);}
        public static string EK(){ return aoy[436] ?? aoz(436, 7897, 10);}
        public static string Ek(){ return aoy[437] ?? aoz(437, 7907, 5);}
        public static string EL(){ return aoy[438] ?? aoz(438, 7912, 9);}
        public static string El(){ return aoy[439] ?? aoz(439, 7921, 2);}
        /// <summary>
        /// EM, Em and EN are 2 long each, at 7923, 7925 and 7927, so En begins at 7929.
        /// </summary>
        public static string EM(){ return aoy[440] ?? aoz(440, 7923, 2);}
        public static string Em(){ return aoy[441] ?? aoz(441, 7925, 2);}
        public static string EN(){ return aoy[442] ?? aoz(442, 7927, 2);}
        public static string En(){ return aoy[443] ?? aoz(443, 7929, 3);}
        public static string EO(){ return aoy[444] ?? aoz(444, 7932, 2);}
        public static string Eo(){ return aoy[445] ?? aoz(445, 7934, 10);}
        public static string EP(){ return aoy[446] ?? aoz(446, 7944, 2);}
        public static string Ep(){ return aoy[447] ?? aoz(447, 7946, 2);}
        public static string EQ(){ return aoy[448] ?? aoz(448, 7948, 2);}
        /// <summary>
        /// Eq occupies only position 7950, so ER starts at 7951.
        /// </summary>
        public static string Eq(){ return aoy[449] ?? aoz(449, 7950, 1);}
        public static string ER(){ return aoy[450] ?? aoz(450, 7951, 4);}
        public static string Er(){ return aoy[451] ?? aoz(451, 7955, 3);}
        public static string ES(){ return aoy[452] ?? aoz(452, 7958, 3);}
        public static string Es(){ return aoy[453] ?? aoz(453, 7961, 2);}
        public static string ET(){ return aoy[454] ?? aoz(454, 7963, 2);}
        public static string Et(){ return aoy[455] ?? aoz(455, 7965, 7);}
        public static string EU(){ return aoy[456] ?? aoz(456, 7972, 10);}
        public static string Eu(){ return aoy[457] ?? aoz(457, 7982, 7);}
        public static string EV(){ return aoy[458] ?? aoz(458, 7989, 7);}
        public static string Ev(){ return aoy[459] ?? aoz(459, 7996, 11);}
        public static string EW(){ return aoy[460] ?? aoz(460, 8007, 9);}
        /// <summary>
        /// Ew and EX are 2 long at 8016 and 8018, and Ex is 3 long at 8020, which places EY at
        /// 8023.
        /// </summary>
        public static string Ew(){ return aoy[461] ?? aoz(461, 8016, 2);}
        public static string EX(){ return aoy[462] ?? aoz(462, 8018, 2);}
        public static string Ex(){ return aoy[463] ?? aoz(463, 8020, 3);}
        public static string EY(){ return aoy[464] ?? aoz(464, 8023, 2);}
        public static string Ey(){ return aoy[465] ?? aoz(465, 8025, 5);}
        public static string EZ(){ return aoy[466] ?? aoz(466, 8030, 4);}
        public static string Ez(){ return aoy[467] ?? aoz(467, 8034, 14);}
        public static string eA(){ return aoy[468] ?? aoz(468, 8048, 10);}
        /// <summary>
        /// ea is 51 long and runs from 8058 to just before 8109, far wider than the single-digit
        /// entries around it. eB's start of 8109 depends on it.
        /// </summary>
        public static string ea(){ return aoy[469] ?? aoz(469, 8058, 51);}
        public static string eB(){ return aoy[470] ?? aoz(470, 8109, 4);}
        public static string eb(){ return aoy[471] ?? aoz(471, 8113, 4);}
        public static string eC(){ return aoy[472] ?? aoz(472, 8117, 4);}
        public static string ec(){ return aoy[473] ?? aoz(473, 8121, 23);}
        public static string eD(){ return aoy[474] ?? aoz(474, 8144, 9);}
        public static string ed(){ return aoy[475] ?? aoz(475, 8153, 7);}
        public static string eE(){ return aoy[476] ?? aoz(476, 8160, 5);}
        /// <summary>
        /// ee and eF are 59 and 65 long, back to back. 8165 + 59 gives 8224 for eF, and 8224 + 65
        /// gives 8289, the start of the 144-long ef.
        /// </summary>
        public static string ee(){ return aoy[477] ?? aoz(477, 8165, 59);}
        public static string eF(){ return aoy[478] ?? aoz(478, 8224, 65);}
        /// <summary>
        /// ef is 144 long, from 8289. The next start, 8433, is 8289 + 144.
        /// </summary>
        public static string ef(){ return aoy[479] ?? aoz(479, 8289, 144);}
        public static string eG(){ return aoy[480] ?? aoz(480, 8433, 8);}
        public static string eg(){ return aoy[481] ?? aoz(481, 8441, 7);}
        /// <summary>
        /// eH is 12 long at 8448, so eh begins at 8460.
        /// </summary>
        public static string eH(){ return aoy[482] ?? aoz(482, 8448, 12);}
        public static string eh(){ return aoy[483] ?? aoz(483, 8460, 8);}
        public static string eI(){ return aoy[484] ?? aoz(484, 8468, 10);}
        public static string ei(){ return aoy[485] ?? aoz(485, 8478, 10);}
        public static string eJ(){ return aoy[486] ?? aoz(486, 8488, 10);}
        public static string ej(){ return aoy[487] ?? aoz(487, 8498, 13);}
        public static string eK(){ return aoy[488] ?? aoz(488, 8511, 17);}
        public static string ek(){ return aoy[489] ?? aoz(489, 8528, 18);}
        public static string eL(){ return aoy[490] ?? aoz(490, 8546, 7);}
        public static string el(){ return aoy[491] ?? aoz(491, 8553, 15);}
        public static string eM(){ return aoy[492] ?? aoz(492, 8568, 38);}
        public static string em(){ return aoy[493] ?? aoz(493, 8606, 39);}
        /// <summary>
        /// eM and em, 38 and 39 long, together take 8568 through 8644, so eN starts at 8645.
        /// </summary>
        public static string eN(){ return aoy[494] ?? aoz(494, 8645, 6);}
        public static string en(){ return aoy[495] ?? aoz(495, 8651, 15);}
        public static string eO(){ return aoy[496] ?? aoz(496, 8666, 10);}
        public static string eo(){ return aoy[497] ?? aoz(497, 8676, 21);}
        public static string eP(){ return aoy[498] ?? aoz(498, 8697, 14);}
        public static string ep(){ return aoy[499] ?? aoz(499, 8711, 6);}
        public static string eQ(){ return aoy[500] ?? aoz(500, 8717, 4);}
        public static string eq(){ return aoy[501] ?? aoz(501, 8721, 8);}
        public static string eR(){ return aoy[502] ?? aoz(502, 8729, 6);}
        /// <summary>
        /// er is 1 long at 8735, so eS starts at 8736.
        /// </summary>
        public static string er(){ return aoy[503] ?? aoz(503, 8735, 1);}
        public static string eS(){ return aoy[504] ?? aoz(504, 8736, 8);}
        public static string es(){ return aoy[505] ?? aoz(505, 8744, 20);}
        /// <summary>
        /// eT is 72 long, which gives et its start of 8764 + 72 = 8836.
        /// </summary>
        public static string eT(){ return aoy[506] ?? aoz(506, 8764, 72);}
        public static string et(){ return aoy[507] ?? aoz(507, 8836, 33);}
        public static string eU(){ return aoy[508] ?? aoz(508, 8869, 9);}
        public static string eu(){ return aoy[509] ?? aoz(509, 8878, 8);}
        public static string eV(){ return aoy[510] ?? aoz(510, 8886, 7);}
        public static string ev(){ return aoy[511] ?? aoz(511, 8893, 17);}
        public static string eW(){ return aoy[512] ?? aoz(512, 8910, 12);}
        public static string ew(){ return aoy[513] ?? aoz(513, 8922, 13);}
        public static string eX(){ return aoy[514] ?? aoz(514, 8935, 12);}
        public static string ex(){ return aoy[515] ?? aoz(515, 8947, 21);}
        public static string eY(){ return aoy[516] ?? aoz(516, 8968, 13);}
        public static string ey(){ return aoy[517] ?? aoz(517, 8981, 7);}
        public static string eZ(){ return aoy[518] ?? aoz(518, 8988, 12);}
        /// <summary>
        /// eZ's 8988 + 12 lands ez on 9000. ez then runs 17 positions, so FA starts at 9017.
        /// </summary>
        public static string ez(){ return aoy[519] ?? aoz(519, 9000, 17);}
        public static string FA(){ return aoy[520] ?? aoz(520, 9017, 8);}
        public static string Fa(){ return aoy[521] ?? aoz(521, 9025, 7);}
        public static string FB(){ return aoy[522] ?? aoz(522, 9032, 7);}
        public static string Fb(){ return aoy[523] ?? aoz(523, 9039, 8);}
        public static string FC(){ return aoy[524] ?? aoz(524, 9047, 8);}
        public static string Fc(){ return aoy[525] ?? aoz(525, 9055, 9);}
        public static string FD(){ return aoy[526] ?? aoz(526, 9064, 13);}
        public static string Fd(){ return aoy[527] ?? aoz(527, 9077, 12);}
        /// <summary>
        /// FE is 7 long at 9089, which puts the 25-long Fe at 9096 and FF at 9096 + 25 = 9121.
        /// </summary>
        public static string FE(){ return aoy[528] ?? aoz(528, 9089, 7);}
        public static string Fe(){ return aoy[529] ?? aoz(529, 9096, 25);}
        public static string FF(){ return aoy[530] ?? aoz(530, 9121, 20);}
        public static string Ff(){ return aoy[531] ?? aoz(531, 9141, 3);}
        public static string FG(){ return aoy[532] ?? aoz(532, 9144, 18);}
        public static string Fg(){ return aoy[533] ?? aoz(533, 9162, 21);}
        public static string FH(){ return aoy[534] ?? aoz(534, 9183, 29);}
        public static string Fh(){ return aoy[535] ?? aoz(535, 9212, 11);}
        public static string FI(){ return aoy[536] ?? aoz(536, 9223, 2);}
        public static string Fi(){ return aoy[537] ?? aoz(537, 9225, 10);}
        /// <summary>
        /// FJ is 14 long, and 9235 + 14 = 9249 is the start of Fj, the first of the long entries.
        /// </summary>
        public static string FJ(){ return aoy[538] ?? aoz(538, 9235, 14);}
        /// <summary>
        /// From here the lengths alternate between short and long entries: Fj is 193, FK is 21, Fk
        /// is 183. The rule is still start plus length: 9249 + 193 = 9442 for FK.
        /// </summary>
        public static string Fj(){ return aoy[539] ?? aoz(539, 9249, 193);}
        public static string FK(){ return aoy[540] ?? aoz(540, 9442, 21);}
        public static string Fk(){ return aoy[541] ?? aoz(541, 9463, 183);}
        /// <summary>
        /// FL is 34 long at 9646, so Fl starts at 9646 + 34 = 9680.
        /// </summary>
        public static string FL(){ return aoy[542] ?? aoz(542, 9646, 34);}
        /// <summary>
        /// Fl, at 418, is among the longest entries. It starts at 9680 and ends just before 10098,
        /// where FM begins. A mistyped length here would shift every later entry if the positions
        /// were regenerated from the lengths.
        /// </summary>
        public static string Fl(){ return aoy[543] ?? aoz(543, 9680, 418);}
        /// <summary>
        /// FM starts at Fl's 9680 + 418 = 10098 and runs 30 positions to 10128, where the 285-long
        /// Fm begins.
        /// </summary>
        public static string FM(){ return aoy[544] ?? aoz(544, 10098, 30);}
        public static string Fm(){ return aoy[545] ?? aoz(545, 10128, 285);}
        public static string FN(){ return aoy[546] ?? aoz(546, 10413, 22);}
        /// <summary>
        /// Fn is 225 long, so FO starts at 10435 + 225 = 10660.
        /// </summary>
        public static string Fn(){ return aoy[547] ?? aoz(547, 10435, 225);}
        public static string FO(){ return aoy[548] ?? aoz(548, 10660, 18);}
        public static string Fo(){ return aoy[549] ?? aoz(549, 10678, 116);}
        public static string FP(){ return aoy[550] ?? aoz(550, 10794, 17);}
        /// <summary>
        /// Fp is 396 long, the third widest here after GX and Fl, so FQ starts at 10811 + 396 =
        /// 11207.
        /// </summary>
        public static string Fp(){ return aoy[551] ?? aoz(551, 10811, 396);}
        public static string FQ(){ return aoy[552] ?? aoz(552, 11207, 30);}
        public static string Fq(){ return aoy[553] ?? aoz(553, 11237, 372);}
        public static string FR(){ return aoy[554] ?? aoz(554, 11609, 30);}
        public static string Fr(){ return aoy[555] ?? aoz(555, 11639, 300);}
        public static string FS(){ return aoy[556] ?? aoz(556, 11939, 19);}
        public static string Fs(){ return aoy[557] ?? aoz(557, 11958, 261);}
        /// <summary>
        /// The short-long alternation shifts at FT. Fs (261) and FT (245) are both long, and after
        /// them the upper-case names carry the long spans. The case of a name therefore says
        /// nothing dependable about its length.
        /// </summary>
        public static string FT(){ return aoy[558] ?? aoz(558, 12219, 245);}
        public static string Ft(){ return aoy[559] ?? aoz(559, 12464, 21);}
        public static string FU(){ return aoy[560] ?? aoz(560, 12485, 262);}
        public static string Fu(){ return aoy[561] ?? aoz(561, 12747, 23);}
        public static string FV(){ return aoy[562] ?? aoz(562, 12770, 269);}
        /// <summary>
        /// Fv is 30 long at 13039, which puts the 341-long FW at 13069 and Fw at 13069 + 341 =
        /// 13410.
        /// </summary>
        public static string Fv(){ return aoy[563] ?? aoz(563, 13039, 30);}
        public static string FW(){ return aoy[564] ?? aoz(564, 13069, 341);}
        public static string Fw(){ return aoy[565] ?? aoz(565, 13410, 34);}
        public static string FX(){ return aoy[566] ?? aoz(566, 13444, 291);}
        public static string Fx(){ return aoy[567] ?? aoz(567, 13735, 35);}
        public static string FY(){ return aoy[568] ?? aoz(568, 13770, 206);}
        public static string Fy(){ return aoy[569] ?? aoz(569, 13976, 23);}
        public static string FZ(){ return aoy[570] ?? aoz(570, 13999, 321);}
        public static string Fz(){ return aoy[571] ?? aoz(571, 14320, 31);}
        public static string fA(){ return aoy[572] ?? aoz(572, 14351, 196);}
        public static string fa(){ return aoy[573] ?? aoz(573, 14547, 21);}
        public static string fB(){ return aoy[574] ?? aoz(574, 14568, 358);}
        /// <summary>
        /// fB's 14568 + 358 gives fb its start of 14926. fb then runs 26 positions to 14952.
        /// </summary>
        public static string fb(){ return aoy[575] ?? aoz(575, 14926, 26);}
        public static string fC(){ return aoy[576] ?? aoz(576, 14952, 275);}
        public static string fc(){ return aoy[577] ?? aoz(577, 15227, 25);}
        public static string fD(){ return aoy[578] ?? aoz(578, 15252, 301);}
        public static string fd(){ return aoy[579] ?? aoz(579, 15553, 29);}
        public static string fE(){ return aoy[580] ?? aoz(580, 15582, 222);}
        public static string fe(){ return aoy[581] ?? aoz(581, 15804, 29);}
        public static string fF(){ return aoy[582] ?? aoz(582, 15833, 193);}
        /// <summary>
        /// fF at 15833 + 193 = 16026 ends the run of long entries. From ff to fz the lengths stay
        /// between 3 and 32.
        /// </summary>
        public static string ff(){ return aoy[583] ?? aoz(583, 16026, 10);}
        public static string fG(){ return aoy[584] ?? aoz(584, 16036, 3);}
        public static string fg(){ return aoy[585] ?? aoz(585, 16039, 20);}
        public static string fH(){ return aoy[586] ?? aoz(586, 16059, 10);}
        public static string fh(){ return aoy[587] ?? aoz(587, 16069, 16);}
        public static string fI(){ return aoy[588] ?? aoz(588, 16085, 17);}
        public static string fi(){ return aoy[589] ?? aoz(589, 16102, 21);}
        public static string fJ(){ return aoy[590] ?? aoz(590, 16123, 10);}
        /// <summary>
        /// fj is 22 long at 16133, so fK begins at 16155.
        /// </summary>
        public static string fj(){ return aoy[591] ?? aoz(591, 16133, 22);}
        public static string fK(){ return aoy[592] ?? aoz(592, 16155, 27);}
        public static string fk(){ return aoy[593] ?? aoz(593, 16182, 22);}
        public static string fL(){ return aoy[594] ?? aoz(594, 16204, 21);}
        public static string fl(){ return aoy[595] ?? aoz(595, 16225, 14);}
        public static string fM(){ return aoy[596] ?? aoz(596, 16239, 26);}
        public static string fm(){ return aoy[597] ?? aoz(597, 16265, 19);}
        public static string fN(){ return aoy[598] ?? aoz(598, 16284, 32);}
        public static string fn(){ return aoy[599] ?? aoz(599, 16316, 22);}
        public static string fO(){ return aoy[600] ?? aoz(600, 16338, 21);}
        public static string fo(){ return aoy[601] ?? aoz(601, 16359, 15);}
        public static string fP(){ return aoy[602] ?? aoz(602, 16374, 26);}
        public static string fp(){ return aoy[603] ?? aoz(603, 16400, 11);}
        public static string fQ(){ return aoy[604] ?? aoz(604, 16411, 15);}
        public static string fq(){ return aoy[605] ?? aoz(605, 16426, 16);}
        public static string fR(){ return aoy[606] ?? aoz(606, 16442, 21);}
        public static string fr(){ return aoy[607] ?? aoz(607, 16463, 22);}
        public static string fS(){ return aoy[608] ?? aoz(608, 16485, 14);}
        public static string fs(){ return aoy[609] ?? aoz(609, 16499, 18);}
        public static string fT(){ return aoy[610] ?? aoz(610, 16517, 16);}
        public static string ft(){ return aoy[611] ?? aoz(611, 16533, 17);}
        public static string fU(){ return aoy[612] ?? aoz(612, 16550, 10);}
        public static string fu(){ return aoy[613] ?? aoz(613, 16560, 8);}
        public static string fV(){ return aoy[614] ?? aoz(614, 16568, 16);}
        public static string fv(){ return aoy[615] ?? aoz(615, 16584, 17);}
        public static string fW(){ return aoy[616] ?? aoz(616, 16601, 20);}
        public static string fw(){ return aoy[617] ?? aoz(617, 16621, 11);}
        public static string fX(){ return aoy[618] ?? aoz(618, 16632, 11);}
        public static string fx(){ return aoy[619] ?? aoz(619, 16643, 26);}
        public static string fY(){ return aoy[620] ?? aoz(620, 16669, 12);}
        public static string fy(){ return aoy[621] ?? aoz(621, 16681, 17);}
        public static string fZ(){ return aoy[622] ?? aoz(622, 16698, 10);}
        public static string fz(){ return aoy[623] ?? aoz(623, 16708, 24);}
        public static string GA(){ return aoy[624] ?? aoz(624, 16732, 15);}
        public static string Ga(){ return aoy[625] ?? aoz(625, 16747, 13);}
        public static string GB(){ return aoy[626] ?? aoz(626, 16760, 14);}
        public static string Gb(){ return aoy[627] ?? aoz(627, 16774, 5);}
        public static string GC(){ return aoy[628] ?? aoz(628, 16779, 5);}
        public static string Gc(){ return aoy[629] ?? aoz(629, 16784, 6);}
        /// <summary>
        /// GD, at 208, breaks the short run. It spans 16790 to just before 16998, where Gd starts.
        /// </summary>
        public static string GD(){ return aoy[630] ?? aoz(630, 16790, 208);}
        public static string Gd(){ return aoy[631] ?? aoz(631, 16998, 6);}
        public static string GE(){ return aoy[632] ?? aoz(632, 17004, 9);}
        /// <summary>
        /// Ge is 203 long, so GF sits at 17013 + 203 = 17216.
        /// </summary>
        public static string Ge(){ return aoy[633] ?? aoz(633, 17013, 203);}
        public static string GF(){ return aoy[634] ?? aoz(634, 17216, 6);}
        public static string Gf(){ return aoy[635] ?? aoz(635, 17222, 3);}
        public static string GG(){ return aoy[636] ?? aoz(636, 17225, 37);}
        public static string Gg(){ return aoy[637] ?? aoz(637, 17262, 24);}
        public static string GH(){ return aoy[638] ?? aoz(638, 17286, 15);}
        public static string Gh(){ return aoy[639] ?? aoz(639, 17301, 14);}
        public static string GI(){ return aoy[640] ?? aoz(640, 17315, 13);}
        public static string Gi(){ return aoy[641] ?? aoz(641, 17328, 2);}
        /// <summary>
        /// GJ is 117 long, so Gj follows at 17330 + 117 = 17447.
        /// </summary>
        public static string GJ(){ return aoy[642] ?? aoz(642, 17330, 117);}
        public static string Gj(){ return aoy[643] ?? aoz(643, 17447, 5);}
        public static string GK(){ return aoy[644] ?? aoz(644, 17452, 11);}
        public static string Gk(){ return aoy[645] ?? aoz(645, 17463, 22);}
        public static string GL(){ return aoy[646] ?? aoz(646, 17485, 10);}
        public static string Gl(){ return aoy[647] ?? aoz(647, 17495, 5);}
        public static string GM(){ return aoy[648] ?? aoz(648, 17500, 9);}
        /// <summary>
        /// Gm is 14 long at 17509, so GN starts at 17523.
        /// </summary>
        public static string Gm(){ return aoy[649] ?? aoz(649, 17509, 14);}
        public static string GN(){ return aoy[650] ?? aoz(650, 17523, 12);}
        public static string Gn(){ return aoy[651] ?? aoz(651, 17535, 39);}
        public static string GO(){ return aoy[652] ?? aoz(652, 17574, 33);}
        public static string Go(){ return aoy[653] ?? aoz(653, 17607, 6);}
        public static string GP(){ return aoy[654] ?? aoz(654, 17613, 7);}
        public static string Gp(){ return aoy[655] ?? aoz(655, 17620, 7);}
        /// <summary>
        /// GQ is 1 long at 17627, so Gq starts at 17628.
        /// </summary>
        public static string GQ(){ return aoy[656] ?? aoz(656, 17627, 1);}
        public static string Gq(){ return aoy[657] ?? aoz(657, 17628, 2);}
        public static string GR(){ return aoy[658] ?? aoz(658, 17630, 13);}
        /// <summary>
        /// Gr covers 91 positions, giving GS its start of 17643 + 91 = 17734. A new short-long
        /// alternation then begins with GS and Gs.
        /// </summary>
        public static string Gr(){ return aoy[659] ?? aoz(659, 17643, 91);}
        public static string GS(){ return aoy[660] ?? aoz(660, 17734, 14);}
        public static string Gs(){ return aoy[661] ?? aoz(661, 17748, 160);}
        public static string GT(){ return aoy[662] ?? aoz(662, 17908, 21);}
        public static string Gt(){ return aoy[663] ?? aoz(663, 17929, 165);}
        public static string GU(){ return aoy[664] ?? aoz(664, 18094, 22);}
        public static string Gu(){ return aoy[665] ?? aoz(665, 18116, 205);}
        /// <summary>
        /// GV and Gv, at 5 and 17, are two short entries in a row between the long Gu and GW. They
        /// start at 18321 and 18326, and GW starts at 18343.
        /// </summary>
        public static string GV(){ return aoy[666] ?? aoz(666, 18321, 5);}
        public static string Gv(){ return aoy[667] ?? aoz(667, 18326, 17);}
        public static string GW(){ return aoy[668] ?? aoz(668, 18343, 157);}
        /// <summary>
        /// Gw is 28 long at 18500, so GX starts at 18528.
        /// </summary>
        public static string Gw(){ return aoy[669] ?? aoz(669, 18500, 28);}
        /// <summary>
        /// GX is the longest entry in this block at 421. It runs from 18528 to just before 18949,
        /// where Gx starts.
        /// </summary>
        public static string GX(){ return aoy[670] ?? aoz(670, 18528, 421);}
        public static string Gx(){ return aoy[671] ?? aoz(671, 18949, 16);}
        public static string GY(){ return aoy[672] ?? aoz(672, 18965, 164);}
        /// <summary>
        /// Gy is 30 long at 19129, so GZ begins at 19159.
        /// </summary>
        public static string Gy(){ return aoy[673] ?? aoz(673, 19129, 30);}
        public static string GZ(){ return aoy[674] ?? aoz(674, 19159, 231);}
        public static string Gz(){ return aoy[675] ?? aoz(675, 19390, 22);}
        /// <summary>
        /// gA, ga and gB are three long entries in a row, 246, 207 and 112 long, which give ga, gB
        /// and gb the starts 19658, 19865 and 19977.
        /// </summary>
        public static string gA(){ return aoy[676] ?? aoz(676, 19412, 246);}
        public static string ga(){ return aoy[677] ?? aoz(677, 19658, 207);}
        public static string gB(){ return aoy[678] ?? aoz(678, 19865, 112);}
        /// <summary>
        /// gb is 12 long, so gC starts at 19977 + 12 = 19989.
        /// </summary>
        public static string gb(){ return aoy[679] ?? aoz(679, 19977, 12);}
        public static string gC(){ return aoy[680] ?? aoz(680, 19989, 11);}
        /// <summary>
        /// gc starts on the round value 20000 only because the entries before it happen to add up
        /// there (19989 + 11). The value has no other meaning for the layout, and gc runs 236
        /// positions to 20236.
        /// </summary>
        public static string gc(){ return aoy[681] ?? aoz(681, 20000, 236);}
        /// <summary>
        /// gD is 14 long at 20236, which puts gd at 20250.
        /// </summary>
        public static string gD(){ return aoy[682] ?? aoz(682, 20236, 14);}
        public static string gd(){ return aoy[683] ?? aoz(683, 20250, 13);}
        public static string gE(){ return aoy[684] ?? aoz(684, 20263, 16);}
        public static string ge(){ return aoy[685] ?? aoz(685, 20279, 23);}
        public static string gF(){ return aoy[686] ?? aoz(686, 20302, 2);}
        public static string gf(){ return aoy[687] ?? aoz(687, 20304, 25);}
        /// <summary>
        /// gG is 310 long, the widest among the g names, so gg starts at 20329 + 310 = 20639.
        /// </summary>
        public static string gG(){ return aoy[688] ?? aoz(688, 20329, 310);}
        public static string gg(){ return aoy[689] ?? aoz(689, 20639, 13);}
        public static string gH(){ return aoy[690] ?? aoz(690, 20652, 11);}
        public static string gh(){ return aoy[691] ?? aoz(691, 20663, 21);}
        public static string gI(){ return aoy[692] ?? aoz(692, 20684, 104);}
        public static string gi(){ return aoy[693] ?? aoz(693, 20788, 8);}
        /// <summary>
        /// gJ is 199 long, so gj starts at 20796 + 199 = 20995.
        /// </summary>
        public static string gJ(){ return aoy[694] ?? aoz(694, 20796, 199);}
        public static string gj(){ return aoy[695] ?? aoz(695, 20995, 22);}
        /// <summary>
        /// From gK to the end of the block the lengths settle between 4 and 22.
        /// </summary>
        public static string gK(){ return aoy[696] ?? aoz(696, 21017, 10);}
        public static string gk(){ return aoy[697] ?? aoz(697, 21027, 13);}
        public static string gL(){ return aoy[698] ?? aoz(698, 21040, 4);}
        public static string gl(){ return aoy[699] ?? aoz(699, 21044, 13);}
        public static string gM(){ return aoy[700] ?? aoz(700, 21057, 12);}
        public static string gm(){ return aoy[701] ?? aoz(701, 21069, 13);}
        public static string gN(){ return aoy[702] ?? aoz(702, 21082, 13);}
        public static string gn(){ return aoy[703] ?? aoz(703, 21095, 15);}
        public static string gO(){ return aoy[704] ?? aoz(704, 21110, 14);}
        /// <summary>
        /// go needs no @ prefix, because go is not a C# keyword. Only do among these names needed
        /// one.
        /// </summary>
        public static string go(){ return aoy[705] ?? aoz(705, 21124, 12);}
        public static string gP(){ return aoy[706] ?? aoz(706, 21136, 11);}
        /// <summary>
        /// gp at 21147 + 22 = 21169 passes the last start of this block on to gQ.
        /// </summary>
        public static string gp(){ return aoy[707] ?? aoz(707, 21147, 22);}
        /// <summary>
        /// gQ is the last entry in this block. It starts at 21169 and is 16 long, so the stored
        /// data must reach at least position 21185 for every accessor here to read a full span.
        /// </summary>
        public static string gQ(){ return aoy[708] ?? aoz(708, 21169, 16);}
    }
}
