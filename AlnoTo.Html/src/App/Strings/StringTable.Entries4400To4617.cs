/*
 * Maps each id from 4400 through 4617 to a string, with one static accessor per id, and all the
 * accessors share one shape. Each accessor reads the Cache slot for its own id and returns it when
 * it is non-null. Only a null slot leads to a call to DecodeAndCache, passing the id and two more
 * integers. The second and third integers chain from one accessor to the next: each second
 * argument equals the previous accessor's second plus third. So the 218 calls cover 26966 up to
 * 28790 with no gap or overlap. No accessor here writes to Cache, and none depends on the order in
 * which the accessors are called.
 */
namespace App.Strings
{
	internal partial class StringTable
    {
		/// <summary>
		/// The id 4400 appears both as the Cache index and as the first argument, and the two must
		/// stay equal so that the lookup and the call name the same entry. This span starts at
		/// 26966, the lowest second argument in this range. With a third argument of 4 it ends at
		/// 26966 + 4 = 26970, which is exactly where CachedString4401 begins.
		/// </summary>
		public static string CachedString4400()
		{
			return StringTable.Cache[4400] ?? StringTable.DecodeAndCache(4400, 26966, 4);
		}

		/// <summary>
		/// A third argument of 1 is the smallest used here, and the chain still holds: 26970 + 1 =
		/// 26971, the start passed by CachedString4402.
		/// </summary>
		public static string CachedString4401()
		{
			return StringTable.Cache[4401] ?? StringTable.DecodeAndCache(4401, 26970, 1);
		}

		/// <summary>
		/// The ?? operator evaluates its right side only when Cache[4402] is null. So
		/// DecodeAndCache(4402, 26971, 5) runs on the first call, and runs again on every later
		/// call for as long as that slot stays null.
		/// </summary>
		public static string CachedString4402()
		{
			return StringTable.Cache[4402] ?? StringTable.DecodeAndCache(4402, 26971, 5);
		}

		/// <summary>
		/// Changing a third argument means shifting every later second argument by the same amount.
		/// For example, raising this 6 to 7 would end the span at 26983, while CachedString4404
		/// still starts at 26982, so the two would overlap by one.
		/// </summary>
		public static string CachedString4403()
		{
			return StringTable.Cache[4403] ?? StringTable.DecodeAndCache(4403, 26976, 6);
		}

		public static string CachedString4404()
		{
			return StringTable.Cache[4404] ?? StringTable.DecodeAndCache(4404, 26982, 2);
		}

		/// <summary>
		/// A span of 1 again: 26984 + 1 = 26985, the start of CachedString4406.
		/// </summary>
		public static string CachedString4405()
		{
			return StringTable.Cache[4405] ?? StringTable.DecodeAndCache(4405, 26984, 1);
		}

		/// <summary>
		/// CachedString4406 and CachedString4407 both pass 6, so their starts differ by exactly 6:
		/// 26985, then 26991, and the pair ends at 26997.
		/// </summary>
		public static string CachedString4406()
		{
			return StringTable.Cache[4406] ?? StringTable.DecodeAndCache(4406, 26985, 6);
		}

		public static string CachedString4407()
		{
			return StringTable.Cache[4407] ?? StringTable.DecodeAndCache(4407, 26991, 6);
		}

		/// <summary>
		/// The result is whatever the slot or DecodeAndCache yields, with no check or change of its
		/// own, so a null coming back from DecodeAndCache would reach the caller as null.
		/// </summary>
		public static string CachedString4408()
		{
			return StringTable.Cache[4408] ?? StringTable.DecodeAndCache(4408, 26997, 7);
		}

		public static string CachedString4409()
		{
			return StringTable.Cache[4409] ?? StringTable.DecodeAndCache(4409, 27004, 7);
		}

		/// <summary>
		/// 27011 + 6 = 27017, where CachedString4411 starts with a span of 8.
		/// </summary>
		public static string CachedString4410()
		{
			return StringTable.Cache[4410] ?? StringTable.DecodeAndCache(4410, 27011, 6);
		}

		public static string CachedString4411()
		{
			return StringTable.Cache[4411] ?? StringTable.DecodeAndCache(4411, 27017, 8);
		}

		public static string CachedString4412()
		{
			return StringTable.Cache[4412] ?? StringTable.DecodeAndCache(4412, 27025, 6);
		}

		/// <summary>
		/// 27031 + 4 = 27035, the start of CachedString4414.
		/// </summary>
		public static string CachedString4413()
		{
			return StringTable.Cache[4413] ?? StringTable.DecodeAndCache(4413, 27031, 4);
		}

		public static string CachedString4414()
		{
			return StringTable.Cache[4414] ?? StringTable.DecodeAndCache(4414, 27035, 7);
		}

		public static string CachedString4415()
		{
			return StringTable.Cache[4415] ?? StringTable.DecodeAndCache(4415, 27042, 5);
		}

		public static string CachedString4416()
		{
			return StringTable.Cache[4416] ?? StringTable.DecodeAndCache(4416, 27047, 8);
		}

