/*
 * Maps each index from 2739 through 3070 to a string by returning slot N of decodedStrings when it
 * is non-null, and otherwise calling DecodeAndCache with that same N, an offset and a length. The
 * offset and length pairs tile one unbroken range. Each accessor's offset equals the previous
 * accessor's offset plus its length, running from 17265 up to 19049, which is 1784 positions over
 * 332 entries. Nothing here writes to decodedStrings, so whether a second call finds its slot
 * filled depends on DecodeAndCache. The accessors do not call one another, so they can be used in
 * any order.
 */
namespace App.Strings;

internal partial class StringTable
{
    /// <summary>
    /// For the lowest index here, a non-null slot 2739 is returned without calling DecodeAndCache.
    /// A null slot leads to DecodeAndCache(2739, 17265, 5), whose span ends at 17265 + 5 = 17270,
    /// the exact offset LoadString2740 passes, so neighbouring entries share no position.
    /// </summary>
    public static string LoadString2739() => decodedStrings[2739] ?? DecodeAndCache(2739, 17265, 5);

    /// <summary>
    /// Offset 17270 starts where entry 2739 stopped, and length 4 covers 17270 to 17273, leaving
    /// 17274 as the start of LoadString2741.
    /// </summary>
    public static string LoadString2740() => decodedStrings[2740] ?? DecodeAndCache(2740, 17270, 4);

    /// <summary>
    /// Five positions from 17274 end at 17279, where the two-position entry 2742 begins.
    /// </summary>
    public static string LoadString2741() => decodedStrings[2741] ?? DecodeAndCache(2741, 17274, 5);

    /// <summary>
    /// Length 2 is one of the shorter spans in this range, yet the offset still advances by exactly
    /// that amount: 17279 + 2 = 17281 for LoadString2743.
    /// </summary>
    public static string LoadString2742() => decodedStrings[2742] ?? DecodeAndCache(2742, 17279, 2);

    /// <summary>
    /// The ?? operator tests only for null, so any non-null value in slot 2743, an empty string
    /// included, is returned as is, and only a null slot reaches the decode at 17281.
    /// </summary>
    public static string LoadString2743() => decodedStrings[2743] ?? DecodeAndCache(2743, 17281, 6);

    /// <summary>
    /// Entries 2743 and 2744 both have length 6, stepping the offset 17281, 17287, 17293, so equal
    /// lengths never put two entries on one offset.
    /// </summary>
    public static string LoadString2744() => decodedStrings[2744] ?? DecodeAndCache(2744, 17287, 6);

    public static string LoadString2745() => decodedStrings[2745] ?? DecodeAndCache(2745, 17293, 2);

    /// <summary>
    /// As in every accessor here, the first argument repeats the slot index read on the left of ??;
    /// changing one without the other would make the null check and the decode refer to different
    /// entries.
    /// </summary>
    public static string LoadString2746() => decodedStrings[2746] ?? DecodeAndCache(2746, 17295, 7);

    public static string LoadString2747() => decodedStrings[2747] ?? DecodeAndCache(2747, 17302, 5);

    /// <summary>
    /// The span is 17307 through 17310, four positions, so 17307 + 4 = 17311 is where
    /// LoadString2749 starts.
    /// </summary>
    public static string LoadString2748() => decodedStrings[2748] ?? DecodeAndCache(2748, 17307, 4);

    public static string LoadString2749() => decodedStrings[2749] ?? DecodeAndCache(2749, 17311, 5);

    /// <summary>
    /// Six positions from 17316 end just before 17322, the offset of the three-position entry 2751.
    /// </summary>
    public static string LoadString2750() => decodedStrings[2750] ?? DecodeAndCache(2750, 17316, 6);

    public static string LoadString2751() => decodedStrings[2751] ?? DecodeAndCache(2751, 17322, 3);

    /// <summary>
    /// Length 8 from 17325 reaches 17333, one of the longer spans among the early entries of this
    /// range.
    /// </summary>
    public static string LoadString2752() => decodedStrings[2752] ?? DecodeAndCache(2752, 17325, 8);

    public static string LoadString2753() => decodedStrings[2753] ?? DecodeAndCache(2753, 17333, 3);

    public static string LoadString2754() => decodedStrings[2754] ?? DecodeAndCache(2754, 17336, 6);

    public static string LoadString2755() => decodedStrings[2755] ?? DecodeAndCache(2755, 17342, 3);

    /// <summary>
    /// Length 7 from 17345 reaches 17352, the offset of LoadString2757. Placing another entry
    /// between them would push every later offset up by its length if the range is to stay
    /// unbroken.
    /// </summary>
    public static string LoadString2756() => decodedStrings[2756] ?? DecodeAndCache(2756, 17345, 7);

    public static string LoadString2757() => decodedStrings[2757] ?? DecodeAndCache(2757, 17352, 3);

    public static string LoadString2758() => decodedStrings[2758] ?? DecodeAndCache(2758, 17355, 6);

    public static string LoadString2759() => decodedStrings[2759] ?? DecodeAndCache(2759, 17361, 3);

    /// <summary>
    /// Seven positions from 17364 end at 17371, which entry 2761 uses with a span of 2.
    /// </summary>
    public static string LoadString2760() => decodedStrings[2760] ?? DecodeAndCache(2760, 17364, 7);

    public static string LoadString2761() => decodedStrings[2761] ?? DecodeAndCache(2761, 17371, 2);

    public static string LoadString2762() => decodedStrings[2762] ?? DecodeAndCache(2762, 17373, 6);

    public static string LoadString2763() => decodedStrings[2763] ?? DecodeAndCache(2763, 17379, 2);

    /// <summary>
    /// Offset 17381 with length 4 covers 17381 to 17384, and LoadString2765 picks up at 17385 with
    /// two positions.
    /// </summary>
    public static string LoadString2764() => decodedStrings[2764] ?? DecodeAndCache(2764, 17381, 4);

    public static string LoadString2765() => decodedStrings[2765] ?? DecodeAndCache(2765, 17385, 2);

    public static string LoadString2766() => decodedStrings[2766] ?? DecodeAndCache(2766, 17387, 5);

