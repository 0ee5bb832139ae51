/*
 * Each static accessor here, GetString2405 through GetString2738, returns the entry at its own
 * index in the shared Cache when that entry is non-null, and otherwise returns whatever
 * DecodeAndCache yields for three integers. The first integer is always the method's own number,
 * the same index it reads from Cache. The second integers form one chain: each equals the previous
 * call's second argument plus its third, starting at 15623 and ending at 17263 + 2 = 17265. Read
 * as a start and a length, the 334 pairs tile the range from 15623 to 17265 with no gaps or
 * overlaps, and their third arguments add up to 1642. The methods share no state other than Cache
 * and need no call order; each one stands alone.
 */
namespace App.Strings
{
    internal partial class StringTable
    {
        public static string GetString2405()
        {
            // The ?? operator evaluates DecodeAndCache only when Cache[2405] is null, so a
            // non-null entry skips the call. Whatever DecodeAndCache returns, null included, goes
            // straight back to the caller. Every method below has this same shape; only the three
            // integers change.
            return Cache[2405] ?? DecodeAndCache(2405, 15623, 2);
        }

        public static string GetString2406()
        {
            // Chain step: the previous call pairs 15623 with 2, and 15623 + 2 = 15625, the second
            // argument here. This call's 5 then gives 15630, the value GetString2407 starts from.
            return Cache[2406] ?? DecodeAndCache(2406, 15625, 5);
        }

        public static string GetString2407()
        {
            return Cache[2407] ?? DecodeAndCache(2407, 15630, 3);
        }

        public static string GetString2408()
        {
            // 15633 + 6 = 15639, which GetString2409 uses. When editing, changing this 6 to 7
            // without also raising 15639 and every later second argument by one would make this
            // pair's span run into the next one's.
            return Cache[2408] ?? DecodeAndCache(2408, 15633, 6);
        }

        public static string GetString2409()
        {
            return Cache[2409] ?? DecodeAndCache(2409, 15639, 2);
        }

        public static string GetString2410()
        {
            return Cache[2410] ?? DecodeAndCache(2410, 15641, 5);
        }

        public static string GetString2411()
        {
            return Cache[2411] ?? DecodeAndCache(2411, 15646, 4);
        }

        public static string GetString2412()
        {
            return Cache[2412] ?? DecodeAndCache(2412, 15650, 5);
        }

        public static string GetString2413()
        {
            return Cache[2413] ?? DecodeAndCache(2413, 15655, 3);
        }

        public static string GetString2414()
        {
            // The number 2414 appears in three places: the method name, the Cache index and the
            // first argument. All three must change together; otherwise the lookup reads one slot
            // and DecodeAndCache is asked about another. For the chain, 15658 + 7 = 15665, which
            // GetString2415 uses.
            return Cache[2414] ?? DecodeAndCache(2414, 15658, 7);
        }

        public static string GetString2415()
        {
            return Cache[2415] ?? DecodeAndCache(2415, 15665, 3);
        }

        public static string GetString2416()
        {
            return Cache[2416] ?? DecodeAndCache(2416, 15668, 6);
        }

        public static string GetString2417()
        {
            return Cache[2417] ?? DecodeAndCache(2417, 15674, 3);
        }

        public static string GetString2418()
        {
            return Cache[2418] ?? DecodeAndCache(2418, 15677, 5);
        }

        public static string GetString2419()
        {
            return Cache[2419] ?? DecodeAndCache(2419, 15682, 2);
        }

        public static string GetString2420()
        {
            // This pairs 15684 with 8, and 15684 + 8 = 15692, the value GetString2421 starts from.
            return Cache[2420] ?? DecodeAndCache(2420, 15684, 8);
        }

        public static string GetString2421()
        {
            return Cache[2421] ?? DecodeAndCache(2421, 15692, 6);
        }

        public static string GetString2422()
        {
            return Cache[2422] ?? DecodeAndCache(2422, 15698, 2);
        }

        public static string GetString2423()
        {
            return Cache[2423] ?? DecodeAndCache(2423, 15700, 7);
        }

        public static string GetString2424()
        {
            return Cache[2424] ?? DecodeAndCache(2424, 15707, 8);
        }

        public static string GetString2425()
        {
            return Cache[2425] ?? DecodeAndCache(2425, 15715, 6);
        }

        public static string GetString2426()
        {
            // This is one of the widest pairs in the early part of the file: 15721 + 11 = 15732.
            // GetString2427 then adds 12 to that, reaching 15744.
            return Cache[2426] ?? DecodeAndCache(2426, 15721, 11);
        }

        public static string GetString2427()
        {
            return Cache[2427] ?? DecodeAndCache(2427, 15732, 12);
        }

        public static string GetString2428()
        {
            return Cache[2428] ?? DecodeAndCache(2428, 15744, 7);
        }

        public static string GetString2429()
        {
            // A third argument of 1 is the smallest in this file and occurs only here and in
            // GetString2456. 15751 + 1 = 15752, which the next accessor starts from.
            return Cache[2429] ?? DecodeAndCache(2429, 15751, 1);
        }

        public static string GetString2430()
        {
            return Cache[2430] ?? DecodeAndCache(2430, 15752, 7);
        }

        public static string GetString2431()
        {
            return Cache[2431] ?? DecodeAndCache(2431, 15759, 3);
        }

        public static string GetString2432()
        {
            return Cache[2432] ?? DecodeAndCache(2432, 15762, 6);
        }

        public static string GetString2433()
        {
            return Cache[2433] ?? DecodeAndCache(2433, 15768, 8);
        }

        public static string GetString2434()
        {
            return Cache[2434] ?? DecodeAndCache(2434, 15776, 3);
        }

        public static string GetString2435()
        {
            // Nothing here locks between reading Cache[2435] and calling DecodeAndCache(2435,
            // 15779, 9). If two threads both read null, each makes its own call and gets back the
            // value that call returned. 15779 + 9 = 15788.
            return Cache[2435] ?? DecodeAndCache(2435, 15779, 9);
        }