		/// <summary>
		/// A third argument of 26 is the largest in this range: 27055 + 26 = 27081, which is
		/// exactly the second argument of CachedString4418.
		/// </summary>
		public static string CachedString4417()
		{
			return StringTable.Cache[4417] ?? StringTable.DecodeAndCache(4417, 27055, 26);
		}

		public static string CachedString4418()
		{
			return StringTable.Cache[4418] ?? StringTable.DecodeAndCache(4418, 27081, 6);
		}

		/// <summary>
		/// 27087 + 2 = 27089, the start passed by CachedString4420.
		/// </summary>
		public static string CachedString4419()
		{
			return StringTable.Cache[4419] ?? StringTable.DecodeAndCache(4419, 27087, 2);
		}

		public static string CachedString4420()
		{
			return StringTable.Cache[4420] ?? StringTable.DecodeAndCache(4420, 27089, 5);
		}

		public static string CachedString4421()
		{
			return StringTable.Cache[4421] ?? StringTable.DecodeAndCache(4421, 27094, 4);
		}

		public static string CachedString4422()
		{
			return StringTable.Cache[4422] ?? StringTable.DecodeAndCache(4422, 27098, 6);
		}

		/// <summary>
		/// 27104 + 4 = 27108, where a run of four equal spans of 14 begins.
		/// </summary>
		public static string CachedString4423()
		{
			return StringTable.Cache[4423] ?? StringTable.DecodeAndCache(4423, 27104, 4);
		}

		/// <summary>
		/// CachedString4424 through CachedString4427 each pass 14, so their second arguments step
		/// by 14 (27108, 27122, 27136, 27150) and the run ends at 27164.
		/// </summary>
		public static string CachedString4424()
		{
			return StringTable.Cache[4424] ?? StringTable.DecodeAndCache(4424, 27108, 14);
		}

		public static string CachedString4425()
		{
			return StringTable.Cache[4425] ?? StringTable.DecodeAndCache(4425, 27122, 14);
		}

		public static string CachedString4426()
		{
			return StringTable.Cache[4426] ?? StringTable.DecodeAndCache(4426, 27136, 14);
		}

		public static string CachedString4427()
		{
			return StringTable.Cache[4427] ?? StringTable.DecodeAndCache(4427, 27150, 14);
		}

		/// <summary>
		/// CachedString4428 through CachedString4431 each pass 8, starting at 27164, 27172, 27180
		/// and 27188, so the run ends at 27196.
		/// </summary>
		public static string CachedString4428()
		{
			return StringTable.Cache[4428] ?? StringTable.DecodeAndCache(4428, 27164, 8);
		}

		public static string CachedString4429()
		{
			return StringTable.Cache[4429] ?? StringTable.DecodeAndCache(4429, 27172, 8);
		}

		public static string CachedString4430()
		{
			return StringTable.Cache[4430] ?? StringTable.DecodeAndCache(4430, 27180, 8);
		}

		public static string CachedString4431()
		{
			return StringTable.Cache[4431] ?? StringTable.DecodeAndCache(4431, 27188, 8);
		}

		/// <summary>
		/// From 4432 through 4449 the third arguments come in equal pairs: 13, 13, 7, 7, 19, 19,
		/// 17, 17, 13, 13, 12, 12, 13, 13, 16, 16, 12, 12. Within each pair the second member
		/// starts one length after the first, for example 27196 + 13 = 27209.
		/// </summary>
		public static string CachedString4432()
		{
			return StringTable.Cache[4432] ?? StringTable.DecodeAndCache(4432, 27196, 13);
		}

		public static string CachedString4433()
		{
			return StringTable.Cache[4433] ?? StringTable.DecodeAndCache(4433, 27209, 13);
		}

		public static string CachedString4434()
		{
			return StringTable.Cache[4434] ?? StringTable.DecodeAndCache(4434, 27222, 7);
		}

		public static string CachedString4435()
		{
			return StringTable.Cache[4435] ?? StringTable.DecodeAndCache(4435, 27229, 7);
		}

		public static string CachedString4436()
		{
			// 27236 + 19 = 27255, the start of the second 19-long span in this pair.
			return StringTable.Cache[4436] ?? StringTable.DecodeAndCache(4436, 27236, 19);
		}

		public static string CachedString4437()
		{
			return StringTable.Cache[4437] ?? StringTable.DecodeAndCache(4437, 27255, 19);
		}

		public static string CachedString4438()
		{
			return StringTable.Cache[4438] ?? StringTable.DecodeAndCache(4438, 27274, 17);
		}

		public static string CachedString4439()
		{
			return StringTable.Cache[4439] ?? StringTable.DecodeAndCache(4439, 27291, 17);
		}

		public static string CachedString4440()
		{
			return StringTable.Cache[4440] ?? StringTable.DecodeAndCache(4440, 27308, 13);
		}

		public static string CachedString4441()
		{
			return StringTable.Cache[4441] ?? StringTable.DecodeAndCache(4441, 27321, 13);
		}

