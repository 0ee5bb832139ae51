/*
 * The string table that VCard.cs, Visitenkarte.cs and KalenderEreignis.cs read their strings from.
 * Its data is not part of the source: the table keeps its shape (byte array, cache, one accessor
 * per entry used) and holds nothing, so an accessor fails at run time.
 */
namespace Localization;

/// <summary>
/// Hands out strings by fixed index. Each one is decoded from the shared UTF-8 byte array on its
/// first request and kept in the cache array for later calls. Each public accessor reads its own
/// slot of cache. Only while that slot is null does it call Decode with the same index plus an
/// offset and length into data. Decode turns that byte range into a string, stores it in the slot
/// and returns it. Both static arrays must be assigned before the first accessor whose slot is
/// empty runs, and cache must be longer than the highest index used, 775.
/// </summary>
internal class StringTable {
    /// <summary>
    /// The UTF-8 bytes of the entries lie side by side here, and each entry is found by its offset
    /// and length. Code in this class only reads the array, never writes it.
    /// </summary>
    internal static byte[] data = null!;

    /// <summary>
    /// One slot per entry index, filled lazily by Decode. Nothing here clears a slot once set, so a
    /// later change to data does not reach an entry already read. Assigning a new array to this
    /// field empties every slot at once.
    /// </summary>
    internal static string[] cache = null!;

    /// <summary>
    /// Encoding.UTF8 replaces malformed byte sequences with U+FFFD instead of throwing. A range
    /// past the end of data makes GetString throw before the slot is written, so the next call
    /// tries again. No lock is taken, so two threads on the same empty slot may both decode; each
    /// writes an equal string, and callers see the same text either way.
    /// </summary>
    private static string Decode(int index, int offset, int length) {
        string value = System.Text.Encoding.UTF8.GetString(data, offset, length);
        cache[index] = value;
        return value;
    }

    /// <summary>
    /// The ?? runs Decode only while cache[7] is null. For example, the first call decodes and
    /// fills slot 7, and the second returns that same string object without reading data.
    /// </summary>
    public static string GetString7() => cache[7] ?? Decode(7, 0, 0);

    /// <summary>
    /// The slot index and the first Decode argument must be the same number. If they differed, the
    /// decoded text would be stored in another slot, and this accessor would decode again on every
    /// call.
    /// </summary>
    public static string GetString49() => cache[49] ?? Decode(49, 0, 0);

    public static string GetString59() => cache[59] ?? Decode(59, 0, 0);

    public static string GetString72() => cache[72] ?? Decode(72, 0, 0);

    public static string GetString73() => cache[73] ?? Decode(73, 0, 0);

    public static string GetString75() => cache[75] ?? Decode(75, 0, 0);

    public static string GetString88() => cache[88] ?? Decode(88, 0, 0);

    public static string GetString91() => cache[91] ?? Decode(91, 0, 0);

    public static string GetString104() => cache[104] ?? Decode(104, 0, 0);

    public static string GetString111() => cache[111] ?? Decode(111, 0, 0);

    public static string GetString117() => cache[117] ?? Decode(117, 0, 0);

    public static string GetString118() => cache[118] ?? Decode(118, 0, 0);

    /// <summary>
    /// Indices 72 and 73 sit next to each other but are separate entries, each with its own slot
    /// and its own byte range.
    /// </summary>
    public static string GetString160() => cache[160] ?? Decode(160, 0, 0);

    public static string GetString177() => cache[177] ?? Decode(177, 0, 0);

    public static string GetString179() => cache[179] ?? Decode(179, 0, 0);

    public static string GetString196() => cache[196] ?? Decode(196, 0, 0);

    /// <summary>
    /// Indices 299 through 360 form one unbroken run of accessors, one per index, each with the
    /// same read-or-decode step on its own slot.
    /// </summary>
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
    /// Every accessor in this run reads and fills only its own slot, so calling one leaves the
    /// others null until they are asked for.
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

    /// <summary>
    /// No accessor checks bounds itself. A cache array shorter than 681 slots makes this call throw
    /// IndexOutOfRangeException before any decoding.
    /// </summary>
    public static string GetString680() => cache[680] ?? Decode(680, 0, 0);

    public static string GetString771() => cache[771] ?? Decode(771, 0, 0);

    public static string GetString772() => cache[772] ?? Decode(772, 0, 0);

    public static string GetString773() => cache[773] ?? Decode(773, 0, 0);

    public static string GetString774() => cache[774] ?? Decode(774, 0, 0);

    /// <summary>
    /// This is the highest index in the table, so cache needs at least 776 elements for every
    /// accessor here to work.
    /// </summary>
    public static string GetString775() => cache[775] ?? Decode(775, 0, 0);
}