        public static string GetString2436()
        {
            return Cache[2436] ?? DecodeAndCache(2436, 15788, 3);
        }

        public static string GetString2437()
        {
            return Cache[2437] ?? DecodeAndCache(2437, 15791, 6);
        }

        public static string GetString2438()
        {
            return Cache[2438] ?? DecodeAndCache(2438, 15797, 3);
        }

        public static string GetString2439()
        {
            return Cache[2439] ?? DecodeAndCache(2439, 15800, 6);
        }

        public static string GetString2440()
        {
            return Cache[2440] ?? DecodeAndCache(2440, 15806, 3);
        }

        public static string GetString2441()
        {
            // This method reads Cache but never assigns to it. Whether a second call to
            // GetString2441 takes the short path therefore depends entirely on whether
            // DecodeAndCache has put a non-null value at index 2441.
            return Cache[2441] ?? DecodeAndCache(2441, 15809, 5);
        }

        public static string GetString2442()
        {
            return Cache[2442] ?? DecodeAndCache(2442, 15814, 3);
        }

        public static string GetString2443()
        {
            return Cache[2443] ?? DecodeAndCache(2443, 15817, 6);
        }

        public static string GetString2444()
        {
            return Cache[2444] ?? DecodeAndCache(2444, 15823, 5);
        }

        public static string GetString2445()
        {
            return Cache[2445] ?? DecodeAndCache(2445, 15828, 4);
        }

        public static string GetString2446()
        {
            return Cache[2446] ?? DecodeAndCache(2446, 15832, 2);
        }

        public static string GetString2447()
        {
            // 15834 + 3 = 15837, the second argument of GetString2448.
            return Cache[2447] ?? DecodeAndCache(2447, 15834, 3);
        }

        public static string GetString2448()
        {
            return Cache[2448] ?? DecodeAndCache(2448, 15837, 2);
        }

        public static string GetString2449()
        {
            return Cache[2449] ?? DecodeAndCache(2449, 15839, 4);
        }

        public static string GetString2450()
        {
            return Cache[2450] ?? DecodeAndCache(2450, 15843, 4);
        }

        public static string GetString2451()
        {
            return Cache[2451] ?? DecodeAndCache(2451, 15847, 2);
        }

        public static string GetString2452()
        {
            // This and GetString2453 both use 5, so the chain steps evenly: 15849, then 15854,
            // then 15859.
            return Cache[2452] ?? DecodeAndCache(2452, 15849, 5);
        }

        public static string GetString2453()
        {
            return Cache[2453] ?? DecodeAndCache(2453, 15854, 5);
        }

        public static string GetString2454()
        {
            return Cache[2454] ?? DecodeAndCache(2454, 15859, 3);
        }

        public static string GetString2455()
        {
            return Cache[2455] ?? DecodeAndCache(2455, 15862, 5);
        }

        public static string GetString2456()
        {
            // This is the second place a third argument of 1 appears. 15867 + 1 = 15868 keeps the
            // chain unbroken into GetString2457.
            return Cache[2456] ?? DecodeAndCache(2456, 15867, 1);
        }

        public static string GetString2457()
        {
            return Cache[2457] ?? DecodeAndCache(2457, 15868, 6);
        }

        public static string GetString2458()
        {
            // Here begins a run of three rising third arguments, 12, 13 and 14. From 15874 they
            // step to 15886, 15899 and 15913.
            return Cache[2458] ?? DecodeAndCache(2458, 15874, 12);
        }

        public static string GetString2459()
        {
            return Cache[2459] ?? DecodeAndCache(2459, 15886, 13);
        }

        public static string GetString2460()
        {
            // This ends the 12, 13, 14 run: 15899 + 14 = 15913, which GetString2461 starts from
            // with a much smaller 4.
            return Cache[2460] ?? DecodeAndCache(2460, 15899, 14);
        }

        public static string GetString2461()
        {
            return Cache[2461] ?? DecodeAndCache(2461, 15913, 4);
        }

        public static string GetString2462()
        {
            return Cache[2462] ?? DecodeAndCache(2462, 15917, 2);
        }

        public static string GetString2463()
        {
            return Cache[2463] ?? DecodeAndCache(2463, 15919, 7);
        }

        public static string GetString2464()
        {
            return Cache[2464] ?? DecodeAndCache(2464, 15926, 3);
        }

        public static string GetString2465()
        {
            // 15929 + 7 = 15936, the second argument of GetString2466.
            return Cache[2465] ?? DecodeAndCache(2465, 15929, 7);
        }

        public static string GetString2466()
        {
            return Cache[2466] ?? DecodeAndCache(2466, 15936, 3);
        }

        public static string GetString2467()
        {
            return Cache[2467] ?? DecodeAndCache(2467, 15939, 6);
        }

        public static string GetString2468()
        {
            return Cache[2468] ?? DecodeAndCache(2468, 15945, 3);
        }

        public static string GetString2469()
        {
            return Cache[2469] ?? DecodeAndCache(2469, 15948, 7);
        }

        public static string GetString2470()
        {
            return Cache[2470] ?? DecodeAndCache(2470, 15955, 3);
        }

        public static string GetString2471()
        {
            // This and GetString2472 both use 4: 15958 goes to 15962, then 15966.
            return Cache[2471] ?? DecodeAndCache(2471, 15958, 4);
        }

        public static string GetString2472()
        {
            return Cache[2472] ?? DecodeAndCache(2472, 15962, 4);
        }

        public static string GetString2473()
        {
            return Cache[2473] ?? DecodeAndCache(2473, 15966, 6);
        }

        public static string GetString2474()
        {
            return Cache[2474] ?? DecodeAndCache(2474, 15972, 3);
        }

        public static string GetString2475()
        {
            return Cache[2475] ?? DecodeAndCache(2475, 15975, 6);
        }