		public static string CachedString4442()
		{
			return StringTable.Cache[4442] ?? StringTable.DecodeAndCache(4442, 27334, 12);
		}

		public static string CachedString4443()
		{
			return StringTable.Cache[4443] ?? StringTable.DecodeAndCache(4443, 27346, 12);
		}

		public static string CachedString4444()
		{
			return StringTable.Cache[4444] ?? StringTable.DecodeAndCache(4444, 27358, 13);
		}

		public static string CachedString4445()
		{
			return StringTable.Cache[4445] ?? StringTable.DecodeAndCache(4445, 27371, 13);
		}

		public static string CachedString4446()
		{
			// 27384 + 16 = 27400, and that span in turn ends at 27416.
			return StringTable.Cache[4446] ?? StringTable.DecodeAndCache(4446, 27384, 16);
		}

		public static string CachedString4447()
		{
			return StringTable.Cache[4447] ?? StringTable.DecodeAndCache(4447, 27400, 16);
		}

		public static string CachedString4448()
		{
			return StringTable.Cache[4448] ?? StringTable.DecodeAndCache(4448, 27416, 12);
		}

		public static string CachedString4449()
		{
			return StringTable.Cache[4449] ?? StringTable.DecodeAndCache(4449, 27428, 12);
		}

		/// <summary>
		/// Every accessor is public, static and takes no parameters, so a caller cannot choose the
		/// id. The slot read by CachedString4450 is fixed at 4450 in the body.
		/// </summary>
		public static string CachedString4450()
		{
			return StringTable.Cache[4450] ?? StringTable.DecodeAndCache(4450, 27440, 8);
		}

		public static string CachedString4451()
		{
			return StringTable.Cache[4451] ?? StringTable.DecodeAndCache(4451, 27448, 7);
		}

		public static string CachedString4452()
		{
			return StringTable.Cache[4452] ?? StringTable.DecodeAndCache(4452, 27455, 5);
		}

		public static string CachedString4453()
		{
			return StringTable.Cache[4453] ?? StringTable.DecodeAndCache(4453, 27460, 6);
		}

		public static string CachedString4454()
		{
			return StringTable.Cache[4454] ?? StringTable.DecodeAndCache(4454, 27466, 5);
		}

		public static string CachedString4455()
		{
			// 27471 + 3 = 27474, the start passed by CachedString4456.
			return StringTable.Cache[4455] ?? StringTable.DecodeAndCache(4455, 27471, 3);
		}

		public static string CachedString4456()
		{
			return StringTable.Cache[4456] ?? StringTable.DecodeAndCache(4456, 27474, 6);
		}

		public static string CachedString4457()
		{
			return StringTable.Cache[4457] ?? StringTable.DecodeAndCache(4457, 27480, 7);
		}

		public static string CachedString4458()
		{
			return StringTable.Cache[4458] ?? StringTable.DecodeAndCache(4458, 27487, 8);
		}

		public static string CachedString4459()
		{
			return StringTable.Cache[4459] ?? StringTable.DecodeAndCache(4459, 27495, 8);
		}

		/// <summary>
		/// 27503 + 3 = 27506, where CachedString4461 begins.
		/// </summary>
		public static string CachedString4460()
		{
			return StringTable.Cache[4460] ?? StringTable.DecodeAndCache(4460, 27503, 3);
		}

		public static string CachedString4461()
		{
			return StringTable.Cache[4461] ?? StringTable.DecodeAndCache(4461, 27506, 7);
		}

		public static string CachedString4462()
		{
			// 27513 + 9 = 27522, the start of CachedString4463.
			return StringTable.Cache[4462] ?? StringTable.DecodeAndCache(4462, 27513, 9);
		}

		public static string CachedString4463()
		{
			return StringTable.Cache[4463] ?? StringTable.DecodeAndCache(4463, 27522, 6);
		}

		public static string CachedString4464()
		{
			return StringTable.Cache[4464] ?? StringTable.DecodeAndCache(4464, 27528, 6);
		}

		public static string CachedString4465()
		{
			return StringTable.Cache[4465] ?? StringTable.DecodeAndCache(4465, 27534, 9);
		}

		/// <summary>
		/// CachedString4465 and CachedString4466 both pass 9, starting at 27534 and 27543, so the
		/// pair ends at 27552.
		/// </summary>
		public static string CachedString4466()
		{
			return StringTable.Cache[4466] ?? StringTable.DecodeAndCache(4466, 27543, 9);
		}

		public static string CachedString4467()
		{
			return StringTable.Cache[4467] ?? StringTable.DecodeAndCache(4467, 27552, 15);
		}

		/// <summary>
		/// Lengths 15 and 16 follow each other here: 27552 + 15 = 27567, and 27567 + 16 = 27583.
		/// </summary>
		public static string CachedString4468()
		{
			return StringTable.Cache[4468] ?? StringTable.DecodeAndCache(4468, 27567, 16);
		}

		public static string CachedString4469()
		{
			return StringTable.Cache[4469] ?? StringTable.DecodeAndCache(4469, 27583, 4);
		}

