namespace AlnoTo.Layout.Kdoc;

internal partial class KdocStringTable
{
    /// <summary>
    /// Every accessor here has one shape: read slot k of apn, and only when that slot holds null,
    /// call apo with the same k, a start offset and a length. The slot number has to be identical
    /// in both places; if they drift apart, the lookup reads one slot while apo is asked for a
    /// different one.
    /// </summary>
    public static string HL()
    {
        // Start offsets are packed end to end in slot order. Slot 750 starts at 11929 with length
        // 4, so slot 751 has to start at 11929 + 4 = 11933. If one length changes without shifting
        // every later offset, the following entries overlap or leave a gap.
        return KdocStringTable.apn[750] ?? KdocStringTable.apo(750, 11929, 4);
    }

    /// <summary>
    /// This name differs from HL only in letter case. C# treats HL and Hl as separate methods, so a
    /// caller must match the case exactly or it reaches the neighbouring slot.
    /// </summary>
    public static string Hl()
    {
        // The methods appear in slot order, with upper case before lower case for each letter pair
        // (HL is 750, Hl is 751). Keeping that order makes a skipped or repeated slot number easy
        // to spot.
        return KdocStringTable.apn[751] ?? KdocStringTable.apo(751, 11933, 4);
    }

    public static string HM()
    {
        // The null check and the call to apo are not locked. Two threads that both find slot 752
        // null will each make their own call to apo.
        return KdocStringTable.apn[752] ?? KdocStringTable.apo(752, 11937, 10);
    }

    public static string Hm()
    {
        // The offsets come from a running sum of lengths. Slot 752 starts at 11937 and spans 10,
        // so this slot starts at 11947, and 11947 + 21 = 11968 is where slot 754 begins.
        return KdocStringTable.apn[753] ?? KdocStringTable.apo(753, 11947, 21);
    }

    public static string HN()
    {
        return KdocStringTable.apn[754] ?? KdocStringTable.apo(754, 11968, 18);
    }

    public static string Hn()
    {
        return KdocStringTable.apn[755] ?? KdocStringTable.apo(755, 11986, 5);
    }

    public static string HO()
    {
        return KdocStringTable.apn[756] ?? KdocStringTable.apo(756, 11991, 11);
    }

    public static string Ho()
    {
        return KdocStringTable.apn[757] ?? KdocStringTable.apo(757, 12002, 6);
    }

    public static string HP()
    {
        return KdocStringTable.apn[758] ?? KdocStringTable.apo(758, 12008, 11);
    }

    public static string Hp()
    {
        return KdocStringTable.apn[759] ?? KdocStringTable.apo(759, 12019, 6);
    }

    public static string HQ()
    {
        return KdocStringTable.apn[760] ?? KdocStringTable.apo(760, 12025, 15);
    }

    public static string Hq()
    {
        return KdocStringTable.apn[761] ?? KdocStringTable.apo(761, 12040, 5);
    }

    public static string HR()
    {
        return KdocStringTable.apn[762] ?? KdocStringTable.apo(762, 12045, 4);
    }

    public static string Hr()
    {
        return KdocStringTable.apn[763] ?? KdocStringTable.apo(763, 12049, 14);
    }

    public static string HS()
    {
        return KdocStringTable.apn[764] ?? KdocStringTable.apo(764, 12063, 6);
    }

    public static string Hs()
    {
        return KdocStringTable.apn[765] ?? KdocStringTable.apo(765, 12069, 7);
    }

    public static string HT()
    {
        return KdocStringTable.apn[766] ?? KdocStringTable.apo(766, 12076, 6);
    }

    public static string Ht()
    {
        return KdocStringTable.apn[767] ?? KdocStringTable.apo(767, 12082, 7);
    }

    public static string HU()
    {
        return KdocStringTable.apn[768] ?? KdocStringTable.apo(768, 12089, 6);
    }

    public static string Hu()
    {
        // The lengths vary widely from slot to slot. This one spans 43 positions, from 12095
        // through 12137, and slot 770 begins at 12138.
        return KdocStringTable.apn[769] ?? KdocStringTable.apo(769, 12095, 43);
    }

    public static string HV()
    {
        return KdocStringTable.apn[770] ?? KdocStringTable.apo(770, 12138, 8);
    }

    public static string Hv()
    {
        return KdocStringTable.apn[771] ?? KdocStringTable.apo(771, 12146, 15);
    }

    public static string HW()
    {
        return KdocStringTable.apn[772] ?? KdocStringTable.apo(772, 12161, 19);
    }

    public static string Hw()
    {
        return KdocStringTable.apn[773] ?? KdocStringTable.apo(773, 12180, 15);
    }

    public static string HX()
    {
        return KdocStringTable.apn[774] ?? KdocStringTable.apo(774, 12195, 16);
    }

    public static string Hx()
    {
        return KdocStringTable.apn[775] ?? KdocStringTable.apo(775, 12211, 17);
    }

    public static string HY()
    {
        return KdocStringTable.apn[776] ?? KdocStringTable.apo(776, 12228, 17);
    }

    public static string Hy()
    {
        return KdocStringTable.apn[777] ?? KdocStringTable.apo(777, 12245, 13);
    }

    public static string HZ()
    {
        return KdocStringTable.apn[778] ?? KdocStringTable.apo(778, 12258, 14);
    }

    public static string Hz()
    {
        return KdocStringTable.apn[779] ?? KdocStringTable.apo(779, 12272, 15);
    }

    public static string hA()
    {
        return KdocStringTable.apn[780] ?? KdocStringTable.apo(780, 12287, 10);
    }

    public static string ha()
    {
        return KdocStringTable.apn[781] ?? KdocStringTable.apo(781, 12297, 10);
    }

    public static string hB()
    {
        return KdocStringTable.apn[782] ?? KdocStringTable.apo(782, 12307, 11);
    }

    public static string hb()
    {
        // Slot 783 spans 60 positions, from 12318 through 12377, so slot 784 starts at 12378.
        return KdocStringTable.apn[783] ?? KdocStringTable.apo(783, 12318, 60);
    }

    public static string hC()
    {
        return KdocStringTable.apn[784] ?? KdocStringTable.apo(784, 12378, 9);
    }

    public static string hc()
    {
        return KdocStringTable.apn[785] ?? KdocStringTable.apo(785, 12387, 4);
    }

    public static string hD()
    {
        return KdocStringTable.apn[786] ?? KdocStringTable.apo(786, 12391, 43);
    }

    public static string hd()
    {
        return KdocStringTable.apn[787] ?? KdocStringTable.apo(787, 12434, 41);
    }