        public static string GetString2476()
        {
            return Cache[2476] ?? DecodeAndCache(2476, 15981, 2);
        }

        public static string GetString2477()
        {
            return Cache[2477] ?? DecodeAndCache(2477, 15983, 5);
        }

        public static string GetString2478()
        {
            return Cache[2478] ?? DecodeAndCache(2478, 15988, 3);
        }

        public static string GetString2479()
        {
            return Cache[2479] ?? DecodeAndCache(2479, 15991, 6);
        }

        public static string GetString2480()
        {
            return Cache[2480] ?? DecodeAndCache(2480, 15997, 3);
        }

        public static string GetString2481()
        {
            // The previous call's 15997 + 3 gives exactly 16000 here. Adding this call's 6 gives
            // 16006.
            return Cache[2481] ?? DecodeAndCache(2481, 16000, 6);
        }

        public static string GetString2482()
        {
            return Cache[2482] ?? DecodeAndCache(2482, 16006, 3);
        }

        public static string GetString2483()
        {
            return Cache[2483] ?? DecodeAndCache(2483, 16009, 5);
        }

        public static string GetString2484()
        {
            return Cache[2484] ?? DecodeAndCache(2484, 16014, 2);
        }

        public static string GetString2485()
        {
            return Cache[2485] ?? DecodeAndCache(2485, 16016, 5);
        }

        public static string GetString2486()
        {
            return Cache[2486] ?? DecodeAndCache(2486, 16021, 4);
        }

        public static string GetString2487()
        {
            return Cache[2487] ?? DecodeAndCache(2487, 16025, 7);
        }

        public static string GetString2488()
        {
            return Cache[2488] ?? DecodeAndCache(2488, 16032, 5);
        }

        public static string GetString2489()
        {
            return Cache[2489] ?? DecodeAndCache(2489, 16037, 3);
        }

        public static string GetString2490()
        {
            return Cache[2490] ?? DecodeAndCache(2490, 16040, 6);
        }

        public static string GetString2491()
        {
            return Cache[2491] ?? DecodeAndCache(2491, 16046, 3);
        }

        public static string GetString2492()
        {
            // 16049 + 9 = 16058, the value GetString2493 starts from.
            return Cache[2492] ?? DecodeAndCache(2492, 16049, 9);
        }

        public static string GetString2493()
        {
            return Cache[2493] ?? DecodeAndCache(2493, 16058, 3);
        }

        public static string GetString2494()
        {
            return Cache[2494] ?? DecodeAndCache(2494, 16061, 6);
        }

        public static string GetString2495()
        {
            return Cache[2495] ?? DecodeAndCache(2495, 16067, 2);
        }

        public static string GetString2496()
        {
            return Cache[2496] ?? DecodeAndCache(2496, 16069, 7);
        }

        public static string GetString2497()
        {
            // Two 7s in a row, here and in GetString2496, carry the chain from 16069 to 16076 and
            // on to 16083.
            return Cache[2497] ?? DecodeAndCache(2497, 16076, 7);
        }

        public static string GetString2498()
        {
            return Cache[2498] ?? DecodeAndCache(2498, 16083, 3);
        }

        public static string GetString2499()
        {
            return Cache[2499] ?? DecodeAndCache(2499, 16086, 6);
        }

        public static string GetString2500()
        {
            return Cache[2500] ?? DecodeAndCache(2500, 16092, 2);
        }

        public static string GetString2501()
        {
            return Cache[2501] ?? DecodeAndCache(2501, 16094, 7);
        }

        public static string GetString2502()
        {
            return Cache[2502] ?? DecodeAndCache(2502, 16101, 7);
        }

        public static string GetString2503()
        {
            // Here begins a run that alternates 3 and 7 through GetString2511. Each 3 + 7 pair
            // moves the second argument forward by 10.
            return Cache[2503] ?? DecodeAndCache(2503, 16108, 3);
        }

        public static string GetString2504()
        {
            return Cache[2504] ?? DecodeAndCache(2504, 16111, 7);
        }

        public static string GetString2505()
        {
            return Cache[2505] ?? DecodeAndCache(2505, 16118, 3);
        }

        public static string GetString2506()
        {
            // Inside the alternating run, the accessors with a 7 start at 16111, 16121, 16131 and
            // 16141, exactly 10 apart. This one starts at 16121.
            return Cache[2506] ?? DecodeAndCache(2506, 16121, 7);
        }

        public static string GetString2507()
        {
            return Cache[2507] ?? DecodeAndCache(2507, 16128, 3);
        }

        public static string GetString2508()
        {
            return Cache[2508] ?? DecodeAndCache(2508, 16131, 7);
        }

        public static string GetString2509()
        {
            return Cache[2509] ?? DecodeAndCache(2509, 16138, 3);
        }

        public static string GetString2510()
        {
            return Cache[2510] ?? DecodeAndCache(2510, 16141, 7);
        }

        public static string GetString2511()
        {
            return Cache[2511] ?? DecodeAndCache(2511, 16148, 3);
        }

        public static string GetString2512()
        {
            // A 6 breaks the 3/7 alternation: 16151 + 6 = 16157, and GetString2513 follows with 2.
            return Cache[2512] ?? DecodeAndCache(2512, 16151, 6);
        }

        public static string GetString2513()
        {
            return Cache[2513] ?? DecodeAndCache(2513, 16157, 2);
        }

        public static string GetString2514()
        {
            return Cache[2514] ?? DecodeAndCache(2514, 16159, 7);
        }

        public static string GetString2515()
        {
            // A second 7/3 alternation starts here and runs through GetString2526. 16166 + 7 =
            // 16173.
            return Cache[2515] ?? DecodeAndCache(2515, 16166, 7);
        }

        public static string GetString2516()
        {
            return Cache[2516] ?? DecodeAndCache(2516, 16173, 3);
        }

        public static string GetString2517()
        {
            return Cache[2517] ?? DecodeAndCache(2517, 16176, 7);
        }

