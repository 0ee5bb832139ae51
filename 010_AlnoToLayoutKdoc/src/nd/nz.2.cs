namespace nd;

internal partial class nz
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
        return nz.apn[750] ?? nz.apo(750, 11929, 4);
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
        return nz.apn[751] ?? nz.apo(751, 11933, 4);
    }

    public static string HM()
    {
        // The null check and the call to apo are not locked. Two threads that both find slot 752
        // null will each make their own call to apo.
        return nz.apn[752] ?? nz.apo(752, 11937, 10);
    }

    public static string Hm()
    {
        // The offsets come from a running sum of lengths. Slot 752 starts at 11937 and spans 10,
        // so this slot starts at 11947, and 11947 + 21 = 11968 is where slot 754 begins.
        return nz.apn[753] ?? nz.apo(753, 11947, 21);
    }

    public static string HN()
    {
        return nz.apn[754] ?? nz.apo(754, 11968, 18);
    }

    public static string Hn()
    {
        return nz.apn[755] ?? nz.apo(755, 11986, 5);
    }

    public static string HO()
    {
        return nz.apn[756] ?? nz.apo(756, 11991, 11);
    }

    public static string Ho()
    {
        return nz.apn[757] ?? nz.apo(757, 12002, 6);
    }

    public static string HP()
    {
        return nz.apn[758] ?? nz.apo(758, 12008, 11);
    }

    public static string Hp()
    {
        return nz.apn[759] ?? nz.apo(759, 12019, 6);
    }

    public static string HQ()
    {
        return nz.apn[760] ?? nz.apo(760, 12025, 15);
    }

    public static string Hq()
    {
        return nz.apn[761] ?? nz.apo(761, 12040, 5);
    }

    public static string HR()
    {
        return nz.apn[762] ?? nz.apo(762, 12045, 4);
    }

    public static string Hr()
    {
        return nz.apn[763] ?? nz.apo(763, 12049, 14);
    }

    public static string HS()
    {
        return nz.apn[764] ?? nz.apo(764, 12063, 6);
    }

    public static string Hs()
    {
        return nz.apn[765] ?? nz.apo(765, 12069, 7);
    }

    public static string HT()
    {
        return nz.apn[766] ?? nz.apo(766, 12076, 6);
    }

    public static string Ht()
    {
        return nz.apn[767] ?? nz.apo(767, 12082, 7);
    }

    public static string HU()
    {
        return nz.apn[768] ?? nz.apo(768, 12089, 6);
    }

    public static string Hu()
    {
        // The lengths vary widely from slot to slot. This one spans 43 positions, from 12095
        // through 12137, and slot 770 begins at 12138.
        return nz.apn[769] ?? nz.apo(769, 12095, 43);
    }

    public static string HV()
    {
        return nz.apn[770] ?? nz.apo(770, 12138, 8);
    }

    public static string Hv()
    {
        return nz.apn[771] ?? nz.apo(771, 12146, 15);
    }

    public static string HW()
    {
        return nz.apn[772] ?? nz.apo(772, 12161, 19);
    }

    public static string Hw()
    {
        return nz.apn[773] ?? nz.apo(773, 12180, 15);
    }

    public static string HX()
    {
        return nz.apn[774] ?? nz.apo(774, 12195, 16);
    }

    public static string Hx()
    {
        return nz.apn[775] ?? nz.apo(775, 12211, 17);
    }

    public static string HY()
    {
        return nz.apn[776] ?? nz.apo(776, 12228, 17);
    }

    public static string Hy()
    {
        return nz.apn[777] ?? nz.apo(777, 12245, 13);
    }

    public static string HZ()
    {
        return nz.apn[778] ?? nz.apo(778, 12258, 14);
    }

    public static string Hz()
    {
        return nz.apn[779] ?? nz.apo(779, 12272, 15);
    }

    public static string hA()
    {
        return nz.apn[780] ?? nz.apo(780, 12287, 10);
    }

    public static string ha()
    {
        return nz.apn[781] ?? nz.apo(781, 12297, 10);
    }

    public static string hB()
    {
        return nz.apn[782] ?? nz.apo(782, 12307, 11);
    }

    public static string hb()
    {
        // Slot 783 spans 60 positions, from 12318 through 12377, so slot 784 starts at 12378.
        return nz.apn[783] ?? nz.apo(783, 12318, 60);
    }

    public static string hC()
    {
        return nz.apn[784] ?? nz.apo(784, 12378, 9);
    }

    public static string hc()
    {
        return nz.apn[785] ?? nz.apo(785, 12387, 4);
    }

    public static string hD()
    {
        return nz.apn[786] ?? nz.apo(786, 12391, 43);
    }

    public static string hd()
    {
        return nz.apn[787] ?? nz.apo(787, 12434, 41);
    }

    public static string hE()
    {
        return nz.apn[788] ?? nz.apo(788, 12475, 4);
    }

    public static string he()
    {
        return nz.apn[789] ?? nz.apo(789, 12479, 8);
    }

    public static string hF()
    {
        return nz.apn[790] ?? nz.apo(790, 12487, 4);
    }

    public static string hf()
    {
        return nz.apn[791] ?? nz.apo(791, 12491, 4);
    }

    public static string hG()
    {
        return nz.apn[792] ?? nz.apo(792, 12495, 4);
    }

    public static string hg()
    {
        return nz.apn[793] ?? nz.apo(793, 12499, 4);
    }

    public static string hH()
    {
        return nz.apn[794] ?? nz.apo(794, 12503, 5);
    }

    public static string hh()
    {
        return nz.apn[795] ?? nz.apo(795, 12508, 5);
    }

    public static string hI()
    {
        return nz.apn[796] ?? nz.apo(796, 12513, 5);
    }

    public static string hi()
    {
        return nz.apn[797] ?? nz.apo(797, 12518, 5);
    }

    public static string hJ()
    {
        return nz.apn[798] ?? nz.apo(798, 12523, 9);
    }

    public static string hj()
    {
        return nz.apn[799] ?? nz.apo(799, 12532, 10);
    }

    public static string hK()
    {
        return nz.apn[800] ?? nz.apo(800, 12542, 10);
    }

    public static string hk()
    {
        return nz.apn[801] ?? nz.apo(801, 12552, 3);
    }

    public static string hL()
    {
        return nz.apn[802] ?? nz.apo(802, 12555, 7);
    }

    public static string hl()
    {
        return nz.apn[803] ?? nz.apo(803, 12562, 7);
    }

    public static string hM()
    {
        return nz.apn[804] ?? nz.apo(804, 12569, 11);
    }

    public static string hm()
    {
        return nz.apn[805] ?? nz.apo(805, 12580, 11);
    }

    public static string hN()
    {
        return nz.apn[806] ?? nz.apo(806, 12591, 8);
    }

    public static string hn()
    {
        return nz.apn[807] ?? nz.apo(807, 12599, 50);
    }

    public static string hO()
    {
        return nz.apn[808] ?? nz.apo(808, 12649, 46);
    }

    public static string ho()
    {
        return nz.apn[809] ?? nz.apo(809, 12695, 13);
    }

    public static string hP()
    {
        return nz.apn[810] ?? nz.apo(810, 12708, 9);
    }

    public static string hp()
    {
        return nz.apn[811] ?? nz.apo(811, 12717, 70);
    }

    public static string hQ()
    {
        // Slot 812 has the longest span among these slots, 104 positions, from 12787 through
        // 12890. Slot 813 starts at 12891.
        return nz.apn[812] ?? nz.apo(812, 12787, 104);
    }

    public static string hq()
    {
        return nz.apn[813] ?? nz.apo(813, 12891, 28);
    }

    public static string hR()
    {
        return nz.apn[814] ?? nz.apo(814, 12919, 37);
    }

    public static string hr()
    {
        return nz.apn[815] ?? nz.apo(815, 12956, 53);
    }

    public static string hS()
    {
        return nz.apn[816] ?? nz.apo(816, 13009, 11);
    }

    public static string hs()
    {
        return nz.apn[817] ?? nz.apo(817, 13020, 4);
    }

    public static string hT()
    {
        return nz.apn[818] ?? nz.apo(818, 13024, 5);
    }

    public static string ht()
    {
        return nz.apn[819] ?? nz.apo(819, 13029, 5);
    }

    public static string hU()
    {
        return nz.apn[820] ?? nz.apo(820, 13034, 5);
    }

    public static string hu()
    {
        return nz.apn[821] ?? nz.apo(821, 13039, 5);
    }

    public static string hV()
    {
        return nz.apn[822] ?? nz.apo(822, 13044, 14);
    }

    public static string hv()
    {
        return nz.apn[823] ?? nz.apo(823, 13058, 11);
    }

    public static string hW()
    {
        return nz.apn[824] ?? nz.apo(824, 13069, 4);
    }

    public static string hw()
    {
        return nz.apn[825] ?? nz.apo(825, 13073, 5);
    }

    public static string hX()
    {
        return nz.apn[826] ?? nz.apo(826, 13078, 7);
    }

    public static string hx()
    {
        return nz.apn[827] ?? nz.apo(827, 13085, 7);
    }

    public static string hY()
    {
        return nz.apn[828] ?? nz.apo(828, 13092, 7);
    }

    public static string hy()
    {
        return nz.apn[829] ?? nz.apo(829, 13099, 53);
    }

    public static string hZ()
    {
        return nz.apn[830] ?? nz.apo(830, 13152, 3);
    }

    public static string hz()
    {
        return nz.apn[831] ?? nz.apo(831, 13155, 5);
    }

    public static string IA()
    {
        return nz.apn[832] ?? nz.apo(832, 13160, 6);
    }

    public static string Ia()
    {
        return nz.apn[833] ?? nz.apo(833, 13166, 4);
    }

    public static string IB()
    {
        return nz.apn[834] ?? nz.apo(834, 13170, 66);
    }

    public static string Ib()
    {
        return nz.apn[835] ?? nz.apo(835, 13236, 12);
    }

    public static string IC()
    {
        return nz.apn[836] ?? nz.apo(836, 13248, 12);
    }

    public static string Ic()
    {
        return nz.apn[837] ?? nz.apo(837, 13260, 11);
    }

    public static string ID()
    {
        return nz.apn[838] ?? nz.apo(838, 13271, 10);
    }

    public static string Id()
    {
        return nz.apn[839] ?? nz.apo(839, 13281, 16);
    }

    public static string IE()
    {
        return nz.apn[840] ?? nz.apo(840, 13297, 11);
    }

    public static string Ie()
    {
        return nz.apn[841] ?? nz.apo(841, 13308, 4);
    }

    public static string IF()
    {
        return nz.apn[842] ?? nz.apo(842, 13312, 67);
    }

    public static string If()
    {
        return nz.apn[843] ?? nz.apo(843, 13379, 60);
    }

    public static string IG()
    {
        return nz.apn[844] ?? nz.apo(844, 13439, 13);
    }

    public static string Ig()
    {
        return nz.apn[845] ?? nz.apo(845, 13452, 8);
    }

    public static string IH()
    {
        return nz.apn[846] ?? nz.apo(846, 13460, 4);
    }

    public static string Ih()
    {
        return nz.apn[847] ?? nz.apo(847, 13464, 5);
    }

    public static string II()
    {
        return nz.apn[848] ?? nz.apo(848, 13469, 5);
    }

    public static string Ii()
    {
        return nz.apn[849] ?? nz.apo(849, 13474, 6);
    }

    public static string IJ()
    {
        return nz.apn[850] ?? nz.apo(850, 13480, 9);
    }

    public static string Ij()
    {
        return nz.apn[851] ?? nz.apo(851, 13489, 9);
    }

    public static string IK()
    {
        return nz.apn[852] ?? nz.apo(852, 13498, 10);
    }

    public static string Ik()
    {
        return nz.apn[853] ?? nz.apo(853, 13508, 10);
    }

    public static string IL()
    {
        return nz.apn[854] ?? nz.apo(854, 13518, 7);
    }

    public static string Il()
    {
        return nz.apn[855] ?? nz.apo(855, 13525, 7);
    }

    public static string IM()
    {
        return nz.apn[856] ?? nz.apo(856, 13532, 11);
    }

    public static string Im()
    {
        return nz.apn[857] ?? nz.apo(857, 13543, 3);
    }

    public static string IN()
    {
        return nz.apn[858] ?? nz.apo(858, 13546, 5);
    }

    public static string In()
    {
        return nz.apn[859] ?? nz.apo(859, 13551, 7);
    }

    public static string IO()
    {
        return nz.apn[860] ?? nz.apo(860, 13558, 4);
    }

    public static string Io()
    {
        return nz.apn[861] ?? nz.apo(861, 13562, 11);
    }

    public static string IP()
    {
        return nz.apn[862] ?? nz.apo(862, 13573, 12);
    }

    public static string Ip()
    {
        return nz.apn[863] ?? nz.apo(863, 13585, 9);
    }

    public static string IQ()
    {
        return nz.apn[864] ?? nz.apo(864, 13594, 4);
    }

    public static string Iq()
    {
        return nz.apn[865] ?? nz.apo(865, 13598, 7);
    }

    public static string IR()
    {
        return nz.apn[866] ?? nz.apo(866, 13605, 4);
    }

    public static string Ir()
    {
        return nz.apn[867] ?? nz.apo(867, 13609, 8);
    }

    public static string IS()
    {
        return nz.apn[868] ?? nz.apo(868, 13617, 13);
    }

    public static string Is()
    {
        return nz.apn[869] ?? nz.apo(869, 13630, 7);
    }

    public static string IT()
    {
        return nz.apn[870] ?? nz.apo(870, 13637, 17);
    }

    public static string It()
    {
        return nz.apn[871] ?? nz.apo(871, 13654, 13);
    }

    public static string IU()
    {
        return nz.apn[872] ?? nz.apo(872, 13667, 11);
    }

    public static string Iu()
    {
        return nz.apn[873] ?? nz.apo(873, 13678, 12);
    }

    public static string IV()
    {
        return nz.apn[874] ?? nz.apo(874, 13690, 12);
    }

    public static string Iv()
    {
        return nz.apn[875] ?? nz.apo(875, 13702, 7);
    }

    public static string IW()
    {
        return nz.apn[876] ?? nz.apo(876, 13709, 15);
    }

    public static string Iw()
    {
        return nz.apn[877] ?? nz.apo(877, 13724, 17);
    }

    public static string IX()
    {
        return nz.apn[878] ?? nz.apo(878, 13741, 8);
    }

    public static string Ix()
    {
        return nz.apn[879] ?? nz.apo(879, 13749, 14);
    }

    public static string IY()
    {
        // Slot 880 spans 2 positions from 13763, so the next start is 13765.
        return nz.apn[880] ?? nz.apo(880, 13763, 2);
    }

    public static string Iy()
    {
        // Slots 881 through 884 each span a single position. Their starts therefore advance by one
        // each time: 13765, 13766, 13767 and 13768. Slot 885 then starts at 13769.
        return nz.apn[881] ?? nz.apo(881, 13765, 1);
    }

    public static string IZ()
    {
        return nz.apn[882] ?? nz.apo(882, 13766, 1);
    }

    public static string Iz()
    {
        return nz.apn[883] ?? nz.apo(883, 13767, 1);
    }

    public static string iA()
    {
        return nz.apn[884] ?? nz.apo(884, 13768, 1);
    }

    public static string ia()
    {
        return nz.apn[885] ?? nz.apo(885, 13769, 7);
    }

    public static string iB()
    {
        return nz.apn[886] ?? nz.apo(886, 13776, 11);
    }

    public static string ib()
    {
        return nz.apn[887] ?? nz.apo(887, 13787, 13);
    }

    public static string iC()
    {
        return nz.apn[888] ?? nz.apo(888, 13800, 27);
    }

    public static string ic()
    {
        return nz.apn[889] ?? nz.apo(889, 13827, 41);
    }

    public static string iD()
    {
        return nz.apn[890] ?? nz.apo(890, 13868, 27);
    }

    public static string id()
    {
        return nz.apn[891] ?? nz.apo(891, 13895, 24);
    }

    public static string iE()
    {
        return nz.apn[892] ?? nz.apo(892, 13919, 15);
    }

    public static string ie()
    {
        return nz.apn[893] ?? nz.apo(893, 13934, 16);
    }

    public static string iF()
    {
        return nz.apn[894] ?? nz.apo(894, 13950, 17);
    }

    public static string @if()
    {
        // The @ prefix is needed because "if" is a C# keyword. Callers must write nz.@if(), and
        // removing the prefix stops the method from compiling.
        return nz.apn[895] ?? nz.apo(895, 13967, 38);
    }

    public static string iG()
    {
        return nz.apn[896] ?? nz.apo(896, 14005, 4);
    }

    public static string ig()
    {
        return nz.apn[897] ?? nz.apo(897, 14009, 6);
    }

    public static string iH()
    {
        return nz.apn[898] ?? nz.apo(898, 14015, 13);
    }

    public static string ih()
    {
        return nz.apn[899] ?? nz.apo(899, 14028, 9);
    }

    public static string iI()
    {
        return nz.apn[900] ?? nz.apo(900, 14037, 17);
    }

    public static string ii()
    {
        return nz.apn[901] ?? nz.apo(901, 14054, 11);
    }

    public static string iJ()
    {
        return nz.apn[902] ?? nz.apo(902, 14065, 15);
    }

    public static string ij()
    {
        return nz.apn[903] ?? nz.apo(903, 14080, 16);
    }

    public static string iK()
    {
        return nz.apn[904] ?? nz.apo(904, 14096, 13);
    }

    public static string ik()
    {
        return nz.apn[905] ?? nz.apo(905, 14109, 9);
    }

    public static string iL()
    {
        return nz.apn[906] ?? nz.apo(906, 14118, 6);
    }

    public static string il()
    {
        return nz.apn[907] ?? nz.apo(907, 14124, 5);
    }

    public static string iM()
    {
        return nz.apn[908] ?? nz.apo(908, 14129, 6);
    }

    public static string im()
    {
        return nz.apn[909] ?? nz.apo(909, 14135, 5);
    }

    public static string iN()
    {
        return nz.apn[910] ?? nz.apo(910, 14140, 6);
    }

    public static string @in()
    {
        // The @ prefix is needed because "in" is a C# keyword. Callers must write nz.@in().
        return nz.apn[911] ?? nz.apo(911, 14146, 7);
    }

    public static string iO()
    {
        return nz.apn[912] ?? nz.apo(912, 14153, 7);
    }

    public static string io()
    {
        return nz.apn[913] ?? nz.apo(913, 14160, 7);
    }

    public static string iP()
    {
        return nz.apn[914] ?? nz.apo(914, 14167, 7);
    }

    public static string ip()
    {
        return nz.apn[915] ?? nz.apo(915, 14174, 7);
    }

    public static string iQ()
    {
        return nz.apn[916] ?? nz.apo(916, 14181, 7);
    }

    public static string iq()
    {
        return nz.apn[917] ?? nz.apo(917, 14188, 10);
    }

    public static string iR()
    {
        return nz.apn[918] ?? nz.apo(918, 14198, 10);
    }

    public static string ir()
    {
        return nz.apn[919] ?? nz.apo(919, 14208, 11);
    }

    public static string iS()
    {
        return nz.apn[920] ?? nz.apo(920, 14219, 10);
    }

    public static string @is()
    {
        // The @ prefix is needed because "is" is a C# keyword. Callers must write nz.@is().
        return nz.apn[921] ?? nz.apo(921, 14229, 12);
    }

    public static string iT()
    {
        return nz.apn[922] ?? nz.apo(922, 14241, 22);
    }

    public static string it()
    {
        return nz.apn[923] ?? nz.apo(923, 14263, 12);
    }

    public static string iU()
    {
        return nz.apn[924] ?? nz.apo(924, 14275, 12);
    }

    public static string iu()
    {
        return nz.apn[925] ?? nz.apo(925, 14287, 6);
    }

    public static string iV()
    {
        return nz.apn[926] ?? nz.apo(926, 14293, 6);
    }

    public static string iv()
    {
        return nz.apn[927] ?? nz.apo(927, 14299, 5);
    }

    public static string iW()
    {
        return nz.apn[928] ?? nz.apo(928, 14304, 9);
    }

    public static string iw()
    {
        return nz.apn[929] ?? nz.apo(929, 14313, 6);
    }

    public static string iX()
    {
        return nz.apn[930] ?? nz.apo(930, 14319, 9);
    }

    public static string ix()
    {
        return nz.apn[931] ?? nz.apo(931, 14328, 11);
    }

    public static string iY()
    {
        return nz.apn[932] ?? nz.apo(932, 14339, 17);
    }

    public static string iy()
    {
        return nz.apn[933] ?? nz.apo(933, 14356, 29);
    }

    public static string iZ()
    {
        return nz.apn[934] ?? nz.apo(934, 14385, 17);
    }

    public static string iz()
    {
        // Slot 935 spans 80 positions, from 14402 through 14481, which is why slot 936 starts at
        // 14482.
        return nz.apn[935] ?? nz.apo(935, 14402, 80);
    }

    public static string JA()
    {
        return nz.apn[936] ?? nz.apo(936, 14482, 40);
    }

    public static string Ja()
    {
        return nz.apn[937] ?? nz.apo(937, 14522, 5);
    }

    public static string JB()
    {
        return nz.apn[938] ?? nz.apo(938, 14527, 7);
    }

    public static string Jb()
    {
        return nz.apn[939] ?? nz.apo(939, 14534, 13);
    }

    public static string JC()
    {
        return nz.apn[940] ?? nz.apo(940, 14547, 8);
    }

    public static string Jc()
    {
        return nz.apn[941] ?? nz.apo(941, 14555, 10);
    }

    public static string JD()
    {
        return nz.apn[942] ?? nz.apo(942, 14565, 9);
    }

    public static string Jd()
    {
        return nz.apn[943] ?? nz.apo(943, 14574, 5);
    }

    public static string JE()
    {
        return nz.apn[944] ?? nz.apo(944, 14579, 6);
    }

    public static string Je()
    {
        return nz.apn[945] ?? nz.apo(945, 14585, 10);
    }

    public static string JF()
    {
        return nz.apn[946] ?? nz.apo(946, 14595, 7);
    }

    public static string Jf()
    {
        return nz.apn[947] ?? nz.apo(947, 14602, 11);
    }

    public static string JG()
    {
        return nz.apn[948] ?? nz.apo(948, 14613, 10);
    }

    public static string Jg()
    {
        return nz.apn[949] ?? nz.apo(949, 14623, 9);
    }

    public static string JH()
    {
        return nz.apn[950] ?? nz.apo(950, 14632, 7);
    }

    public static string Jh()
    {
        return nz.apn[951] ?? nz.apo(951, 14639, 16);
    }

    public static string JI()
    {
        return nz.apn[952] ?? nz.apo(952, 14655, 4);
    }

    public static string Ji()
    {
        return nz.apn[953] ?? nz.apo(953, 14659, 4);
    }

    public static string JJ()
    {
        return nz.apn[954] ?? nz.apo(954, 14663, 6);
    }

    public static string Jj()
    {
        return nz.apn[955] ?? nz.apo(955, 14669, 9);
    }

    public static string JK()
    {
        return nz.apn[956] ?? nz.apo(956, 14678, 3);
    }

    public static string Jk()
    {
        return nz.apn[957] ?? nz.apo(957, 14681, 7);
    }

    public static string JL()
    {
        return nz.apn[958] ?? nz.apo(958, 14688, 10);
    }

    public static string Jl()
    {
        return nz.apn[959] ?? nz.apo(959, 14698, 8);
    }

    public static string JM()
    {
        return nz.apn[960] ?? nz.apo(960, 14706, 10);
    }

    public static string Jm()
    {
        return nz.apn[961] ?? nz.apo(961, 14716, 13);
    }

    public static string JN()
    {
        return nz.apn[962] ?? nz.apo(962, 14729, 8);
    }

    public static string Jn()
    {
        return nz.apn[963] ?? nz.apo(963, 14737, 11);
    }

    public static string JO()
    {
        return nz.apn[964] ?? nz.apo(964, 14748, 9);
    }

    public static string Jo()
    {
        return nz.apn[965] ?? nz.apo(965, 14757, 7);
    }

    public static string JP()
    {
        return nz.apn[966] ?? nz.apo(966, 14764, 10);
    }

    public static string Jp()
    {
        return nz.apn[967] ?? nz.apo(967, 14774, 12);
    }

    public static string JQ()
    {
        return nz.apn[968] ?? nz.apo(968, 14786, 17);
    }

    public static string Jq()
    {
        return nz.apn[969] ?? nz.apo(969, 14803, 6);
    }

    public static string JR()
    {
        return nz.apn[970] ?? nz.apo(970, 14809, 4);
    }

    public static string Jr()
    {
        return nz.apn[971] ?? nz.apo(971, 14813, 4);
    }

    public static string JS()
    {
        return nz.apn[972] ?? nz.apo(972, 14817, 12);
    }

    public static string Js()
    {
        return nz.apn[973] ?? nz.apo(973, 14829, 9);
    }

    public static string JT()
    {
        return nz.apn[974] ?? nz.apo(974, 14838, 10);
    }

    public static string Jt()
    {
        return nz.apn[975] ?? nz.apo(975, 14848, 7);
    }

    public static string JU()
    {
        return nz.apn[976] ?? nz.apo(976, 14855, 9);
    }

    public static string Ju()
    {
        return nz.apn[977] ?? nz.apo(977, 14864, 5);
    }

    public static string JV()
    {
        return nz.apn[978] ?? nz.apo(978, 14869, 9);
    }

    public static string Jv()
    {
        return nz.apn[979] ?? nz.apo(979, 14878, 10);
    }

    public static string JW()
    {
        return nz.apn[980] ?? nz.apo(980, 14888, 10);
    }

    public static string Jw()
    {
        return nz.apn[981] ?? nz.apo(981, 14898, 13);
    }

    public static string JX()
    {
        return nz.apn[982] ?? nz.apo(982, 14911, 9);
    }

    public static string Jx()
    {
        return nz.apn[983] ?? nz.apo(983, 14920, 8);
    }

    public static string JY()
    {
        return nz.apn[984] ?? nz.apo(984, 14928, 11);
    }

    public static string Jy()
    {
        return nz.apn[985] ?? nz.apo(985, 14939, 11);
    }

    public static string JZ()
    {
        return nz.apn[986] ?? nz.apo(986, 14950, 5);
    }

    public static string Jz()
    {
        return nz.apn[987] ?? nz.apo(987, 14955, 5);
    }

    public static string jA()
    {
        return nz.apn[988] ?? nz.apo(988, 14960, 9);
    }

    public static string ja()
    {
        return nz.apn[989] ?? nz.apo(989, 14969, 10);
    }

    public static string jB()
    {
        return nz.apn[990] ?? nz.apo(990, 14979, 11);
    }

    public static string jb()
    {
        return nz.apn[991] ?? nz.apo(991, 14990, 11);
    }

    public static string jC()
    {
        return nz.apn[992] ?? nz.apo(992, 15001, 10);
    }

    public static string jc()
    {
        return nz.apn[993] ?? nz.apo(993, 15011, 10);
    }

    public static string jD()
    {
        return nz.apn[994] ?? nz.apo(994, 15021, 13);
    }

    public static string jd()
    {
        return nz.apn[995] ?? nz.apo(995, 15034, 8);
    }

    public static string jE()
    {
        return nz.apn[996] ?? nz.apo(996, 15042, 11);
    }

    public static string je()
    {
        return nz.apn[997] ?? nz.apo(997, 15053, 17);
    }

    public static string jF()
    {
        return nz.apn[998] ?? nz.apo(998, 15070, 16);
    }

    public static string jf()
    {
        return nz.apn[999] ?? nz.apo(999, 15086, 11);
    }

    public static string jG()
    {
        // The slot index passes 1000 here, but the packing rule is unchanged: 14990 + 11 = 15001
        // for slot 992, and the same chain of sums leads to 15097 for this slot.
        return nz.apn[1000] ?? nz.apo(1000, 15097, 6);
    }

    public static string jg()
    {
        return nz.apn[1001] ?? nz.apo(1001, 15103, 14);
    }

    public static string jH()
    {
        return nz.apn[1002] ?? nz.apo(1002, 15117, 13);
    }

    public static string jh()
    {
        return nz.apn[1003] ?? nz.apo(1003, 15130, 15);
    }

    public static string jI()
    {
        return nz.apn[1004] ?? nz.apo(1004, 15145, 12);
    }

    public static string ji()
    {
        return nz.apn[1005] ?? nz.apo(1005, 15157, 8);
    }

    public static string jJ()
    {
        return nz.apn[1006] ?? nz.apo(1006, 15165, 8);
    }

    public static string jj()
    {
        return nz.apn[1007] ?? nz.apo(1007, 15173, 9);
    }

    public static string jK()
    {
        return nz.apn[1008] ?? nz.apo(1008, 15182, 12);
    }

    public static string jk()
    {
        return nz.apn[1009] ?? nz.apo(1009, 15194, 11);
    }

    public static string jL()
    {
        return nz.apn[1010] ?? nz.apo(1010, 15205, 11);
    }

    public static string jl()
    {
        return nz.apn[1011] ?? nz.apo(1011, 15216, 10);
    }

    public static string jM()
    {
        return nz.apn[1012] ?? nz.apo(1012, 15226, 11);
    }

    public static string jm()
    {
        return nz.apn[1013] ?? nz.apo(1013, 15237, 8);
    }

    public static string jN()
    {
        return nz.apn[1014] ?? nz.apo(1014, 15245, 15);
    }

    public static string jn()
    {
        return nz.apn[1015] ?? nz.apo(1015, 15260, 9);
    }

    public static string jO()
    {
        return nz.apn[1016] ?? nz.apo(1016, 15269, 15);
    }

    public static string jo()
    {
        return nz.apn[1017] ?? nz.apo(1017, 15284, 15);
    }

    public static string jP()
    {
        return nz.apn[1018] ?? nz.apo(1018, 15299, 15);
    }

    public static string jp()
    {
        return nz.apn[1019] ?? nz.apo(1019, 15314, 25);
    }

    public static string jQ()
    {
        return nz.apn[1020] ?? nz.apo(1020, 15339, 21);
    }

    public static string jq()
    {
        return nz.apn[1021] ?? nz.apo(1021, 15360, 15);
    }

    public static string jR()
    {
        return nz.apn[1022] ?? nz.apo(1022, 15375, 8);
    }

    public static string jr()
    {
        return nz.apn[1023] ?? nz.apo(1023, 15383, 15);
    }

    public static string jS()
    {
        return nz.apn[1024] ?? nz.apo(1024, 15398, 16);
    }

    public static string js()
    {
        return nz.apn[1025] ?? nz.apo(1025, 15414, 19);
    }

    public static string jT()
    {
        return nz.apn[1026] ?? nz.apo(1026, 15433, 9);
    }

    public static string jt()
    {
        return nz.apn[1027] ?? nz.apo(1027, 15442, 12);
    }

    public static string jU()
    {
        return nz.apn[1028] ?? nz.apo(1028, 15454, 4);
    }

    public static string ju()
    {
        return nz.apn[1029] ?? nz.apo(1029, 15458, 13);
    }

    public static string jV()
    {
        return nz.apn[1030] ?? nz.apo(1030, 15471, 10);
    }

    public static string jv()
    {
        return nz.apn[1031] ?? nz.apo(1031, 15481, 11);
    }

    public static string jW()
    {
        return nz.apn[1032] ?? nz.apo(1032, 15492, 16);
    }

    public static string jw()
    {
        return nz.apn[1033] ?? nz.apo(1033, 15508, 19);
    }

    public static string jX()
    {
        return nz.apn[1034] ?? nz.apo(1034, 15527, 8);
    }

    public static string jx()
    {
        return nz.apn[1035] ?? nz.apo(1035, 15535, 11);
    }

    public static string jY()
    {
        return nz.apn[1036] ?? nz.apo(1036, 15546, 4);
    }

    public static string jy()
    {
        return nz.apn[1037] ?? nz.apo(1037, 15550, 9);
    }

    public static string jZ()
    {
        return nz.apn[1038] ?? nz.apo(1038, 15559, 11);
    }

    public static string jz()
    {
        return nz.apn[1039] ?? nz.apo(1039, 15570, 5);
    }

    public static string KA()
    {
        return nz.apn[1040] ?? nz.apo(1040, 15575, 9);
    }

    public static string Ka()
    {
        return nz.apn[1041] ?? nz.apo(1041, 15584, 13);
    }

    public static string KB()
    {
        return nz.apn[1042] ?? nz.apo(1042, 15597, 14);
    }

    public static string Kb()
    {
        return nz.apn[1043] ?? nz.apo(1043, 15611, 13);
    }

    public static string KC()
    {
        return nz.apn[1044] ?? nz.apo(1044, 15624, 5);
    }

    public static string Kc()
    {
        return nz.apn[1045] ?? nz.apo(1045, 15629, 8);
    }

    public static string KD()
    {
        return nz.apn[1046] ?? nz.apo(1046, 15637, 15);
    }

    public static string Kd()
    {
        // Slot 1047 spans 90 positions, from 15652 through 15741, so slot 1048 starts at 15742.
        return nz.apn[1047] ?? nz.apo(1047, 15652, 90);
    }

    public static string KE()
    {
        return nz.apn[1048] ?? nz.apo(1048, 15742, 7);
    }

    public static string Ke()
    {
        return nz.apn[1049] ?? nz.apo(1049, 15749, 8);
    }

    public static string KF()
    {
        return nz.apn[1050] ?? nz.apo(1050, 15757, 12);
    }

    public static string Kf()
    {
        return nz.apn[1051] ?? nz.apo(1051, 15769, 12);
    }

    public static string KG()
    {
        return nz.apn[1052] ?? nz.apo(1052, 15781, 17);
    }

    public static string Kg()
    {
        return nz.apn[1053] ?? nz.apo(1053, 15798, 18);
    }

    public static string KH()
    {
        return nz.apn[1054] ?? nz.apo(1054, 15816, 8);
    }

    public static string Kh()
    {
        return nz.apn[1055] ?? nz.apo(1055, 15824, 8);
    }

    public static string KI()
    {
        return nz.apn[1056] ?? nz.apo(1056, 15832, 9);
    }

    public static string Ki()
    {
        return nz.apn[1057] ?? nz.apo(1057, 15841, 9);
    }

    public static string KJ()
    {
        return nz.apn[1058] ?? nz.apo(1058, 15850, 9);
    }

    public static string Kj()
    {
        return nz.apn[1059] ?? nz.apo(1059, 15859, 13);
    }

    public static string KK()
    {
        return nz.apn[1060] ?? nz.apo(1060, 15872, 9);
    }

    public static string Kk()
    {
        // Slots 1061 through 1066 each span a single position, at 15881, 15882, 15883, 15884,
        // 15885 and 15886. Slot 1067 starts at 15887.
        return nz.apn[1061] ?? nz.apo(1061, 15881, 1);
    }

    public static string KL()
    {
        return nz.apn[1062] ?? nz.apo(1062, 15882, 1);
    }

    public static string Kl()
    {
        return nz.apn[1063] ?? nz.apo(1063, 15883, 1);
    }

    public static string KM()
    {
        return nz.apn[1064] ?? nz.apo(1064, 15884, 1);
    }

    public static string Km()
    {
        return nz.apn[1065] ?? nz.apo(1065, 15885, 1);
    }

    public static string KN()
    {
        return nz.apn[1066] ?? nz.apo(1066, 15886, 1);
    }

    public static string Kn()
    {
        // After the run of single-position slots, lengths return to several positions. Slot 1067
        // spans 8 positions, from 15887 through 15894, and slot 1068 starts at 15895.
        return nz.apn[1067] ?? nz.apo(1067, 15887, 8);
    }

    public static string KO()
    {
        return nz.apn[1068] ?? nz.apo(1068, 15895, 8);
    }

    public static string Ko()
    {
        return nz.apn[1069] ?? nz.apo(1069, 15903, 14);
    }

    public static string KP()
    {
        return nz.apn[1070] ?? nz.apo(1070, 15917, 13);
    }

    public static string Kp()
    {
        return nz.apn[1071] ?? nz.apo(1071, 15930, 15);
    }

    public static string KQ()
    {
        return nz.apn[1072] ?? nz.apo(1072, 15945, 6);
    }

    public static string Kq()
    {
        return nz.apn[1073] ?? nz.apo(1073, 15951, 12);
    }

    public static string KR()
    {
        return nz.apn[1074] ?? nz.apo(1074, 15963, 9);
    }

    public static string Kr()
    {
        return nz.apn[1075] ?? nz.apo(1075, 15972, 10);
    }

    public static string KS()
    {
        return nz.apn[1076] ?? nz.apo(1076, 15982, 13);
    }

    public static string Ks()
    {
        return nz.apn[1077] ?? nz.apo(1077, 15995, 10);
    }

    public static string KT()
    {
        return nz.apn[1078] ?? nz.apo(1078, 16005, 5);
    }

    public static string Kt()
    {
        return nz.apn[1079] ?? nz.apo(1079, 16010, 6);
    }

    public static string KU()
    {
        return nz.apn[1080] ?? nz.apo(1080, 16016, 3);
    }

    public static string Ku()
    {
        return nz.apn[1081] ?? nz.apo(1081, 16019, 10);
    }

    public static string KV()
    {
        return nz.apn[1082] ?? nz.apo(1082, 16029, 10);
    }

    public static string Kv()
    {
        return nz.apn[1083] ?? nz.apo(1083, 16039, 11);
    }

    public static string KW()
    {
        return nz.apn[1084] ?? nz.apo(1084, 16050, 11);
    }

    public static string Kw()
    {
        return nz.apn[1085] ?? nz.apo(1085, 16061, 16);
    }

    public static string KX()
    {
        return nz.apn[1086] ?? nz.apo(1086, 16077, 14);
    }

    public static string Kx()
    {
        return nz.apn[1087] ?? nz.apo(1087, 16091, 10);
    }

    public static string KY()
    {
        return nz.apn[1088] ?? nz.apo(1088, 16101, 6);
    }

    public static string Ky()
    {
        return nz.apn[1089] ?? nz.apo(1089, 16107, 11);
    }

    public static string KZ()
    {
        return nz.apn[1090] ?? nz.apo(1090, 16118, 11);
    }

    public static string Kz()
    {
        return nz.apn[1091] ?? nz.apo(1091, 16129, 9);
    }

    public static string kA()
    {
        return nz.apn[1092] ?? nz.apo(1092, 16138, 12);
    }

    public static string ka()
    {
        return nz.apn[1093] ?? nz.apo(1093, 16150, 10);
    }

    public static string kB()
    {
        return nz.apn[1094] ?? nz.apo(1094, 16160, 5);
    }

    public static string kb()
    {
        return nz.apn[1095] ?? nz.apo(1095, 16165, 11);
    }

    public static string kC()
    {
        return nz.apn[1096] ?? nz.apo(1096, 16176, 6);
    }

    public static string kc()
    {
        return nz.apn[1097] ?? nz.apo(1097, 16182, 10);
    }

    public static string kD()
    {
        return nz.apn[1098] ?? nz.apo(1098, 16192, 7);
    }

    public static string kd()
    {
        return nz.apn[1099] ?? nz.apo(1099, 16199, 9);
    }

    public static string kE()
    {
        return nz.apn[1100] ?? nz.apo(1100, 16208, 13);
    }

    public static string ke()
    {
        return nz.apn[1101] ?? nz.apo(1101, 16221, 12);
    }

    public static string kF()
    {
        return nz.apn[1102] ?? nz.apo(1102, 16233, 10);
    }

    public static string kf()
    {
        return nz.apn[1103] ?? nz.apo(1103, 16243, 9);
    }

    public static string kG()
    {
        return nz.apn[1104] ?? nz.apo(1104, 16252, 9);
    }

    public static string kg()
    {
        return nz.apn[1105] ?? nz.apo(1105, 16261, 9);
    }

    public static string kH()
    {
        return nz.apn[1106] ?? nz.apo(1106, 16270, 11);
    }

    public static string kh()
    {
        return nz.apn[1107] ?? nz.apo(1107, 16281, 5);
    }

    public static string kI()
    {
        return nz.apn[1108] ?? nz.apo(1108, 16286, 7);
    }

    public static string ki()
    {
        return nz.apn[1109] ?? nz.apo(1109, 16293, 7);
    }

    public static string kJ()
    {
        return nz.apn[1110] ?? nz.apo(1110, 16300, 8);
    }

    public static string kj()
    {
        return nz.apn[1111] ?? nz.apo(1111, 16308, 8);
    }

    public static string kK()
    {
        return nz.apn[1112] ?? nz.apo(1112, 16316, 16);
    }

    public static string kk()
    {
        return nz.apn[1113] ?? nz.apo(1113, 16332, 6);
    }

    public static string kL()
    {
        return nz.apn[1114] ?? nz.apo(1114, 16338, 11);
    }

    public static string kl()
    {
        return nz.apn[1115] ?? nz.apo(1115, 16349, 3);
    }

    public static string kM()
    {
        return nz.apn[1116] ?? nz.apo(1116, 16352, 8);
    }

    public static string km()
    {
        // Slot 1117 is the highest slot used in this file. It starts at 16360 and spans 8
        // positions, so its span ends at 16367.
        return nz.apn[1117] ?? nz.apo(1117, 16360, 8);
    }
}