    public static string hE()
    {
        return KdocStringTable.apn[788] ?? KdocStringTable.apo(788, 12475, 4);
    }

    public static string he()
    {
        return KdocStringTable.apn[789] ?? KdocStringTable.apo(789, 12479, 8);
    }

    public static string hF()
    {
        return KdocStringTable.apn[790] ?? KdocStringTable.apo(790, 12487, 4);
    }

    public static string hf()
    {
        return KdocStringTable.apn[791] ?? KdocStringTable.apo(791, 12491, 4);
    }

    public static string hG()
    {
        return KdocStringTable.apn[792] ?? KdocStringTable.apo(792, 12495, 4);
    }

    public static string hg()
    {
        return KdocStringTable.apn[793] ?? KdocStringTable.apo(793, 12499, 4);
    }

    public static string hH()
    {
        return KdocStringTable.apn[794] ?? KdocStringTable.apo(794, 12503, 5);
    }

    public static string hh()
    {
        return KdocStringTable.apn[795] ?? KdocStringTable.apo(795, 12508, 5);
    }

    public static string hI()
    {
        return KdocStringTable.apn[796] ?? KdocStringTable.apo(796, 12513, 5);
    }

    public static string hi()
    {
        return KdocStringTable.apn[797] ?? KdocStringTable.apo(797, 12518, 5);
    }

    public static string hJ()
    {
        return KdocStringTable.apn[798] ?? KdocStringTable.apo(798, 12523, 9);
    }

    public static string hj()
    {
        return KdocStringTable.apn[799] ?? KdocStringTable.apo(799, 12532, 10);
    }

    public static string hK()
    {
        return KdocStringTable.apn[800] ?? KdocStringTable.apo(800, 12542, 10);
    }

    public static string hk()
    {
        return KdocStringTable.apn[801] ?? KdocStringTable.apo(801, 12552, 3);
    }

    public static string hL()
    {
        return KdocStringTable.apn[802] ?? KdocStringTable.apo(802, 12555, 7);
    }

    public static string hl()
    {
        return KdocStringTable.apn[803] ?? KdocStringTable.apo(803, 12562, 7);
    }

    public static string hM()
    {
        return KdocStringTable.apn[804] ?? KdocStringTable.apo(804, 12569, 11);
    }

    public static string hm()
    {
        return KdocStringTable.apn[805] ?? KdocStringTable.apo(805, 12580, 11);
    }

    public static string hN()
    {
        return KdocStringTable.apn[806] ?? KdocStringTable.apo(806, 12591, 8);
    }

    public static string hn()
    {
        return KdocStringTable.apn[807] ?? KdocStringTable.apo(807, 12599, 50);
    }

    public static string hO()
    {
        return KdocStringTable.apn[808] ?? KdocStringTable.apo(808, 12649, 46);
    }

    public static string ho()
    {
        return KdocStringTable.apn[809] ?? KdocStringTable.apo(809, 12695, 13);
    }

    public static string hP()
    {
        return KdocStringTable.apn[810] ?? KdocStringTable.apo(810, 12708, 9);
    }

    public static string hp()
    {
        return KdocStringTable.apn[811] ?? KdocStringTable.apo(811, 12717, 70);
    }

    public static string hQ()
    {
        // Slot 812 has the longest span among these slots, 104 positions, from 12787 through
        // 12890. Slot 813 starts at 12891.
        return KdocStringTable.apn[812] ?? KdocStringTable.apo(812, 12787, 104);
    }

    public static string hq()
    {
        return KdocStringTable.apn[813] ?? KdocStringTable.apo(813, 12891, 28);
    }

    public static string hR()
    {
        return KdocStringTable.apn[814] ?? KdocStringTable.apo(814, 12919, 37);
    }

    public static string hr()
    {
        return KdocStringTable.apn[815] ?? KdocStringTable.apo(815, 12956, 53);
    }

    public static string hS()
    {
        return KdocStringTable.apn[816] ?? KdocStringTable.apo(816, 13009, 11);
    }

    public static string hs()
    {
        return KdocStringTable.apn[817] ?? KdocStringTable.apo(817, 13020, 4);
    }

    public static string hT()
    {
        return KdocStringTable.apn[818] ?? KdocStringTable.apo(818, 13024, 5);
    }

    public static string ht()
    {
        return KdocStringTable.apn[819] ?? KdocStringTable.apo(819, 13029, 5);
    }

    public static string hU()
    {
        return KdocStringTable.apn[820] ?? KdocStringTable.apo(820, 13034, 5);
    }

    public static string hu()
    {
        return KdocStringTable.apn[821] ?? KdocStringTable.apo(821, 13039, 5);
    }

    public static string hV()
    {
        return KdocStringTable.apn[822] ?? KdocStringTable.apo(822, 13044, 14);
    }

    public static string hv()
    {
        return KdocStringTable.apn[823] ?? KdocStringTable.apo(823, 13058, 11);
    }

    public static string hW()
    {
        return KdocStringTable.apn[824] ?? KdocStringTable.apo(824, 13069, 4);
    }

    public static string hw()
    {
        return KdocStringTable.apn[825] ?? KdocStringTable.apo(825, 13073, 5);
    }

    public static string hX()
    {
        return KdocStringTable.apn[826] ?? KdocStringTable.apo(826, 13078, 7);
    }

    public static string hx()
    {
        return KdocStringTable.apn[827] ?? KdocStringTable.apo(827, 13085, 7);
    }

    public static string hY()
    {
        return KdocStringTable.apn[828] ?? KdocStringTable.apo(828, 13092, 7);
    }

    public static string hy()
    {
        return KdocStringTable.apn[829] ?? KdocStringTable.apo(829, 13099, 53);
    }

    public static string hZ()
    {
        return KdocStringTable.apn[830] ?? KdocStringTable.apo(830, 13152, 3);
    }

    public static string hz()
    {
        return KdocStringTable.apn[831] ?? KdocStringTable.apo(831, 13155, 5);
    }

    public static string IA()
    {
        return KdocStringTable.apn[832] ?? KdocStringTable.apo(832, 13160, 6);
    }

    public static string Ia()
    {
        return KdocStringTable.apn[833] ?? KdocStringTable.apo(833, 13166, 4);
    }

    public static string IB()
    {
        return KdocStringTable.apn[834] ?? KdocStringTable.apo(834, 13170, 66);
    }

    public static string Ib()
    {
        return KdocStringTable.apn[835] ?? KdocStringTable.apo(835, 13236, 12);
    }

    public static string IC()
    {
        return KdocStringTable.apn[836] ?? KdocStringTable.apo(836, 13248, 12);
    }