		public static string CachedString4470()
		{
			return StringTable.Cache[4470] ?? StringTable.DecodeAndCache(4470, 27587, 3);
		}

		public static string CachedString4471()
		{
			return StringTable.Cache[4471] ?? StringTable.DecodeAndCache(4471, 27590, 7);
		}

		public static string CachedString4472()
		{
			return StringTable.Cache[4472] ?? StringTable.DecodeAndCache(4472, 27597, 7);
		}

		public static string CachedString4473()
		{
			return StringTable.Cache[4473] ?? StringTable.DecodeAndCache(4473, 27604, 3);
		}

		public static string CachedString4474()
		{
			// CachedString4474 through CachedString4476 each pass 2, starting at 27607, 27609 and
			// 27611, and the run ends at 27613.
			return StringTable.Cache[4474] ?? StringTable.DecodeAndCache(4474, 27607, 2);
		}

		public static string CachedString4475()
		{
			return StringTable.Cache[4475] ?? StringTable.DecodeAndCache(4475, 27609, 2);
		}

		public static string CachedString4476()
		{
			return StringTable.Cache[4476] ?? StringTable.DecodeAndCache(4476, 27611, 2);
		}

		/// <summary>
		/// CachedString4477 through CachedString4480 each pass 5, and CachedString4481 through
		/// CachedString4484 each pass 4. So 27613 + 4×5 = 27633, and 27633 + 4×4 = 27649, the start
		/// of CachedString4485.
		/// </summary>
		public static string CachedString4477()
		{
			return StringTable.Cache[4477] ?? StringTable.DecodeAndCache(4477, 27613, 5);
		}

		public static string CachedString4478()
		{
			return StringTable.Cache[4478] ?? StringTable.DecodeAndCache(4478, 27618, 5);
		}

		public static string CachedString4479()
		{
			return StringTable.Cache[4479] ?? StringTable.DecodeAndCache(4479, 27623, 5);
		}

		public static string CachedString4480()
		{
			return StringTable.Cache[4480] ?? StringTable.DecodeAndCache(4480, 27628, 5);
		}

		public static string CachedString4481()
		{
			return StringTable.Cache[4481] ?? StringTable.DecodeAndCache(4481, 27633, 4);
		}

		public static string CachedString4482()
		{
			return StringTable.Cache[4482] ?? StringTable.DecodeAndCache(4482, 27637, 4);
		}

		public static string CachedString4483()
		{
			return StringTable.Cache[4483] ?? StringTable.DecodeAndCache(4483, 27641, 4);
		}

		public static string CachedString4484()
		{
			return StringTable.Cache[4484] ?? StringTable.DecodeAndCache(4484, 27645, 4);
		}

		public static string CachedString4485()
		{
			return StringTable.Cache[4485] ?? StringTable.DecodeAndCache(4485, 27649, 6);
		}

		public static string CachedString4486()
		{
			return StringTable.Cache[4486] ?? StringTable.DecodeAndCache(4486, 27655, 7);
		}

		public static string CachedString4487()
		{
			return StringTable.Cache[4487] ?? StringTable.DecodeAndCache(4487, 27662, 7);
		}

		public static string CachedString4488()
		{
			return StringTable.Cache[4488] ?? StringTable.DecodeAndCache(4488, 27669, 5);
		}

		public static string CachedString4489()
		{
			return StringTable.Cache[4489] ?? StringTable.DecodeAndCache(4489, 27674, 6);
		}

		public static string CachedString4490()
		{
			return StringTable.Cache[4490] ?? StringTable.DecodeAndCache(4490, 27680, 6);
		}

		public static string CachedString4491()
		{
			// 27686 + 2 = 27688, the start passed by CachedString4492.
			return StringTable.Cache[4491] ?? StringTable.DecodeAndCache(4491, 27686, 2);
		}

		public static string CachedString4492()
		{
			return StringTable.Cache[4492] ?? StringTable.DecodeAndCache(4492, 27688, 7);
		}

		public static string CachedString4493()
		{
			return StringTable.Cache[4493] ?? StringTable.DecodeAndCache(4493, 27695, 8);
		}

		/// <summary>
		/// CachedString4493 and CachedString4494 both pass 8, starting at 27695 and 27703, so the
		/// pair ends at 27711.
		/// </summary>
		public static string CachedString4494()
		{
			return StringTable.Cache[4494] ?? StringTable.DecodeAndCache(4494, 27703, 8);
		}

		public static string CachedString4495()
		{
			return StringTable.Cache[4495] ?? StringTable.DecodeAndCache(4495, 27711, 7);
		}

		public static string CachedString4496()
		{
			return StringTable.Cache[4496] ?? StringTable.DecodeAndCache(4496, 27718, 6);
		}

		public static string CachedString4497()
		{
			return StringTable.Cache[4497] ?? StringTable.DecodeAndCache(4497, 27724, 6);
		}

		public static string CachedString4498()
		{
			return StringTable.Cache[4498] ?? StringTable.DecodeAndCache(4498, 27730, 6);
		}