        public static string GetString2518()
        {
            return Cache[2518] ?? DecodeAndCache(2518, 16183, 3);
        }

        public static string GetString2519()
        {
            return Cache[2519] ?? DecodeAndCache(2519, 16186, 7);
        }

        public static string GetString2520()
        {
            return Cache[2520] ?? DecodeAndCache(2520, 16193, 3);
        }

        public static string GetString2521()
        {
            return Cache[2521] ?? DecodeAndCache(2521, 16196, 7);
        }

        public static string GetString2522()
        {
            return Cache[2522] ?? DecodeAndCache(2522, 16203, 3);
        }

        public static string GetString2523()
        {
            return Cache[2523] ?? DecodeAndCache(2523, 16206, 7);
        }

        public static string GetString2524()
        {
            return Cache[2524] ?? DecodeAndCache(2524, 16213, 3);
        }

        public static string GetString2525()
        {
            return Cache[2525] ?? DecodeAndCache(2525, 16216, 7);
        }

        public static string GetString2526()
        {
            // This ends the second alternation: 16223 + 3 = 16226, where GetString2527 starts with
            // 6.
            return Cache[2526] ?? DecodeAndCache(2526, 16223, 3);
        }

        public static string GetString2527()
        {
            return Cache[2527] ?? DecodeAndCache(2527, 16226, 6);
        }

        public static string GetString2528()
        {
            return Cache[2528] ?? DecodeAndCache(2528, 16232, 3);
        }

        public static string GetString2529()
        {
            return Cache[2529] ?? DecodeAndCache(2529, 16235, 6);
        }

        public static string GetString2530()
        {
            return Cache[2530] ?? DecodeAndCache(2530, 16241, 3);
        }

        public static string GetString2531()
        {
            return Cache[2531] ?? DecodeAndCache(2531, 16244, 5);
        }

        public static string GetString2532()
        {
            // 16249 + 4 = 16253, the value GetString2533 starts from.
            return Cache[2532] ?? DecodeAndCache(2532, 16249, 4);
        }

        public static string GetString2533()
        {
            return Cache[2533] ?? DecodeAndCache(2533, 16253, 3);
        }

        public static string GetString2534()
        {
            return Cache[2534] ?? DecodeAndCache(2534, 16256, 4);
        }

        public static string GetString2535()
        {
            return Cache[2535] ?? DecodeAndCache(2535, 16260, 3);
        }

        public static string GetString2536()
        {
            // 16263 + 7 = 16270. GetString2537 follows with one of the many 2s.
            return Cache[2536] ?? DecodeAndCache(2536, 16263, 7);
        }

        public static string GetString2537()
        {
            return Cache[2537] ?? DecodeAndCache(2537, 16270, 2);
        }

        public static string GetString2538()
        {
            return Cache[2538] ?? DecodeAndCache(2538, 16272, 6);
        }

        public static string GetString2539()
        {
            return Cache[2539] ?? DecodeAndCache(2539, 16278, 2);
        }

        public static string GetString2540()
        {
            return Cache[2540] ?? DecodeAndCache(2540, 16280, 7);
        }

        public static string GetString2541()
        {
            return Cache[2541] ?? DecodeAndCache(2541, 16287, 4);
        }

        public static string GetString2542()
        {
            return Cache[2542] ?? DecodeAndCache(2542, 16291, 3);
        }

        public static string GetString2543()
        {
            return Cache[2543] ?? DecodeAndCache(2543, 16294, 7);
        }

        public static string GetString2544()
        {
            return Cache[2544] ?? DecodeAndCache(2544, 16301, 2);
        }

        public static string GetString2545()
        {
            return Cache[2545] ?? DecodeAndCache(2545, 16303, 6);
        }

        public static string GetString2546()
        {
            return Cache[2546] ?? DecodeAndCache(2546, 16309, 2);
        }

        public static string GetString2547()
        {
            return Cache[2547] ?? DecodeAndCache(2547, 16311, 4);
        }

        public static string GetString2548()
        {
            return Cache[2548] ?? DecodeAndCache(2548, 16315, 2);
        }

        public static string GetString2549()
        {
            // 16317 + 5 = 16322.
            return Cache[2549] ?? DecodeAndCache(2549, 16317, 5);
        }

        public static string GetString2550()
        {
            return Cache[2550] ?? DecodeAndCache(2550, 16322, 2);
        }

        public static string GetString2551()
        {
            return Cache[2551] ?? DecodeAndCache(2551, 16324, 3);
        }

        public static string GetString2552()
        {
            return Cache[2552] ?? DecodeAndCache(2552, 16327, 4);
        }

        public static string GetString2553()
        {
            return Cache[2553] ?? DecodeAndCache(2553, 16331, 4);
        }

        public static string GetString2554()
        {
            return Cache[2554] ?? DecodeAndCache(2554, 16335, 5);
        }

        public static string GetString2555()
        {
            // 16340 + 9 = 16349, the value GetString2556 starts from.
            return Cache[2555] ?? DecodeAndCache(2555, 16340, 9);
        }

        public static string GetString2556()
        {
            return Cache[2556] ?? DecodeAndCache(2556, 16349, 4);
        }

        public static string GetString2557()
        {
            return Cache[2557] ?? DecodeAndCache(2557, 16353, 6);
        }

        public static string GetString2558()
        {
            return Cache[2558] ?? DecodeAndCache(2558, 16359, 3);
        }

        public static string GetString2559()
        {
            return Cache[2559] ?? DecodeAndCache(2559, 16362, 7);
        }

        public static string GetString2560()
        {
            return Cache[2560] ?? DecodeAndCache(2560, 16369, 3);
        }

        public static string GetString2561()
        {
            // 16372 + 8 = 16380. GetString2562 adds 3 to reach 16383, and GetString2563 adds 9
            // from there.
            return Cache[2561] ?? DecodeAndCache(2561, 16372, 8);
        }