    public static string Ic()
    {
        return KdocStringTable.apn[837] ?? KdocStringTable.apo(837, 13260, 11);
    }

    public static string ID()
    {
        return KdocStringTable.apn[838] ?? KdocStringTable.apo(838, 13271, 10);
    }

    public static string Id()
    {
        return KdocStringTable.apn[839] ?? KdocStringTable.apo(839, 13281, 16);
    }

    public static string IE()
    {
        return KdocStringTable.apn[840] ?? KdocStringTable.apo(840, 13297, 11);
    }

    public static string Ie()
    {
        return KdocStringTable.apn[841] ?? KdocStringTable.apo(841, 13308, 4);
    }

    public static string IF()
    {
        return KdocStringTable.apn[842] ?? KdocStringTable.apo(842, 13312, 67);
    }

    public static string If()
    {
        return KdocStringTable.apn[843] ?? KdocStringTable.apo(843, 13379, 60);
    }

    public static string IG()
    {
        return KdocStringTable.apn[844] ?? KdocStringTable.apo(844, 13439, 13);
    }

    public static string Ig()
    {
        return KdocStringTable.apn[845] ?? KdocStringTable.apo(845, 13452, 8);
    }

    public static string IH()
    {
        return KdocStringTable.apn[846] ?? KdocStringTable.apo(846, 13460, 4);
    }

    public static string Ih()
    {
        return KdocStringTable.apn[847] ?? KdocStringTable.apo(847, 13464, 5);
    }

    public static string II()
    {
        return KdocStringTable.apn[848] ?? KdocStringTable.apo(848, 13469, 5);
    }

    public static string Ii()
    {
        return KdocStringTable.apn[849] ?? KdocStringTable.apo(849, 13474, 6);
    }

    public static string IJ()
    {
        return KdocStringTable.apn[850] ?? KdocStringTable.apo(850, 13480, 9);
    }

    public static string Ij()
    {
        return KdocStringTable.apn[851] ?? KdocStringTable.apo(851, 13489, 9);
    }

    public static string IK()
    {
        return KdocStringTable.apn[852] ?? KdocStringTable.apo(852, 13498, 10);
    }

    public static string Ik()
    {
        return KdocStringTable.apn[853] ?? KdocStringTable.apo(853, 13508, 10);
    }

    public static string IL()
    {
        return KdocStringTable.apn[854] ?? KdocStringTable.apo(854, 13518, 7);
    }

    public static string Il()
    {
        return KdocStringTable.apn[855] ?? KdocStringTable.apo(855, 13525, 7);
    }

    public static string IM()
    {
        return KdocStringTable.apn[856] ?? KdocStringTable.apo(856, 13532, 11);
    }

    public static string Im()
    {
        return KdocStringTable.apn[857] ?? KdocStringTable.apo(857, 13543, 3);
    }

    public static string IN()
    {
        return KdocStringTable.apn[858] ?? KdocStringTable.apo(858, 13546, 5);
    }

    public static string In()
    {
        return KdocStringTable.apn[859] ?? KdocStringTable.apo(859, 13551, 7);
    }

    public static string IO()
    {
        return KdocStringTable.apn[860] ?? KdocStringTable.apo(860, 13558, 4);
    }

    public static string Io()
    {
        return KdocStringTable.apn[861] ?? KdocStringTable.apo(861, 13562, 11);
    }

    public static string IP()
    {
        return KdocStringTable.apn[862] ?? KdocStringTable.apo(862, 13573, 12);
    }

    public static string Ip()
    {
        return KdocStringTable.apn[863] ?? KdocStringTable.apo(863, 13585, 9);
    }

    public static string IQ()
    {
        return KdocStringTable.apn[864] ?? KdocStringTable.apo(864, 13594, 4);
    }

    public static string Iq()
    {
        return KdocStringTable.apn[865] ?? KdocStringTable.apo(865, 13598, 7);
    }

    public static string IR()
    {
        return KdocStringTable.apn[866] ?? KdocStringTable.apo(866, 13605, 4);
    }

    public static string Ir()
    {
        return KdocStringTable.apn[867] ?? KdocStringTable.apo(867, 13609, 8);
    }

    public static string IS()
    {
        return KdocStringTable.apn[868] ?? KdocStringTable.apo(868, 13617, 13);
    }

    public static string Is()
    {
        return KdocStringTable.apn[869] ?? KdocStringTable.apo(869, 13630, 7);
    }

    public static string IT()
    {
        return KdocStringTable.apn[870] ?? KdocStringTable.apo(870, 13637, 17);
    }

    public static string It()
    {
        return KdocStringTable.apn[871] ?? KdocStringTable.apo(871, 13654, 13);
    }

    public static string IU()
    {
        return KdocStringTable.apn[872] ?? KdocStringTable.apo(872, 13667, 11);
    }

    public static string Iu()
    {
        return KdocStringTable.apn[873] ?? KdocStringTable.apo(873, 13678, 12);
    }

    public static string IV()
    {
        return KdocStringTable.apn[874] ?? KdocStringTable.apo(874, 13690, 12);
    }

    public static string Iv()
    {
        return KdocStringTable.apn[875] ?? KdocStringTable.apo(875, 13702, 7);
    }

    public static string IW()
    {
        return KdocStringTable.apn[876] ?? KdocStringTable.apo(876, 13709, 15);
    }

    public static string Iw()
    {
        return KdocStringTable.apn[877] ?? KdocStringTable.apo(877, 13724, 17);
    }

    public static string IX()
    {
        return KdocStringTable.apn[878] ?? KdocStringTable.apo(878, 13741, 8);
    }

    public static string Ix()
    {
        return KdocStringTable.apn[879] ?? KdocStringTable.apo(879, 13749, 14);
    }

    public static string IY()
    {
        // Slot 880 spans 2 positions from 13763, so the next start is 13765.
        return KdocStringTable.apn[880] ?? KdocStringTable.apo(880, 13763, 2);
    }

    public static string Iy()
    {
        // Slots 881 through 884 each span a single position. Their starts therefore advance by one
        // each time: 13765, 13766, 13767 and 13768. Slot 885 then starts at 13769.
        return KdocStringTable.apn[881] ?? KdocStringTable.apo(881, 13765, 1);
    }

    public static string IZ()
    {
        return KdocStringTable.apn[882] ?? KdocStringTable.apo(882, 13766, 1);
    }

    public static string Iz()
    {
        return KdocStringTable.apn[883] ?? KdocStringTable.apo(883, 13767, 1);
    }

