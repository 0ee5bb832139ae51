/*
 * Maps fixed slots of a shared string cache to static accessors. Each method reads one entry of
 * cachedStrings and, only when that entry is null, returns what DecodeString yields for the same
 * slot number together with a start offset and a length. The slots run from 750 to 1117, rising by
 * one from each method to the next. The offset and length spans sit end to end with no gap or
 * overlap: each starts where the previous one ends, from 11929 for slot 750 to 16368 after slot
 * 1117. None of these accessors stores anything into cachedStrings, so a later call takes the
 * cached branch only once something has put a non-null value into that slot.
 */
namespace AlnoTo.Layout.Kdoc;

internal partial class KdocStringTable
{
    /// <summary>
    /// Every accessor here has one shape: read slot k of cachedStrings, and only when that slot holds null,
    /// call DecodeString with the same k, a start offset and a length. The slot number has to be identical
    /// in both places; if they drift apart, the lookup reads one slot while DecodeString is asked for a
    /// different one.
    /// </summary>
    public static string HL()
    {
        // 11929 plus 4 gives 11933, exactly where Hl's span begins. Keeping each offset plus
        // length equal to the next offset is what stops neighbouring spans from overlapping.
        return KdocStringTable.cachedStrings[750] ?? KdocStringTable.DecodeString(750, 11929, 4);
    }

    /// <summary>
    /// Slot 751 covers 11933 up to 11937: 11933 is HL's 11929 plus 4, and 11937 is where HM's span
    /// starts.
    /// </summary>
    public static string Hl()
    {
        return KdocStringTable.cachedStrings[751] ?? KdocStringTable.DecodeString(751, 11933, 4);
    }

    /// <summary>
    /// Length 10 from 11937 ends at 11947, the start of Hm's span, so a change to this 10 has to be
    /// matched at Hm.
    /// </summary>
    public static string HM()
    {
        // The null check and the call to DecodeString are not locked. Two threads that both find slot 752
        // null will each make their own call to DecodeString.
        return KdocStringTable.cachedStrings[752] ?? KdocStringTable.DecodeString(752, 11937, 10);
    }

    /// <summary>
    /// 21 from 11947 reaches 11968, which HN uses as its start.
    /// </summary>
    public static string Hm()
    {
        return KdocStringTable.cachedStrings[753] ?? KdocStringTable.DecodeString(753, 11947, 21);
    }

    /// <summary>
    /// 18 from 11968 gives 11986, Hn's offset.
    /// </summary>
    public static string HN()
    {
        return KdocStringTable.cachedStrings[754] ?? KdocStringTable.DecodeString(754, 11968, 18);
    }

    /// <summary>
    /// When slot 755 already holds a string, the offset 11986 and length 5 go unused on that call;
    /// they matter only on the uncached path.
    /// </summary>
    public static string Hn()
    {
        return KdocStringTable.cachedStrings[755] ?? KdocStringTable.DecodeString(755, 11986, 5);
    }

    /// <summary>
    /// Each offset is written out as a number rather than computed from the span before it.
    /// Changing one length therefore does not move the next offset; here 11991 + 11 = 12002 ties HO
    /// to Ho.
    /// </summary>
    public static string HO()
    {
        return KdocStringTable.cachedStrings[756] ?? KdocStringTable.DecodeString(756, 11991, 11);
    }

    /// <summary>
    /// 6 from 12002 ends at 12008, HP's start.
    /// </summary>
    public static string Ho()
    {
        return KdocStringTable.cachedStrings[757] ?? KdocStringTable.DecodeString(757, 12002, 6);
    }

    /// <summary>
    /// 12008 + 11 = 12019, Hp's offset.
    /// </summary>
    public static string HP()
    {
        return KdocStringTable.cachedStrings[758] ?? KdocStringTable.DecodeString(758, 12008, 11);
    }

    public static string Hp()
    {
        return KdocStringTable.cachedStrings[759] ?? KdocStringTable.DecodeString(759, 12019, 6);
    }

    /// <summary>
    /// 15 from 12025 reaches 12040, Hq's offset.
    /// </summary>
    public static string HQ()
    {
        return KdocStringTable.cachedStrings[760] ?? KdocStringTable.DecodeString(760, 12025, 15);
    }

    public static string Hq()
    {
        return KdocStringTable.cachedStrings[761] ?? KdocStringTable.DecodeString(761, 12040, 5);
    }

    /// <summary>
    /// 4 from 12045 ends at 12049, where Hr begins.
    /// </summary>
    public static string HR()
    {
        return KdocStringTable.cachedStrings[762] ?? KdocStringTable.DecodeString(762, 12045, 4);
    }

    /// <summary>
    /// 14 from 12049 gives 12063, HS's start.
    /// </summary>
    public static string Hr()
    {
        return KdocStringTable.cachedStrings[763] ?? KdocStringTable.DecodeString(763, 12049, 14);
    }

    public static string HS()
    {
        return KdocStringTable.cachedStrings[764] ?? KdocStringTable.DecodeString(764, 12063, 6);
    }

    public static string Hs()
    {
        return KdocStringTable.cachedStrings[765] ?? KdocStringTable.DecodeString(765, 12069, 7);
    }

    /// <summary>
    /// 6 from 12076 ends at 12082, Ht's offset.
    /// </summary>
    public static string HT()
    {
        return KdocStringTable.cachedStrings[766] ?? KdocStringTable.DecodeString(766, 12076, 6);
    }

    public static string Ht()
    {
        return KdocStringTable.cachedStrings[767] ?? KdocStringTable.DecodeString(767, 12082, 7);
    }

    public static string HU()
    {
        return KdocStringTable.cachedStrings[768] ?? KdocStringTable.DecodeString(768, 12089, 6);
    }

    /// <summary>
    /// 43 from 12095 reaches 12138, the offset of HV.
    /// </summary>
    public static string Hu()
    {
        return KdocStringTable.cachedStrings[769] ?? KdocStringTable.DecodeString(769, 12095, 43);
    }

    public static string HV()
    {
        return KdocStringTable.cachedStrings[770] ?? KdocStringTable.DecodeString(770, 12138, 8);
    }

    /// <summary>
    /// 15 from 12146 gives 12161, HW's start.
    /// </summary>
    public static string Hv()
    {
        return KdocStringTable.cachedStrings[771] ?? KdocStringTable.DecodeString(771, 12146, 15);
    }

    /// <summary>
    /// 19 from 12161 ends at 12180, Hw's start.
    /// </summary>
    public static string HW()
    {
        return KdocStringTable.cachedStrings[772] ?? KdocStringTable.DecodeString(772, 12161, 19);
    }

    public static string Hw()
    {
        return KdocStringTable.cachedStrings[773] ?? KdocStringTable.DecodeString(773, 12180, 15);
    }

    public static string HX()
    {
        return KdocStringTable.cachedStrings[774] ?? KdocStringTable.DecodeString(774, 12195, 16);
    }

    /// <summary>
    /// 17 from 12211 reaches 12228. HY uses the same length, so its span then ends at 12245.
    /// </summary>
    public static string Hx()
    {
        return KdocStringTable.cachedStrings[775] ?? KdocStringTable.DecodeString(775, 12211, 17);
    }

    public static string HY()
    {
        return KdocStringTable.cachedStrings[776] ?? KdocStringTable.DecodeString(776, 12228, 17);
    }

    public static string Hy()
    {
        return KdocStringTable.cachedStrings[777] ?? KdocStringTable.DecodeString(777, 12245, 13);
    }

    /// <summary>
    /// 14 from 12258 gives 12272, Hz's offset.
    /// </summary>
    public static string HZ()
    {
        return KdocStringTable.cachedStrings[778] ?? KdocStringTable.DecodeString(778, 12258, 14);
    }

    public static string Hz()
    {
        return KdocStringTable.cachedStrings[779] ?? KdocStringTable.DecodeString(779, 12272, 15);
    }

    /// <summary>
    /// Slot 780 starts at 12287, which is Hz's 12272 plus 15. Its 10 ends at 12297.
    /// </summary>
    public static string hA()
    {
        return KdocStringTable.cachedStrings[780] ?? KdocStringTable.DecodeString(780, 12287, 10);
    }

    public static string ha()
    {
        return KdocStringTable.cachedStrings[781] ?? KdocStringTable.DecodeString(781, 12297, 10);
    }

    public static string hB()
    {
        return KdocStringTable.cachedStrings[782] ?? KdocStringTable.DecodeString(782, 12307, 11);
    }