        public static string GetString2562()
        {
            return Cache[2562] ?? DecodeAndCache(2562, 16380, 3);
        }

        public static string GetString2563()
        {
            // 16383 + 9 = 16392.
            return Cache[2563] ?? DecodeAndCache(2563, 16383, 9);
        }

        public static string GetString2564()
        {
            return Cache[2564] ?? DecodeAndCache(2564, 16392, 3);
        }

        public static string GetString2565()
        {
            return Cache[2565] ?? DecodeAndCache(2565, 16395, 5);
        }

        public static string GetString2566()
        {
            return Cache[2566] ?? DecodeAndCache(2566, 16400, 6);
        }

        public static string GetString2567()
        {
            return Cache[2567] ?? DecodeAndCache(2567, 16406, 7);
        }

        public static string GetString2568()
        {
            return Cache[2568] ?? DecodeAndCache(2568, 16413, 3);
        }

        public static string GetString2569()
        {
            return Cache[2569] ?? DecodeAndCache(2569, 16416, 4);
        }

        public static string GetString2570()
        {
            return Cache[2570] ?? DecodeAndCache(2570, 16420, 4);
        }

        public static string GetString2571()
        {
            return Cache[2571] ?? DecodeAndCache(2571, 16424, 3);
        }

        public static string GetString2572()
        {
            return Cache[2572] ?? DecodeAndCache(2572, 16427, 4);
        }

        public static string GetString2573()
        {
            return Cache[2573] ?? DecodeAndCache(2573, 16431, 6);
        }

        public static string GetString2574()
        {
            return Cache[2574] ?? DecodeAndCache(2574, 16437, 3);
        }

        public static string GetString2575()
        {
            return Cache[2575] ?? DecodeAndCache(2575, 16440, 5);
        }

        public static string GetString2576()
        {
            return Cache[2576] ?? DecodeAndCache(2576, 16445, 2);
        }

        public static string GetString2577()
        {
            return Cache[2577] ?? DecodeAndCache(2577, 16447, 3);
        }

        public static string GetString2578()
        {
            // Here begins a 4/3 alternation through GetString2585. The accessors with a 4 start at
            // 16450, 16457, 16464 and 16471, each 7 apart.
            return Cache[2578] ?? DecodeAndCache(2578, 16450, 4);
        }

        public static string GetString2579()
        {
            return Cache[2579] ?? DecodeAndCache(2579, 16454, 3);
        }

        public static string GetString2580()
        {
            return Cache[2580] ?? DecodeAndCache(2580, 16457, 4);
        }

        public static string GetString2581()
        {
            return Cache[2581] ?? DecodeAndCache(2581, 16461, 3);
        }

        public static string GetString2582()
        {
            return Cache[2582] ?? DecodeAndCache(2582, 16464, 4);
        }

        public static string GetString2583()
        {
            return Cache[2583] ?? DecodeAndCache(2583, 16468, 3);
        }

        public static string GetString2584()
        {
            // This is the last 4 of that alternation: 16471 + 4 = 16475, and GetString2585 adds 3
            // to reach 16478.
            return Cache[2584] ?? DecodeAndCache(2584, 16471, 4);
        }

        public static string GetString2585()
        {
            return Cache[2585] ?? DecodeAndCache(2585, 16475, 3);
        }

        public static string GetString2586()
        {
            return Cache[2586] ?? DecodeAndCache(2586, 16478, 5);
        }

        public static string GetString2587()
        {
            return Cache[2587] ?? DecodeAndCache(2587, 16483, 3);
        }

        public static string GetString2588()
        {
            // 16486 + 9 = 16495.
            return Cache[2588] ?? DecodeAndCache(2588, 16486, 9);
        }

        public static string GetString2589()
        {
            return Cache[2589] ?? DecodeAndCache(2589, 16495, 4);
        }

        public static string GetString2590()
        {
            // Because the second arguments rise with the method number, you can find which
            // accessor covers a value by taking the last second argument not above it. For 16500,
            // that is 16499 here, whose 3 covers 16499 to 16501.
            return Cache[2590] ?? DecodeAndCache(2590, 16499, 3);
        }

        public static string GetString2591()
        {
            return Cache[2591] ?? DecodeAndCache(2591, 16502, 5);
        }

        public static string GetString2592()
        {
            return Cache[2592] ?? DecodeAndCache(2592, 16507, 6);
        }

        public static string GetString2593()
        {
            // This and GetString2592 both use 6: 16507 goes to 16513, then 16519.
            return Cache[2593] ?? DecodeAndCache(2593, 16513, 6);
        }

        public static string GetString2594()
        {
            return Cache[2594] ?? DecodeAndCache(2594, 16519, 3);
        }

        public static string GetString2595()
        {
            return Cache[2595] ?? DecodeAndCache(2595, 16522, 5);
        }

        public static string GetString2596()
        {
            return Cache[2596] ?? DecodeAndCache(2596, 16527, 4);
        }

        public static string GetString2597()
        {
            return Cache[2597] ?? DecodeAndCache(2597, 16531, 6);
        }

        public static string GetString2598()
        {
            return Cache[2598] ?? DecodeAndCache(2598, 16537, 5);
        }

        public static string GetString2599()
        {
            return Cache[2599] ?? DecodeAndCache(2599, 16542, 3);
        }

        public static string GetString2600()
        {
            return Cache[2600] ?? DecodeAndCache(2600, 16545, 5);
        }

        public static string GetString2601()
        {
            return Cache[2601] ?? DecodeAndCache(2601, 16550, 6);
        }

        public static string GetString2602()
        {
            return Cache[2602] ?? DecodeAndCache(2602, 16556, 3);
        }

        public static string GetString2603()
        {
            return Cache[2603] ?? DecodeAndCache(2603, 16559, 6);
        }

        public static string GetString2604()
        {
            return Cache[2604] ?? DecodeAndCache(2604, 16565, 3);
        }