    public static string iA()
    {
        return KdocStringTable.apn[884] ?? KdocStringTable.apo(884, 13768, 1);
    }

    public static string ia()
    {
        return KdocStringTable.apn[885] ?? KdocStringTable.apo(885, 13769, 7);
    }

    public static string iB()
    {
        return KdocStringTable.apn[886] ?? KdocStringTable.apo(886, 13776, 11);
    }

    public static string ib()
    {
        return KdocStringTable.apn[887] ?? KdocStringTable.apo(887, 13787, 13);
    }

    public static string iC()
    {
        return KdocStringTable.apn[888] ?? KdocStringTable.apo(888, 13800, 27);
    }

    public static string ic()
    {
        return KdocStringTable.apn[889] ?? KdocStringTable.apo(889, 13827, 41);
    }

    public static string iD()
    {
        return KdocStringTable.apn[890] ?? KdocStringTable.apo(890, 13868, 27);
    }

    public static string id()
    {
        return KdocStringTable.apn[891] ?? KdocStringTable.apo(891, 13895, 24);
    }

    public static string iE()
    {
        return KdocStringTable.apn[892] ?? KdocStringTable.apo(892, 13919, 15);
    }

    public static string ie()
    {
        return KdocStringTable.apn[893] ?? KdocStringTable.apo(893, 13934, 16);
    }

    public static string iF()
    {
        return KdocStringTable.apn[894] ?? KdocStringTable.apo(894, 13950, 17);
    }

    public static string @if()
    {
        // The @ prefix is needed because "if" is a C# keyword. Callers must write KdocStringTable.@if(), and
        // removing the prefix stops the method from compiling.
        return KdocStringTable.apn[895] ?? KdocStringTable.apo(895, 13967, 38);
    }

    public static string iG()
    {
        return KdocStringTable.apn[896] ?? KdocStringTable.apo(896, 14005, 4);
    }

    public static string ig()
    {
        return KdocStringTable.apn[897] ?? KdocStringTable.apo(897, 14009, 6);
    }

    public static string iH()
    {
        return KdocStringTable.apn[898] ?? KdocStringTable.apo(898, 14015, 13);
    }

    public static string ih()
    {
        return KdocStringTable.apn[899] ?? KdocStringTable.apo(899, 14028, 9);
    }

    public static string iI()
    {
        return KdocStringTable.apn[900] ?? KdocStringTable.apo(900, 14037, 17);
    }

    public static string ii()
    {
        return KdocStringTable.apn[901] ?? KdocStringTable.apo(901, 14054, 11);
    }

    public static string iJ()
    {
        return KdocStringTable.apn[902] ?? KdocStringTable.apo(902, 14065, 15);
    }

    public static string ij()
    {
        return KdocStringTable.apn[903] ?? KdocStringTable.apo(903, 14080, 16);
    }

    public static string iK()
    {
        return KdocStringTable.apn[904] ?? KdocStringTable.apo(904, 14096, 13);
    }

    public static string ik()
    {
        return KdocStringTable.apn[905] ?? KdocStringTable.apo(905, 14109, 9);
    }

    public static string iL()
    {
        return KdocStringTable.apn[906] ?? KdocStringTable.apo(906, 14118, 6);
    }

    public static string il()
    {
        return KdocStringTable.apn[907] ?? KdocStringTable.apo(907, 14124, 5);
    }

    public static string iM()
    {
        return KdocStringTable.apn[908] ?? KdocStringTable.apo(908, 14129, 6);
    }

    public static string im()
    {
        return KdocStringTable.apn[909] ?? KdocStringTable.apo(909, 14135, 5);
    }

    public static string iN()
    {
        return KdocStringTable.apn[910] ?? KdocStringTable.apo(910, 14140, 6);
    }

    public static string @in()
    {
        // The @ prefix is needed because "in" is a C# keyword. Callers must write KdocStringTable.@in().
        return KdocStringTable.apn[911] ?? KdocStringTable.apo(911, 14146, 7);
    }

    public static string iO()
    {
        return KdocStringTable.apn[912] ?? KdocStringTable.apo(912, 14153, 7);
    }

    public static string io()
    {
        return KdocStringTable.apn[913] ?? KdocStringTable.apo(913, 14160, 7);
    }

    public static string iP()
    {
        return KdocStringTable.apn[914] ?? KdocStringTable.apo(914, 14167, 7);
    }

    public static string ip()
    {
        return KdocStringTable.apn[915] ?? KdocStringTable.apo(915, 14174, 7);
    }

    public static string iQ()
    {
        return KdocStringTable.apn[916] ?? KdocStringTable.apo(916, 14181, 7);
    }

    public static string iq()
    {
        return KdocStringTable.apn[917] ?? KdocStringTable.apo(917, 14188, 10);
    }

    public static string iR()
    {
        return KdocStringTable.apn[918] ?? KdocStringTable.apo(918, 14198, 10);
    }

    public static string ir()
    {
        return KdocStringTable.apn[919] ?? KdocStringTable.apo(919, 14208, 11);
    }

    public static string iS()
    {
        return KdocStringTable.apn[920] ?? KdocStringTable.apo(920, 14219, 10);
    }

    public static string @is()
    {
        // The @ prefix is needed because "is" is a C# keyword. Callers must write KdocStringTable.@is().
        return KdocStringTable.apn[921] ?? KdocStringTable.apo(921, 14229, 12);
    }

    public static string iT()
    {
        return KdocStringTable.apn[922] ?? KdocStringTable.apo(922, 14241, 22);
    }

    public static string it()
    {
        return KdocStringTable.apn[923] ?? KdocStringTable.apo(923, 14263, 12);
    }

    public static string iU()
    {
        return KdocStringTable.apn[924] ?? KdocStringTable.apo(924, 14275, 12);
    }

    public static string iu()
    {
        return KdocStringTable.apn[925] ?? KdocStringTable.apo(925, 14287, 6);
    }

    public static string iV()
    {
        return KdocStringTable.apn[926] ?? KdocStringTable.apo(926, 14293, 6);
    }

    public static string iv()
    {
        return KdocStringTable.apn[927] ?? KdocStringTable.apo(927, 14299, 5);
    }

    public static string iW()
    {
        return KdocStringTable.apn[928] ?? KdocStringTable.apo(928, 14304, 9);
    }

    public static string iw()
    {
        return KdocStringTable.apn[929] ?? KdocStringTable.apo(929, 14313, 6);
    }

    public static string iX()
    {
        return KdocStringTable.apn[930] ?? KdocStringTable.apo(930, 14319, 9);
    }