    /// <summary>
    /// Six positions from 17392 end at 17398; the next entry takes only 2.
    /// </summary>
    public static string LoadString2767() => decodedStrings[2767] ?? DecodeAndCache(2767, 17392, 6);

    public static string LoadString2768() => decodedStrings[2768] ?? DecodeAndCache(2768, 17398, 2);

    public static string LoadString2769() => decodedStrings[2769] ?? DecodeAndCache(2769, 17400, 4);

    public static string LoadString2770() => decodedStrings[2770] ?? DecodeAndCache(2770, 17404, 2);

    public static string LoadString2771() => decodedStrings[2771] ?? DecodeAndCache(2771, 17406, 4);

    /// <summary>
    /// Entries 2771 and 2772 both use length 4, so their offsets step 17406, 17410 and then 17414
    /// for entry 2773.
    /// </summary>
    public static string LoadString2772() => decodedStrings[2772] ?? DecodeAndCache(2772, 17410, 4);

    public static string LoadString2773() => decodedStrings[2773] ?? DecodeAndCache(2773, 17414, 6);

    public static string LoadString2774() => decodedStrings[2774] ?? DecodeAndCache(2774, 17420, 2);

    public static string LoadString2775() => decodedStrings[2775] ?? DecodeAndCache(2775, 17422, 5);

    public static string LoadString2776() => decodedStrings[2776] ?? DecodeAndCache(2776, 17427, 4);

    public static string LoadString2777() => decodedStrings[2777] ?? DecodeAndCache(2777, 17431, 5);

    public static string LoadString2778() => decodedStrings[2778] ?? DecodeAndCache(2778, 17436, 4);

    /// <summary>
    /// Offset 17440 plus 7 gives 17447, the start of the two-position entry 2780.
    /// </summary>
    public static string LoadString2779() => decodedStrings[2779] ?? DecodeAndCache(2779, 17440, 7);

    public static string LoadString2780() => decodedStrings[2780] ?? DecodeAndCache(2780, 17447, 2);

    public static string LoadString2781() => decodedStrings[2781] ?? DecodeAndCache(2781, 17449, 6);

    public static string LoadString2782() => decodedStrings[2782] ?? DecodeAndCache(2782, 17455, 2);

    public static string LoadString2783() => decodedStrings[2783] ?? DecodeAndCache(2783, 17457, 6);

    public static string LoadString2784() => decodedStrings[2784] ?? DecodeAndCache(2784, 17463, 2);

    /// <summary>
    /// A null slot 2785 leads to a decode of 7 positions at 17465, ending at 17472, where entry
    /// 2786 starts.
    /// </summary>
    public static string LoadString2785() => decodedStrings[2785] ?? DecodeAndCache(2785, 17465, 7);

    public static string LoadString2786() => decodedStrings[2786] ?? DecodeAndCache(2786, 17472, 2);

    public static string LoadString2787() => decodedStrings[2787] ?? DecodeAndCache(2787, 17474, 7);

    public static string LoadString2788() => decodedStrings[2788] ?? DecodeAndCache(2788, 17481, 2);

    public static string LoadString2789() => decodedStrings[2789] ?? DecodeAndCache(2789, 17483, 4);

    public static string LoadString2790() => decodedStrings[2790] ?? DecodeAndCache(2790, 17487, 2);

    public static string LoadString2791() => decodedStrings[2791] ?? DecodeAndCache(2791, 17489, 4);

    public static string LoadString2792() => decodedStrings[2792] ?? DecodeAndCache(2792, 17493, 4);

    /// <summary>
    /// Seven positions from 17497 reach 17504, followed by a two-position entry.
    /// </summary>
    public static string LoadString2793() => decodedStrings[2793] ?? DecodeAndCache(2793, 17497, 7);

    public static string LoadString2794() => decodedStrings[2794] ?? DecodeAndCache(2794, 17504, 2);

    public static string LoadString2795() => decodedStrings[2795] ?? DecodeAndCache(2795, 17506, 5);

    public static string LoadString2796() => decodedStrings[2796] ?? DecodeAndCache(2796, 17511, 2);

    public static string LoadString2797() => decodedStrings[2797] ?? DecodeAndCache(2797, 17513, 5);

    public static string LoadString2798() => decodedStrings[2798] ?? DecodeAndCache(2798, 17518, 2);

    public static string LoadString2799() => decodedStrings[2799] ?? DecodeAndCache(2799, 17520, 5);

    public static string LoadString2800() => decodedStrings[2800] ?? DecodeAndCache(2800, 17525, 4);

    /// <summary>
    /// Offset 17529 with length 5 ends at 17534, the start of LoadString2802.
    /// </summary>
    public static string LoadString2801() => decodedStrings[2801] ?? DecodeAndCache(2801, 17529, 5);

    public static string LoadString2802() => decodedStrings[2802] ?? DecodeAndCache(2802, 17534, 4);

    public static string LoadString2803() => decodedStrings[2803] ?? DecodeAndCache(2803, 17538, 6);

    public static string LoadString2804() => decodedStrings[2804] ?? DecodeAndCache(2804, 17544, 5);

    public static string LoadString2805() => decodedStrings[2805] ?? DecodeAndCache(2805, 17549, 7);

    /// <summary>
    /// Three positions from 17556 end at 17559 for entry 2807.
    /// </summary>
    public static string LoadString2806() => decodedStrings[2806] ?? DecodeAndCache(2806, 17556, 3);

    public static string LoadString2807() => decodedStrings[2807] ?? DecodeAndCache(2807, 17559, 6);

    public static string LoadString2808() => decodedStrings[2808] ?? DecodeAndCache(2808, 17565, 3);

    /// <summary>
    /// Entries 2808 and 2809 each span 3, stepping 17565, 17568 and then 17571.
    /// </summary>
    public static string LoadString2809() => decodedStrings[2809] ?? DecodeAndCache(2809, 17568, 3);

    public static string LoadString2810() => decodedStrings[2810] ?? DecodeAndCache(2810, 17571, 4);