    /// <summary>
    /// 60 from 12318 gives 12378, hC's offset; the long length changes the arithmetic but not the
    /// pattern.
    /// </summary>
    public static string hb()
    {
        return KdocStringTable.cachedStrings[783] ?? KdocStringTable.DecodeString(783, 12318, 60);
    }

    public static string hC()
    {
        return KdocStringTable.cachedStrings[784] ?? KdocStringTable.DecodeString(784, 12378, 9);
    }

    public static string hc()
    {
        return KdocStringTable.cachedStrings[785] ?? KdocStringTable.DecodeString(785, 12387, 4);
    }

    /// <summary>
    /// 43 from 12391 reaches 12434, hd's start.
    /// </summary>
    public static string hD()
    {
        return KdocStringTable.cachedStrings[786] ?? KdocStringTable.DecodeString(786, 12391, 43);
    }

    /// <summary>
    /// 41 from 12434 ends at 12475, hE's offset.
    /// </summary>
    public static string hd()
    {
        return KdocStringTable.cachedStrings[787] ?? KdocStringTable.DecodeString(787, 12434, 41);
    }

    public static string hE()
    {
        return KdocStringTable.cachedStrings[788] ?? KdocStringTable.DecodeString(788, 12475, 4);
    }

    public static string he()
    {
        return KdocStringTable.cachedStrings[789] ?? KdocStringTable.DecodeString(789, 12479, 8);
    }

    /// <summary>
    /// hF, hf, hG and hg (slots 790 to 793) each take 4, so their offsets climb 12487, 12491,
    /// 12495, 12499, and hH starts at 12503.
    /// </summary>
    public static string hF()
    {
        return KdocStringTable.cachedStrings[790] ?? KdocStringTable.DecodeString(790, 12487, 4);
    }

    public static string hf()
    {
        return KdocStringTable.cachedStrings[791] ?? KdocStringTable.DecodeString(791, 12491, 4);
    }

    public static string hG()
    {
        return KdocStringTable.cachedStrings[792] ?? KdocStringTable.DecodeString(792, 12495, 4);
    }

    public static string hg()
    {
        return KdocStringTable.cachedStrings[793] ?? KdocStringTable.DecodeString(793, 12499, 4);
    }

    /// <summary>
    /// Slots 794 to 797 each take 5, starting at 12503, 12508, 12513 and 12518, and hJ then starts
    /// at 12523.
    /// </summary>
    public static string hH()
    {
        return KdocStringTable.cachedStrings[794] ?? KdocStringTable.DecodeString(794, 12503, 5);
    }

    public static string hh()
    {
        return KdocStringTable.cachedStrings[795] ?? KdocStringTable.DecodeString(795, 12508, 5);
    }

    public static string hI()
    {
        return KdocStringTable.cachedStrings[796] ?? KdocStringTable.DecodeString(796, 12513, 5);
    }

    public static string hi()
    {
        return KdocStringTable.cachedStrings[797] ?? KdocStringTable.DecodeString(797, 12518, 5);
    }

    /// <summary>
    /// 9 from 12523 ends at 12532, hj's offset.
    /// </summary>
    public static string hJ()
    {
        return KdocStringTable.cachedStrings[798] ?? KdocStringTable.DecodeString(798, 12523, 9);
    }

    public static string hj()
    {
        return KdocStringTable.cachedStrings[799] ?? KdocStringTable.DecodeString(799, 12532, 10);
    }

    public static string hK()
    {
        return KdocStringTable.cachedStrings[800] ?? KdocStringTable.DecodeString(800, 12542, 10);
    }

    /// <summary>
    /// 3 from 12552 ends at 12555, hL's offset.
    /// </summary>
    public static string hk()
    {
        return KdocStringTable.cachedStrings[801] ?? KdocStringTable.DecodeString(801, 12552, 3);
    }

    public static string hL()
    {
        return KdocStringTable.cachedStrings[802] ?? KdocStringTable.DecodeString(802, 12555, 7);
    }

    public static string hl()
    {
        return KdocStringTable.cachedStrings[803] ?? KdocStringTable.DecodeString(803, 12562, 7);
    }

    /// <summary>
    /// 11 from 12569 gives 12580, hm's start.
    /// </summary>
    public static string hM()
    {
        return KdocStringTable.cachedStrings[804] ?? KdocStringTable.DecodeString(804, 12569, 11);
    }

    public static string hm()
    {
        return KdocStringTable.cachedStrings[805] ?? KdocStringTable.DecodeString(805, 12580, 11);
    }

    public static string hN()
    {
        return KdocStringTable.cachedStrings[806] ?? KdocStringTable.DecodeString(806, 12591, 8);
    }

    /// <summary>
    /// 50 from 12599 gives 12649, hO's offset.
    /// </summary>
    public static string hn()
    {
        return KdocStringTable.cachedStrings[807] ?? KdocStringTable.DecodeString(807, 12599, 50);
    }

    /// <summary>
    /// 46 from 12649 ends at 12695, ho's start.
    /// </summary>
    public static string hO()
    {
        return KdocStringTable.cachedStrings[808] ?? KdocStringTable.DecodeString(808, 12649, 46);
    }

    public static string ho()
    {
        return KdocStringTable.cachedStrings[809] ?? KdocStringTable.DecodeString(809, 12695, 13);
    }

    public static string hP()
    {
        return KdocStringTable.cachedStrings[810] ?? KdocStringTable.DecodeString(810, 12708, 9);
    }

    /// <summary>
    /// 70 from 12717 reaches 12787, where hQ begins.
    /// </summary>
    public static string hp()
    {
        return KdocStringTable.cachedStrings[811] ?? KdocStringTable.DecodeString(811, 12717, 70);
    }

    /// <summary>
    /// The longest span among these accessors: 104 from 12787 ends at 12891, hq's offset.
    /// </summary>
    public static string hQ()
    {
        return KdocStringTable.cachedStrings[812] ?? KdocStringTable.DecodeString(812, 12787, 104);
    }

    /// <summary>
    /// 28 from 12891 gives 12919, hR's start.
    /// </summary>
    public static string hq()
    {
        return KdocStringTable.cachedStrings[813] ?? KdocStringTable.DecodeString(813, 12891, 28);
    }

    /// <summary>
    /// 37 from 12919 ends at 12956.
    /// </summary>
    public static string hR()
    {
        return KdocStringTable.cachedStrings[814] ?? KdocStringTable.DecodeString(814, 12919, 37);
    }

    /// <summary>
    /// 53 from 12956 reaches 13009, hS's offset.
    /// </summary>
    public static string hr()
    {
        return KdocStringTable.cachedStrings[815] ?? KdocStringTable.DecodeString(815, 12956, 53);
    }

    public static string hS()
    {
        return KdocStringTable.cachedStrings[816] ?? KdocStringTable.DecodeString(816, 13009, 11);
    }

    public static string hs()
    {
        return KdocStringTable.cachedStrings[817] ?? KdocStringTable.DecodeString(817, 13020, 4);
    }

    /// <summary>
    /// hT, ht, hU and hu (slots 818 to 821) each take 5, from 13024 up to 13044, where hV begins.
    /// </summary>
    public static string hT()
    {
        return KdocStringTable.cachedStrings[818] ?? KdocStringTable.DecodeString(818, 13024, 5);
    }

    public static string ht()
    {
        return KdocStringTable.cachedStrings[819] ?? KdocStringTable.DecodeString(819, 13029, 5);
    }

    public static string hU()
    {
        return KdocStringTable.cachedStrings[820] ?? KdocStringTable.DecodeString(820, 13034, 5);
    }

    public static string hu()
    {
        return KdocStringTable.cachedStrings[821] ?? KdocStringTable.DecodeString(821, 13039, 5);
    }

    /// <summary>
    /// 14 from 13044 ends at 13058, hv's start.
    /// </summary>
    public static string hV()
    {
        return KdocStringTable.cachedStrings[822] ?? KdocStringTable.DecodeString(822, 13044, 14);
    }

    public static string hv()
    {
        return KdocStringTable.cachedStrings[823] ?? KdocStringTable.DecodeString(823, 13058, 11);
    }

    public static string hW()
    {
        return KdocStringTable.cachedStrings[824] ?? KdocStringTable.DecodeString(824, 13069, 4);
    }

    public static string hw()
    {
        return KdocStringTable.cachedStrings[825] ?? KdocStringTable.DecodeString(825, 13073, 5);
    }