		public static string CachedString4499()
		{
			return StringTable.Cache[4499] ?? StringTable.DecodeAndCache(4499, 27736, 5);
		}

		/// <summary>
		/// Spans of 4, 4 and 3 follow here: 27741, then 27745, then 27749, ending at 27752 where
		/// CachedString4503 starts.
		/// </summary>
		public static string CachedString4500()
		{
			return StringTable.Cache[4500] ?? StringTable.DecodeAndCache(4500, 27741, 4);
		}

		public static string CachedString4501()
		{
			return StringTable.Cache[4501] ?? StringTable.DecodeAndCache(4501, 27745, 4);
		}

		public static string CachedString4502()
		{
			return StringTable.Cache[4502] ?? StringTable.DecodeAndCache(4502, 27749, 3);
		}

		public static string CachedString4503()
		{
			return StringTable.Cache[4503] ?? StringTable.DecodeAndCache(4503, 27752, 14);
		}

		public static string CachedString4504()
		{
			return StringTable.Cache[4504] ?? StringTable.DecodeAndCache(4504, 27766, 11);
		}

		public static string CachedString4505()
		{
			return StringTable.Cache[4505] ?? StringTable.DecodeAndCache(4505, 27777, 10);
		}

		public static string CachedString4506()
		{
			return StringTable.Cache[4506] ?? StringTable.DecodeAndCache(4506, 27787, 16);
		}

		public static string CachedString4507()
		{
			return StringTable.Cache[4507] ?? StringTable.DecodeAndCache(4507, 27803, 8);
		}

		public static string CachedString4508()
		{
			return StringTable.Cache[4508] ?? StringTable.DecodeAndCache(4508, 27811, 7);
		}

		/// <summary>
		/// CachedString4509 and CachedString4510 both pass 12, starting at 27818 and 27830, so the
		/// pair ends at 27842.
		/// </summary>
		public static string CachedString4509()
		{
			return StringTable.Cache[4509] ?? StringTable.DecodeAndCache(4509, 27818, 12);
		}

		public static string CachedString4510()
		{
			return StringTable.Cache[4510] ?? StringTable.DecodeAndCache(4510, 27830, 12);
		}

		public static string CachedString4511()
		{
			return StringTable.Cache[4511] ?? StringTable.DecodeAndCache(4511, 27842, 16);
		}

		/// <summary>
		/// A third argument of 21 is the second largest in this range: 27858 + 21 = 27879.
		/// </summary>
		public static string CachedString4512()
		{
			return StringTable.Cache[4512] ?? StringTable.DecodeAndCache(4512, 27858, 21);
		}

		public static string CachedString4513()
		{
			return StringTable.Cache[4513] ?? StringTable.DecodeAndCache(4513, 27879, 12);
		}

		public static string CachedString4514()
		{
			return StringTable.Cache[4514] ?? StringTable.DecodeAndCache(4514, 27891, 15);
		}

		public static string CachedString4515()
		{
			return StringTable.Cache[4515] ?? StringTable.DecodeAndCache(4515, 27906, 12);
		}

		public static string CachedString4516()
		{
			return StringTable.Cache[4516] ?? StringTable.DecodeAndCache(4516, 27918, 10);
		}

		public static string CachedString4517()
		{
			return StringTable.Cache[4517] ?? StringTable.DecodeAndCache(4517, 27928, 9);
		}

		public static string CachedString4518()
		{
			return StringTable.Cache[4518] ?? StringTable.DecodeAndCache(4518, 27937, 13);
		}

		public static string CachedString4519()
		{
			return StringTable.Cache[4519] ?? StringTable.DecodeAndCache(4519, 27950, 7);
		}

		public static string CachedString4520()
		{
			return StringTable.Cache[4520] ?? StringTable.DecodeAndCache(4520, 27957, 8);
		}

		public static string CachedString4521()
		{
			return StringTable.Cache[4521] ?? StringTable.DecodeAndCache(4521, 27965, 9);
		}

		public static string CachedString4522()
		{
			return StringTable.Cache[4522] ?? StringTable.DecodeAndCache(4522, 27974, 12);
		}

		public static string CachedString4523()
		{
			return StringTable.Cache[4523] ?? StringTable.DecodeAndCache(4523, 27986, 6);
		}

		public static string CachedString4524()
		{
			return StringTable.Cache[4524] ?? StringTable.DecodeAndCache(4524, 27992, 7);
		}

		public static string CachedString4525()
		{
			return StringTable.Cache[4525] ?? StringTable.DecodeAndCache(4525, 27999, 6);
		}

		public static string CachedString4526()
		{
			return StringTable.Cache[4526] ?? StringTable.DecodeAndCache(4526, 28005, 14);
		}

		public static string CachedString4527()
		{
			return StringTable.Cache[4527] ?? StringTable.DecodeAndCache(4527, 28019, 16);
		}

		/// <summary>
		/// 28035 + 19 = 28054, the start of CachedString4529.
		/// </summary>
		public static string CachedString4528()
		{
			return StringTable.Cache[4528] ?? StringTable.DecodeAndCache(4528, 28035, 19);
		}