    public static string LoadString2811() => decodedStrings[2811] ?? DecodeAndCache(2811, 17575, 3);

    public static string LoadString2812() => decodedStrings[2812] ?? DecodeAndCache(2812, 17578, 5);

    public static string LoadString2813() => decodedStrings[2813] ?? DecodeAndCache(2813, 17583, 3);

    public static string LoadString2814() => decodedStrings[2814] ?? DecodeAndCache(2814, 17586, 7);

    public static string LoadString2815() => decodedStrings[2815] ?? DecodeAndCache(2815, 17593, 2);

    /// <summary>
    /// Length 9 is the longest span among the early entries: 17595 + 9 = 17604, the offset
    /// LoadString2817 passes.
    /// </summary>
    public static string LoadString2816() => decodedStrings[2816] ?? DecodeAndCache(2816, 17595, 9);

    public static string LoadString2817() => decodedStrings[2817] ?? DecodeAndCache(2817, 17604, 3);

    public static string LoadString2818() => decodedStrings[2818] ?? DecodeAndCache(2818, 17607, 7);

    /// <summary>
    /// Entries 2818 and 2819 both have length 7, giving 17607 + 7 = 17614 and 17614 + 7 = 17621.
    /// </summary>
    public static string LoadString2819() => decodedStrings[2819] ?? DecodeAndCache(2819, 17614, 7);

    public static string LoadString2820() => decodedStrings[2820] ?? DecodeAndCache(2820, 17621, 2);

    public static string LoadString2821() => decodedStrings[2821] ?? DecodeAndCache(2821, 17623, 5);

    public static string LoadString2822() => decodedStrings[2822] ?? DecodeAndCache(2822, 17628, 6);

    public static string LoadString2823() => decodedStrings[2823] ?? DecodeAndCache(2823, 17634, 3);

    /// <summary>
    /// Seven positions from 17637 end at 17644 for entry 2825.
    /// </summary>
    public static string LoadString2824() => decodedStrings[2824] ?? DecodeAndCache(2824, 17637, 7);

    public static string LoadString2825() => decodedStrings[2825] ?? DecodeAndCache(2825, 17644, 4);

    public static string LoadString2826() => decodedStrings[2826] ?? DecodeAndCache(2826, 17648, 3);

    public static string LoadString2827() => decodedStrings[2827] ?? DecodeAndCache(2827, 17651, 5);

    public static string LoadString2828() => decodedStrings[2828] ?? DecodeAndCache(2828, 17656, 2);

    public static string LoadString2829() => decodedStrings[2829] ?? DecodeAndCache(2829, 17658, 6);

    public static string LoadString2830() => decodedStrings[2830] ?? DecodeAndCache(2830, 17664, 5);

    public static string LoadString2831() => decodedStrings[2831] ?? DecodeAndCache(2831, 17669, 6);

    /// <summary>
    /// Length 8 from 17675 reaches 17683, the start of a three-position entry.
    /// </summary>
    public static string LoadString2832() => decodedStrings[2832] ?? DecodeAndCache(2832, 17675, 8);

    public static string LoadString2833() => decodedStrings[2833] ?? DecodeAndCache(2833, 17683, 3);

    public static string LoadString2834() => decodedStrings[2834] ?? DecodeAndCache(2834, 17686, 7);

    public static string LoadString2835() => decodedStrings[2835] ?? DecodeAndCache(2835, 17693, 3);

    public static string LoadString2836() => decodedStrings[2836] ?? DecodeAndCache(2836, 17696, 7);

    /// <summary>
    /// Entries 2836 and 2837 both span 7, from 17696 to 17703 and from 17703 to 17710.
    /// </summary>
    public static string LoadString2837() => decodedStrings[2837] ?? DecodeAndCache(2837, 17703, 7);

    public static string LoadString2838() => decodedStrings[2838] ?? DecodeAndCache(2838, 17710, 3);

    public static string LoadString2839() => decodedStrings[2839] ?? DecodeAndCache(2839, 17713, 7);

    public static string LoadString2840() => decodedStrings[2840] ?? DecodeAndCache(2840, 17720, 3);

    /// <summary>
    /// Eight positions from 17723 end at 17731 for entry 2842.
    /// </summary>
    public static string LoadString2841() => decodedStrings[2841] ?? DecodeAndCache(2841, 17723, 8);

    public static string LoadString2842() => decodedStrings[2842] ?? DecodeAndCache(2842, 17731, 3);

    public static string LoadString2843() => decodedStrings[2843] ?? DecodeAndCache(2843, 17734, 7);

    public static string LoadString2844() => decodedStrings[2844] ?? DecodeAndCache(2844, 17741, 3);

    public static string LoadString2845() => decodedStrings[2845] ?? DecodeAndCache(2845, 17744, 4);

    public static string LoadString2846() => decodedStrings[2846] ?? DecodeAndCache(2846, 17748, 3);

    /// <summary>
    /// Offset 17751 with length 7 ends at 17758.
    /// </summary>
    public static string LoadString2847() => decodedStrings[2847] ?? DecodeAndCache(2847, 17751, 7);

    public static string LoadString2848() => decodedStrings[2848] ?? DecodeAndCache(2848, 17758, 3);

    public static string LoadString2849() => decodedStrings[2849] ?? DecodeAndCache(2849, 17761, 5);

    public static string LoadString2850() => decodedStrings[2850] ?? DecodeAndCache(2850, 17766, 3);

    public static string LoadString2851() => decodedStrings[2851] ?? DecodeAndCache(2851, 17769, 6);

    public static string LoadString2852() => decodedStrings[2852] ?? DecodeAndCache(2852, 17775, 6);

    /// <summary>
    /// Entries 2851 to 2853 all have length 6 and step 17769, 17775, 17781, ending at 17787.
    /// </summary>
    public static string LoadString2853() => decodedStrings[2853] ?? DecodeAndCache(2853, 17781, 6);

    public static string LoadString2854() => decodedStrings[2854] ?? DecodeAndCache(2854, 17787, 3);

    public static string LoadString2855() => decodedStrings[2855] ?? DecodeAndCache(2855, 17790, 6);