    /// <summary>
    /// hX, hx and hY each take 7, at 13078, 13085 and 13092, and hy then starts at 13099.
    /// </summary>
    public static string hX()
    {
        return KdocStringTable.cachedStrings[826] ?? KdocStringTable.DecodeString(826, 13078, 7);
    }

    public static string hx()
    {
        return KdocStringTable.cachedStrings[827] ?? KdocStringTable.DecodeString(827, 13085, 7);
    }

    public static string hY()
    {
        return KdocStringTable.cachedStrings[828] ?? KdocStringTable.DecodeString(828, 13092, 7);
    }

    /// <summary>
    /// 53 from 13099 reaches 13152, where hZ starts.
    /// </summary>
    public static string hy()
    {
        return KdocStringTable.cachedStrings[829] ?? KdocStringTable.DecodeString(829, 13099, 53);
    }

    /// <summary>
    /// 3 from 13152 ends at 13155, hz's offset.
    /// </summary>
    public static string hZ()
    {
        return KdocStringTable.cachedStrings[830] ?? KdocStringTable.DecodeString(830, 13152, 3);
    }

    public static string hz()
    {
        return KdocStringTable.cachedStrings[831] ?? KdocStringTable.DecodeString(831, 13155, 5);
    }

    public static string IA()
    {
        return KdocStringTable.cachedStrings[832] ?? KdocStringTable.DecodeString(832, 13160, 6);
    }

    public static string Ia()
    {
        return KdocStringTable.cachedStrings[833] ?? KdocStringTable.DecodeString(833, 13166, 4);
    }

    /// <summary>
    /// 66 from 13170 gives 13236, Ib's offset.
    /// </summary>
    public static string IB()
    {
        return KdocStringTable.cachedStrings[834] ?? KdocStringTable.DecodeString(834, 13170, 66);
    }

    public static string Ib()
    {
        return KdocStringTable.cachedStrings[835] ?? KdocStringTable.DecodeString(835, 13236, 12);
    }

    /// <summary>
    /// IC and Ib both take 12; 13248 + 12 = 13260, Ic's start.
    /// </summary>
    public static string IC()
    {
        return KdocStringTable.cachedStrings[836] ?? KdocStringTable.DecodeString(836, 13248, 12);
    }

    public static string Ic()
    {
        return KdocStringTable.cachedStrings[837] ?? KdocStringTable.DecodeString(837, 13260, 11);
    }

    public static string ID()
    {
        return KdocStringTable.cachedStrings[838] ?? KdocStringTable.DecodeString(838, 13271, 10);
    }

    public static string Id()
    {
        return KdocStringTable.cachedStrings[839] ?? KdocStringTable.DecodeString(839, 13281, 16);
    }

    public static string IE()
    {
        return KdocStringTable.cachedStrings[840] ?? KdocStringTable.DecodeString(840, 13297, 11);
    }

    public static string Ie()
    {
        return KdocStringTable.cachedStrings[841] ?? KdocStringTable.DecodeString(841, 13308, 4);
    }

    /// <summary>
    /// 67 from 13312 reaches 13379, If's offset.
    /// </summary>
    public static string IF()
    {
        return KdocStringTable.cachedStrings[842] ?? KdocStringTable.DecodeString(842, 13312, 67);
    }

    /// <summary>
    /// 60 from 13379 ends at 13439, IG's start.
    /// </summary>
    public static string If()
    {
        return KdocStringTable.cachedStrings[843] ?? KdocStringTable.DecodeString(843, 13379, 60);
    }

    public static string IG()
    {
        return KdocStringTable.cachedStrings[844] ?? KdocStringTable.DecodeString(844, 13439, 13);
    }

    public static string Ig()
    {
        return KdocStringTable.cachedStrings[845] ?? KdocStringTable.DecodeString(845, 13452, 8);
    }

    public static string IH()
    {
        return KdocStringTable.cachedStrings[846] ?? KdocStringTable.DecodeString(846, 13460, 4);
    }

    public static string Ih()
    {
        return KdocStringTable.cachedStrings[847] ?? KdocStringTable.DecodeString(847, 13464, 5);
    }

    /// <summary>
    /// II and Ih both take 5; 13469 + 5 = 13474, Ii's offset.
    /// </summary>
    public static string II()
    {
        return KdocStringTable.cachedStrings[848] ?? KdocStringTable.DecodeString(848, 13469, 5);
    }

    public static string Ii()
    {
        return KdocStringTable.cachedStrings[849] ?? KdocStringTable.DecodeString(849, 13474, 6);
    }

    public static string IJ()
    {
        return KdocStringTable.cachedStrings[850] ?? KdocStringTable.DecodeString(850, 13480, 9);
    }

    public static string Ij()
    {
        return KdocStringTable.cachedStrings[851] ?? KdocStringTable.DecodeString(851, 13489, 9);
    }

    /// <summary>
    /// IL and Il each take 7, from 13518 to 13532, where IM starts.
    /// </summary>
    public static string IK()
    {
        return KdocStringTable.cachedStrings[852] ?? KdocStringTable.DecodeString(852, 13498, 10);
    }

    public static string Ik()
    {
        return KdocStringTable.cachedStrings[853] ?? KdocStringTable.DecodeString(853, 13508, 10);
    }

    public static string IL()
    {
        return KdocStringTable.cachedStrings[854] ?? KdocStringTable.DecodeString(854, 13518, 7);
    }

    public static string Il()
    {
        return KdocStringTable.cachedStrings[855] ?? KdocStringTable.DecodeString(855, 13525, 7);
    }

    public static string IM()
    {
        return KdocStringTable.cachedStrings[856] ?? KdocStringTable.DecodeString(856, 13532, 11);
    }

    /// <summary>
    /// 3 from 13543 gives 13546, IN's offset.
    /// </summary>
    public static string Im()
    {
        return KdocStringTable.cachedStrings[857] ?? KdocStringTable.DecodeString(857, 13543, 3);
    }

    public static string IN()
    {
        return KdocStringTable.cachedStrings[858] ?? KdocStringTable.DecodeString(858, 13546, 5);
    }

    public static string In()
    {
        return KdocStringTable.cachedStrings[859] ?? KdocStringTable.DecodeString(859, 13551, 7);
    }

    public static string IO()
    {
        return KdocStringTable.cachedStrings[860] ?? KdocStringTable.DecodeString(860, 13558, 4);
    }

    public static string Io()
    {
        return KdocStringTable.cachedStrings[861] ?? KdocStringTable.DecodeString(861, 13562, 11);
    }

    /// <summary>
    /// 12 from 13573 ends at 13585, Ip's start.
    /// </summary>
    public static string IP()
    {
        return KdocStringTable.cachedStrings[862] ?? KdocStringTable.DecodeString(862, 13573, 12);
    }

    public static string Ip()
    {
        return KdocStringTable.cachedStrings[863] ?? KdocStringTable.DecodeString(863, 13585, 9);
    }

    public static string IQ()
    {
        return KdocStringTable.cachedStrings[864] ?? KdocStringTable.DecodeString(864, 13594, 4);
    }

    public static string Iq()
    {
        return KdocStringTable.cachedStrings[865] ?? KdocStringTable.DecodeString(865, 13598, 7);
    }

    public static string IR()
    {
        return KdocStringTable.cachedStrings[866] ?? KdocStringTable.DecodeString(866, 13605, 4);
    }

    public static string Ir()
    {
        return KdocStringTable.cachedStrings[867] ?? KdocStringTable.DecodeString(867, 13609, 8);
    }

    public static string IS()
    {
        return KdocStringTable.cachedStrings[868] ?? KdocStringTable.DecodeString(868, 13617, 13);
    }

    public static string Is()
    {
        return KdocStringTable.cachedStrings[869] ?? KdocStringTable.DecodeString(869, 13630, 7);
    }

    /// <summary>
    /// 17 from 13637 reaches 13654, It's offset.
    /// </summary>
    public static string IT()
    {
        return KdocStringTable.cachedStrings[870] ?? KdocStringTable.DecodeString(870, 13637, 17);
    }

    public static string It()
    {
        return KdocStringTable.cachedStrings[871] ?? KdocStringTable.DecodeString(871, 13654, 13);
    }

    public static string IU()
    {
        return KdocStringTable.cachedStrings[872] ?? KdocStringTable.DecodeString(872, 13667, 11);
    }

    public static string Iu()
    {
        return KdocStringTable.cachedStrings[873] ?? KdocStringTable.DecodeString(873, 13678, 12);
    }

    public static string IV()
    {
        return KdocStringTable.cachedStrings[874] ?? KdocStringTable.DecodeString(874, 13690, 12);
    }