		public static string CachedString4529()
		{
			return StringTable.Cache[4529] ?? StringTable.DecodeAndCache(4529, 28054, 11);
		}

		public static string CachedString4530()
		{
			return StringTable.Cache[4530] ?? StringTable.DecodeAndCache(4530, 28065, 6);
		}

		public static string CachedString4531()
		{
			return StringTable.Cache[4531] ?? StringTable.DecodeAndCache(4531, 28071, 11);
		}

		public static string CachedString4532()
		{
			return StringTable.Cache[4532] ?? StringTable.DecodeAndCache(4532, 28082, 9);
		}

		public static string CachedString4533()
		{
			return StringTable.Cache[4533] ?? StringTable.DecodeAndCache(4533, 28091, 17);
		}

		public static string CachedString4534()
		{
			return StringTable.Cache[4534] ?? StringTable.DecodeAndCache(4534, 28108, 16);
		}

		public static string CachedString4535()
		{
			return StringTable.Cache[4535] ?? StringTable.DecodeAndCache(4535, 28124, 7);
		}

		public static string CachedString4536()
		{
			return StringTable.Cache[4536] ?? StringTable.DecodeAndCache(4536, 28131, 14);
		}

		public static string CachedString4537()
		{
			return StringTable.Cache[4537] ?? StringTable.DecodeAndCache(4537, 28145, 4);
		}

		public static string CachedString4538()
		{
			// 28149 + 2 = 28151, where CachedString4539 starts with a span of 16.
			return StringTable.Cache[4538] ?? StringTable.DecodeAndCache(4538, 28149, 2);
		}

		public static string CachedString4539()
		{
			return StringTable.Cache[4539] ?? StringTable.DecodeAndCache(4539, 28151, 16);
		}

		public static string CachedString4540()
		{
			return StringTable.Cache[4540] ?? StringTable.DecodeAndCache(4540, 28167, 11);
		}

		public static string CachedString4541()
		{
			return StringTable.Cache[4541] ?? StringTable.DecodeAndCache(4541, 28178, 17);
		}

		public static string CachedString4542()
		{
			return StringTable.Cache[4542] ?? StringTable.DecodeAndCache(4542, 28195, 19);
		}

		public static string CachedString4543()
		{
			return StringTable.Cache[4543] ?? StringTable.DecodeAndCache(4543, 28214, 18);
		}

		public static string CachedString4544()
		{
			// 28232 + 19 = 28251, the start of CachedString4545.
			return StringTable.Cache[4544] ?? StringTable.DecodeAndCache(4544, 28232, 19);
		}

		public static string CachedString4545()
		{
			return StringTable.Cache[4545] ?? StringTable.DecodeAndCache(4545, 28251, 4);
		}

		public static string CachedString4546()
		{
			// CachedString4546 and CachedString4547 both pass 3, starting at 28255 and 28258, so
			// the pair ends at 28261.
			return StringTable.Cache[4546] ?? StringTable.DecodeAndCache(4546, 28255, 3);
		}

		public static string CachedString4547()
		{
			return StringTable.Cache[4547] ?? StringTable.DecodeAndCache(4547, 28258, 3);
		}

		public static string CachedString4548()
		{
			return StringTable.Cache[4548] ?? StringTable.DecodeAndCache(4548, 28261, 5);
		}

		/// <summary>
		/// Ten accessors in a row, 4549 through 4558, each pass 2 and start at 28266. So 28266 +
		/// 10×2 = 28286, where CachedString4559 starts with a span of 3.
		/// </summary>
		public static string CachedString4549()
		{
			return StringTable.Cache[4549] ?? StringTable.DecodeAndCache(4549, 28266, 2);
		}

		public static string CachedString4550()
		{
			return StringTable.Cache[4550] ?? StringTable.DecodeAndCache(4550, 28268, 2);
		}

		public static string CachedString4551()
		{
			return StringTable.Cache[4551] ?? StringTable.DecodeAndCache(4551, 28270, 2);
		}

		public static string CachedString4552()
		{
			return StringTable.Cache[4552] ?? StringTable.DecodeAndCache(4552, 28272, 2);
		}

		public static string CachedString4553()
		{
			return StringTable.Cache[4553] ?? StringTable.DecodeAndCache(4553, 28274, 2);
		}

		public static string CachedString4554()
		{
			return StringTable.Cache[4554] ?? StringTable.DecodeAndCache(4554, 28276, 2);
		}

		public static string CachedString4555()
		{
			return StringTable.Cache[4555] ?? StringTable.DecodeAndCache(4555, 28278, 2);
		}

		public static string CachedString4556()
		{
			return StringTable.Cache[4556] ?? StringTable.DecodeAndCache(4556, 28280, 2);
		}

		public static string CachedString4557()
		{
			return StringTable.Cache[4557] ?? StringTable.DecodeAndCache(4557, 28282, 2);
		}

		public static string CachedString4558()
		{
			return StringTable.Cache[4558] ?? StringTable.DecodeAndCache(4558, 28284, 2);
		}