    public static string LoadString2856() => decodedStrings[2856] ?? DecodeAndCache(2856, 17796, 3);

    public static string LoadString2857() => decodedStrings[2857] ?? DecodeAndCache(2857, 17799, 7);

    /// <summary>
    /// Length 1 is the shortest span in this range and covers position 17806 alone, so
    /// LoadString2859 starts at 17807.
    /// </summary>
    public static string LoadString2858() => decodedStrings[2858] ?? DecodeAndCache(2858, 17806, 1);

    public static string LoadString2859() => decodedStrings[2859] ?? DecodeAndCache(2859, 17807, 7);

    /// <summary>
    /// A second single-position span at 17814, with entry 2861 starting at 17815.
    /// </summary>
    public static string LoadString2860() => decodedStrings[2860] ?? DecodeAndCache(2860, 17814, 1);

    public static string LoadString2861() => decodedStrings[2861] ?? DecodeAndCache(2861, 17815, 6);

    public static string LoadString2862() => decodedStrings[2862] ?? DecodeAndCache(2862, 17821, 3);

    /// <summary>
    /// Eight positions from 17824 end at 17832.
    /// </summary>
    public static string LoadString2863() => decodedStrings[2863] ?? DecodeAndCache(2863, 17824, 8);

    public static string LoadString2864() => decodedStrings[2864] ?? DecodeAndCache(2864, 17832, 3);

    /// <summary>
    /// Another eight-position span: 17835 + 8 = 17843, the offset of entry 2866.
    /// </summary>
    public static string LoadString2865() => decodedStrings[2865] ?? DecodeAndCache(2865, 17835, 8);

    public static string LoadString2866() => decodedStrings[2866] ?? DecodeAndCache(2866, 17843, 3);

    public static string LoadString2867() => decodedStrings[2867] ?? DecodeAndCache(2867, 17846, 7);

    public static string LoadString2868() => decodedStrings[2868] ?? DecodeAndCache(2868, 17853, 2);

    public static string LoadString2869() => decodedStrings[2869] ?? DecodeAndCache(2869, 17855, 7);

    public static string LoadString2870() => decodedStrings[2870] ?? DecodeAndCache(2870, 17862, 2);

    public static string LoadString2871() => decodedStrings[2871] ?? DecodeAndCache(2871, 17864, 6);

    /// <summary>
    /// Offset 17870 with length 5 ends at 17875 for entry 2873.
    /// </summary>
    public static string LoadString2872() => decodedStrings[2872] ?? DecodeAndCache(2872, 17870, 5);

    public static string LoadString2873() => decodedStrings[2873] ?? DecodeAndCache(2873, 17875, 4);

    public static string LoadString2874() => decodedStrings[2874] ?? DecodeAndCache(2874, 17879, 2);

    public static string LoadString2875() => decodedStrings[2875] ?? DecodeAndCache(2875, 17881, 5);

    public static string LoadString2876() => decodedStrings[2876] ?? DecodeAndCache(2876, 17886, 3);

    public static string LoadString2877() => decodedStrings[2877] ?? DecodeAndCache(2877, 17889, 6);

    public static string LoadString2878() => decodedStrings[2878] ?? DecodeAndCache(2878, 17895, 7);

    /// <summary>
    /// Entry 2878 ends at 17902 after 7 positions, and this entry adds 8 more to reach 17910.
    /// </summary>
    public static string LoadString2879() => decodedStrings[2879] ?? DecodeAndCache(2879, 17902, 8);

    public static string LoadString2880() => decodedStrings[2880] ?? DecodeAndCache(2880, 17910, 3);

    /// <summary>
    /// Nine positions from 17913 end at 17922.
    /// </summary>
    public static string LoadString2881() => decodedStrings[2881] ?? DecodeAndCache(2881, 17913, 9);

    public static string LoadString2882() => decodedStrings[2882] ?? DecodeAndCache(2882, 17922, 3);

    public static string LoadString2883() => decodedStrings[2883] ?? DecodeAndCache(2883, 17925, 5);

    public static string LoadString2884() => decodedStrings[2884] ?? DecodeAndCache(2884, 17930, 3);

    public static string LoadString2885() => decodedStrings[2885] ?? DecodeAndCache(2885, 17933, 3);

    /// <summary>
    /// Entries 2884 to 2886 each span 3 and step the offset 17930, 17933, 17936, ending at 17939.
    /// </summary>
    public static string LoadString2886() => decodedStrings[2886] ?? DecodeAndCache(2886, 17936, 3);

    /// <summary>
    /// This length-10 span, 17939 to 17949, opens a run of longer entries through 2897 that is
    /// broken only by entry 2892.
    /// </summary>
    public static string LoadString2887() => decodedStrings[2887] ?? DecodeAndCache(2887, 17939, 10);

    /// <summary>
    /// Fourteen positions from 17949 end at 17963.
    /// </summary>
    public static string LoadString2888() => decodedStrings[2888] ?? DecodeAndCache(2888, 17949, 14);

    /// <summary>
    /// Sixteen positions from 17963 end at 17979.
    /// </summary>
    public static string LoadString2889() => decodedStrings[2889] ?? DecodeAndCache(2889, 17963, 16);

    /// <summary>
    /// Offset 17979 with length 14 ends at 17993.
    /// </summary>
    public static string LoadString2890() => decodedStrings[2890] ?? DecodeAndCache(2890, 17979, 14);

    /// <summary>
    /// Fifteen positions from 17993 end at 18008.
    /// </summary>
    public static string LoadString2891() => decodedStrings[2891] ?? DecodeAndCache(2891, 17993, 15);

    /// <summary>
    /// This three-position span, 18008 to 18011, sits between the longer neighbouring spans, and
    /// the offset arithmetic is the same as for them.
    /// </summary>
    public static string LoadString2892() => decodedStrings[2892] ?? DecodeAndCache(2892, 18008, 3);

    /// <summary>
    /// Fifteen positions from 18011 end at 18026.
    /// </summary>
    public static string LoadString2893() => decodedStrings[2893] ?? DecodeAndCache(2893, 18011, 15);