    public static string Iv()
    {
        return KdocStringTable.cachedStrings[875] ?? KdocStringTable.DecodeString(875, 13702, 7);
    }

    /// <summary>
    /// 15 from 13709 gives 13724, Iw's start.
    /// </summary>
    public static string IW()
    {
        return KdocStringTable.cachedStrings[876] ?? KdocStringTable.DecodeString(876, 13709, 15);
    }

    public static string Iw()
    {
        return KdocStringTable.cachedStrings[877] ?? KdocStringTable.DecodeString(877, 13724, 17);
    }

    public static string IX()
    {
        return KdocStringTable.cachedStrings[878] ?? KdocStringTable.DecodeString(878, 13741, 8);
    }

    public static string Ix()
    {
        return KdocStringTable.cachedStrings[879] ?? KdocStringTable.DecodeString(879, 13749, 14);
    }

    /// <summary>
    /// 2 from 13763 ends at 13765, where a run of single-length spans begins.
    /// </summary>
    public static string IY()
    {
        return KdocStringTable.cachedStrings[880] ?? KdocStringTable.DecodeString(880, 13763, 2);
    }

    /// <summary>
    /// Iy, IZ, Iz and iA (slots 881 to 884) each have length 1, at offsets 13765, 13766, 13767 and
    /// 13768; ia then starts at 13769.
    /// </summary>
    public static string Iy()
    {
        return KdocStringTable.cachedStrings[881] ?? KdocStringTable.DecodeString(881, 13765, 1);
    }

    public static string IZ()
    {
        return KdocStringTable.cachedStrings[882] ?? KdocStringTable.DecodeString(882, 13766, 1);
    }

    public static string Iz()
    {
        return KdocStringTable.cachedStrings[883] ?? KdocStringTable.DecodeString(883, 13767, 1);
    }

    public static string iA()
    {
        return KdocStringTable.cachedStrings[884] ?? KdocStringTable.DecodeString(884, 13768, 1);
    }

    public static string ia()
    {
        return KdocStringTable.cachedStrings[885] ?? KdocStringTable.DecodeString(885, 13769, 7);
    }

    public static string iB()
    {
        return KdocStringTable.cachedStrings[886] ?? KdocStringTable.DecodeString(886, 13776, 11);
    }

    public static string ib()
    {
        return KdocStringTable.cachedStrings[887] ?? KdocStringTable.DecodeString(887, 13787, 13);
    }

    /// <summary>
    /// 27 from 13800 reaches 13827, ic's offset.
    /// </summary>
    public static string iC()
    {
        return KdocStringTable.cachedStrings[888] ?? KdocStringTable.DecodeString(888, 13800, 27);
    }

    /// <summary>
    /// 41 from 13827 gives 13868.
    /// </summary>
    public static string ic()
    {
        return KdocStringTable.cachedStrings[889] ?? KdocStringTable.DecodeString(889, 13827, 41);
    }

    /// <summary>
    /// 27 from 13868 ends at 13895, id's start.
    /// </summary>
    public static string iD()
    {
        return KdocStringTable.cachedStrings[890] ?? KdocStringTable.DecodeString(890, 13868, 27);
    }

    /// <summary>
    /// 24 from 13895 ends at 13919.
    /// </summary>
    public static string id()
    {
        return KdocStringTable.cachedStrings[891] ?? KdocStringTable.DecodeString(891, 13895, 24);
    }

    public static string iE()
    {
        return KdocStringTable.cachedStrings[892] ?? KdocStringTable.DecodeString(892, 13919, 15);
    }

    public static string ie()
    {
        return KdocStringTable.cachedStrings[893] ?? KdocStringTable.DecodeString(893, 13934, 16);
    }

    public static string iF()
    {
        return KdocStringTable.cachedStrings[894] ?? KdocStringTable.DecodeString(894, 13950, 17);
    }

    /// <summary>
    /// 38 from 13967 ends at 14005, iG's offset.
    /// </summary>
    public static string @if()
    {
        // The @ prefix is needed because "if" is a C# keyword. Callers must write KdocStringTable.@if(), and
        // removing the prefix stops the method from compiling.
        return KdocStringTable.cachedStrings[895] ?? KdocStringTable.DecodeString(895, 13967, 38);
    }

    public static string iG()
    {
        return KdocStringTable.cachedStrings[896] ?? KdocStringTable.DecodeString(896, 14005, 4);
    }

    public static string ig()
    {
        return KdocStringTable.cachedStrings[897] ?? KdocStringTable.DecodeString(897, 14009, 6);
    }

    public static string iH()
    {
        return KdocStringTable.cachedStrings[898] ?? KdocStringTable.DecodeString(898, 14015, 13);
    }

    public static string ih()
    {
        return KdocStringTable.cachedStrings[899] ?? KdocStringTable.DecodeString(899, 14028, 9);
    }

    /// <summary>
    /// 17 from 14037 gives 14054, ii's start.
    /// </summary>
    public static string iI()
    {
        return KdocStringTable.cachedStrings[900] ?? KdocStringTable.DecodeString(900, 14037, 17);
    }

    public static string ii()
    {
        return KdocStringTable.cachedStrings[901] ?? KdocStringTable.DecodeString(901, 14054, 11);
    }

    public static string iJ()
    {
        return KdocStringTable.cachedStrings[902] ?? KdocStringTable.DecodeString(902, 14065, 15);
    }

    public static string ij()
    {
        return KdocStringTable.cachedStrings[903] ?? KdocStringTable.DecodeString(903, 14080, 16);
    }

    public static string iK()
    {
        return KdocStringTable.cachedStrings[904] ?? KdocStringTable.DecodeString(904, 14096, 13);
    }

    public static string ik()
    {
        return KdocStringTable.cachedStrings[905] ?? KdocStringTable.DecodeString(905, 14109, 9);
    }

    /// <summary>
    /// 6 from 14118 ends at 14124, il's offset.
    /// </summary>
    public static string iL()
    {
        return KdocStringTable.cachedStrings[906] ?? KdocStringTable.DecodeString(906, 14118, 6);
    }

    public static string il()
    {
        return KdocStringTable.cachedStrings[907] ?? KdocStringTable.DecodeString(907, 14124, 5);
    }

    public static string iM()
    {
        return KdocStringTable.cachedStrings[908] ?? KdocStringTable.DecodeString(908, 14129, 6);
    }

    public static string im()
    {
        return KdocStringTable.cachedStrings[909] ?? KdocStringTable.DecodeString(909, 14135, 5);
    }

    public static string iN()
    {
        return KdocStringTable.cachedStrings[910] ?? KdocStringTable.DecodeString(910, 14140, 6);
    }

    /// <summary>
    /// Slot 911 begins a run of six spans of length 7 (slots 911 to 916), at 14146, 14153, 14160,
    /// 14167, 14174 and 14181; iq then starts at 14188.
    /// </summary>
    public static string @in()
    {
        // The @ prefix is needed because "in" is a C# keyword. Callers must write KdocStringTable.@in().
        return KdocStringTable.cachedStrings[911] ?? KdocStringTable.DecodeString(911, 14146, 7);
    }

    public static string iO()
    {
        return KdocStringTable.cachedStrings[912] ?? KdocStringTable.DecodeString(912, 14153, 7);
    }

    public static string io()
    {
        return KdocStringTable.cachedStrings[913] ?? KdocStringTable.DecodeString(913, 14160, 7);
    }

    public static string iP()
    {
        return KdocStringTable.cachedStrings[914] ?? KdocStringTable.DecodeString(914, 14167, 7);
    }

    public static string ip()
    {
        return KdocStringTable.cachedStrings[915] ?? KdocStringTable.DecodeString(915, 14174, 7);
    }

    public static string iQ()
    {
        return KdocStringTable.cachedStrings[916] ?? KdocStringTable.DecodeString(916, 14181, 7);
    }

    public static string iq()
    {
        return KdocStringTable.cachedStrings[917] ?? KdocStringTable.DecodeString(917, 14188, 10);
    }

    /// <summary>
    /// 10 from 14198 gives 14208, ir's start.
    /// </summary>
    public static string iR()
    {
        return KdocStringTable.cachedStrings[918] ?? KdocStringTable.DecodeString(918, 14198, 10);
    }

    public static string ir()
    {
        return KdocStringTable.cachedStrings[919] ?? KdocStringTable.DecodeString(919, 14208, 11);
    }