    public static string ix()
    {
        return KdocStringTable.apn[931] ?? KdocStringTable.apo(931, 14328, 11);
    }

    public static string iY()
    {
        return KdocStringTable.apn[932] ?? KdocStringTable.apo(932, 14339, 17);
    }

    public static string iy()
    {
        return KdocStringTable.apn[933] ?? KdocStringTable.apo(933, 14356, 29);
    }

    public static string iZ()
    {
        return KdocStringTable.apn[934] ?? KdocStringTable.apo(934, 14385, 17);
    }

    public static string iz()
    {
        // Slot 935 spans 80 positions, from 14402 through 14481, which is why slot 936 starts at
        // 14482.
        return KdocStringTable.apn[935] ?? KdocStringTable.apo(935, 14402, 80);
    }

    public static string JA()
    {
        return KdocStringTable.apn[936] ?? KdocStringTable.apo(936, 14482, 40);
    }

    public static string Ja()
    {
        return KdocStringTable.apn[937] ?? KdocStringTable.apo(937, 14522, 5);
    }

    public static string JB()
    {
        return KdocStringTable.apn[938] ?? KdocStringTable.apo(938, 14527, 7);
    }

    public static string Jb()
    {
        return KdocStringTable.apn[939] ?? KdocStringTable.apo(939, 14534, 13);
    }

    public static string JC()
    {
        return KdocStringTable.apn[940] ?? KdocStringTable.apo(940, 14547, 8);
    }

    public static string Jc()
    {
        return KdocStringTable.apn[941] ?? KdocStringTable.apo(941, 14555, 10);
    }

    public static string JD()
    {
        return KdocStringTable.apn[942] ?? KdocStringTable.apo(942, 14565, 9);
    }

    public static string Jd()
    {
        return KdocStringTable.apn[943] ?? KdocStringTable.apo(943, 14574, 5);
    }

    public static string JE()
    {
        return KdocStringTable.apn[944] ?? KdocStringTable.apo(944, 14579, 6);
    }

    public static string Je()
    {
        return KdocStringTable.apn[945] ?? KdocStringTable.apo(945, 14585, 10);
    }

    public static string JF()
    {
        return KdocStringTable.apn[946] ?? KdocStringTable.apo(946, 14595, 7);
    }

    public static string Jf()
    {
        return KdocStringTable.apn[947] ?? KdocStringTable.apo(947, 14602, 11);
    }

    public static string JG()
    {
        return KdocStringTable.apn[948] ?? KdocStringTable.apo(948, 14613, 10);
    }

    public static string Jg()
    {
        return KdocStringTable.apn[949] ?? KdocStringTable.apo(949, 14623, 9);
    }

    public static string JH()
    {
        return KdocStringTable.apn[950] ?? KdocStringTable.apo(950, 14632, 7);
    }

    public static string Jh()
    {
        return KdocStringTable.apn[951] ?? KdocStringTable.apo(951, 14639, 16);
    }

    public static string JI()
    {
        return KdocStringTable.apn[952] ?? KdocStringTable.apo(952, 14655, 4);
    }

    public static string Ji()
    {
        return KdocStringTable.apn[953] ?? KdocStringTable.apo(953, 14659, 4);
    }

    public static string JJ()
    {
        return KdocStringTable.apn[954] ?? KdocStringTable.apo(954, 14663, 6);
    }

    public static string Jj()
    {
        return KdocStringTable.apn[955] ?? KdocStringTable.apo(955, 14669, 9);
    }

    public static string JK()
    {
        return KdocStringTable.apn[956] ?? KdocStringTable.apo(956, 14678, 3);
    }

    public static string Jk()
    {
        return KdocStringTable.apn[957] ?? KdocStringTable.apo(957, 14681, 7);
    }

    public static string JL()
    {
        return KdocStringTable.apn[958] ?? KdocStringTable.apo(958, 14688, 10);
    }

    public static string Jl()
    {
        return KdocStringTable.apn[959] ?? KdocStringTable.apo(959, 14698, 8);
    }

    public static string JM()
    {
        return KdocStringTable.apn[960] ?? KdocStringTable.apo(960, 14706, 10);
    }

    public static string Jm()
    {
        return KdocStringTable.apn[961] ?? KdocStringTable.apo(961, 14716, 13);
    }

    public static string JN()
    {
        return KdocStringTable.apn[962] ?? KdocStringTable.apo(962, 14729, 8);
    }

    public static string Jn()
    {
        return KdocStringTable.apn[963] ?? KdocStringTable.apo(963, 14737, 11);
    }

    public static string JO()
    {
        return KdocStringTable.apn[964] ?? KdocStringTable.apo(964, 14748, 9);
    }

    public static string Jo()
    {
        return KdocStringTable.apn[965] ?? KdocStringTable.apo(965, 14757, 7);
    }

    public static string JP()
    {
        return KdocStringTable.apn[966] ?? KdocStringTable.apo(966, 14764, 10);
    }

    public static string Jp()
    {
        return KdocStringTable.apn[967] ?? KdocStringTable.apo(967, 14774, 12);
    }

    public static string JQ()
    {
        return KdocStringTable.apn[968] ?? KdocStringTable.apo(968, 14786, 17);
    }

    public static string Jq()
    {
        return KdocStringTable.apn[969] ?? KdocStringTable.apo(969, 14803, 6);
    }

    public static string JR()
    {
        return KdocStringTable.apn[970] ?? KdocStringTable.apo(970, 14809, 4);
    }

    public static string Jr()
    {
        return KdocStringTable.apn[971] ?? KdocStringTable.apo(971, 14813, 4);
    }

    public static string JS()
    {
        return KdocStringTable.apn[972] ?? KdocStringTable.apo(972, 14817, 12);
    }

    public static string Js()
    {
        return KdocStringTable.apn[973] ?? KdocStringTable.apo(973, 14829, 9);
    }

    public static string JT()
    {
        return KdocStringTable.apn[974] ?? KdocStringTable.apo(974, 14838, 10);
    }

    public static string Jt()
    {
        return KdocStringTable.apn[975] ?? KdocStringTable.apo(975, 14848, 7);
    }

    public static string JU()
    {
        return KdocStringTable.apn[976] ?? KdocStringTable.apo(976, 14855, 9);
    }

    public static string Ju()
    {
        return KdocStringTable.apn[977] ?? KdocStringTable.apo(977, 14864, 5);
    }

    public static string JV()
    {
        return KdocStringTable.apn[978] ?? KdocStringTable.apo(978, 14869, 9);
    }

    public static string Jv()
    {
        return KdocStringTable.apn[979] ?? KdocStringTable.apo(979, 14878, 10);
    }