    /// <summary>
    /// Sixteen positions from 18026 end at 18042.
    /// </summary>
    public static string LoadString2894() => decodedStrings[2894] ?? DecodeAndCache(2894, 18026, 16);

    /// <summary>
    /// Eighteen positions from 18042 end at 18060.
    /// </summary>
    public static string LoadString2895() => decodedStrings[2895] ?? DecodeAndCache(2895, 18042, 18);

    /// <summary>
    /// Length 20 is the longest span in this range: 18060 + 20 = 18080, the offset LoadString2897
    /// passes.
    /// </summary>
    public static string LoadString2896() => decodedStrings[2896] ?? DecodeAndCache(2896, 18060, 20);

    /// <summary>
    /// Fifteen positions from 18080 end at 18095, closing the run of long spans.
    /// </summary>
    public static string LoadString2897() => decodedStrings[2897] ?? DecodeAndCache(2897, 18080, 15);

    /// <summary>
    /// The spans return to short ones here: 18095 + 3 = 18098.
    /// </summary>
    public static string LoadString2898() => decodedStrings[2898] ?? DecodeAndCache(2898, 18095, 3);

    public static string LoadString2899() => decodedStrings[2899] ?? DecodeAndCache(2899, 18098, 4);

    public static string LoadString2900() => decodedStrings[2900] ?? DecodeAndCache(2900, 18102, 4);

    public static string LoadString2901() => decodedStrings[2901] ?? DecodeAndCache(2901, 18106, 5);

    /// <summary>
    /// Nine positions from 18111 end at 18120.
    /// </summary>
    public static string LoadString2902() => decodedStrings[2902] ?? DecodeAndCache(2902, 18111, 9);

    public static string LoadString2903() => decodedStrings[2903] ?? DecodeAndCache(2903, 18120, 4);

    public static string LoadString2904() => decodedStrings[2904] ?? DecodeAndCache(2904, 18124, 6);

    public static string LoadString2905() => decodedStrings[2905] ?? DecodeAndCache(2905, 18130, 3);

    public static string LoadString2906() => decodedStrings[2906] ?? DecodeAndCache(2906, 18133, 7);

    public static string LoadString2907() => decodedStrings[2907] ?? DecodeAndCache(2907, 18140, 3);

    public static string LoadString2908() => decodedStrings[2908] ?? DecodeAndCache(2908, 18143, 8);

    public static string LoadString2909() => decodedStrings[2909] ?? DecodeAndCache(2909, 18151, 3);

    /// <summary>
    /// Offset 18154 with length 9 ends at 18163.
    /// </summary>
    public static string LoadString2910() => decodedStrings[2910] ?? DecodeAndCache(2910, 18154, 9);

    public static string LoadString2911() => decodedStrings[2911] ?? DecodeAndCache(2911, 18163, 3);

    public static string LoadString2912() => decodedStrings[2912] ?? DecodeAndCache(2912, 18166, 5);

    public static string LoadString2913() => decodedStrings[2913] ?? DecodeAndCache(2913, 18171, 6);

    public static string LoadString2914() => decodedStrings[2914] ?? DecodeAndCache(2914, 18177, 7);

    public static string LoadString2915() => decodedStrings[2915] ?? DecodeAndCache(2915, 18184, 3);

    /// <summary>
    /// Length 11 from 18187 reaches 18198, where entry 2917 takes 8.
    /// </summary>
    public static string LoadString2916() => decodedStrings[2916] ?? DecodeAndCache(2916, 18187, 11);

    /// <summary>
    /// Eight positions from 18198 end at 18206.
    /// </summary>
    public static string LoadString2917() => decodedStrings[2917] ?? DecodeAndCache(2917, 18198, 8);

    public static string LoadString2918() => decodedStrings[2918] ?? DecodeAndCache(2918, 18206, 3);

    /// <summary>
    /// Ten positions from 18209 end at 18219.
    /// </summary>
    public static string LoadString2919() => decodedStrings[2919] ?? DecodeAndCache(2919, 18209, 10);

    /// <summary>
    /// Eleven positions from 18219 end at 18230.
    /// </summary>
    public static string LoadString2920() => decodedStrings[2920] ?? DecodeAndCache(2920, 18219, 11);

    public static string LoadString2921() => decodedStrings[2921] ?? DecodeAndCache(2921, 18230, 8);

    /// <summary>
    /// Entries 2921 and 2922 both span 8, stepping 18230, 18238 and then 18246.
    /// </summary>
    public static string LoadString2922() => decodedStrings[2922] ?? DecodeAndCache(2922, 18238, 8);

    public static string LoadString2923() => decodedStrings[2923] ?? DecodeAndCache(2923, 18246, 7);

    public static string LoadString2924() => decodedStrings[2924] ?? DecodeAndCache(2924, 18253, 3);

    public static string LoadString2925() => decodedStrings[2925] ?? DecodeAndCache(2925, 18256, 7);

    public static string LoadString2926() => decodedStrings[2926] ?? DecodeAndCache(2926, 18263, 4);

    public static string LoadString2927() => decodedStrings[2927] ?? DecodeAndCache(2927, 18267, 4);

    public static string LoadString2928() => decodedStrings[2928] ?? DecodeAndCache(2928, 18271, 3);

    public static string LoadString2929() => decodedStrings[2929] ?? DecodeAndCache(2929, 18274, 4);

    public static string LoadString2930() => decodedStrings[2930] ?? DecodeAndCache(2930, 18278, 3);

    public static string LoadString2931() => decodedStrings[2931] ?? DecodeAndCache(2931, 18281, 6);

    public static string LoadString2932() => decodedStrings[2932] ?? DecodeAndCache(2932, 18287, 6);

    public static string LoadString2933() => decodedStrings[2933] ?? DecodeAndCache(2933, 18293, 7);

    public static string LoadString2934() => decodedStrings[2934] ?? DecodeAndCache(2934, 18300, 3);

    public static string LoadString2935() => decodedStrings[2935] ?? DecodeAndCache(2935, 18303, 6);

    public static string LoadString2936() => decodedStrings[2936] ?? DecodeAndCache(2936, 18309, 3);