    public static string iS()
    {
        return KdocStringTable.cachedStrings[920] ?? KdocStringTable.DecodeString(920, 14219, 10);
    }

    /// <summary>
    /// 12 from 14229 reaches 14241, iT's offset.
    /// </summary>
    public static string @is()
    {
        // The @ prefix is needed because "is" is a C# keyword. Callers must write KdocStringTable.@is().
        return KdocStringTable.cachedStrings[921] ?? KdocStringTable.DecodeString(921, 14229, 12);
    }

    /// <summary>
    /// 22 from 14241 gives 14263.
    /// </summary>
    public static string iT()
    {
        return KdocStringTable.cachedStrings[922] ?? KdocStringTable.DecodeString(922, 14241, 22);
    }

    public static string it()
    {
        return KdocStringTable.cachedStrings[923] ?? KdocStringTable.DecodeString(923, 14263, 12);
    }

    public static string iU()
    {
        return KdocStringTable.cachedStrings[924] ?? KdocStringTable.DecodeString(924, 14275, 12);
    }

    public static string iu()
    {
        return KdocStringTable.cachedStrings[925] ?? KdocStringTable.DecodeString(925, 14287, 6);
    }

    public static string iV()
    {
        return KdocStringTable.cachedStrings[926] ?? KdocStringTable.DecodeString(926, 14293, 6);
    }

    public static string iv()
    {
        return KdocStringTable.cachedStrings[927] ?? KdocStringTable.DecodeString(927, 14299, 5);
    }

    public static string iW()
    {
        return KdocStringTable.cachedStrings[928] ?? KdocStringTable.DecodeString(928, 14304, 9);
    }

    public static string iw()
    {
        return KdocStringTable.cachedStrings[929] ?? KdocStringTable.DecodeString(929, 14313, 6);
    }

    public static string iX()
    {
        return KdocStringTable.cachedStrings[930] ?? KdocStringTable.DecodeString(930, 14319, 9);
    }

    public static string ix()
    {
        return KdocStringTable.cachedStrings[931] ?? KdocStringTable.DecodeString(931, 14328, 11);
    }

    /// <summary>
    /// 17 from 14339 ends at 14356, iy's start.
    /// </summary>
    public static string iY()
    {
        return KdocStringTable.cachedStrings[932] ?? KdocStringTable.DecodeString(932, 14339, 17);
    }

    /// <summary>
    /// 29 from 14356 ends at 14385.
    /// </summary>
    public static string iy()
    {
        return KdocStringTable.cachedStrings[933] ?? KdocStringTable.DecodeString(933, 14356, 29);
    }

    public static string iZ()
    {
        return KdocStringTable.cachedStrings[934] ?? KdocStringTable.DecodeString(934, 14385, 17);
    }

    /// <summary>
    /// 80 from 14402 reaches 14482, JA's offset.
    /// </summary>
    public static string iz()
    {
        return KdocStringTable.cachedStrings[935] ?? KdocStringTable.DecodeString(935, 14402, 80);
    }

    /// <summary>
    /// 40 from 14482 ends at 14522, Ja's start.
    /// </summary>
    public static string JA()
    {
        return KdocStringTable.cachedStrings[936] ?? KdocStringTable.DecodeString(936, 14482, 40);
    }

    public static string Ja()
    {
        return KdocStringTable.cachedStrings[937] ?? KdocStringTable.DecodeString(937, 14522, 5);
    }

    public static string JB()
    {
        return KdocStringTable.cachedStrings[938] ?? KdocStringTable.DecodeString(938, 14527, 7);
    }

    public static string Jb()
    {
        return KdocStringTable.cachedStrings[939] ?? KdocStringTable.DecodeString(939, 14534, 13);
    }

    public static string JC()
    {
        return KdocStringTable.cachedStrings[940] ?? KdocStringTable.DecodeString(940, 14547, 8);
    }

    public static string Jc()
    {
        return KdocStringTable.cachedStrings[941] ?? KdocStringTable.DecodeString(941, 14555, 10);
    }

    public static string JD()
    {
        return KdocStringTable.cachedStrings[942] ?? KdocStringTable.DecodeString(942, 14565, 9);
    }

    public static string Jd()
    {
        return KdocStringTable.cachedStrings[943] ?? KdocStringTable.DecodeString(943, 14574, 5);
    }

    /// <summary>
    /// 6 from 14579 gives 14585, Je's offset.
    /// </summary>
    public static string JE()
    {
        return KdocStringTable.cachedStrings[944] ?? KdocStringTable.DecodeString(944, 14579, 6);
    }

    public static string Je()
    {
        return KdocStringTable.cachedStrings[945] ?? KdocStringTable.DecodeString(945, 14585, 10);
    }

    public static string JF()
    {
        return KdocStringTable.cachedStrings[946] ?? KdocStringTable.DecodeString(946, 14595, 7);
    }

    public static string Jf()
    {
        return KdocStringTable.cachedStrings[947] ?? KdocStringTable.DecodeString(947, 14602, 11);
    }

    public static string JG()
    {
        return KdocStringTable.cachedStrings[948] ?? KdocStringTable.DecodeString(948, 14613, 10);
    }

    public static string Jg()
    {
        return KdocStringTable.cachedStrings[949] ?? KdocStringTable.DecodeString(949, 14623, 9);
    }

    public static string JH()
    {
        return KdocStringTable.cachedStrings[950] ?? KdocStringTable.DecodeString(950, 14632, 7);
    }

    /// <summary>
    /// 16 from 14639 ends at 14655, JI's start.
    /// </summary>
    public static string Jh()
    {
        return KdocStringTable.cachedStrings[951] ?? KdocStringTable.DecodeString(951, 14639, 16);
    }

    /// <summary>
    /// JI and Ji both take 4: 14655 and 14659, with JJ at 14663.
    /// </summary>
    public static string JI()
    {
        return KdocStringTable.cachedStrings[952] ?? KdocStringTable.DecodeString(952, 14655, 4);
    }

    public static string Ji()
    {
        return KdocStringTable.cachedStrings[953] ?? KdocStringTable.DecodeString(953, 14659, 4);
    }

    public static string JJ()
    {
        return KdocStringTable.cachedStrings[954] ?? KdocStringTable.DecodeString(954, 14663, 6);
    }

    public static string Jj()
    {
        return KdocStringTable.cachedStrings[955] ?? KdocStringTable.DecodeString(955, 14669, 9);
    }

    /// <summary>
    /// 3 from 14678 gives 14681, Jk's offset.
    /// </summary>
    public static string JK()
    {
        return KdocStringTable.cachedStrings[956] ?? KdocStringTable.DecodeString(956, 14678, 3);
    }

    public static string Jk()
    {
        return KdocStringTable.cachedStrings[957] ?? KdocStringTable.DecodeString(957, 14681, 7);
    }

    public static string JL()
    {
        return KdocStringTable.cachedStrings[958] ?? KdocStringTable.DecodeString(958, 14688, 10);
    }

    public static string Jl()
    {
        return KdocStringTable.cachedStrings[959] ?? KdocStringTable.DecodeString(959, 14698, 8);
    }

    public static string JM()
    {
        return KdocStringTable.cachedStrings[960] ?? KdocStringTable.DecodeString(960, 14706, 10);
    }

    public static string Jm()
    {
        return KdocStringTable.cachedStrings[961] ?? KdocStringTable.DecodeString(961, 14716, 13);
    }

    public static string JN()
    {
        return KdocStringTable.cachedStrings[962] ?? KdocStringTable.DecodeString(962, 14729, 8);
    }

    public static string Jn()
    {
        return KdocStringTable.cachedStrings[963] ?? KdocStringTable.DecodeString(963, 14737, 11);
    }

    public static string JO()
    {
        return KdocStringTable.cachedStrings[964] ?? KdocStringTable.DecodeString(964, 14748, 9);
    }

    public static string Jo()
    {
        return KdocStringTable.cachedStrings[965] ?? KdocStringTable.DecodeString(965, 14757, 7);
    }

    public static string JP()
    {
        return KdocStringTable.cachedStrings[966] ?? KdocStringTable.DecodeString(966, 14764, 10);
    }

    public static string Jp()
    {
        return KdocStringTable.cachedStrings[967] ?? KdocStringTable.DecodeString(967, 14774, 12);
    }

    /// <summary>
    /// 17 from 14786 reaches 14803, Jq's start.
    /// </summary>
    public static string JQ()
    {
        return KdocStringTable.cachedStrings[968] ?? KdocStringTable.DecodeString(968, 14786, 17);
    }