    public static string JW()
    {
        return KdocStringTable.apn[980] ?? KdocStringTable.apo(980, 14888, 10);
    }

    public static string Jw()
    {
        return KdocStringTable.apn[981] ?? KdocStringTable.apo(981, 14898, 13);
    }

    public static string JX()
    {
        return KdocStringTable.apn[982] ?? KdocStringTable.apo(982, 14911, 9);
    }

    public static string Jx()
    {
        return KdocStringTable.apn[983] ?? KdocStringTable.apo(983, 14920, 8);
    }

    public static string JY()
    {
        return KdocStringTable.apn[984] ?? KdocStringTable.apo(984, 14928, 11);
    }

    public static string Jy()
    {
        return KdocStringTable.apn[985] ?? KdocStringTable.apo(985, 14939, 11);
    }

    public static string JZ()
    {
        return KdocStringTable.apn[986] ?? KdocStringTable.apo(986, 14950, 5);
    }

    public static string Jz()
    {
        return KdocStringTable.apn[987] ?? KdocStringTable.apo(987, 14955, 5);
    }

    public static string jA()
    {
        return KdocStringTable.apn[988] ?? KdocStringTable.apo(988, 14960, 9);
    }

    public static string ja()
    {
        return KdocStringTable.apn[989] ?? KdocStringTable.apo(989, 14969, 10);
    }

    public static string jB()
    {
        return KdocStringTable.apn[990] ?? KdocStringTable.apo(990, 14979, 11);
    }

    public static string jb()
    {
        return KdocStringTable.apn[991] ?? KdocStringTable.apo(991, 14990, 11);
    }

    public static string jC()
    {
        return KdocStringTable.apn[992] ?? KdocStringTable.apo(992, 15001, 10);
    }

    public static string jc()
    {
        return KdocStringTable.apn[993] ?? KdocStringTable.apo(993, 15011, 10);
    }

    public static string jD()
    {
        return KdocStringTable.apn[994] ?? KdocStringTable.apo(994, 15021, 13);
    }

    public static string jd()
    {
        return KdocStringTable.apn[995] ?? KdocStringTable.apo(995, 15034, 8);
    }

    public static string jE()
    {
        return KdocStringTable.apn[996] ?? KdocStringTable.apo(996, 15042, 11);
    }

    public static string je()
    {
        return KdocStringTable.apn[997] ?? KdocStringTable.apo(997, 15053, 17);
    }

    public static string jF()
    {
        return KdocStringTable.apn[998] ?? KdocStringTable.apo(998, 15070, 16);
    }

    public static string jf()
    {
        return KdocStringTable.apn[999] ?? KdocStringTable.apo(999, 15086, 11);
    }

    public static string jG()
    {
        // The slot index passes 1000 here, but the packing rule is unchanged: 14990 + 11 = 15001
        // for slot 992, and the same chain of sums leads to 15097 for this slot.
        return KdocStringTable.apn[1000] ?? KdocStringTable.apo(1000, 15097, 6);
    }

    public static string jg()
    {
        return KdocStringTable.apn[1001] ?? KdocStringTable.apo(1001, 15103, 14);
    }

    public static string jH()
    {
        return KdocStringTable.apn[1002] ?? KdocStringTable.apo(1002, 15117, 13);
    }

    public static string jh()
    {
        return KdocStringTable.apn[1003] ?? KdocStringTable.apo(1003, 15130, 15);
    }

    public static string jI()
    {
        return KdocStringTable.apn[1004] ?? KdocStringTable.apo(1004, 15145, 12);
    }

    public static string ji()
    {
        return KdocStringTable.apn[1005] ?? KdocStringTable.apo(1005, 15157, 8);
    }

    public static string jJ()
    {
        return KdocStringTable.apn[1006] ?? KdocStringTable.apo(1006, 15165, 8);
    }

    public static string jj()
    {
        return KdocStringTable.apn[1007] ?? KdocStringTable.apo(1007, 15173, 9);
    }

    public static string jK()
    {
        return KdocStringTable.apn[1008] ?? KdocStringTable.apo(1008, 15182, 12);
    }

    public static string jk()
    {
        return KdocStringTable.apn[1009] ?? KdocStringTable.apo(1009, 15194, 11);
    }

    public static string jL()
    {
        return KdocStringTable.apn[1010] ?? KdocStringTable.apo(1010, 15205, 11);
    }

    public static string jl()
    {
        return KdocStringTable.apn[1011] ?? KdocStringTable.apo(1011, 15216, 10);
    }

    public static string jM()
    {
        return KdocStringTable.apn[1012] ?? KdocStringTable.apo(1012, 15226, 11);
    }

    public static string jm()
    {
        return KdocStringTable.apn[1013] ?? KdocStringTable.apo(1013, 15237, 8);
    }

    public static string jN()
    {
        return KdocStringTable.apn[1014] ?? KdocStringTable.apo(1014, 15245, 15);
    }

    public static string jn()
    {
        return KdocStringTable.apn[1015] ?? KdocStringTable.apo(1015, 15260, 9);
    }

    public static string jO()
    {
        return KdocStringTable.apn[1016] ?? KdocStringTable.apo(1016, 15269, 15);
    }

    public static string jo()
    {
        return KdocStringTable.apn[1017] ?? KdocStringTable.apo(1017, 15284, 15);
    }

    public static string jP()
    {
        return KdocStringTable.apn[1018] ?? KdocStringTable.apo(1018, 15299, 15);
    }

    public static string jp()
    {
        return KdocStringTable.apn[1019] ?? KdocStringTable.apo(1019, 15314, 25);
    }

    public static string jQ()
    {
        return KdocStringTable.apn[1020] ?? KdocStringTable.apo(1020, 15339, 21);
    }

    public static string jq()
    {
        return KdocStringTable.apn[1021] ?? KdocStringTable.apo(1021, 15360, 15);
    }

    public static string jR()
    {
        return KdocStringTable.apn[1022] ?? KdocStringTable.apo(1022, 15375, 8);
    }

    public static string jr()
    {
        return KdocStringTable.apn[1023] ?? KdocStringTable.apo(1023, 15383, 15);
    }

    public static string jS()
    {
        return KdocStringTable.apn[1024] ?? KdocStringTable.apo(1024, 15398, 16);
    }

    public static string js()
    {
        return KdocStringTable.apn[1025] ?? KdocStringTable.apo(1025, 15414, 19);
    }

    public static string jT()
    {
        return KdocStringTable.apn[1026] ?? KdocStringTable.apo(1026, 15433, 9);
    }