    public static string LoadString2937() => decodedStrings[2937] ?? DecodeAndCache(2937, 18312, 5);

    /// <summary>
    /// Two positions from 18317 end at 18319.
    /// </summary>
    public static string LoadString2938() => decodedStrings[2938] ?? DecodeAndCache(2938, 18317, 2);

    public static string LoadString2939() => decodedStrings[2939] ?? DecodeAndCache(2939, 18319, 3);

    public static string LoadString2940() => decodedStrings[2940] ?? DecodeAndCache(2940, 18322, 6);

    /// <summary>
    /// Nine positions from 18328 end at 18337.
    /// </summary>
    public static string LoadString2941() => decodedStrings[2941] ?? DecodeAndCache(2941, 18328, 9);

    public static string LoadString2942() => decodedStrings[2942] ?? DecodeAndCache(2942, 18337, 7);

    public static string LoadString2943() => decodedStrings[2943] ?? DecodeAndCache(2943, 18344, 3);

    public static string LoadString2944() => decodedStrings[2944] ?? DecodeAndCache(2944, 18347, 6);

    public static string LoadString2945() => decodedStrings[2945] ?? DecodeAndCache(2945, 18353, 3);

    public static string LoadString2946() => decodedStrings[2946] ?? DecodeAndCache(2946, 18356, 7);

    public static string LoadString2947() => decodedStrings[2947] ?? DecodeAndCache(2947, 18363, 2);

    public static string LoadString2948() => decodedStrings[2948] ?? DecodeAndCache(2948, 18365, 7);

    public static string LoadString2949() => decodedStrings[2949] ?? DecodeAndCache(2949, 18372, 3);

    /// <summary>
    /// Length 11 from 18375 reaches 18386 for entry 2951.
    /// </summary>
    public static string LoadString2950() => decodedStrings[2950] ?? DecodeAndCache(2950, 18375, 11);

    public static string LoadString2951() => decodedStrings[2951] ?? DecodeAndCache(2951, 18386, 4);

    public static string LoadString2952() => decodedStrings[2952] ?? DecodeAndCache(2952, 18390, 3);

    public static string LoadString2953() => decodedStrings[2953] ?? DecodeAndCache(2953, 18393, 5);

    public static string LoadString2954() => decodedStrings[2954] ?? DecodeAndCache(2954, 18398, 3);

    /// <summary>
    /// Nine positions from 18401 end at 18410.
    /// </summary>
    public static string LoadString2955() => decodedStrings[2955] ?? DecodeAndCache(2955, 18401, 9);

    public static string LoadString2956() => decodedStrings[2956] ?? DecodeAndCache(2956, 18410, 4);

    public static string LoadString2957() => decodedStrings[2957] ?? DecodeAndCache(2957, 18414, 3);

    public static string LoadString2958() => decodedStrings[2958] ?? DecodeAndCache(2958, 18417, 5);

    public static string LoadString2959() => decodedStrings[2959] ?? DecodeAndCache(2959, 18422, 6);

    /// <summary>
    /// Entries 2959 and 2960 both have length 6: 18422, 18428, then 18434.
    /// </summary>
    public static string LoadString2960() => decodedStrings[2960] ?? DecodeAndCache(2960, 18428, 6);

    public static string LoadString2961() => decodedStrings[2961] ?? DecodeAndCache(2961, 18434, 3);

    public static string LoadString2962() => decodedStrings[2962] ?? DecodeAndCache(2962, 18437, 6);

    public static string LoadString2963() => decodedStrings[2963] ?? DecodeAndCache(2963, 18443, 3);

    public static string LoadString2964() => decodedStrings[2964] ?? DecodeAndCache(2964, 18446, 6);

    public static string LoadString2965() => decodedStrings[2965] ?? DecodeAndCache(2965, 18452, 3);

    public static string LoadString2966() => decodedStrings[2966] ?? DecodeAndCache(2966, 18455, 6);

    /// <summary>
    /// Fourteen positions from 18461 end at 18475, starting a second run of long spans.
    /// </summary>
    public static string LoadString2967() => decodedStrings[2967] ?? DecodeAndCache(2967, 18461, 14);

    /// <summary>
    /// Nineteen positions from 18475 end at 18494, the second-longest span here after entry 2896.
    /// </summary>
    public static string LoadString2968() => decodedStrings[2968] ?? DecodeAndCache(2968, 18475, 19);

    /// <summary>
    /// Eleven positions from 18494 end at 18505.
    /// </summary>
    public static string LoadString2969() => decodedStrings[2969] ?? DecodeAndCache(2969, 18494, 11);

    public static string LoadString2970() => decodedStrings[2970] ?? DecodeAndCache(2970, 18505, 3);

    /// <summary>
    /// Fifteen positions from 18508 end at 18523.
    /// </summary>
    public static string LoadString2971() => decodedStrings[2971] ?? DecodeAndCache(2971, 18508, 15);

    /// <summary>
    /// Fourteen positions from 18523 end at 18537.
    /// </summary>
    public static string LoadString2972() => decodedStrings[2972] ?? DecodeAndCache(2972, 18523, 14);

    /// <summary>
    /// Fifteen positions from 18537 end at 18552, after which spans drop back to 3.
    /// </summary>
    public static string LoadString2973() => decodedStrings[2973] ?? DecodeAndCache(2973, 18537, 15);

    public static string LoadString2974() => decodedStrings[2974] ?? DecodeAndCache(2974, 18552, 3);

    public static string LoadString2975() => decodedStrings[2975] ?? DecodeAndCache(2975, 18555, 6);

    public static string LoadString2976() => decodedStrings[2976] ?? DecodeAndCache(2976, 18561, 3);

    public static string LoadString2977() => decodedStrings[2977] ?? DecodeAndCache(2977, 18564, 5);

    public static string LoadString2978() => decodedStrings[2978] ?? DecodeAndCache(2978, 18569, 4);

    public static string LoadString2979() => decodedStrings[2979] ?? DecodeAndCache(2979, 18573, 7);