    public static string Jq()
    {
        return KdocStringTable.cachedStrings[969] ?? KdocStringTable.DecodeString(969, 14803, 6);
    }

    /// <summary>
    /// JR and Jr both take 4, from 14809 to 14817, where JS begins.
    /// </summary>
    public static string JR()
    {
        return KdocStringTable.cachedStrings[970] ?? KdocStringTable.DecodeString(970, 14809, 4);
    }

    public static string Jr()
    {
        return KdocStringTable.cachedStrings[971] ?? KdocStringTable.DecodeString(971, 14813, 4);
    }

    public static string JS()
    {
        return KdocStringTable.cachedStrings[972] ?? KdocStringTable.DecodeString(972, 14817, 12);
    }

    public static string Js()
    {
        return KdocStringTable.cachedStrings[973] ?? KdocStringTable.DecodeString(973, 14829, 9);
    }

    public static string JT()
    {
        return KdocStringTable.cachedStrings[974] ?? KdocStringTable.DecodeString(974, 14838, 10);
    }

    public static string Jt()
    {
        return KdocStringTable.cachedStrings[975] ?? KdocStringTable.DecodeString(975, 14848, 7);
    }

    public static string JU()
    {
        return KdocStringTable.cachedStrings[976] ?? KdocStringTable.DecodeString(976, 14855, 9);
    }

    public static string Ju()
    {
        return KdocStringTable.cachedStrings[977] ?? KdocStringTable.DecodeString(977, 14864, 5);
    }

    public static string JV()
    {
        return KdocStringTable.cachedStrings[978] ?? KdocStringTable.DecodeString(978, 14869, 9);
    }

    public static string Jv()
    {
        return KdocStringTable.cachedStrings[979] ?? KdocStringTable.DecodeString(979, 14878, 10);
    }

    /// <summary>
    /// 10 from 14888 ends at 14898, Jw's offset.
    /// </summary>
    public static string JW()
    {
        return KdocStringTable.cachedStrings[980] ?? KdocStringTable.DecodeString(980, 14888, 10);
    }

    public static string Jw()
    {
        return KdocStringTable.cachedStrings[981] ?? KdocStringTable.DecodeString(981, 14898, 13);
    }

    public static string JX()
    {
        return KdocStringTable.cachedStrings[982] ?? KdocStringTable.DecodeString(982, 14911, 9);
    }

    public static string Jx()
    {
        return KdocStringTable.cachedStrings[983] ?? KdocStringTable.DecodeString(983, 14920, 8);
    }

    public static string JY()
    {
        return KdocStringTable.cachedStrings[984] ?? KdocStringTable.DecodeString(984, 14928, 11);
    }

    public static string Jy()
    {
        return KdocStringTable.cachedStrings[985] ?? KdocStringTable.DecodeString(985, 14939, 11);
    }

    /// <summary>
    /// JZ and Jz both take 5: 14950 and 14955, with jA at 14960.
    /// </summary>
    public static string JZ()
    {
        return KdocStringTable.cachedStrings[986] ?? KdocStringTable.DecodeString(986, 14950, 5);
    }

    public static string Jz()
    {
        return KdocStringTable.cachedStrings[987] ?? KdocStringTable.DecodeString(987, 14955, 5);
    }

    public static string jA()
    {
        return KdocStringTable.cachedStrings[988] ?? KdocStringTable.DecodeString(988, 14960, 9);
    }

    public static string ja()
    {
        return KdocStringTable.cachedStrings[989] ?? KdocStringTable.DecodeString(989, 14969, 10);
    }

    public static string jB()
    {
        return KdocStringTable.cachedStrings[990] ?? KdocStringTable.DecodeString(990, 14979, 11);
    }

    public static string jb()
    {
        return KdocStringTable.cachedStrings[991] ?? KdocStringTable.DecodeString(991, 14990, 11);
    }

    public static string jC()
    {
        return KdocStringTable.cachedStrings[992] ?? KdocStringTable.DecodeString(992, 15001, 10);
    }

    public static string jc()
    {
        return KdocStringTable.cachedStrings[993] ?? KdocStringTable.DecodeString(993, 15011, 10);
    }

    public static string jD()
    {
        return KdocStringTable.cachedStrings[994] ?? KdocStringTable.DecodeString(994, 15021, 13);
    }

    public static string jd()
    {
        return KdocStringTable.cachedStrings[995] ?? KdocStringTable.DecodeString(995, 15034, 8);
    }

    public static string jE()
    {
        return KdocStringTable.cachedStrings[996] ?? KdocStringTable.DecodeString(996, 15042, 11);
    }

    public static string je()
    {
        return KdocStringTable.cachedStrings[997] ?? KdocStringTable.DecodeString(997, 15053, 17);
    }

    public static string jF()
    {
        return KdocStringTable.cachedStrings[998] ?? KdocStringTable.DecodeString(998, 15070, 16);
    }

    public static string jf()
    {
        return KdocStringTable.cachedStrings[999] ?? KdocStringTable.DecodeString(999, 15086, 11);
    }

    /// <summary>
    /// Slot 1000 is the first four-digit slot, and the pattern is unchanged: 15097 + 6 = 15103,
    /// jg's offset.
    /// </summary>
    public static string jG()
    {
        return KdocStringTable.cachedStrings[1000] ?? KdocStringTable.DecodeString(1000, 15097, 6);
    }

    public static string jg()
    {
        return KdocStringTable.cachedStrings[1001] ?? KdocStringTable.DecodeString(1001, 15103, 14);
    }

    public static string jH()
    {
        return KdocStringTable.cachedStrings[1002] ?? KdocStringTable.DecodeString(1002, 15117, 13);
    }

    public static string jh()
    {
        return KdocStringTable.cachedStrings[1003] ?? KdocStringTable.DecodeString(1003, 15130, 15);
    }

    public static string jI()
    {
        return KdocStringTable.cachedStrings[1004] ?? KdocStringTable.DecodeString(1004, 15145, 12);
    }

    public static string ji()
    {
        return KdocStringTable.cachedStrings[1005] ?? KdocStringTable.DecodeString(1005, 15157, 8);
    }

    public static string jJ()
    {
        return KdocStringTable.cachedStrings[1006] ?? KdocStringTable.DecodeString(1006, 15165, 8);
    }

    public static string jj()
    {
        return KdocStringTable.cachedStrings[1007] ?? KdocStringTable.DecodeString(1007, 15173, 9);
    }

    public static string jK()
    {
        return KdocStringTable.cachedStrings[1008] ?? KdocStringTable.DecodeString(1008, 15182, 12);
    }

    public static string jk()
    {
        return KdocStringTable.cachedStrings[1009] ?? KdocStringTable.DecodeString(1009, 15194, 11);
    }

    public static string jL()
    {
        return KdocStringTable.cachedStrings[1010] ?? KdocStringTable.DecodeString(1010, 15205, 11);
    }

    /// <summary>
    /// 10 from 15216 gives 15226, jM's start.
    /// </summary>
    public static string jl()
    {
        return KdocStringTable.cachedStrings[1011] ?? KdocStringTable.DecodeString(1011, 15216, 10);
    }

    public static string jM()
    {
        return KdocStringTable.cachedStrings[1012] ?? KdocStringTable.DecodeString(1012, 15226, 11);
    }

    public static string jm()
    {
        return KdocStringTable.cachedStrings[1013] ?? KdocStringTable.DecodeString(1013, 15237, 8);
    }

    public static string jN()
    {
        return KdocStringTable.cachedStrings[1014] ?? KdocStringTable.DecodeString(1014, 15245, 15);
    }

    public static string jn()
    {
        return KdocStringTable.cachedStrings[1015] ?? KdocStringTable.DecodeString(1015, 15260, 9);
    }

    /// <summary>
    /// jO, jo and jP each take 15, at 15269, 15284 and 15299; jp then starts at 15314.
    /// </summary>
    public static string jO()
    {
        return KdocStringTable.cachedStrings[1016] ?? KdocStringTable.DecodeString(1016, 15269, 15);
    }

    public static string jo()
    {
        return KdocStringTable.cachedStrings[1017] ?? KdocStringTable.DecodeString(1017, 15284, 15);
    }

    public static string jP()
    {
        return KdocStringTable.cachedStrings[1018] ?? KdocStringTable.DecodeString(1018, 15299, 15);
    }

    /// <summary>
    /// 25 from 15314 reaches 15339, jQ's offset.
    /// </summary>
    public static string jp()
    {
        return KdocStringTable.cachedStrings[1019] ?? KdocStringTable.DecodeString(1019, 15314, 25);
    }