		public static string CachedString4559()
		{
			return StringTable.Cache[4559] ?? StringTable.DecodeAndCache(4559, 28286, 3);
		}

		public static string CachedString4560()
		{
			// 28289 + 4 = 28293, the start of CachedString4561.
			return StringTable.Cache[4560] ?? StringTable.DecodeAndCache(4560, 28289, 4);
		}

		public static string CachedString4561()
		{
			return StringTable.Cache[4561] ?? StringTable.DecodeAndCache(4561, 28293, 4);
		}

		public static string CachedString4562()
		{
			return StringTable.Cache[4562] ?? StringTable.DecodeAndCache(4562, 28297, 5);
		}

		public static string CachedString4563()
		{
			return StringTable.Cache[4563] ?? StringTable.DecodeAndCache(4563, 28302, 9);
		}

		public static string CachedString4564()
		{
			return StringTable.Cache[4564] ?? StringTable.DecodeAndCache(4564, 28311, 4);
		}

		public static string CachedString4565()
		{
			return StringTable.Cache[4565] ?? StringTable.DecodeAndCache(4565, 28315, 5);
		}

		public static string CachedString4566()
		{
			return StringTable.Cache[4566] ?? StringTable.DecodeAndCache(4566, 28320, 5);
		}

		public static string CachedString4567()
		{
			return StringTable.Cache[4567] ?? StringTable.DecodeAndCache(4567, 28325, 6);
		}

		public static string CachedString4568()
		{
			return StringTable.Cache[4568] ?? StringTable.DecodeAndCache(4568, 28331, 3);
		}

		public static string CachedString4569()
		{
			// 28334 + 15 = 28349, the start of CachedString4570.
			return StringTable.Cache[4569] ?? StringTable.DecodeAndCache(4569, 28334, 15);
		}

		public static string CachedString4570()
		{
			return StringTable.Cache[4570] ?? StringTable.DecodeAndCache(4570, 28349, 10);
		}

		public static string CachedString4571()
		{
			return StringTable.Cache[4571] ?? StringTable.DecodeAndCache(4571, 28359, 18);
		}

		public static string CachedString4572()
		{
			return StringTable.Cache[4572] ?? StringTable.DecodeAndCache(4572, 28377, 15);
		}

		public static string CachedString4573()
		{
			return StringTable.Cache[4573] ?? StringTable.DecodeAndCache(4573, 28392, 13);
		}

		public static string CachedString4574()
		{
			return StringTable.Cache[4574] ?? StringTable.DecodeAndCache(4574, 28405, 6);
		}

		public static string CachedString4575()
		{
			return StringTable.Cache[4575] ?? StringTable.DecodeAndCache(4575, 28411, 12);
		}

		public static string CachedString4576()
		{
			return StringTable.Cache[4576] ?? StringTable.DecodeAndCache(4576, 28423, 16);
		}

		public static string CachedString4577()
		{
			return StringTable.Cache[4577] ?? StringTable.DecodeAndCache(4577, 28439, 6);
		}

		public static string CachedString4578()
		{
			return StringTable.Cache[4578] ?? StringTable.DecodeAndCache(4578, 28445, 5);
		}

		public static string CachedString4579()
		{
			return StringTable.Cache[4579] ?? StringTable.DecodeAndCache(4579, 28450, 11);
		}

		/// <summary>
		/// CachedString4580 and CachedString4581 both pass 10, starting at 28461 and 28471, so the
		/// pair ends at 28481.
		/// </summary>
		public static string CachedString4580()
		{
			return StringTable.Cache[4580] ?? StringTable.DecodeAndCache(4580, 28461, 10);
		}

		public static string CachedString4581()
		{
			return StringTable.Cache[4581] ?? StringTable.DecodeAndCache(4581, 28471, 10);
		}

		public static string CachedString4582()
		{
			return StringTable.Cache[4582] ?? StringTable.DecodeAndCache(4582, 28481, 9);
		}

		public static string CachedString4583()
		{
			return StringTable.Cache[4583] ?? StringTable.DecodeAndCache(4583, 28490, 14);
		}

		public static string CachedString4584()
		{
			return StringTable.Cache[4584] ?? StringTable.DecodeAndCache(4584, 28504, 3);
		}

		public static string CachedString4585()
		{
			return StringTable.Cache[4585] ?? StringTable.DecodeAndCache(4585, 28507, 4);
		}

		public static string CachedString4586()
		{
			// Another span of 1: 28511 + 1 = 28512, the start of CachedString4587.
			return StringTable.Cache[4586] ?? StringTable.DecodeAndCache(4586, 28511, 1);
		}

		public static string CachedString4587()
		{
			return StringTable.Cache[4587] ?? StringTable.DecodeAndCache(4587, 28512, 9);
		}

		/// <summary>
		/// CachedString4588 and CachedString4589 both pass 2, starting at 28521 and 28523, and then
		/// CachedString4590 starts at 28525.
		/// </summary>
		public static string CachedString4588()
		{
			return StringTable.Cache[4588] ?? StringTable.DecodeAndCache(4588, 28521, 2);
		}

