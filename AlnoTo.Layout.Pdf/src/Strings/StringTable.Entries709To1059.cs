/*
 * Maps 351 parameterless static methods, for indices 709 through 1059, each to one slot of aoy and
 * to one fixed start and length, and returns a string for that slot. Each method reads its slot
 * first. It calls aoz with the index, start and length only when that read gives null, so the
 * result comes either from aoy or directly from aoz. The ranges sit end to end from 21185 to
 * 29003, 7818 positions in all, so each entry's start depends on every entry before it. No
 * accessor calls another, so they can be used in any order.
 */
namespace AlnoTo.Layout.Pdf.Strings
{
    #nullable disable

    #pragma warning disable 1591

    using global::System;

    internal partial class StringTable
    {
        /// <summary>
        /// Each accessor returns slot N of aoy when it is non-null and otherwise calls aoz with the
        /// same N, a start offset and a length. The ?? operator tests only for null, so any
        /// non-null value already in the slot is returned as is, and aoz is reached only while the
        /// slot still holds null. The subscript and the first argument to aoz must stay equal,
        /// because a mismatch would read one slot while passing a different index to aoz. No
        /// accessor here takes a lock, so two threads that both find a null slot can both call aoz
        /// for the same index.
        /// </summary>
        public static string gq() { return aoy[709] ?? aoz(709, 21185, 16); }
        /// <summary>
        /// Start offsets run back to back: each one is the previous start plus the previous length.
        /// Here 21185 + 16 = 21201. Changing any length means shifting every later start by the
        /// same amount, or the ranges will overlap or leave gaps.
        /// </summary>
        public static string gR() { return aoy[710] ?? aoz(710, 21201, 11); }
        /// <summary>
        /// gr shows how to check any entry: its start, 21212, is gR's start 21201 plus gR's length
        /// 11. Its own end, 21212 + 14 = 21226, must equal gS's start.
        /// </summary>
        public static string gr() { return aoy[711] ?? aoz(711, 21212, 14); }
        public static string gS() { return aoy[712] ?? aoz(712, 21226, 8); }
        /// <summary>
        /// gs and gT both have length 20 but start 20 apart, at 21234 and 21254. Equal lengths
        /// never share a range, since the entry before each one pushes its start along.
        /// </summary>
        public static string gs() { return aoy[713] ?? aoz(713, 21234, 20); }
        public static string gT() { return aoy[714] ?? aoz(714, 21254, 20); }
        public static string gt() { return aoy[715] ?? aoz(715, 21274, 23); }
        public static string gU() { return aoy[716] ?? aoz(716, 21297, 18); }
        public static string gu() { return aoy[717] ?? aoz(717, 21315, 18); }
        public static string gV() { return aoy[718] ?? aoz(718, 21333, 19); }
        /// <summary>
        /// gv's length of 33 moves the next start from 21352 to 21385. Raising it to 34 without
        /// also moving gW and every later start would make gW's range overlap the last position of
        /// gv's.
        /// </summary>
        public static string gv() { return aoy[719] ?? aoz(719, 21352, 33); }
        public static string gW() { return aoy[720] ?? aoz(720, 21385, 16); }
        public static string gw() { return aoy[721] ?? aoz(721, 21401, 13); }
        public static string gX() { return aoy[722] ?? aoz(722, 21414, 15); }
        public static string gx() { return aoy[723] ?? aoz(723, 21429, 21); }
        /// <summary>
        /// gY is one of the shorter entries, 3 long, covering 21450 up to 21453, where gy begins.
        /// Short and long entries follow the same start-plus-length rule.
        /// </summary>
        public static string gY() { return aoy[724] ?? aoz(724, 21450, 3); }
        public static string gy() { return aoy[725] ?? aoz(725, 21453, 5); }
        public static string gZ() { return aoy[726] ?? aoz(726, 21458, 29); }
        public static string gz() { return aoy[727] ?? aoz(727, 21487, 6); }
        /// <summary>
        /// HA's slot, 728, comes from its literal alone, not from its name. Renaming the method
        /// leaves it on slot 728 and range 21493 to 21499, while editing the literal moves it to
        /// another slot.
        /// </summary>
        public static string HA() { return aoy[728] ?? aoz(728, 21493, 6); }
        public static string Ha() { return aoy[729] ?? aoz(729, 21499, 5); }
        /// <summary>
        /// HB and Hb each cover 7 positions, 21504 to 21511 and 21511 to 21518. Their names differ
        /// only in case, and they keep separate slots, 730 and 731.
        /// </summary>
        public static string HB() { return aoy[730] ?? aoz(730, 21504, 7); }
        public static string Hb() { return aoy[731] ?? aoz(731, 21511, 7); }
        public static string HC() { return aoy[732] ?? aoz(732, 21518, 13); }
        public static string Hc() { return aoy[733] ?? aoz(733, 21531, 9); }
        public static string HD() { return aoy[734] ?? aoz(734, 21540, 4); }
        /// <summary>
        /// Hd covers only two positions, 21544 and 21545, so HE starts at 21546. With a length of 0
        /// instead, HE would start at 21544, the same start as Hd.
        /// </summary>
        public static string Hd() { return aoy[735] ?? aoz(735, 21544, 2); }
        public static string HE() { return aoy[736] ?? aoz(736, 21546, 18); }
        public static string He() { return aoy[737] ?? aoz(737, 21564, 12); }
        public static string HF() { return aoy[738] ?? aoz(738, 21576, 7); }
        public static string Hf() { return aoy[739] ?? aoz(739, 21583, 9); }
        /// <summary>
        /// If aoz gives null, HG returns that null. While slot 740 stays null, every later call
        /// reaches aoz again.
        /// </summary>
        public static string HG() { return aoy[740] ?? aoz(740, 21592, 10); }
        public static string Hg() { return aoy[741] ?? aoz(741, 21602, 5); }
        public static string HH() { return aoy[742] ?? aoz(742, 21607, 5); }
        public static string Hh() { return aoy[743] ?? aoz(743, 21612, 8); }
        public static string HI() { return aoy[744] ?? aoz(744, 21620, 10); }
        /// <summary>
        /// Hi has the same length of 2 as Hd but starts at 21630 rather than 21544, so each reads
        /// its own range. A length alone never identifies an entry.
        /// </summary>
        public static string Hi() { return aoy[745] ?? aoz(745, 21630, 2); }
        public static string HJ() { return aoy[746] ?? aoz(746, 21632, 8); }
        public static string Hj() { return aoy[747] ?? aoz(747, 21640, 18); }
        /// <summary>
        /// HK's 39 positions run from 21658 to 21697, which is why the one-position Hk that follows
        /// starts at 21697.
        /// </summary>
        public static string HK() { return aoy[748] ?? aoz(748, 21658, 39); }
        /// <summary>
        /// A length of 1 is valid and still follows the chain: 21697 + 1 = 21698, the next start.
        /// </summary>
        public static string Hk() { return aoy[749] ?? aoz(749, 21697, 1); }
        public static string HL() { return aoy[750] ?? aoz(750, 21698, 5); }
        public static string Hl() { return aoy[751] ?? aoz(751, 21703, 8); }
        public static string HM() { return aoy[752] ?? aoz(752, 21711, 10); }
        public static string Hm() { return aoy[753] ?? aoz(753, 21721, 9); }
        public static string HN() { return aoy[754] ?? aoz(754, 21730, 8); }
        /// <summary>
        /// Each call reads aoy[755] afresh and Hn keeps no local copy of its result, so whatever
        /// aoy holds at the moment of the call decides whether aoz runs.
        /// </summary>
        public static string Hn() { return aoy[755] ?? aoz(755, 21738, 11); }
        public static string HO() { return aoy[756] ?? aoz(756, 21749, 9); }
        public static string Ho() { return aoy[757] ?? aoz(757, 21758, 8); }
        public static string HP() { return aoy[758] ?? aoz(758, 21766, 6); }
        /// <summary>
        /// Hp spans 33 positions, 21772 to 21805, the same length as gv at index 719. Equal lengths
        /// at different indices still keep separate slots and separate ranges.
        /// </summary>
        public static string Hp() { return aoy[759] ?? aoz(759, 21772, 33); }
        public static string HQ() { return aoy[760] ?? aoz(760, 21805, 5); }
        public static string Hq() { return aoy[761] ?? aoz(761, 21810, 8); }
        public static string HR() { return aoy[762] ?? aoz(762, 21818, 2); }
        /// <summary>
        /// HR and Hr differ only in the case of their second letter, and C# treats them as two
        /// methods. They use slots 762 and 763 and starts 21818 and 21820, each range two long.
        /// </summary>
        public static string Hr() { return aoy[763] ?? aoz(763, 21820, 2); }
        public static string HS() { return aoy[764] ?? aoz(764, 21822, 11); }
        public static string Hs() { return aoy[765] ?? aoz(765, 21833, 33); }
        public static string HT() { return aoy[766] ?? aoz(766, 21866, 15); }
        public static string Ht() { return aoy[767] ?? aoz(767, 21881, 8); }
        /// <summary>
        /// HU's length of 30 takes it from 21889 to 21919, and Hu picks up at 21919.
        /// </summary>
        public static string HU() { return aoy[768] ?? aoz(768, 21889, 30); }
        public static string Hu() { return aoy[769] ?? aoz(769, 21919, 9); }
        /// <summary>
        /// This is one of the longest ranges in the block. 21928 + 211 = 22139, which is exactly
        /// where index 771 starts.
        /// </summary>
        public static string HV() { return aoy[770] ?? aoz(770, 21928, 211); }
        /// <summary>
        /// Hv sits between the two long ranges of HV and HW. It starts at 22139, where HV ends, and
        /// its 8 positions end at 22147, where HW starts.
        /// </summary>
        public static string Hv() { return aoy[771] ?? aoz(771, 22139, 8); }
        /// <summary>
        /// 22147 + 198 = 22345, the start of index 773, so even the long entries keep the chain
        /// intact.
        /// </summary>
        public static string HW() { return aoy[772] ?? aoz(772, 22147, 198); }
        /// <summary>
        /// Hw is 85 long, and 22345 + 85 = 22430 matches HX's start. Three long ranges within four
        /// entries here still leave no gap.
        /// </summary>
        public static string Hw() { return aoy[773] ?? aoz(773, 22345, 85); }
        public static string HX() { return aoy[774] ?? aoz(774, 22430, 4); }
        public static string Hx() { return aoy[775] ?? aoz(775, 22434, 10); }
        public static string HY() { return aoy[776] ?? aoz(776, 22444, 9); }
        public static string Hy() { return aoy[777] ?? aoz(777, 22453, 9); }
        public static string HZ() { return aoy[778] ?? aoz(778, 22462, 17); }
        public static string Hz() { return aoy[779] ?? aoz(779, 22479, 15); }
        public static string hA() { return aoy[780] ?? aoz(780, 22494, 10); }
        public static string ha() { return aoy[781] ?? aoz(781, 22504, 8); }
        /// <summary>
        /// hB, hb and hC follow one another with lengths 68, 61 and 58. The start moves from 22512
        /// to 22580, then 22641, then 22699, where hc begins.
        /// </summary>
        public static string hB() { return aoy[782] ?? aoz(782, 22512, 68); }
        public static string hb() { return aoy[783] ?? aoz(783, 22580, 61); }
        public static string hC() { return aoy[784] ?? aoz(784, 22641, 58); }
        public static string hc() { return aoy[785] ?? aoz(785, 22699, 27); }
        public static string hD() { return aoy[786] ?? aoz(786, 22726, 30); }
        public static string hd() { return aoy[787] ?? aoz(787, 22756, 9); }
        /// <summary>
        /// hE's 91 positions take 22765 to 22856, the start of he.
        /// </summary>
        public static string hE() { return aoy[788] ?? aoz(788, 22765, 91); }
        public static string he() { return aoy[789] ?? aoz(789, 22856, 11); }
        public static string hF() { return aoy[790] ?? aoz(790, 22867, 9); }
        public static string hf() { return aoy[791] ?? aoz(791, 22876, 6); }
        /// <summary>
        /// hf, hG, hg and hH are four length-6 ranges in a row, starting at 22876, 22882, 22888 and
        /// 22894 and ending at 22900, where hh begins.
        /// </summary>
        public static string hG() { return aoy[792] ?? aoz(792, 22882, 6); }
        public static string hg() { return aoy[793] ?? aoz(793, 22888, 6); }
        public static string hH() { return aoy[794] ?? aoz(794, 22894, 6); }
        public static string hh() { return aoy[795] ?? aoz(795, 22900, 37); }
        public static string hI() { return aoy[796] ?? aoz(796, 22937, 49); }
        /// <summary>
        /// hi begins a run of nine length-5 ranges that ends with hm at index 805. Starting from
        /// 22986, nine steps of 5 add 45 and reach 23031, where hN starts.
        /// </summary>
        public static string hi() { return aoy[797] ?? aoz(797, 22986, 5); }
        public static string hJ() { return aoy[798] ?? aoz(798, 22991, 5); }
        public static string hj() { return aoy[799] ?? aoz(799, 22996, 5); }
        public static string hK() { return aoy[800] ?? aoz(800, 23001, 5); }
        public static string hk() { return aoy[801] ?? aoz(801, 23006, 5); }
        public static string hL() { return aoy[802] ?? aoz(802, 23011, 5); }
        public static string hl() { return aoy[803] ?? aoz(803, 23016, 5); }
        public static string hM() { return aoy[804] ?? aoz(804, 23021, 5); }
        public static string hm() { return aoy[805] ?? aoz(805, 23026, 5); }
        public static string hN() { return aoy[806] ?? aoz(806, 23031, 14); }
        public static string hn() { return aoy[807] ?? aoz(807, 23045, 23); }
        public static string hO() { return aoy[808] ?? aoz(808, 23068, 25); }
        public static string ho() { return aoy[809] ?? aoz(809, 23093, 22); }
        /// <summary>
        /// hP is 47 long, running from 23115 to 23162.
        /// </summary>
        public static string hP() { return aoy[810] ?? aoz(810, 23115, 47); }
        public static string hp() { return aoy[811] ?? aoz(811, 23162, 15); }
        /// <summary>
        /// hQ and hW, at index 824, are both 55 long but start at 23177 and 23368. Each call passes
        /// its own start, so the two never read the same positions.
        /// </summary>
        public static string hQ() { return aoy[812] ?? aoz(812, 23177, 55); }
        public static string hq() { return aoy[813] ?? aoz(813, 23232, 4); }
        public static string hR() { return aoy[814] ?? aoz(814, 23236, 14); }
        public static string hr() { return aoy[815] ?? aoz(815, 23250, 13); }
        public static string hS() { return aoy[816] ?? aoz(816, 23263, 9); }
        public static string hs() { return aoy[817] ?? aoz(817, 23272, 11); }
        public static string hT() { return aoy[818] ?? aoz(818, 23283, 8); }
        public static string ht() { return aoy[819] ?? aoz(819, 23291, 15); }
        public static string hU() { return aoy[820] ?? aoz(820, 23306, 10); }
        /// <summary>
        /// hu spans 35 positions, and 23316 + 35 = 23351 is hV's start.
        /// </summary>
        public static string hu() { return aoy[821] ?? aoz(821, 23316, 35); }
        public static string hV() { return aoy[822] ?? aoz(822, 23351, 8); }
        public static string hv() { return aoy[823] ?? aoz(823, 23359, 9); }
        public static string hW() { return aoy[824] ?? aoz(824, 23368, 55); }
        public static string hw() { return aoy[825] ?? aoz(825, 23423, 5); }
        /// <summary>
        /// hX's 117 positions run from 23428 to 23545, where hx, the longest range, begins.
        /// </summary>
        public static string hX() { return aoy[826] ?? aoz(826, 23428, 117); }
        /// <summary>
        /// This is the longest range in the block. 23545 + 284 = 23829, the start of index 828.
        /// </summary>
        public static string hx() { return aoy[827] ?? aoz(827, 23545, 284); }
        public static string hY() { return aoy[828] ?? aoz(828, 23829, 11); }
        public static string hy() { return aoy[829] ?? aoz(829, 23840, 8); }
        public static string hZ() { return aoy[830] ?? aoz(830, 23848, 14); }
        public static string hz() { return aoy[831] ?? aoz(831, 23862, 13); }
        public static string IA() { return aoy[832] ?? aoz(832, 23875, 15); }
        /// <summary>
        /// Ia covers 27 positions, from 23890 to 23917.
        /// </summary>
        public static string Ia() { return aoy[833] ?? aoz(833, 23890, 27); }
        public static string IB() { return aoy[834] ?? aoz(834, 23917, 9); }
        public static string Ib() { return aoy[835] ?? aoz(835, 23926, 14); }
        public static string IC() { return aoy[836] ?? aoz(836, 23940, 14); }
        public static string Ic() { return aoy[837] ?? aoz(837, 23954, 15); }
        public static string ID() { return aoy[838] ?? aoz(838, 23969, 9); }
        public static string Id() { return aoy[839] ?? aoz(839, 23978, 8); }
        public static string IE() { return aoy[840] ?? aoz(840, 23986, 21); }
        /// <summary>
        /// Ie has length 1, so its single position is 24007 and IF starts at 24008. A one-position
        /// entry moves the chain by exactly one.
        /// </summary>
        public static string Ie() { return aoy[841] ?? aoz(841, 24007, 1); }
        /// <summary>
        /// IF and If need no @ prefix. C# keywords are lowercase and case-sensitive, so only the
        /// all-lowercase form clashes with the keyword.
        /// </summary>
        public static string IF() { return aoy[842] ?? aoz(842, 24008, 21); }
        public static string If() { return aoy[843] ?? aoz(843, 24029, 21); }
        /// <summary>
        /// IG is another length-1 entry, at 24050. It comes right after the two length-21 entries
        /// IF and If, which together cover 24008 to 24050.
        /// </summary>
        public static string IG() { return aoy[844] ?? aoz(844, 24050, 1); }
        public static string Ig() { return aoy[845] ?? aoz(845, 24051, 8); }
        public static string IH() { return aoy[846] ?? aoz(846, 24059, 4); }
        public static string Ih() { return aoy[847] ?? aoz(847, 24063, 6); }
        public static string II() { return aoy[848] ?? aoz(848, 24069, 6); }
        public static string Ii() { return aoy[849] ?? aoz(849, 24075, 4); }
        public static string IJ() { return aoy[850] ?? aoz(850, 24079, 7); }
        public static string Ij() { return aoy[851] ?? aoz(851, 24086, 6); }
        public static string IK() { return aoy[852] ?? aoz(852, 24092, 5); }
        /// <summary>
        /// Ik's 60 positions take 24097 to 24157.
        /// </summary>
        public static string Ik() { return aoy[853] ?? aoz(853, 24097, 60); }
        public static string IL() { return aoy[854] ?? aoz(854, 24157, 11); }
        public static string Il() { return aoy[855] ?? aoz(855, 24168, 6); }
        public static string IM() { return aoy[856] ?? aoz(856, 24174, 8); }
        public static string Im() { return aoy[857] ?? aoz(857, 24182, 12); }
        /// <summary>
        /// IN at 858 and In at 859 are separate methods with separate slots. IN ends at 24194 + 13
        /// = 24207, which is In's start.
        /// </summary>
        public static string IN() { return aoy[858] ?? aoz(858, 24194, 13); }
        public static string In() { return aoy[859] ?? aoz(859, 24207, 10); }
        public static string IO() { return aoy[860] ?? aoz(860, 24217, 22); }
        public static string Io() { return aoy[861] ?? aoz(861, 24239, 10); }
        public static string IP() { return aoy[862] ?? aoz(862, 24249, 7); }
        /// <summary>
        /// Ip is 45 long, and 24256 + 45 = 24301 is IQ's start.
        /// </summary>
        public static string Ip() { return aoy[863] ?? aoz(863, 24256, 45); }
        public static string IQ() { return aoy[864] ?? aoz(864, 24301, 18); }
        /// <summary>
        /// Iq spans 40 positions, 24319 to 24359.
        /// </summary>
        public static string Iq() { return aoy[865] ?? aoz(865, 24319, 40); }
        public static string IR() { return aoy[866] ?? aoz(866, 24359, 6); }
        /// <summary>
        /// Ir and IS are two one-character ranges side by side: 24365 + 1 = 24366, then 24366 + 1 =
        /// 24367 for Is.
        /// </summary>
        public static string Ir() { return aoy[867] ?? aoz(867, 24365, 1); }
        public static string IS() { return aoy[868] ?? aoz(868, 24366, 1); }
        /// <summary>
        /// Is, IT and It are three length-2 ranges from 24367 to 24373. After them IU and Iu grow
        /// to 3 and 4 and reach 24380.
        /// </summary>
        public static string Is() { return aoy[869] ?? aoz(869, 24367, 2); }
        public static string IT() { return aoy[870] ?? aoz(870, 24369, 2); }
        public static string It() { return aoy[871] ?? aoz(871, 24371, 2); }
        public static string IU() { return aoy[872] ?? aoz(872, 24373, 3); }
        public static string Iu() { return aoy[873] ?? aoz(873, 24376, 4); }
        public static string IV() { return aoy[874] ?? aoz(874, 24380, 19); }
        public static string Iv() { return aoy[875] ?? aoz(875, 24399, 22); }
        /// <summary>
        /// IW is 51 long and ends at 24472. IX, two entries later, is 64 long and runs 24482 to
        /// 24546.
        /// </summary>
        public static string IW() { return aoy[876] ?? aoz(876, 24421, 51); }
        public static string Iw() { return aoy[877] ?? aoz(877, 24472, 10); }
        public static string IX() { return aoy[878] ?? aoz(878, 24482, 64); }
        public static string Ix() { return aoy[879] ?? aoz(879, 24546, 8); }
        public static string IY() { return aoy[880] ?? aoz(880, 24554, 5); }
        /// <summary>
        /// Iy, IZ and Iz are three length-7 ranges covering 24559 to 24580.
        /// </summary>
        public static string Iy() { return aoy[881] ?? aoz(881, 24559, 7); }
        public static string IZ() { return aoy[882] ?? aoz(882, 24566, 7); }
        public static string Iz() { return aoy[883] ?? aoz(883, 24573, 7); }
        public static string iA() { return aoy[884] ?? aoz(884, 24580, 10); }
        public static string ia() { return aoy[885] ?? aoz(885, 24590, 10); }
        public static string iB() { return aoy[886] ?? aoz(886, 24600, 12); }
        public static string ib() { return aoy[887] ?? aoz(887, 24612, 11); }
        /// <summary>
        /// iC and ic are both 9 long, back to back from 24623 to 24641.
        /// </summary>
        public static string iC() { return aoy[888] ?? aoz(888, 24623, 9); }
        public static string ic() { return aoy[889] ?? aoz(889, 24632, 9); }
        public static string iD() { return aoy[890] ?? aoz(890, 24641, 10); }
        public static string id() { return aoy[891] ?? aoz(891, 24651, 8); }
        public static string iE() { return aoy[892] ?? aoz(892, 24659, 14); }
        public static string ie() { return aoy[893] ?? aoz(893, 24673, 13); }
        public static string iF() { return aoy[894] ?? aoz(894, 24686, 9); }
        public static string @if() { return aoy[895] ?? aoz(895, 24695, 18); }
        public static string iG() { return aoy[896] ?? aoz(896, 24713, 8); }
        public static string ig() { return aoy[897] ?? aoz(897, 24721, 12); }
        public static string iH() { return aoy[898] ?? aoz(898, 24733, 20); }
        public static string ih() { return aoy[899] ?? aoz(899, 24753, 12); }
        public static string iI() { return aoy[900] ?? aoz(900, 24765, 20); }
        public static string ii() { return aoy[901] ?? aoz(901, 24785, 5); }
        public static string iJ() { return aoy[902] ?? aoz(902, 24790, 15); }
        public static string ij() { return aoy[903] ?? aoz(903, 24805, 11); }
        public static string iK() { return aoy[904] ?? aoz(904, 24816, 19); }
        public static string ik() { return aoy[905] ?? aoz(905, 24835, 6); }
        public static string iL() { return aoy[906] ?? aoz(906, 24841, 63); }
        public static string il() { return aoy[907] ?? aoz(907, 24904, 31); }
        public static string iM() { return aoy[908] ?? aoz(908, 24935, 37); }
        public static string im() { return aoy[909] ?? aoz(909, 24972, 15); }
        public static string iN() { return aoy[910] ?? aoz(910, 24987, 4); }
        /// <summary>
        /// The @ is required because in is a keyword. IN at index 858 is an ordinary name and needs
        /// no prefix.
        /// </summary>
        public static string @in() { return aoy[911] ?? aoz(911, 24991, 63); }
        public static string iO() { return aoy[912] ?? aoz(912, 25054, 16); }
        public static string io() { return aoy[913] ?? aoz(913, 25070, 10); }
        public static string iP() { return aoy[914] ?? aoz(914, 25080, 4); }
        public static string ip() { return aoy[915] ?? aoz(915, 25084, 5); }
        public static string iQ() { return aoy[916] ?? aoz(916, 25089, 25); }
        public static string iq() { return aoy[917] ?? aoz(917, 25114, 10); }
        /// <summary>
        /// iR's 62 positions run from 25124 to 25186.
        /// </summary>
        public static string iR() { return aoy[918] ?? aoz(918, 25124, 62); }
        public static string ir() { return aoy[919] ?? aoz(919, 25186, 36); }
        public static string iS() { return aoy[920] ?? aoz(920, 25222, 42); }
        /// <summary>
        /// The @ is required because is is a keyword. IS at index 868 needs no prefix.
        /// </summary>
        public static string @is() { return aoy[921] ?? aoz(921, 25264, 16); }
        public static string iT() { return aoy[922] ?? aoz(922, 25280, 9); }
        public static string it() { return aoy[923] ?? aoz(923, 25289, 3); }
        public static string iU() { return aoy[924] ?? aoz(924, 25292, 70); }
        /// <summary>
        /// iu is 110 long, one of the larger ranges: 25362 + 110 = 25472, iV's start.
        /// </summary>
        public static string iu() { return aoy[925] ?? aoz(925, 25362, 110); }
        public static string iV() { return aoy[926] ?? aoz(926, 25472, 66); }
        public static string iv() { return aoy[927] ?? aoz(927, 25538, 4); }
        public static string iW() { return aoy[928] ?? aoz(928, 25542, 12); }
        public static string iw() { return aoy[929] ?? aoz(929, 25554, 15); }
        public static string iX() { return aoy[930] ?? aoz(930, 25569, 5); }
        public static string ix() { return aoy[931] ?? aoz(931, 25574, 4); }
        public static string iY() { return aoy[932] ?? aoz(932, 25578, 5); }
        public static string iy() { return aoy[933] ?? aoz(933, 25583, 6); }
        public static string iZ() { return aoy[934] ?? aoz(934, 25589, 33); }
        public static string iz() { return aoy[935] ?? aoz(935, 25622, 23); }
        /// <summary>
        /// JA starts a stretch of mostly medium ranges, 35, 32, 9, 53, 18, 33, 25, 32, 31, 31, 28
        /// and 33 long. Together they add 360, taking the start from 25645 to 26005 at JG.
        /// </summary>
        public static string JA() { return aoy[936] ?? aoz(936, 25645, 35); }
        public static string Ja() { return aoy[937] ?? aoz(937, 25680, 32); }
        public static string JB() { return aoy[938] ?? aoz(938, 25712, 9); }
        public static string Jb() { return aoy[939] ?? aoz(939, 25721, 53); }
        public static string JC() { return aoy[940] ?? aoz(940, 25774, 18); }
        public static string Jc() { return aoy[941] ?? aoz(941, 25792, 33); }
        public static string JD() { return aoy[942] ?? aoz(942, 25825, 25); }
        public static string Jd() { return aoy[943] ?? aoz(943, 25850, 32); }
        public static string JE() { return aoy[944] ?? aoz(944, 25882, 31); }
        public static string Je() { return aoy[945] ?? aoz(945, 25913, 31); }
        public static string JF() { return aoy[946] ?? aoz(946, 25944, 28); }
        public static string Jf() { return aoy[947] ?? aoz(947, 25972, 33); }
        public static string JG() { return aoy[948] ?? aoz(948, 26005, 10); }
        public static string Jg() { return aoy[949] ?? aoz(949, 26015, 19); }
        public static string JH() { return aoy[950] ?? aoz(950, 26034, 23); }
        public static string Jh() { return aoy[951] ?? aoz(951, 26057, 5); }
        public static string JI() { return aoy[952] ?? aoz(952, 26062, 10); }
        /// <summary>
        /// Ji covers 47 positions, 26072 to 26119.
        /// </summary>
        public static string Ji() { return aoy[953] ?? aoz(953, 26072, 47); }
        public static string JJ() { return aoy[954] ?? aoz(954, 26119, 13); }
        public static string Jj() { return aoy[955] ?? aoz(955, 26132, 17); }
        public static string JK() { return aoy[956] ?? aoz(956, 26149, 8); }
        public static string Jk() { return aoy[957] ?? aoz(957, 26157, 14); }
        public static string JL() { return aoy[958] ?? aoz(958, 26171, 32); }
        public static string Jl() { return aoy[959] ?? aoz(959, 26203, 13); }
        public static string JM() { return aoy[960] ?? aoz(960, 26216, 12); }
        public static string Jm() { return aoy[961] ?? aoz(961, 26228, 11); }
        /// <summary>
        /// JN is 46 long, and 26239 + 46 = 26285 is Jn's start.
        /// </summary>
        public static string JN() { return aoy[962] ?? aoz(962, 26239, 46); }
        public static string Jn() { return aoy[963] ?? aoz(963, 26285, 9); }
        public static string JO() { return aoy[964] ?? aoz(964, 26294, 25); }
        public static string Jo() { return aoy[965] ?? aoz(965, 26319, 16); }
        public static string JP() { return aoy[966] ?? aoz(966, 26335, 40); }
        public static string Jp() { return aoy[967] ?? aoz(967, 26375, 15); }
        public static string JQ() { return aoy[968] ?? aoz(968, 26390, 57); }
        /// <summary>
        /// Jq is 147 long, among the larger ranges in the block. It runs from 26447 to 26594, where
        /// JR begins.
        /// </summary>
        public static string Jq() { return aoy[969] ?? aoz(969, 26447, 147); }
        public static string JR() { return aoy[970] ?? aoz(970, 26594, 54); }
        public static string Jr() { return aoy[971] ?? aoz(971, 26648, 43); }
        public static string JS() { return aoy[972] ?? aoz(972, 26691, 16); }
        public static string Js() { return aoy[973] ?? aoz(973, 26707, 46); }
        public static string JT() { return aoy[974] ?? aoz(974, 26753, 14); }
        public static string Jt() { return aoy[975] ?? aoz(975, 26767, 17); }
        public static string JU() { return aoy[976] ?? aoz(976, 26784, 14); }
        public static string Ju() { return aoy[977] ?? aoz(977, 26798, 13); }
        public static string JV() { return aoy[978] ?? aoz(978, 26811, 23); }
        public static string Jv() { return aoy[979] ?? aoz(979, 26834, 18); }
        public static string JW() { return aoy[980] ?? aoz(980, 26852, 23); }
        public static string Jw() { return aoy[981] ?? aoz(981, 26875, 10); }
        public static string JX() { return aoy[982] ?? aoz(982, 26885, 11); }
        public static string Jx() { return aoy[983] ?? aoz(983, 26896, 12); }
        public static string JY() { return aoy[984] ?? aoz(984, 26908, 16); }
        public static string Jy() { return aoy[985] ?? aoz(985, 26924, 15); }
        public static string JZ() { return aoy[986] ?? aoz(986, 26939, 4); }
        public static string Jz() { return aoy[987] ?? aoz(987, 26943, 32); }
        /// <summary>
        /// jA's 118 positions move the start from 26975 to 27093.
        /// </summary>
        public static string jA() { return aoy[988] ?? aoz(988, 26975, 118); }
        public static string ja() { return aoy[989] ?? aoz(989, 27093, 10); }
        public static string jB() { return aoy[990] ?? aoz(990, 27103, 53); }
        public static string jb() { return aoy[991] ?? aoz(991, 27156, 7); }
        public static string jC() { return aoy[992] ?? aoz(992, 27163, 10); }
        public static string jc() { return aoy[993] ?? aoz(993, 27173, 56); }
        public static string jD() { return aoy[994] ?? aoz(994, 27229, 9); }
        /// <summary>
        /// jd and jE are both 53 long and back to back, 27238 to 27291 and 27291 to 27344, the same
        /// length as jB at 990.
        /// </summary>
        public static string jd() { return aoy[995] ?? aoz(995, 27238, 53); }
        public static string jE() { return aoy[996] ?? aoz(996, 27291, 53); }
        public static string je() { return aoy[997] ?? aoz(997, 27344, 10); }
        public static string jF() { return aoy[998] ?? aoz(998, 27354, 8); }
        /// <summary>
        /// jf at 999 is the last three-digit index, and the step to 1000 needs no change in form.
        /// jf's end, 27362 + 40 = 27402, is jG's start.
        /// </summary>
        public static string jf() { return aoy[999] ?? aoz(999, 27362, 40); }
        /// <summary>
        /// Indices keep climbing by one per method with no gaps from 709 upward. Each slot is
        /// therefore tied to exactly one accessor, and two accessors sharing an index would share
        /// one cached entry.
        /// </summary>
        public static string jG() { return aoy[1000] ?? aoz(1000, 27402, 5); }
        /// <summary>
        /// jg, jH and jh stay short at 3, 4 and 5 positions, moving the start from 27407 to 27419.
        /// </summary>
        public static string jg() { return aoy[1001] ?? aoz(1001, 27407, 3); }
        public static string jH() { return aoy[1002] ?? aoz(1002, 27410, 4); }
        public static string jh() { return aoy[1003] ?? aoz(1003, 27414, 5); }
        public static string jI() { return aoy[1004] ?? aoz(1004, 27419, 8); }
        public static string ji() { return aoy[1005] ?? aoz(1005, 27427, 33); }
        public static string jJ() { return aoy[1006] ?? aoz(1006, 27460, 6); }
        public static string jj() { return aoy[1007] ?? aoz(1007, 27466, 25); }
        public static string jK() { return aoy[1008] ?? aoz(1008, 27491, 30); }
        /// <summary>
        /// jk is 75 long, running from 27521 to 27596.
        /// </summary>
        public static string jk() { return aoy[1009] ?? aoz(1009, 27521, 75); }
        public static string jL() { return aoy[1010] ?? aoz(1010, 27596, 7); }
        public static string jl() { return aoy[1011] ?? aoz(1011, 27603, 49); }
        public static string jM() { return aoy[1012] ?? aoz(1012, 27652, 13); }
        public static string jm() { return aoy[1013] ?? aoz(1013, 27665, 39); }
        public static string jN() { return aoy[1014] ?? aoz(1014, 27704, 9); }
        public static string jn() { return aoy[1015] ?? aoz(1015, 27713, 7); }
        public static string jO() { return aoy[1016] ?? aoz(1016, 27720, 10); }
        public static string jo() { return aoy[1017] ?? aoz(1017, 27730, 14); }
        public static string jP() { return aoy[1018] ?? aoz(1018, 27744, 8); }
        public static string jp() { return aoy[1019] ?? aoz(1019, 27752, 36); }
        public static string jQ() { return aoy[1020] ?? aoz(1020, 27788, 20); }
        /// <summary>
        /// jq's 63 positions run from 27808 to 27871.
        /// </summary>
        public static string jq() { return aoy[1021] ?? aoz(1021, 27808, 63); }
        public static string jR() { return aoy[1022] ?? aoz(1022, 27871, 4); }
        public static string jr() { return aoy[1023] ?? aoz(1023, 27875, 14); }
        public static string jS() { return aoy[1024] ?? aoz(1024, 27889, 58); }
        public static string js() { return aoy[1025] ?? aoz(1025, 27947, 20); }
        /// <summary>
        /// jT is only 2 long, 27967 to 27969.
        /// </summary>
        public static string jT() { return aoy[1026] ?? aoz(1026, 27967, 2); }
        public static string jt() { return aoy[1027] ?? aoz(1027, 27969, 5); }
        public static string jU() { return aoy[1028] ?? aoz(1028, 27974, 5); }
        /// <summary>
        /// ju spans 66 positions, and 27979 + 66 = 28045 is jV's start.
        /// </summary>
        public static string ju() { return aoy[1029] ?? aoz(1029, 27979, 66); }
        public static string jV() { return aoy[1030] ?? aoz(1030, 28045, 4); }
        public static string jv() { return aoy[1031] ?? aoz(1031, 28049, 52); }
        public static string jW() { return aoy[1032] ?? aoz(1032, 28101, 71); }
        /// <summary>
        /// jw, jX, jx and jY are four long ranges in a row, 115, 122, 115 and 95 long. They carry
        /// the start from 28172 through 28287, 28409 and 28524 to 28619 at jy.
        /// </summary>
        public static string jw() { return aoy[1033] ?? aoz(1033, 28172, 115); }
        public static string jX() { return aoy[1034] ?? aoz(1034, 28287, 122); }
        public static string jx() { return aoy[1035] ?? aoz(1035, 28409, 115); }
        public static string jY() { return aoy[1036] ?? aoz(1036, 28524, 95); }
        public static string jy() { return aoy[1037] ?? aoz(1037, 28619, 7); }
        public static string jZ() { return aoy[1038] ?? aoz(1038, 28626, 6); }
        public static string jz() { return aoy[1039] ?? aoz(1039, 28632, 7); }
        /// <summary>
        /// KA through Kc hold lengths of 9 or 10 that add up to 56, taking 28639 to 28695.
        /// </summary>
        public static string KA() { return aoy[1040] ?? aoz(1040, 28639, 10); }
        public static string Ka() { return aoy[1041] ?? aoz(1041, 28649, 9); }
        public static string KB() { return aoy[1042] ?? aoz(1042, 28658, 9); }
        public static string Kb() { return aoy[1043] ?? aoz(1043, 28667, 9); }
        public static string KC() { return aoy[1044] ?? aoz(1044, 28676, 10); }
        public static string Kc() { return aoy[1045] ?? aoz(1045, 28686, 9); }
        public static string KD() { return aoy[1046] ?? aoz(1046, 28695, 8); }
        /// <summary>
        /// Kd is 3 long, 28703 to 28706.
        /// </summary>
        public static string Kd() { return aoy[1047] ?? aoz(1047, 28703, 3); }
        public static string KE() { return aoy[1048] ?? aoz(1048, 28706, 10); }
        public static string Ke() { return aoy[1049] ?? aoz(1049, 28716, 5); }
        public static string KF() { return aoy[1050] ?? aoz(1050, 28721, 8); }
        /// <summary>
        /// Kf is 64 long, and 28729 + 64 = 28793 is KG's start.
        /// </summary>
        public static string Kf() { return aoy[1051] ?? aoz(1051, 28729, 64); }
        public static string KG() { return aoy[1052] ?? aoz(1052, 28793, 4); }
        public static string Kg() { return aoy[1053] ?? aoz(1053, 28797, 9); }
        /// <summary>
        /// KH spans 45 positions, 28806 to 28851.
        /// </summary>
        public static string KH() { return aoy[1054] ?? aoz(1054, 28806, 45); }
        public static string Kh() { return aoy[1055] ?? aoz(1055, 28851, 8); }
        public static string KI() { return aoy[1056] ?? aoz(1056, 28859, 55); }
        public static string Ki() { return aoy[1057] ?? aoz(1057, 28914, 10); }
        /// <summary>
        /// KJ ends at 28924 + 20 = 28944, the start of the final entry, Kj.
        /// </summary>
        public static string KJ() { return aoy[1058] ?? aoz(1058, 28924, 20); }
        /// <summary>
        /// This is the last range in the block, ending at 28944 + 59 = 29003. Under the same
        /// chaining rule, an accessor added after this one would use index 1060 and start at 29003.
        /// </summary>
        public static string Kj() { return aoy[1059] ?? aoz(1059, 28944, 59); }
    }
    #pragma warning restore 1591
}