    public static string LoadString2980() => decodedStrings[2980] ?? DecodeAndCache(2980, 18580, 3);

    /// <summary>
    /// Eight positions from 18583 end at 18591.
    /// </summary>
    public static string LoadString2981() => decodedStrings[2981] ?? DecodeAndCache(2981, 18583, 8);

    public static string LoadString2982() => decodedStrings[2982] ?? DecodeAndCache(2982, 18591, 3);

    public static string LoadString2983() => decodedStrings[2983] ?? DecodeAndCache(2983, 18594, 7);

    public static string LoadString2984() => decodedStrings[2984] ?? DecodeAndCache(2984, 18601, 3);

    public static string LoadString2985() => decodedStrings[2985] ?? DecodeAndCache(2985, 18604, 7);

    public static string LoadString2986() => decodedStrings[2986] ?? DecodeAndCache(2986, 18611, 4);

    public static string LoadString2987() => decodedStrings[2987] ?? DecodeAndCache(2987, 18615, 3);

    /// <summary>
    /// Offset 18618 with length 8 ends at 18626.
    /// </summary>
    public static string LoadString2988() => decodedStrings[2988] ?? DecodeAndCache(2988, 18618, 8);

    public static string LoadString2989() => decodedStrings[2989] ?? DecodeAndCache(2989, 18626, 5);

    public static string LoadString2990() => decodedStrings[2990] ?? DecodeAndCache(2990, 18631, 5);

    /// <summary>
    /// This single-position span covers 18636 only, the third length-1 entry in this range, so
    /// entry 2992 starts at 18637.
    /// </summary>
    public static string LoadString2991() => decodedStrings[2991] ?? DecodeAndCache(2991, 18636, 1);

    public static string LoadString2992() => decodedStrings[2992] ?? DecodeAndCache(2992, 18637, 7);

    public static string LoadString2993() => decodedStrings[2993] ?? DecodeAndCache(2993, 18644, 3);

    public static string LoadString2994() => decodedStrings[2994] ?? DecodeAndCache(2994, 18647, 6);

    /// <summary>
    /// Nine positions from 18653 end at 18662.
    /// </summary>
    public static string LoadString2995() => decodedStrings[2995] ?? DecodeAndCache(2995, 18653, 9);

    public static string LoadString2996() => decodedStrings[2996] ?? DecodeAndCache(2996, 18662, 6);

    public static string LoadString2997() => decodedStrings[2997] ?? DecodeAndCache(2997, 18668, 7);

    public static string LoadString2998() => decodedStrings[2998] ?? DecodeAndCache(2998, 18675, 3);

    public static string LoadString2999() => decodedStrings[2999] ?? DecodeAndCache(2999, 18678, 4);

    /// <summary>
    /// Offset 18682 with length 3 ends at 18685 for entry 3001.
    /// </summary>
    public static string LoadString3000() => decodedStrings[3000] ?? DecodeAndCache(3000, 18682, 3);

    public static string LoadString3001() => decodedStrings[3001] ?? DecodeAndCache(3001, 18685, 6);

    public static string LoadString3002() => decodedStrings[3002] ?? DecodeAndCache(3002, 18691, 3);

    public static string LoadString3003() => decodedStrings[3003] ?? DecodeAndCache(3003, 18694, 7);

    public static string LoadString3004() => decodedStrings[3004] ?? DecodeAndCache(3004, 18701, 3);

    public static string LoadString3005() => decodedStrings[3005] ?? DecodeAndCache(3005, 18704, 5);

    public static string LoadString3006() => decodedStrings[3006] ?? DecodeAndCache(3006, 18709, 4);

    public static string LoadString3007() => decodedStrings[3007] ?? DecodeAndCache(3007, 18713, 4);

    public static string LoadString3008() => decodedStrings[3008] ?? DecodeAndCache(3008, 18717, 5);

    public static string LoadString3009() => decodedStrings[3009] ?? DecodeAndCache(3009, 18722, 6);

    public static string LoadString3010() => decodedStrings[3010] ?? DecodeAndCache(3010, 18728, 3);

    public static string LoadString3011() => decodedStrings[3011] ?? DecodeAndCache(3011, 18731, 6);

    public static string LoadString3012() => decodedStrings[3012] ?? DecodeAndCache(3012, 18737, 3);

    public static string LoadString3013() => decodedStrings[3013] ?? DecodeAndCache(3013, 18740, 5);

    public static string LoadString3014() => decodedStrings[3014] ?? DecodeAndCache(3014, 18745, 6);

    public static string LoadString3015() => decodedStrings[3015] ?? DecodeAndCache(3015, 18751, 7);

    public static string LoadString3016() => decodedStrings[3016] ?? DecodeAndCache(3016, 18758, 3);

    public static string LoadString3017() => decodedStrings[3017] ?? DecodeAndCache(3017, 18761, 7);

    public static string LoadString3018() => decodedStrings[3018] ?? DecodeAndCache(3018, 18768, 2);

    /// <summary>
    /// Entries 3018 and 3019 each take 2 positions, from 18768 to 18770 and from 18770 to 18772.
    /// </summary>
    public static string LoadString3019() => decodedStrings[3019] ?? DecodeAndCache(3019, 18770, 2);

    public static string LoadString3020() => decodedStrings[3020] ?? DecodeAndCache(3020, 18772, 3);

    public static string LoadString3021() => decodedStrings[3021] ?? DecodeAndCache(3021, 18775, 5);

    public static string LoadString3022() => decodedStrings[3022] ?? DecodeAndCache(3022, 18780, 3);

    public static string LoadString3023() => decodedStrings[3023] ?? DecodeAndCache(3023, 18783, 6);

    public static string LoadString3024() => decodedStrings[3024] ?? DecodeAndCache(3024, 18789, 3);

    public static string LoadString3025() => decodedStrings[3025] ?? DecodeAndCache(3025, 18792, 6);

    public static string LoadString3026() => decodedStrings[3026] ?? DecodeAndCache(3026, 18798, 7);

    /// <summary>
    /// Entries 3026 and 3027 both span 7, stepping 18798, 18805 and then 18812.
    /// </summary>
    public static string LoadString3027() => decodedStrings[3027] ?? DecodeAndCache(3027, 18805, 7);