        public static string GetString2605()
        {
            // 16568 + 2 = 16570, the value GetString2606 starts from.
            return Cache[2605] ?? DecodeAndCache(2605, 16568, 2);
        }

        public static string GetString2606()
        {
            return Cache[2606] ?? DecodeAndCache(2606, 16570, 3);
        }

        public static string GetString2607()
        {
            return Cache[2607] ?? DecodeAndCache(2607, 16573, 5);
        }

        public static string GetString2608()
        {
            return Cache[2608] ?? DecodeAndCache(2608, 16578, 3);
        }

        public static string GetString2609()
        {
            return Cache[2609] ?? DecodeAndCache(2609, 16581, 6);
        }

        public static string GetString2610()
        {
            return Cache[2610] ?? DecodeAndCache(2610, 16587, 3);
        }

        public static string GetString2611()
        {
            return Cache[2611] ?? DecodeAndCache(2611, 16590, 6);
        }

        public static string GetString2612()
        {
            return Cache[2612] ?? DecodeAndCache(2612, 16596, 3);
        }

        public static string GetString2613()
        {
            return Cache[2613] ?? DecodeAndCache(2613, 16599, 7);
        }

        public static string GetString2614()
        {
            return Cache[2614] ?? DecodeAndCache(2614, 16606, 3);
        }

        public static string GetString2615()
        {
            return Cache[2615] ?? DecodeAndCache(2615, 16609, 8);
        }

        public static string GetString2616()
        {
            return Cache[2616] ?? DecodeAndCache(2616, 16617, 3);
        }

        public static string GetString2617()
        {
            // The first 10 in the file: 16620 + 10 = 16630.
            return Cache[2617] ?? DecodeAndCache(2617, 16620, 10);
        }

        public static string GetString2618()
        {
            return Cache[2618] ?? DecodeAndCache(2618, 16630, 7);
        }

        public static string GetString2619()
        {
            return Cache[2619] ?? DecodeAndCache(2619, 16637, 3);
        }

        public static string GetString2620()
        {
            return Cache[2620] ?? DecodeAndCache(2620, 16640, 7);
        }

        public static string GetString2621()
        {
            return Cache[2621] ?? DecodeAndCache(2621, 16647, 10);
        }

        public static string GetString2622()
        {
            // Between GetString2621's 10 and this 11, the chain goes 16647, 16657, 16668.
            return Cache[2622] ?? DecodeAndCache(2622, 16657, 11);
        }

        public static string GetString2623()
        {
            return Cache[2623] ?? DecodeAndCache(2623, 16668, 8);
        }

        public static string GetString2624()
        {
            return Cache[2624] ?? DecodeAndCache(2624, 16676, 7);
        }

        public static string GetString2625()
        {
            // 16683 + 10 = 16693.
            return Cache[2625] ?? DecodeAndCache(2625, 16683, 10);
        }

        public static string GetString2626()
        {
            return Cache[2626] ?? DecodeAndCache(2626, 16693, 6);
        }

        public static string GetString2627()
        {
            return Cache[2627] ?? DecodeAndCache(2627, 16699, 5);
        }

        public static string GetString2628()
        {
            return Cache[2628] ?? DecodeAndCache(2628, 16704, 5);
        }

        public static string GetString2629()
        {
            return Cache[2629] ?? DecodeAndCache(2629, 16709, 7);
        }

        public static string GetString2630()
        {
            return Cache[2630] ?? DecodeAndCache(2630, 16716, 5);
        }

        public static string GetString2631()
        {
            return Cache[2631] ?? DecodeAndCache(2631, 16721, 7);
        }

        public static string GetString2632()
        {
            return Cache[2632] ?? DecodeAndCache(2632, 16728, 7);
        }

        public static string GetString2633()
        {
            // 16735 + 2 = 16737, after GetString2632's 16728 + 7.
            return Cache[2633] ?? DecodeAndCache(2633, 16735, 2);
        }

        public static string GetString2634()
        {
            return Cache[2634] ?? DecodeAndCache(2634, 16737, 5);
        }

        public static string GetString2635()
        {
            return Cache[2635] ?? DecodeAndCache(2635, 16742, 8);
        }

        public static string GetString2636()
        {
            return Cache[2636] ?? DecodeAndCache(2636, 16750, 3);
        }

        public static string GetString2637()
        {
            return Cache[2637] ?? DecodeAndCache(2637, 16753, 6);
        }

        public static string GetString2638()
        {
            return Cache[2638] ?? DecodeAndCache(2638, 16759, 3);
        }

        public static string GetString2639()
        {
            return Cache[2639] ?? DecodeAndCache(2639, 16762, 5);
        }

        public static string GetString2640()
        {
            return Cache[2640] ?? DecodeAndCache(2640, 16767, 3);
        }

        public static string GetString2641()
        {
            return Cache[2641] ?? DecodeAndCache(2641, 16770, 6);
        }

        public static string GetString2642()
        {
            return Cache[2642] ?? DecodeAndCache(2642, 16776, 2);
        }

        public static string GetString2643()
        {
            return Cache[2643] ?? DecodeAndCache(2643, 16778, 7);
        }

        public static string GetString2644()
        {
            return Cache[2644] ?? DecodeAndCache(2644, 16785, 3);
        }

        public static string GetString2645()
        {
            // 16788 + 10 = 16798, the value GetString2646 starts from.
            return Cache[2645] ?? DecodeAndCache(2645, 16788, 10);
        }

        public static string GetString2646()
        {
            return Cache[2646] ?? DecodeAndCache(2646, 16798, 7);
        }

        public static string GetString2647()
        {
            return Cache[2647] ?? DecodeAndCache(2647, 16805, 3);
        }

        public static string GetString2648()
        {
            return Cache[2648] ?? DecodeAndCache(2648, 16808, 7);
        }

        public static string GetString2649()
        {
            return Cache[2649] ?? DecodeAndCache(2649, 16815, 3);
        }

        public static string GetString2650()
        {
            return Cache[2650] ?? DecodeAndCache(2650, 16818, 4);
        }