    public static string jt()
    {
        return KdocStringTable.apn[1027] ?? KdocStringTable.apo(1027, 15442, 12);
    }

    public static string jU()
    {
        return KdocStringTable.apn[1028] ?? KdocStringTable.apo(1028, 15454, 4);
    }

    public static string ju()
    {
        return KdocStringTable.apn[1029] ?? KdocStringTable.apo(1029, 15458, 13);
    }

    public static string jV()
    {
        return KdocStringTable.apn[1030] ?? KdocStringTable.apo(1030, 15471, 10);
    }

    public static string jv()
    {
        return KdocStringTable.apn[1031] ?? KdocStringTable.apo(1031, 15481, 11);
    }

    public static string jW()
    {
        return KdocStringTable.apn[1032] ?? KdocStringTable.apo(1032, 15492, 16);
    }

    public static string jw()
    {
        return KdocStringTable.apn[1033] ?? KdocStringTable.apo(1033, 15508, 19);
    }

    public static string jX()
    {
        return KdocStringTable.apn[1034] ?? KdocStringTable.apo(1034, 15527, 8);
    }

    public static string jx()
    {
        return KdocStringTable.apn[1035] ?? KdocStringTable.apo(1035, 15535, 11);
    }

    public static string jY()
    {
        return KdocStringTable.apn[1036] ?? KdocStringTable.apo(1036, 15546, 4);
    }

    public static string jy()
    {
        return KdocStringTable.apn[1037] ?? KdocStringTable.apo(1037, 15550, 9);
    }

    public static string jZ()
    {
        return KdocStringTable.apn[1038] ?? KdocStringTable.apo(1038, 15559, 11);
    }

    public static string jz()
    {
        return KdocStringTable.apn[1039] ?? KdocStringTable.apo(1039, 15570, 5);
    }

    public static string KA()
    {
        return KdocStringTable.apn[1040] ?? KdocStringTable.apo(1040, 15575, 9);
    }

    public static string Ka()
    {
        return KdocStringTable.apn[1041] ?? KdocStringTable.apo(1041, 15584, 13);
    }

    public static string KB()
    {
        return KdocStringTable.apn[1042] ?? KdocStringTable.apo(1042, 15597, 14);
    }

    public static string Kb()
    {
        return KdocStringTable.apn[1043] ?? KdocStringTable.apo(1043, 15611, 13);
    }

    public static string KC()
    {
        return KdocStringTable.apn[1044] ?? KdocStringTable.apo(1044, 15624, 5);
    }

    public static string Kc()
    {
        return KdocStringTable.apn[1045] ?? KdocStringTable.apo(1045, 15629, 8);
    }

    public static string KD()
    {
        return KdocStringTable.apn[1046] ?? KdocStringTable.apo(1046, 15637, 15);
    }

    public static string Kd()
    {
        // Slot 1047 spans 90 positions, from 15652 through 15741, so slot 1048 starts at 15742.
        return KdocStringTable.apn[1047] ?? KdocStringTable.apo(1047, 15652, 90);
    }

    public static string KE()
    {
        return KdocStringTable.apn[1048] ?? KdocStringTable.apo(1048, 15742, 7);
    }

    public static string Ke()
    {
        return KdocStringTable.apn[1049] ?? KdocStringTable.apo(1049, 15749, 8);
    }

    public static string KF()
    {
        return KdocStringTable.apn[1050] ?? KdocStringTable.apo(1050, 15757, 12);
    }

    public static string Kf()
    {
        return KdocStringTable.apn[1051] ?? KdocStringTable.apo(1051, 15769, 12);
    }

    public static string KG()
    {
        return KdocStringTable.apn[1052] ?? KdocStringTable.apo(1052, 15781, 17);
    }

    public static string Kg()
    {
        return KdocStringTable.apn[1053] ?? KdocStringTable.apo(1053, 15798, 18);
    }

    public static string KH()
    {
        return KdocStringTable.apn[1054] ?? KdocStringTable.apo(1054, 15816, 8);
    }

    public static string Kh()
    {
        return KdocStringTable.apn[1055] ?? KdocStringTable.apo(1055, 15824, 8);
    }

    public static string KI()
    {
        return KdocStringTable.apn[1056] ?? KdocStringTable.apo(1056, 15832, 9);
    }

    public static string Ki()
    {
        return KdocStringTable.apn[1057] ?? KdocStringTable.apo(1057, 15841, 9);
    }

    public static string KJ()
    {
        return KdocStringTable.apn[1058] ?? KdocStringTable.apo(1058, 15850, 9);
    }

    public static string Kj()
    {
        return KdocStringTable.apn[1059] ?? KdocStringTable.apo(1059, 15859, 13);
    }

    public static string KK()
    {
        return KdocStringTable.apn[1060] ?? KdocStringTable.apo(1060, 15872, 9);
    }

    public static string Kk()
    {
        // Slots 1061 through 1066 each span a single position, at 15881, 15882, 15883, 15884,
        // 15885 and 15886. Slot 1067 starts at 15887.
        return KdocStringTable.apn[1061] ?? KdocStringTable.apo(1061, 15881, 1);
    }

    public static string KL()
    {
        return KdocStringTable.apn[1062] ?? KdocStringTable.apo(1062, 15882, 1);
    }

    public static string Kl()
    {
        return KdocStringTable.apn[1063] ?? KdocStringTable.apo(1063, 15883, 1);
    }

    public static string KM()
    {
        return KdocStringTable.apn[1064] ?? KdocStringTable.apo(1064, 15884, 1);
    }

    public static string Km()
    {
        return KdocStringTable.apn[1065] ?? KdocStringTable.apo(1065, 15885, 1);
    }

    public static string KN()
    {
        return KdocStringTable.apn[1066] ?? KdocStringTable.apo(1066, 15886, 1);
    }

    public static string Kn()
    {
        // After the run of single-position slots, lengths return to several positions. Slot 1067
        // spans 8 positions, from 15887 through 15894, and slot 1068 starts at 15895.
        return KdocStringTable.apn[1067] ?? KdocStringTable.apo(1067, 15887, 8);
    }

    public static string KO()
    {
        return KdocStringTable.apn[1068] ?? KdocStringTable.apo(1068, 15895, 8);
    }

    public static string Ko()
    {
        return KdocStringTable.apn[1069] ?? KdocStringTable.apo(1069, 15903, 14);
    }

    public static string KP()
    {
        return KdocStringTable.apn[1070] ?? KdocStringTable.apo(1070, 15917, 13);
    }