    public static string LoadString3028() => decodedStrings[3028] ?? DecodeAndCache(3028, 18812, 3);

    public static string LoadString3029() => decodedStrings[3029] ?? DecodeAndCache(3029, 18815, 7);

    public static string LoadString3030() => decodedStrings[3030] ?? DecodeAndCache(3030, 18822, 3);

    /// <summary>
    /// Eight positions from 18825 end at 18833.
    /// </summary>
    public static string LoadString3031() => decodedStrings[3031] ?? DecodeAndCache(3031, 18825, 8);

    public static string LoadString3032() => decodedStrings[3032] ?? DecodeAndCache(3032, 18833, 3);

    public static string LoadString3033() => decodedStrings[3033] ?? DecodeAndCache(3033, 18836, 7);

    public static string LoadString3034() => decodedStrings[3034] ?? DecodeAndCache(3034, 18843, 3);

    public static string LoadString3035() => decodedStrings[3035] ?? DecodeAndCache(3035, 18846, 5);

    public static string LoadString3036() => decodedStrings[3036] ?? DecodeAndCache(3036, 18851, 3);

    public static string LoadString3037() => decodedStrings[3037] ?? DecodeAndCache(3037, 18854, 6);

    public static string LoadString3038() => decodedStrings[3038] ?? DecodeAndCache(3038, 18860, 6);

    /// <summary>
    /// Nine positions from 18866 end at 18875.
    /// </summary>
    public static string LoadString3039() => decodedStrings[3039] ?? DecodeAndCache(3039, 18866, 9);

    public static string LoadString3040() => decodedStrings[3040] ?? DecodeAndCache(3040, 18875, 3);

    public static string LoadString3041() => decodedStrings[3041] ?? DecodeAndCache(3041, 18878, 8);

    public static string LoadString3042() => decodedStrings[3042] ?? DecodeAndCache(3042, 18886, 3);

    /// <summary>
    /// Ten positions from 18889 end at 18899.
    /// </summary>
    public static string LoadString3043() => decodedStrings[3043] ?? DecodeAndCache(3043, 18889, 10);

    public static string LoadString3044() => decodedStrings[3044] ?? DecodeAndCache(3044, 18899, 6);

    public static string LoadString3045() => decodedStrings[3045] ?? DecodeAndCache(3045, 18905, 5);

    public static string LoadString3046() => decodedStrings[3046] ?? DecodeAndCache(3046, 18910, 6);

    public static string LoadString3047() => decodedStrings[3047] ?? DecodeAndCache(3047, 18916, 3);

    public static string LoadString3048() => decodedStrings[3048] ?? DecodeAndCache(3048, 18919, 4);

    /// <summary>
    /// Two positions from 18923 end at 18925.
    /// </summary>
    public static string LoadString3049() => decodedStrings[3049] ?? DecodeAndCache(3049, 18923, 2);

    public static string LoadString3050() => decodedStrings[3050] ?? DecodeAndCache(3050, 18925, 5);

    public static string LoadString3051() => decodedStrings[3051] ?? DecodeAndCache(3051, 18930, 5);

    public static string LoadString3052() => decodedStrings[3052] ?? DecodeAndCache(3052, 18935, 3);

    public static string LoadString3053() => decodedStrings[3053] ?? DecodeAndCache(3053, 18938, 5);

    public static string LoadString3054() => decodedStrings[3054] ?? DecodeAndCache(3054, 18943, 3);

    /// <summary>
    /// Eight positions from 18946 end at 18954.
    /// </summary>
    public static string LoadString3055() => decodedStrings[3055] ?? DecodeAndCache(3055, 18946, 8);

    public static string LoadString3056() => decodedStrings[3056] ?? DecodeAndCache(3056, 18954, 4);

    public static string LoadString3057() => decodedStrings[3057] ?? DecodeAndCache(3057, 18958, 7);

    /// <summary>
    /// Eleven positions from 18965 end at 18976.
    /// </summary>
    public static string LoadString3058() => decodedStrings[3058] ?? DecodeAndCache(3058, 18965, 11);

    /// <summary>
    /// A second eleven-position span, 18976 to 18987.
    /// </summary>
    public static string LoadString3059() => decodedStrings[3059] ?? DecodeAndCache(3059, 18976, 11);

    /// <summary>
    /// Nine positions from 18987 end at 18996.
    /// </summary>
    public static string LoadString3060() => decodedStrings[3060] ?? DecodeAndCache(3060, 18987, 9);

    public static string LoadString3061() => decodedStrings[3061] ?? DecodeAndCache(3061, 18996, 7);

    public static string LoadString3062() => decodedStrings[3062] ?? DecodeAndCache(3062, 19003, 3);

    public static string LoadString3063() => decodedStrings[3063] ?? DecodeAndCache(3063, 19006, 7);

    public static string LoadString3064() => decodedStrings[3064] ?? DecodeAndCache(3064, 19013, 3);

    public static string LoadString3065() => decodedStrings[3065] ?? DecodeAndCache(3065, 19016, 4);

    /// <summary>
    /// Two positions from 19020 end at 19022.
    /// </summary>
    public static string LoadString3066() => decodedStrings[3066] ?? DecodeAndCache(3066, 19020, 2);

    public static string LoadString3067() => decodedStrings[3067] ?? DecodeAndCache(3067, 19022, 6);

    public static string LoadString3068() => decodedStrings[3068] ?? DecodeAndCache(3068, 19028, 3);

    /// <summary>
    /// Fourteen positions from 19031 end at 19045, the offset of the final accessor.
    /// </summary>
    public static string LoadString3069() => decodedStrings[3069] ?? DecodeAndCache(3069, 19031, 14);

    /// <summary>
    /// The highest index here reads 4 positions from 19045, ending at 19049. No accessor here reads
    /// past that point, so the range covers 19049 - 17265 = 1784 positions.
    /// </summary>
    public static string LoadString3070() => decodedStrings[3070] ?? DecodeAndCache(3070, 19045, 4);
}