        public static string GetString2651()
        {
            return Cache[2651] ?? DecodeAndCache(2651, 16822, 4);
        }

        public static string GetString2652()
        {
            // This and GetString2654 both use 9, with a 3 between them: 16826, 16835, 16838,
            // 16847.
            return Cache[2652] ?? DecodeAndCache(2652, 16826, 9);
        }

        public static string GetString2653()
        {
            return Cache[2653] ?? DecodeAndCache(2653, 16835, 3);
        }

        public static string GetString2654()
        {
            return Cache[2654] ?? DecodeAndCache(2654, 16838, 9);
        }

        public static string GetString2655()
        {
            return Cache[2655] ?? DecodeAndCache(2655, 16847, 3);
        }

        public static string GetString2656()
        {
            return Cache[2656] ?? DecodeAndCache(2656, 16850, 6);
        }

        public static string GetString2657()
        {
            return Cache[2657] ?? DecodeAndCache(2657, 16856, 3);
        }

        public static string GetString2658()
        {
            return Cache[2658] ?? DecodeAndCache(2658, 16859, 7);
        }

        public static string GetString2659()
        {
            return Cache[2659] ?? DecodeAndCache(2659, 16866, 3);
        }

        public static string GetString2660()
        {
            // 16869 + 14 = 16883, the value GetString2661 starts from.
            return Cache[2660] ?? DecodeAndCache(2660, 16869, 14);
        }

        public static string GetString2661()
        {
            return Cache[2661] ?? DecodeAndCache(2661, 16883, 3);
        }

        public static string GetString2662()
        {
            // The largest third argument in the file, 15: 16886 + 15 = 16901.
            return Cache[2662] ?? DecodeAndCache(2662, 16886, 15);
        }

        public static string GetString2663()
        {
            return Cache[2663] ?? DecodeAndCache(2663, 16901, 3);
        }

        public static string GetString2664()
        {
            return Cache[2664] ?? DecodeAndCache(2664, 16904, 5);
        }

        public static string GetString2665()
        {
            return Cache[2665] ?? DecodeAndCache(2665, 16909, 4);
        }

        public static string GetString2666()
        {
            return Cache[2666] ?? DecodeAndCache(2666, 16913, 7);
        }

        public static string GetString2667()
        {
            return Cache[2667] ?? DecodeAndCache(2667, 16920, 3);
        }

        public static string GetString2668()
        {
            return Cache[2668] ?? DecodeAndCache(2668, 16923, 5);
        }

        public static string GetString2669()
        {
            return Cache[2669] ?? DecodeAndCache(2669, 16928, 4);
        }

        public static string GetString2670()
        {
            return Cache[2670] ?? DecodeAndCache(2670, 16932, 7);
        }

        public static string GetString2671()
        {
            // This and GetString2670 both use 7: 16932, 16939, 16946.
            return Cache[2671] ?? DecodeAndCache(2671, 16939, 7);
        }

        public static string GetString2672()
        {
            return Cache[2672] ?? DecodeAndCache(2672, 16946, 2);
        }

        public static string GetString2673()
        {
            return Cache[2673] ?? DecodeAndCache(2673, 16948, 7);
        }

        public static string GetString2674()
        {
            return Cache[2674] ?? DecodeAndCache(2674, 16955, 3);
        }

        public static string GetString2675()
        {
            return Cache[2675] ?? DecodeAndCache(2675, 16958, 7);
        }

        public static string GetString2676()
        {
            return Cache[2676] ?? DecodeAndCache(2676, 16965, 6);
        }

        public static string GetString2677()
        {
            return Cache[2677] ?? DecodeAndCache(2677, 16971, 2);
        }

        public static string GetString2678()
        {
            return Cache[2678] ?? DecodeAndCache(2678, 16973, 7);
        }

        public static string GetString2679()
        {
            return Cache[2679] ?? DecodeAndCache(2679, 16980, 3);
        }

        public static string GetString2680()
        {
            return Cache[2680] ?? DecodeAndCache(2680, 16983, 5);
        }

        public static string GetString2681()
        {
            return Cache[2681] ?? DecodeAndCache(2681, 16988, 2);
        }

        public static string GetString2682()
        {
            return Cache[2682] ?? DecodeAndCache(2682, 16990, 6);
        }

        public static string GetString2683()
        {
            return Cache[2683] ?? DecodeAndCache(2683, 16996, 4);
        }

        public static string GetString2684()
        {
            // The chain reaches exactly 17000 here, from GetString2683's 16996 + 4. This call's 2
            // gives 17002.
            return Cache[2684] ?? DecodeAndCache(2684, 17000, 2);
        }

        public static string GetString2685()
        {
            return Cache[2685] ?? DecodeAndCache(2685, 17002, 5);
        }

        public static string GetString2686()
        {
            return Cache[2686] ?? DecodeAndCache(2686, 17007, 2);
        }

        public static string GetString2687()
        {
            return Cache[2687] ?? DecodeAndCache(2687, 17009, 5);
        }

        public static string GetString2688()
        {
            return Cache[2688] ?? DecodeAndCache(2688, 17014, 2);
        }

        public static string GetString2689()
        {
            return Cache[2689] ?? DecodeAndCache(2689, 17016, 6);
        }

        public static string GetString2690()
        {
            return Cache[2690] ?? DecodeAndCache(2690, 17022, 4);
        }

        public static string GetString2691()
        {
            // This is the middle of three 4s, in GetString2690, this method and GetString2692:
            // 17022, 17026, 17030, 17034.
            return Cache[2691] ?? DecodeAndCache(2691, 17026, 4);
        }

        public static string GetString2692()
        {
            return Cache[2692] ?? DecodeAndCache(2692, 17030, 4);
        }

        public static string GetString2693()
        {
            return Cache[2693] ?? DecodeAndCache(2693, 17034, 6);
        }

        public static string GetString2694()
        {
            return Cache[2694] ?? DecodeAndCache(2694, 17040, 2);
        }