    /// <summary>
    /// 21 from 15339 gives 15360, jq's start.
    /// </summary>
    public static string jQ()
    {
        return KdocStringTable.cachedStrings[1020] ?? KdocStringTable.DecodeString(1020, 15339, 21);
    }

    public static string jq()
    {
        return KdocStringTable.cachedStrings[1021] ?? KdocStringTable.DecodeString(1021, 15360, 15);
    }

    public static string jR()
    {
        return KdocStringTable.cachedStrings[1022] ?? KdocStringTable.DecodeString(1022, 15375, 8);
    }

    public static string jr()
    {
        return KdocStringTable.cachedStrings[1023] ?? KdocStringTable.DecodeString(1023, 15383, 15);
    }

    public static string jS()
    {
        return KdocStringTable.cachedStrings[1024] ?? KdocStringTable.DecodeString(1024, 15398, 16);
    }

    /// <summary>
    /// 19 from 15414 ends at 15433, jT's offset.
    /// </summary>
    public static string js()
    {
        return KdocStringTable.cachedStrings[1025] ?? KdocStringTable.DecodeString(1025, 15414, 19);
    }

    public static string jT()
    {
        return KdocStringTable.cachedStrings[1026] ?? KdocStringTable.DecodeString(1026, 15433, 9);
    }

    public static string jt()
    {
        return KdocStringTable.cachedStrings[1027] ?? KdocStringTable.DecodeString(1027, 15442, 12);
    }

    public static string jU()
    {
        return KdocStringTable.cachedStrings[1028] ?? KdocStringTable.DecodeString(1028, 15454, 4);
    }

    public static string ju()
    {
        return KdocStringTable.cachedStrings[1029] ?? KdocStringTable.DecodeString(1029, 15458, 13);
    }

    public static string jV()
    {
        return KdocStringTable.cachedStrings[1030] ?? KdocStringTable.DecodeString(1030, 15471, 10);
    }

    public static string jv()
    {
        return KdocStringTable.cachedStrings[1031] ?? KdocStringTable.DecodeString(1031, 15481, 11);
    }

    public static string jW()
    {
        return KdocStringTable.cachedStrings[1032] ?? KdocStringTable.DecodeString(1032, 15492, 16);
    }

    /// <summary>
    /// 19 from 15508 reaches 15527, jX's start.
    /// </summary>
    public static string jw()
    {
        return KdocStringTable.cachedStrings[1033] ?? KdocStringTable.DecodeString(1033, 15508, 19);
    }

    public static string jX()
    {
        return KdocStringTable.cachedStrings[1034] ?? KdocStringTable.DecodeString(1034, 15527, 8);
    }

    public static string jx()
    {
        return KdocStringTable.cachedStrings[1035] ?? KdocStringTable.DecodeString(1035, 15535, 11);
    }

    public static string jY()
    {
        return KdocStringTable.cachedStrings[1036] ?? KdocStringTable.DecodeString(1036, 15546, 4);
    }

    public static string jy()
    {
        return KdocStringTable.cachedStrings[1037] ?? KdocStringTable.DecodeString(1037, 15550, 9);
    }

    public static string jZ()
    {
        return KdocStringTable.cachedStrings[1038] ?? KdocStringTable.DecodeString(1038, 15559, 11);
    }

    public static string jz()
    {
        return KdocStringTable.cachedStrings[1039] ?? KdocStringTable.DecodeString(1039, 15570, 5);
    }

    public static string KA()
    {
        return KdocStringTable.cachedStrings[1040] ?? KdocStringTable.DecodeString(1040, 15575, 9);
    }

    public static string Ka()
    {
        return KdocStringTable.cachedStrings[1041] ?? KdocStringTable.DecodeString(1041, 15584, 13);
    }

    /// <summary>
    /// 14 from 15597 gives 15611, Kb's offset.
    /// </summary>
    public static string KB()
    {
        return KdocStringTable.cachedStrings[1042] ?? KdocStringTable.DecodeString(1042, 15597, 14);
    }

    public static string Kb()
    {
        return KdocStringTable.cachedStrings[1043] ?? KdocStringTable.DecodeString(1043, 15611, 13);
    }

    public static string KC()
    {
        return KdocStringTable.cachedStrings[1044] ?? KdocStringTable.DecodeString(1044, 15624, 5);
    }

    public static string Kc()
    {
        return KdocStringTable.cachedStrings[1045] ?? KdocStringTable.DecodeString(1045, 15629, 8);
    }

    public static string KD()
    {
        return KdocStringTable.cachedStrings[1046] ?? KdocStringTable.DecodeString(1046, 15637, 15);
    }

    /// <summary>
    /// The second-longest span here: 90 from 15652 ends at 15742, KE's offset.
    /// </summary>
    public static string Kd()
    {
        return KdocStringTable.cachedStrings[1047] ?? KdocStringTable.DecodeString(1047, 15652, 90);
    }

    public static string KE()
    {
        return KdocStringTable.cachedStrings[1048] ?? KdocStringTable.DecodeString(1048, 15742, 7);
    }

    public static string Ke()
    {
        return KdocStringTable.cachedStrings[1049] ?? KdocStringTable.DecodeString(1049, 15749, 8);
    }

    public static string KF()
    {
        return KdocStringTable.cachedStrings[1050] ?? KdocStringTable.DecodeString(1050, 15757, 12);
    }

    public static string Kf()
    {
        return KdocStringTable.cachedStrings[1051] ?? KdocStringTable.DecodeString(1051, 15769, 12);
    }

    public static string KG()
    {
        return KdocStringTable.cachedStrings[1052] ?? KdocStringTable.DecodeString(1052, 15781, 17);
    }

    public static string Kg()
    {
        return KdocStringTable.cachedStrings[1053] ?? KdocStringTable.DecodeString(1053, 15798, 18);
    }

    public static string KH()
    {
        return KdocStringTable.cachedStrings[1054] ?? KdocStringTable.DecodeString(1054, 15816, 8);
    }

    public static string Kh()
    {
        return KdocStringTable.cachedStrings[1055] ?? KdocStringTable.DecodeString(1055, 15824, 8);
    }

    /// <summary>
    /// KI, Ki and KJ each take 9, at 15832, 15841 and 15850; Kj then starts at 15859.
    /// </summary>
    public static string KI()
    {
        return KdocStringTable.cachedStrings[1056] ?? KdocStringTable.DecodeString(1056, 15832, 9);
    }

    public static string Ki()
    {
        return KdocStringTable.cachedStrings[1057] ?? KdocStringTable.DecodeString(1057, 15841, 9);
    }

    public static string KJ()
    {
        return KdocStringTable.cachedStrings[1058] ?? KdocStringTable.DecodeString(1058, 15850, 9);
    }

    public static string Kj()
    {
        return KdocStringTable.cachedStrings[1059] ?? KdocStringTable.DecodeString(1059, 15859, 13);
    }

    public static string KK()
    {
        return KdocStringTable.cachedStrings[1060] ?? KdocStringTable.DecodeString(1060, 15872, 9);
    }

    /// <summary>
    /// Kk through KN (slots 1061 to 1066) each have length 1, at 15881 through 15886, so Kn starts
    /// at 15887.
    /// </summary>
    public static string Kk()
    {
        return KdocStringTable.cachedStrings[1061] ?? KdocStringTable.DecodeString(1061, 15881, 1);
    }

    public static string KL()
    {
        return KdocStringTable.cachedStrings[1062] ?? KdocStringTable.DecodeString(1062, 15882, 1);
    }

    public static string Kl()
    {
        return KdocStringTable.cachedStrings[1063] ?? KdocStringTable.DecodeString(1063, 15883, 1);
    }

    public static string KM()
    {
        return KdocStringTable.cachedStrings[1064] ?? KdocStringTable.DecodeString(1064, 15884, 1);
    }

    public static string Km()
    {
        return KdocStringTable.cachedStrings[1065] ?? KdocStringTable.DecodeString(1065, 15885, 1);
    }

    public static string KN()
    {
        return KdocStringTable.cachedStrings[1066] ?? KdocStringTable.DecodeString(1066, 15886, 1);
    }

    public static string Kn()
    {
        return KdocStringTable.cachedStrings[1067] ?? KdocStringTable.DecodeString(1067, 15887, 8);
    }

    public static string KO()
    {
        return KdocStringTable.cachedStrings[1068] ?? KdocStringTable.DecodeString(1068, 15895, 8);
    }