		public static string CachedString4589()
		{
			return StringTable.Cache[4589] ?? StringTable.DecodeAndCache(4589, 28523, 2);
		}

		public static string CachedString4590()
		{
			// A span of 20, the same length as in CachedString4609: 28525 + 20 = 28545.
			return StringTable.Cache[4590] ?? StringTable.DecodeAndCache(4590, 28525, 20);
		}

		public static string CachedString4591()
		{
			return StringTable.Cache[4591] ?? StringTable.DecodeAndCache(4591, 28545, 13);
		}

		public static string CachedString4592()
		{
			return StringTable.Cache[4592] ?? StringTable.DecodeAndCache(4592, 28558, 11);
		}

		public static string CachedString4593()
		{
			return StringTable.Cache[4593] ?? StringTable.DecodeAndCache(4593, 28569, 4);
		}

		public static string CachedString4594()
		{
			return StringTable.Cache[4594] ?? StringTable.DecodeAndCache(4594, 28573, 12);
		}

		public static string CachedString4595()
		{
			return StringTable.Cache[4595] ?? StringTable.DecodeAndCache(4595, 28585, 7);
		}

		public static string CachedString4596()
		{
			return StringTable.Cache[4596] ?? StringTable.DecodeAndCache(4596, 28592, 8);
		}

		public static string CachedString4597()
		{
			return StringTable.Cache[4597] ?? StringTable.DecodeAndCache(4597, 28600, 14);
		}

		public static string CachedString4598()
		{
			return StringTable.Cache[4598] ?? StringTable.DecodeAndCache(4598, 28614, 10);
		}

		public static string CachedString4599()
		{
			return StringTable.Cache[4599] ?? StringTable.DecodeAndCache(4599, 28624, 15);
		}

		public static string CachedString4600()
		{
			return StringTable.Cache[4600] ?? StringTable.DecodeAndCache(4600, 28639, 14);
		}

		public static string CachedString4601()
		{
			return StringTable.Cache[4601] ?? StringTable.DecodeAndCache(4601, 28653, 7);
		}

		public static string CachedString4602()
		{
			return StringTable.Cache[4602] ?? StringTable.DecodeAndCache(4602, 28660, 11);
		}

		/// <summary>
		/// CachedString4603 and CachedString4604 both pass 10, starting at 28671 and 28681, so the
		/// pair ends at 28691.
		/// </summary>
		public static string CachedString4603()
		{
			return StringTable.Cache[4603] ?? StringTable.DecodeAndCache(4603, 28671, 10);
		}

		public static string CachedString4604()
		{
			return StringTable.Cache[4604] ?? StringTable.DecodeAndCache(4604, 28681, 10);
		}

		public static string CachedString4605()
		{
			return StringTable.Cache[4605] ?? StringTable.DecodeAndCache(4605, 28691, 9);
		}

		public static string CachedString4606()
		{
			return StringTable.Cache[4606] ?? StringTable.DecodeAndCache(4606, 28700, 14);
		}

		public static string CachedString4607()
		{
			return StringTable.Cache[4607] ?? StringTable.DecodeAndCache(4607, 28714, 12);
		}

		public static string CachedString4608()
		{
			return StringTable.Cache[4608] ?? StringTable.DecodeAndCache(4608, 28726, 5);
		}

		public static string CachedString4609()
		{
			// 28731 + 20 = 28751, the start passed by CachedString4610.
			return StringTable.Cache[4609] ?? StringTable.DecodeAndCache(4609, 28731, 20);
		}

		public static string CachedString4610()
		{
			return StringTable.Cache[4610] ?? StringTable.DecodeAndCache(4610, 28751, 2);
		}

		public static string CachedString4611()
		{
			return StringTable.Cache[4611] ?? StringTable.DecodeAndCache(4611, 28753, 6);
		}

		public static string CachedString4612()
		{
			return StringTable.Cache[4612] ?? StringTable.DecodeAndCache(4612, 28759, 7);
		}

		public static string CachedString4613()
		{
			return StringTable.Cache[4613] ?? StringTable.DecodeAndCache(4613, 28766, 5);
		}

		public static string CachedString4614()
		{
			return StringTable.Cache[4614] ?? StringTable.DecodeAndCache(4614, 28771, 9);
		}

		public static string CachedString4615()
		{
			return StringTable.Cache[4615] ?? StringTable.DecodeAndCache(4615, 28780, 5);
		}

		public static string CachedString4616()
		{
			// 28785 + 2 = 28787, the start of the last accessor.
			return StringTable.Cache[4616] ?? StringTable.DecodeAndCache(4616, 28785, 2);
		}

		/// <summary>
		/// This is the last accessor: 28787 + 3 = 28790 ends the chain, 28790 − 26966 = 1824 units
		/// across 218 accessors. Cache must accept 4617 as an index for this lookup to succeed.
		/// </summary>
		public static string CachedString4617()
		{
			return StringTable.Cache[4617] ?? StringTable.DecodeAndCache(4617, 28787, 3);
		}
    }
}