        public static string GetString2695()
        {
            return Cache[2695] ?? DecodeAndCache(2695, 17042, 7);
        }

        public static string GetString2696()
        {
            return Cache[2696] ?? DecodeAndCache(2696, 17049, 3);
        }

        public static string GetString2697()
        {
            return Cache[2697] ?? DecodeAndCache(2697, 17052, 7);
        }

        public static string GetString2698()
        {
            return Cache[2698] ?? DecodeAndCache(2698, 17059, 3);
        }

        public static string GetString2699()
        {
            return Cache[2699] ?? DecodeAndCache(2699, 17062, 6);
        }

        public static string GetString2700()
        {
            return Cache[2700] ?? DecodeAndCache(2700, 17068, 3);
        }

        public static string GetString2701()
        {
            return Cache[2701] ?? DecodeAndCache(2701, 17071, 7);
        }

        public static string GetString2702()
        {
            return Cache[2702] ?? DecodeAndCache(2702, 17078, 3);
        }

        public static string GetString2703()
        {
            return Cache[2703] ?? DecodeAndCache(2703, 17081, 6);
        }

        public static string GetString2704()
        {
            return Cache[2704] ?? DecodeAndCache(2704, 17087, 3);
        }

        public static string GetString2705()
        {
            return Cache[2705] ?? DecodeAndCache(2705, 17090, 6);
        }

        public static string GetString2706()
        {
            return Cache[2706] ?? DecodeAndCache(2706, 17096, 2);
        }

        public static string GetString2707()
        {
            return Cache[2707] ?? DecodeAndCache(2707, 17098, 6);
        }

        public static string GetString2708()
        {
            return Cache[2708] ?? DecodeAndCache(2708, 17104, 2);
        }

        public static string GetString2709()
        {
            return Cache[2709] ?? DecodeAndCache(2709, 17106, 6);
        }

        public static string GetString2710()
        {
            // Two 9s in a row: 17112 + 9 = 17121 for GetString2711, then 17130.
            return Cache[2710] ?? DecodeAndCache(2710, 17112, 9);
        }

        public static string GetString2711()
        {
            return Cache[2711] ?? DecodeAndCache(2711, 17121, 9);
        }

        public static string GetString2712()
        {
            return Cache[2712] ?? DecodeAndCache(2712, 17130, 6);
        }

        public static string GetString2713()
        {
            return Cache[2713] ?? DecodeAndCache(2713, 17136, 2);
        }

        public static string GetString2714()
        {
            return Cache[2714] ?? DecodeAndCache(2714, 17138, 5);
        }

        public static string GetString2715()
        {
            return Cache[2715] ?? DecodeAndCache(2715, 17143, 3);
        }

        public static string GetString2716()
        {
            return Cache[2716] ?? DecodeAndCache(2716, 17146, 6);
        }

        public static string GetString2717()
        {
            return Cache[2717] ?? DecodeAndCache(2717, 17152, 2);
        }

        public static string GetString2718()
        {
            return Cache[2718] ?? DecodeAndCache(2718, 17154, 3);
        }

        public static string GetString2719()
        {
            return Cache[2719] ?? DecodeAndCache(2719, 17157, 7);
        }

        public static string GetString2720()
        {
            return Cache[2720] ?? DecodeAndCache(2720, 17164, 3);
        }

        public static string GetString2721()
        {
            return Cache[2721] ?? DecodeAndCache(2721, 17167, 6);
        }

        public static string GetString2722()
        {
            return Cache[2722] ?? DecodeAndCache(2722, 17173, 3);
        }

        public static string GetString2723()
        {
            // 17176 + 9 = 17185, the value GetString2724 starts from.
            return Cache[2723] ?? DecodeAndCache(2723, 17176, 9);
        }

        public static string GetString2724()
        {
            return Cache[2724] ?? DecodeAndCache(2724, 17185, 3);
        }

        public static string GetString2725()
        {
            return Cache[2725] ?? DecodeAndCache(2725, 17188, 7);
        }

        public static string GetString2726()
        {
            return Cache[2726] ?? DecodeAndCache(2726, 17195, 4);
        }

        public static string GetString2727()
        {
            return Cache[2727] ?? DecodeAndCache(2727, 17199, 7);
        }

        public static string GetString2728()
        {
            return Cache[2728] ?? DecodeAndCache(2728, 17206, 3);
        }

        public static string GetString2729()
        {
            // This starts three consecutive 9s, through GetString2731: 17209, 17218, 17227, 17236.
            return Cache[2729] ?? DecodeAndCache(2729, 17209, 9);
        }

        public static string GetString2730()
        {
            return Cache[2730] ?? DecodeAndCache(2730, 17218, 9);
        }

        public static string GetString2731()
        {
            return Cache[2731] ?? DecodeAndCache(2731, 17227, 9);
        }

        public static string GetString2732()
        {
            return Cache[2732] ?? DecodeAndCache(2732, 17236, 3);
        }

        public static string GetString2733()
        {
            // 17239 + 8 = 17247.
            return Cache[2733] ?? DecodeAndCache(2733, 17239, 8);
        }

        public static string GetString2734()
        {
            return Cache[2734] ?? DecodeAndCache(2734, 17247, 3);
        }

        public static string GetString2735()
        {
            return Cache[2735] ?? DecodeAndCache(2735, 17250, 5);
        }

        public static string GetString2736()
        {
            return Cache[2736] ?? DecodeAndCache(2736, 17255, 2);
        }

        public static string GetString2737()
        {
            return Cache[2737] ?? DecodeAndCache(2737, 17257, 6);
        }

        public static string GetString2738()
        {
            // This is the last link: 17263 + 2 = 17265, one past the highest value any pair in the
            // file reaches. 17265 − 15623 = 1642, the sum of all 334 third arguments.
            return Cache[2738] ?? DecodeAndCache(2738, 17263, 2);
        }
    }
}