    /// <summary>
    /// 14 from 15903 ends at 15917, KP's offset.
    /// </summary>
    public static string Ko()
    {
        return KdocStringTable.cachedStrings[1069] ?? KdocStringTable.DecodeString(1069, 15903, 14);
    }

    public static string KP()
    {
        return KdocStringTable.cachedStrings[1070] ?? KdocStringTable.DecodeString(1070, 15917, 13);
    }

    public static string Kp()
    {
        return KdocStringTable.cachedStrings[1071] ?? KdocStringTable.DecodeString(1071, 15930, 15);
    }

    public static string KQ()
    {
        return KdocStringTable.cachedStrings[1072] ?? KdocStringTable.DecodeString(1072, 15945, 6);
    }

    public static string Kq()
    {
        return KdocStringTable.cachedStrings[1073] ?? KdocStringTable.DecodeString(1073, 15951, 12);
    }

    public static string KR()
    {
        return KdocStringTable.cachedStrings[1074] ?? KdocStringTable.DecodeString(1074, 15963, 9);
    }

    public static string Kr()
    {
        return KdocStringTable.cachedStrings[1075] ?? KdocStringTable.DecodeString(1075, 15972, 10);
    }

    public static string KS()
    {
        return KdocStringTable.cachedStrings[1076] ?? KdocStringTable.DecodeString(1076, 15982, 13);
    }

    public static string Ks()
    {
        return KdocStringTable.cachedStrings[1077] ?? KdocStringTable.DecodeString(1077, 15995, 10);
    }

    public static string KT()
    {
        return KdocStringTable.cachedStrings[1078] ?? KdocStringTable.DecodeString(1078, 16005, 5);
    }

    public static string Kt()
    {
        return KdocStringTable.cachedStrings[1079] ?? KdocStringTable.DecodeString(1079, 16010, 6);
    }

    /// <summary>
    /// 3 from 16016 ends at 16019, Ku's start.
    /// </summary>
    public static string KU()
    {
        return KdocStringTable.cachedStrings[1080] ?? KdocStringTable.DecodeString(1080, 16016, 3);
    }

    public static string Ku()
    {
        return KdocStringTable.cachedStrings[1081] ?? KdocStringTable.DecodeString(1081, 16019, 10);
    }

    public static string KV()
    {
        return KdocStringTable.cachedStrings[1082] ?? KdocStringTable.DecodeString(1082, 16029, 10);
    }

    public static string Kv()
    {
        return KdocStringTable.cachedStrings[1083] ?? KdocStringTable.DecodeString(1083, 16039, 11);
    }

    public static string KW()
    {
        return KdocStringTable.cachedStrings[1084] ?? KdocStringTable.DecodeString(1084, 16050, 11);
    }

    /// <summary>
    /// 16 from 16061 reaches 16077, KX's offset.
    /// </summary>
    public static string Kw()
    {
        return KdocStringTable.cachedStrings[1085] ?? KdocStringTable.DecodeString(1085, 16061, 16);
    }

    public static string KX()
    {
        return KdocStringTable.cachedStrings[1086] ?? KdocStringTable.DecodeString(1086, 16077, 14);
    }

    public static string Kx()
    {
        return KdocStringTable.cachedStrings[1087] ?? KdocStringTable.DecodeString(1087, 16091, 10);
    }

    public static string KY()
    {
        return KdocStringTable.cachedStrings[1088] ?? KdocStringTable.DecodeString(1088, 16101, 6);
    }

    public static string Ky()
    {
        return KdocStringTable.cachedStrings[1089] ?? KdocStringTable.DecodeString(1089, 16107, 11);
    }

    public static string KZ()
    {
        return KdocStringTable.cachedStrings[1090] ?? KdocStringTable.DecodeString(1090, 16118, 11);
    }

    public static string Kz()
    {
        return KdocStringTable.cachedStrings[1091] ?? KdocStringTable.DecodeString(1091, 16129, 9);
    }

    public static string kA()
    {
        return KdocStringTable.cachedStrings[1092] ?? KdocStringTable.DecodeString(1092, 16138, 12);
    }

    /// <summary>
    /// 10 from 16150 gives 16160, kB's start.
    /// </summary>
    public static string ka()
    {
        return KdocStringTable.cachedStrings[1093] ?? KdocStringTable.DecodeString(1093, 16150, 10);
    }

    public static string kB()
    {
        return KdocStringTable.cachedStrings[1094] ?? KdocStringTable.DecodeString(1094, 16160, 5);
    }

    public static string kb()
    {
        return KdocStringTable.cachedStrings[1095] ?? KdocStringTable.DecodeString(1095, 16165, 11);
    }

    public static string kC()
    {
        return KdocStringTable.cachedStrings[1096] ?? KdocStringTable.DecodeString(1096, 16176, 6);
    }

    public static string kc()
    {
        return KdocStringTable.cachedStrings[1097] ?? KdocStringTable.DecodeString(1097, 16182, 10);
    }

    public static string kD()
    {
        return KdocStringTable.cachedStrings[1098] ?? KdocStringTable.DecodeString(1098, 16192, 7);
    }

    public static string kd()
    {
        return KdocStringTable.cachedStrings[1099] ?? KdocStringTable.DecodeString(1099, 16199, 9);
    }

    public static string kE()
    {
        return KdocStringTable.cachedStrings[1100] ?? KdocStringTable.DecodeString(1100, 16208, 13);
    }

    public static string ke()
    {
        return KdocStringTable.cachedStrings[1101] ?? KdocStringTable.DecodeString(1101, 16221, 12);
    }

    public static string kF()
    {
        return KdocStringTable.cachedStrings[1102] ?? KdocStringTable.DecodeString(1102, 16233, 10);
    }

    public static string kf()
    {
        return KdocStringTable.cachedStrings[1103] ?? KdocStringTable.DecodeString(1103, 16243, 9);
    }

    /// <summary>
    /// kG, kg and kf each take 9, at 16243, 16252 and 16261; kH then starts at 16270.
    /// </summary>
    public static string kG()
    {
        return KdocStringTable.cachedStrings[1104] ?? KdocStringTable.DecodeString(1104, 16252, 9);
    }

    public static string kg()
    {
        return KdocStringTable.cachedStrings[1105] ?? KdocStringTable.DecodeString(1105, 16261, 9);
    }

    public static string kH()
    {
        return KdocStringTable.cachedStrings[1106] ?? KdocStringTable.DecodeString(1106, 16270, 11);
    }

    public static string kh()
    {
        return KdocStringTable.cachedStrings[1107] ?? KdocStringTable.DecodeString(1107, 16281, 5);
    }

    public static string kI()
    {
        return KdocStringTable.cachedStrings[1108] ?? KdocStringTable.DecodeString(1108, 16286, 7);
    }

    public static string ki()
    {
        return KdocStringTable.cachedStrings[1109] ?? KdocStringTable.DecodeString(1109, 16293, 7);
    }

    public static string kJ()
    {
        return KdocStringTable.cachedStrings[1110] ?? KdocStringTable.DecodeString(1110, 16300, 8);
    }

    public static string kj()
    {
        return KdocStringTable.cachedStrings[1111] ?? KdocStringTable.DecodeString(1111, 16308, 8);
    }

    /// <summary>
    /// 16 from 16316 ends at 16332, kk's offset.
    /// </summary>
    public static string kK()
    {
        return KdocStringTable.cachedStrings[1112] ?? KdocStringTable.DecodeString(1112, 16316, 16);
    }

    public static string kk()
    {
        return KdocStringTable.cachedStrings[1113] ?? KdocStringTable.DecodeString(1113, 16332, 6);
    }

    public static string kL()
    {
        return KdocStringTable.cachedStrings[1114] ?? KdocStringTable.DecodeString(1114, 16338, 11);
    }

    /// <summary>
    /// 3 from 16349 ends at 16352, kM's start.
    /// </summary>
    public static string kl()
    {
        return KdocStringTable.cachedStrings[1115] ?? KdocStringTable.DecodeString(1115, 16349, 3);
    }

    public static string kM()
    {
        return KdocStringTable.cachedStrings[1116] ?? KdocStringTable.DecodeString(1116, 16352, 8);
    }

    /// <summary>
    /// The last accessor: slot 1117 takes 8 from 16360, so the spans used by these accessors end at
    /// 16368.
    /// </summary>
    public static string km()
    {
        return KdocStringTable.cachedStrings[1117] ?? KdocStringTable.DecodeString(1117, 16360, 8);
    }
}