    public static string Kp()
    {
        return KdocStringTable.apn[1071] ?? KdocStringTable.apo(1071, 15930, 15);
    }

    public static string KQ()
    {
        return KdocStringTable.apn[1072] ?? KdocStringTable.apo(1072, 15945, 6);
    }

    public static string Kq()
    {
        return KdocStringTable.apn[1073] ?? KdocStringTable.apo(1073, 15951, 12);
    }

    public static string KR()
    {
        return KdocStringTable.apn[1074] ?? KdocStringTable.apo(1074, 15963, 9);
    }

    public static string Kr()
    {
        return KdocStringTable.apn[1075] ?? KdocStringTable.apo(1075, 15972, 10);
    }

    public static string KS()
    {
        return KdocStringTable.apn[1076] ?? KdocStringTable.apo(1076, 15982, 13);
    }

    public static string Ks()
    {
        return KdocStringTable.apn[1077] ?? KdocStringTable.apo(1077, 15995, 10);
    }

    public static string KT()
    {
        return KdocStringTable.apn[1078] ?? KdocStringTable.apo(1078, 16005, 5);
    }

    public static string Kt()
    {
        return KdocStringTable.apn[1079] ?? KdocStringTable.apo(1079, 16010, 6);
    }

    public static string KU()
    {
        return KdocStringTable.apn[1080] ?? KdocStringTable.apo(1080, 16016, 3);
    }

    public static string Ku()
    {
        return KdocStringTable.apn[1081] ?? KdocStringTable.apo(1081, 16019, 10);
    }

    public static string KV()
    {
        return KdocStringTable.apn[1082] ?? KdocStringTable.apo(1082, 16029, 10);
    }

    public static string Kv()
    {
        return KdocStringTable.apn[1083] ?? KdocStringTable.apo(1083, 16039, 11);
    }

    public static string KW()
    {
        return KdocStringTable.apn[1084] ?? KdocStringTable.apo(1084, 16050, 11);
    }

    public static string Kw()
    {
        return KdocStringTable.apn[1085] ?? KdocStringTable.apo(1085, 16061, 16);
    }

    public static string KX()
    {
        return KdocStringTable.apn[1086] ?? KdocStringTable.apo(1086, 16077, 14);
    }

    public static string Kx()
    {
        return KdocStringTable.apn[1087] ?? KdocStringTable.apo(1087, 16091, 10);
    }

    public static string KY()
    {
        return KdocStringTable.apn[1088] ?? KdocStringTable.apo(1088, 16101, 6);
    }

    public static string Ky()
    {
        return KdocStringTable.apn[1089] ?? KdocStringTable.apo(1089, 16107, 11);
    }

    public static string KZ()
    {
        return KdocStringTable.apn[1090] ?? KdocStringTable.apo(1090, 16118, 11);
    }

    public static string Kz()
    {
        return KdocStringTable.apn[1091] ?? KdocStringTable.apo(1091, 16129, 9);
    }

    public static string kA()
    {
        return KdocStringTable.apn[1092] ?? KdocStringTable.apo(1092, 16138, 12);
    }

    public static string ka()
    {
        return KdocStringTable.apn[1093] ?? KdocStringTable.apo(1093, 16150, 10);
    }

    public static string kB()
    {
        return KdocStringTable.apn[1094] ?? KdocStringTable.apo(1094, 16160, 5);
    }

    public static string kb()
    {
        return KdocStringTable.apn[1095] ?? KdocStringTable.apo(1095, 16165, 11);
    }

    public static string kC()
    {
        return KdocStringTable.apn[1096] ?? KdocStringTable.apo(1096, 16176, 6);
    }

    public static string kc()
    {
        return KdocStringTable.apn[1097] ?? KdocStringTable.apo(1097, 16182, 10);
    }

    public static string kD()
    {
        return KdocStringTable.apn[1098] ?? KdocStringTable.apo(1098, 16192, 7);
    }

    public static string kd()
    {
        return KdocStringTable.apn[1099] ?? KdocStringTable.apo(1099, 16199, 9);
    }

    public static string kE()
    {
        return KdocStringTable.apn[1100] ?? KdocStringTable.apo(1100, 16208, 13);
    }

    public static string ke()
    {
        return KdocStringTable.apn[1101] ?? KdocStringTable.apo(1101, 16221, 12);
    }

    public static string kF()
    {
        return KdocStringTable.apn[1102] ?? KdocStringTable.apo(1102, 16233, 10);
    }

    public static string kf()
    {
        return KdocStringTable.apn[1103] ?? KdocStringTable.apo(1103, 16243, 9);
    }

    public static string kG()
    {
        return KdocStringTable.apn[1104] ?? KdocStringTable.apo(1104, 16252, 9);
    }

    public static string kg()
    {
        return KdocStringTable.apn[1105] ?? KdocStringTable.apo(1105, 16261, 9);
    }

    public static string kH()
    {
        return KdocStringTable.apn[1106] ?? KdocStringTable.apo(1106, 16270, 11);
    }

    public static string kh()
    {
        return KdocStringTable.apn[1107] ?? KdocStringTable.apo(1107, 16281, 5);
    }

    public static string kI()
    {
        return KdocStringTable.apn[1108] ?? KdocStringTable.apo(1108, 16286, 7);
    }

    public static string ki()
    {
        return KdocStringTable.apn[1109] ?? KdocStringTable.apo(1109, 16293, 7);
    }

    public static string kJ()
    {
        return KdocStringTable.apn[1110] ?? KdocStringTable.apo(1110, 16300, 8);
    }

    public static string kj()
    {
        return KdocStringTable.apn[1111] ?? KdocStringTable.apo(1111, 16308, 8);
    }

    public static string kK()
    {
        return KdocStringTable.apn[1112] ?? KdocStringTable.apo(1112, 16316, 16);
    }

    public static string kk()
    {
        return KdocStringTable.apn[1113] ?? KdocStringTable.apo(1113, 16332, 6);
    }

    public static string kL()
    {
        return KdocStringTable.apn[1114] ?? KdocStringTable.apo(1114, 16338, 11);
    }

    public static string kl()
    {
        return KdocStringTable.apn[1115] ?? KdocStringTable.apo(1115, 16349, 3);
    }

    public static string kM()
    {
        return KdocStringTable.apn[1116] ?? KdocStringTable.apo(1116, 16352, 8);
    }

    public static string km()
    {
        // Slot 1117 is the highest slot used in this file. It starts at 16360 and spans 8
        // positions, so its span ends at 16367.
        return KdocStringTable.apn[1117] ?? KdocStringTable.apo(1117, 16360, 8);
    }
}
