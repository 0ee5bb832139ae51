/*
 * Serves the strings for entries 3735 through 4067 of StringTable through 333 parameterless static
 * accessors. All of them share the decodedStrings array declared elsewhere in the partial class.
 * Each accessor reads its own slot and returns it when it is non-null; only on a null slot does it
 * call DecodeAndCache with three integers: its own entry number, then two more values. Across all
 * 333 calls, each call's second value equals the previous call's second value plus its third
 * value, so the chain runs from 22621 to 24476 + 2 = 24478. The accessors do not depend on each
 * other and can be called in any order.
 */
namespace App.Strings
{
    internal partial class StringTable
    {
        /// <summary>
        /// This is the first entry in this range. Its second argument 22621 is where the chain
        /// starts, and 22621 + 7 = 22628 is the value that GetCachedString3736 passes next. The
        /// read of decodedStrings[3735] needs the array to have more than 3735 slots; otherwise it
        /// throws IndexOutOfRangeException before the ?? fallback can run.
        /// </summary>
        public static string GetCachedString3735()
        {
            // The ?? operator evaluates its right side only when slot 3735 is null. Any non-null
            // reference already in the slot is returned directly, and DecodeAndCache is not
            // called.
            return decodedStrings[3735] ?? DecodeAndCache(3735, 22621, 7);
        }

        public static string GetCachedString3736()
        {
            // The second argument 22628 is 22621 + 7 from the entry above. Adding this call's
            // third argument 2 gives 22630, the value GetCachedString3737 starts from, so
            // neighbouring calls meet with no gap and no overlap.
            return decodedStrings[3736] ?? DecodeAndCache(3736, 22628, 2);
        }

        public static string GetCachedString3737()
        {
            // The first argument 3737 repeats the method's own number and the index used in the
            // array read. If either number is edited, both must change together, or the slot that
            // is checked and the entry passed to DecodeAndCache stop matching.
            return decodedStrings[3737] ?? DecodeAndCache(3737, 22630, 6);
        }

        public static string GetCachedString3738()
        {
            return decodedStrings[3738] ?? DecodeAndCache(3738, 22636, 3);
        }

        public static string GetCachedString3739()
        {
            // 22639 + 4 = 22643 continues the chain into GetCachedString3740. To add an entry here
            // and keep the chain contiguous, every later second argument in the range would have
            // to shift by the new entry's third argument.
            return decodedStrings[3739] ?? DecodeAndCache(3739, 22639, 4);
        }

        public static string GetCachedString3740()
        {
            return decodedStrings[3740] ?? DecodeAndCache(3740, 22643, 3);
        }

        public static string GetCachedString3741()
        {
            // No lock surrounds the slot read and the call. Two threads that both find slot 3741
            // null will each evaluate DecodeAndCache(3741, 22646, 5), and each returns whatever
            // its own call produced.
            return decodedStrings[3741] ?? DecodeAndCache(3741, 22646, 5);
        }

        public static string GetCachedString3742()
        {
            return decodedStrings[3742] ?? DecodeAndCache(3742, 22651, 3);
        }

        public static string GetCachedString3743()
        {
            return decodedStrings[3743] ?? DecodeAndCache(3743, 22654, 7);
        }

        /// <summary>
        /// The method is static and takes no parameters, so callers write
        /// StringTable.GetCachedString3744() with no instance. Because the class is internal, these
        /// public accessors are reachable only from inside the same assembly.
        /// </summary>
        public static string GetCachedString3744()
        {
            // 22661 + 2 = 22663, the second argument of the next accessor. The third argument 2 is
            // one of the smallest in the range.
            return decodedStrings[3744] ?? DecodeAndCache(3744, 22661, 2);
        }

        public static string GetCachedString3745()
        {
            return decodedStrings[3745] ?? DecodeAndCache(3745, 22663, 6);
        }

        public static string GetCachedString3746()
        {
            return decodedStrings[3746] ?? DecodeAndCache(3746, 22669, 4);
        }

        public static string GetCachedString3747()
        {
            return decodedStrings[3747] ?? DecodeAndCache(3747, 22673, 7);
        }

        public static string GetCachedString3748()
        {
            return decodedStrings[3748] ?? DecodeAndCache(3748, 22680, 2);
        }

        public static string GetCachedString3749()
        {
            return decodedStrings[3749] ?? DecodeAndCache(3749, 22682, 6);
        }

        /// <summary>
        /// While slot 3750 stays null, every call to this accessor evaluates DecodeAndCache(3750,
        /// 22688, 2) again. The call is skipped only once the slot holds a reference.
        /// </summary>
        public static string GetCachedString3750()
        {
            return decodedStrings[3750] ?? DecodeAndCache(3750, 22688, 2);
        }

        public static string GetCachedString3751()
        {
            return decodedStrings[3751] ?? DecodeAndCache(3751, 22690, 5);
        }

        public static string GetCachedString3752()
        {
            return decodedStrings[3752] ?? DecodeAndCache(3752, 22695, 3);
        }

        public static string GetCachedString3753()
        {
            return decodedStrings[3753] ?? DecodeAndCache(3753, 22698, 6);
        }

        public static string GetCachedString3754()
        {
            return decodedStrings[3754] ?? DecodeAndCache(3754, 22704, 3);
        }

        public static string GetCachedString3755()
        {
            return decodedStrings[3755] ?? DecodeAndCache(3755, 22707, 7);
        }

        public static string GetCachedString3756()
        {
            return decodedStrings[3756] ?? DecodeAndCache(3756, 22714, 3);
        }

        /// <summary>
        /// The third argument 9 is the largest seen so far in this range. 22717 + 9 = 22726, which
        /// is where GetCachedString3758 continues.
        /// </summary>
        public static string GetCachedString3757()
        {
            return decodedStrings[3757] ?? DecodeAndCache(3757, 22717, 9);
        }

        public static string GetCachedString3758()
        {
            return decodedStrings[3758] ?? DecodeAndCache(3758, 22726, 3);
        }

        public static string GetCachedString3759()
        {
            return decodedStrings[3759] ?? DecodeAndCache(3759, 22729, 6);
        }

        public static string GetCachedString3760()
        {
            return decodedStrings[3760] ?? DecodeAndCache(3760, 22735, 4);
        }

        public static string GetCachedString3761()
        {
            return decodedStrings[3761] ?? DecodeAndCache(3761, 22739, 2);
        }

        public static string GetCachedString3762()
        {
            // 22741 + 5 = 22746, the second argument of GetCachedString3763. That entry adds 3
            // more, reaching 22749.
            return decodedStrings[3762] ?? DecodeAndCache(3762, 22741, 5);
        }

        public static string GetCachedString3763()
        {
            return decodedStrings[3763] ?? DecodeAndCache(3763, 22746, 3);
        }

        public static string GetCachedString3764()
        {
            return decodedStrings[3764] ?? DecodeAndCache(3764, 22749, 6);
        }

        public static string GetCachedString3765()
        {
            // This entry and GetCachedString3764 both pass 6 as the third argument, so the chain
            // steps 22749, 22755, 22761.
            return decodedStrings[3765] ?? DecodeAndCache(3765, 22755, 6);
        }

        public static string GetCachedString3766()
        {
            return decodedStrings[3766] ?? DecodeAndCache(3766, 22761, 3);
        }

        public static string GetCachedString3767()
        {
            return decodedStrings[3767] ?? DecodeAndCache(3767, 22764, 6);
        }

        public static string GetCachedString3768()
        {
            return decodedStrings[3768] ?? DecodeAndCache(3768, 22770, 3);
        }

        public static string GetCachedString3769()
        {
            return decodedStrings[3769] ?? DecodeAndCache(3769, 22773, 7);
        }

        public static string GetCachedString3770()
        {
            return decodedStrings[3770] ?? DecodeAndCache(3770, 22780, 6);
        }

        public static string GetCachedString3771()
        {
            // 22786 + 8 = 22794. This is the first third argument of 8 in the range, after the 9
            // at entry 3757.
            return decodedStrings[3771] ?? DecodeAndCache(3771, 22786, 8);
        }

        public static string GetCachedString3772()
        {
            return decodedStrings[3772] ?? DecodeAndCache(3772, 22794, 4);
        }

        public static string GetCachedString3773()
        {
            return decodedStrings[3773] ?? DecodeAndCache(3773, 22798, 2);
        }

        public static string GetCachedString3774()
        {
            return decodedStrings[3774] ?? DecodeAndCache(3774, 22800, 5);
        }

        public static string GetCachedString3775()
        {
            return decodedStrings[3775] ?? DecodeAndCache(3775, 22805, 5);
        }

        /// <summary>
        /// The third argument 1 is the smallest value anywhere in the range, shared only with
        /// GetCachedString3839. 22810 + 1 = 22811 is the next accessor's second argument.
        /// </summary>
        public static string GetCachedString3776()
        {
            return decodedStrings[3776] ?? DecodeAndCache(3776, 22810, 1);
        }

        public static string GetCachedString3777()
        {
            return decodedStrings[3777] ?? DecodeAndCache(3777, 22811, 7);
        }

        public static string GetCachedString3778()
        {
            return decodedStrings[3778] ?? DecodeAndCache(3778, 22818, 3);
        }

        public static string GetCachedString3779()
        {
            // The third argument 9 matches entry 3757. Here 22821 + 9 = 22830 feeds
            // GetCachedString3780.
            return decodedStrings[3779] ?? DecodeAndCache(3779, 22821, 9);
        }

        public static string GetCachedString3780()
        {
            return decodedStrings[3780] ?? DecodeAndCache(3780, 22830, 6);
        }

        public static string GetCachedString3781()
        {
            return decodedStrings[3781] ?? DecodeAndCache(3781, 22836, 5);
        }

        public static string GetCachedString3782()
        {
            return decodedStrings[3782] ?? DecodeAndCache(3782, 22841, 3);
        }

        public static string GetCachedString3783()
        {
            return decodedStrings[3783] ?? DecodeAndCache(3783, 22844, 4);
        }

        public static string GetCachedString3784()
        {
            // This entry and the one before it both pass 4, so the chain runs 22844, 22848, 22852.
            return decodedStrings[3784] ?? DecodeAndCache(3784, 22848, 4);
        }

        public static string GetCachedString3785()
        {
            return decodedStrings[3785] ?? DecodeAndCache(3785, 22852, 7);
        }

        public static string GetCachedString3786()
        {
            return decodedStrings[3786] ?? DecodeAndCache(3786, 22859, 6);
        }

        public static string GetCachedString3787()
        {
            return decodedStrings[3787] ?? DecodeAndCache(3787, 22865, 3);
        }

        public static string GetCachedString3788()
        {
            return decodedStrings[3788] ?? DecodeAndCache(3788, 22868, 7);
        }

        public static string GetCachedString3789()
        {
            return decodedStrings[3789] ?? DecodeAndCache(3789, 22875, 2);
        }

        public static string GetCachedString3790()
        {
            return decodedStrings[3790] ?? DecodeAndCache(3790, 22877, 5);
        }

        public static string GetCachedString3791()
        {
            return decodedStrings[3791] ?? DecodeAndCache(3791, 22882, 2);
        }

        public static string GetCachedString3792()
        {
            // 22884 + 9 = 22893, the starting value of the next entry, which carries a much larger
            // third argument.
            return decodedStrings[3792] ?? DecodeAndCache(3792, 22884, 9);
        }

        public static string GetCachedString3793()
        {
            // The third argument 14 is the largest up to this point. 22893 + 14 = 22907 is what
            // GetCachedString3794 passes.
            return decodedStrings[3793] ?? DecodeAndCache(3793, 22893, 14);
        }

        public static string GetCachedString3794()
        {
            return decodedStrings[3794] ?? DecodeAndCache(3794, 22907, 3);
        }

        public static string GetCachedString3795()
        {
            return decodedStrings[3795] ?? DecodeAndCache(3795, 22910, 2);
        }

        public static string GetCachedString3796()
        {
            return decodedStrings[3796] ?? DecodeAndCache(3796, 22912, 4);
        }

        public static string GetCachedString3797()
        {
            return decodedStrings[3797] ?? DecodeAndCache(3797, 22916, 6);
        }

        public static string GetCachedString3798()
        {
            return decodedStrings[3798] ?? DecodeAndCache(3798, 22922, 2);
        }

        public static string GetCachedString3799()
        {
            return decodedStrings[3799] ?? DecodeAndCache(3799, 22924, 7);
        }

        public static string GetCachedString3800()
        {
            // 22931 + 2 = 22933 for GetCachedString3801. The surrounding entries alternate between
            // small and larger third arguments: 2, 7, 2, 7.
            return decodedStrings[3800] ?? DecodeAndCache(3800, 22931, 2);
        }

        public static string GetCachedString3801()
        {
            return decodedStrings[3801] ?? DecodeAndCache(3801, 22933, 7);
        }

        public static string GetCachedString3802()
        {
            return decodedStrings[3802] ?? DecodeAndCache(3802, 22940, 4);
        }

        public static string GetCachedString3803()
        {
            return decodedStrings[3803] ?? DecodeAndCache(3803, 22944, 7);
        }

        public static string GetCachedString3804()
        {
            return decodedStrings[3804] ?? DecodeAndCache(3804, 22951, 3);
        }

        public static string GetCachedString3805()
        {
            return decodedStrings[3805] ?? DecodeAndCache(3805, 22954, 5);
        }

        public static string GetCachedString3806()
        {
            // 22959 + 6 = 22965. The entries on either side pass 5, giving the sequence 5, 6, 5.
            return decodedStrings[3806] ?? DecodeAndCache(3806, 22959, 6);
        }

        public static string GetCachedString3807()
        {
            return decodedStrings[3807] ?? DecodeAndCache(3807, 22965, 5);
        }

        public static string GetCachedString3808()
        {
            return decodedStrings[3808] ?? DecodeAndCache(3808, 22970, 3);
        }

        public static string GetCachedString3809()
        {
            return decodedStrings[3809] ?? DecodeAndCache(3809, 22973, 6);
        }

        public static string GetCachedString3810()
        {
            return decodedStrings[3810] ?? DecodeAndCache(3810, 22979, 3);
        }

        public static string GetCachedString3811()
        {
            // 22982 + 5 = 22987 starts the next entry. That entry's third argument of 3 brings the
            // chain to 22990.
            return decodedStrings[3811] ?? DecodeAndCache(3811, 22982, 5);
        }

        public static string GetCachedString3812()
        {
            return decodedStrings[3812] ?? DecodeAndCache(3812, 22987, 3);
        }

        public static string GetCachedString3813()
        {
            return decodedStrings[3813] ?? DecodeAndCache(3813, 22990, 6);
        }

        public static string GetCachedString3814()
        {
            return decodedStrings[3814] ?? DecodeAndCache(3814, 22996, 3);
        }

        public static string GetCachedString3815()
        {
            return decodedStrings[3815] ?? DecodeAndCache(3815, 22999, 6);
        }

        public static string GetCachedString3816()
        {
            return decodedStrings[3816] ?? DecodeAndCache(3816, 23005, 3);
        }

        public static string GetCachedString3817()
        {
            // The third argument 8 here and at GetCachedString3819, with 3 between them, gives
            // 23008, 23016, 23019, 23027.
            return decodedStrings[3817] ?? DecodeAndCache(3817, 23008, 8);
        }

        public static string GetCachedString3818()
        {
            return decodedStrings[3818] ?? DecodeAndCache(3818, 23016, 3);
        }

        public static string GetCachedString3819()
        {
            return decodedStrings[3819] ?? DecodeAndCache(3819, 23019, 8);
        }

        public static string GetCachedString3820()
        {
            return decodedStrings[3820] ?? DecodeAndCache(3820, 23027, 3);
        }

        public static string GetCachedString3821()
        {
            return decodedStrings[3821] ?? DecodeAndCache(3821, 23030, 6);
        }

        public static string GetCachedString3822()
        {
            // The third argument 14 ties entry 3793. 23036 + 14 = 23050 is the second argument of
            // GetCachedString3823.
            return decodedStrings[3822] ?? DecodeAndCache(3822, 23036, 14);
        }

        public static string GetCachedString3823()
        {
            return decodedStrings[3823] ?? DecodeAndCache(3823, 23050, 7);
        }

        public static string GetCachedString3824()
        {
            return decodedStrings[3824] ?? DecodeAndCache(3824, 23057, 3);
        }

        public static string GetCachedString3825()
        {
            return decodedStrings[3825] ?? DecodeAndCache(3825, 23060, 9);
        }

        public static string GetCachedString3826()
        {
            return decodedStrings[3826] ?? DecodeAndCache(3826, 23069, 3);
        }

        public static string GetCachedString3827()
        {
            return decodedStrings[3827] ?? DecodeAndCache(3827, 23072, 5);
        }

        public static string GetCachedString3828()
        {
            return decodedStrings[3828] ?? DecodeAndCache(3828, 23077, 6);
        }

        public static string GetCachedString3829()
        {
            return decodedStrings[3829] ?? DecodeAndCache(3829, 23083, 3);
        }

        public static string GetCachedString3830()
        {
            // 23086 + 4 = 23090. The next entry adds 3 to reach 23093.
            return decodedStrings[3830] ?? DecodeAndCache(3830, 23086, 4);
        }

        public static string GetCachedString3831()
        {
            return decodedStrings[3831] ?? DecodeAndCache(3831, 23090, 3);
        }

        public static string GetCachedString3832()
        {
            return decodedStrings[3832] ?? DecodeAndCache(3832, 23093, 5);
        }

        public static string GetCachedString3833()
        {
            return decodedStrings[3833] ?? DecodeAndCache(3833, 23098, 3);
        }

        public static string GetCachedString3834()
        {
            return decodedStrings[3834] ?? DecodeAndCache(3834, 23101, 6);
        }

        public static string GetCachedString3835()
        {
            return decodedStrings[3835] ?? DecodeAndCache(3835, 23107, 6);
        }

        public static string GetCachedString3836()
        {
            return decodedStrings[3836] ?? DecodeAndCache(3836, 23113, 7);
        }

        public static string GetCachedString3837()
        {
            return decodedStrings[3837] ?? DecodeAndCache(3837, 23120, 2);
        }

        public static string GetCachedString3838()
        {
            return decodedStrings[3838] ?? DecodeAndCache(3838, 23122, 4);
        }

        public static string GetCachedString3839()
        {
            // The third argument 1 ties entry 3776 as the smallest in the range. 23126 + 1 = 23127
            // is where GetCachedString3840 begins.
            return decodedStrings[3839] ?? DecodeAndCache(3839, 23126, 1);
        }

        public static string GetCachedString3840()
        {
            return decodedStrings[3840] ?? DecodeAndCache(3840, 23127, 5);
        }

        public static string GetCachedString3841()
        {
            return decodedStrings[3841] ?? DecodeAndCache(3841, 23132, 3);
        }

        public static string GetCachedString3842()
        {
            return decodedStrings[3842] ?? DecodeAndCache(3842, 23135, 7);
        }

        public static string GetCachedString3843()
        {
            return decodedStrings[3843] ?? DecodeAndCache(3843, 23142, 3);
        }

        public static string GetCachedString3844()
        {
            return decodedStrings[3844] ?? DecodeAndCache(3844, 23145, 5);
        }

        public static string GetCachedString3845()
        {
            return decodedStrings[3845] ?? DecodeAndCache(3845, 23150, 4);
        }

        public static string GetCachedString3846()
        {
            return decodedStrings[3846] ?? DecodeAndCache(3846, 23154, 7);
        }

        public static string GetCachedString3847()
        {
            return decodedStrings[3847] ?? DecodeAndCache(3847, 23161, 3);
        }

        public static string GetCachedString3848()
        {
            // This is the first third argument of 10 in the range. 23164 + 10 = 23174 feeds
            // GetCachedString3849.
            return decodedStrings[3848] ?? DecodeAndCache(3848, 23164, 10);
        }

        public static string GetCachedString3849()
        {
            return decodedStrings[3849] ?? DecodeAndCache(3849, 23174, 5);
        }

        public static string GetCachedString3850()
        {
            return decodedStrings[3850] ?? DecodeAndCache(3850, 23179, 6);
        }

        public static string GetCachedString3851()
        {
            return decodedStrings[3851] ?? DecodeAndCache(3851, 23185, 7);
        }

        public static string GetCachedString3852()
        {
            return decodedStrings[3852] ?? DecodeAndCache(3852, 23192, 6);
        }

        public static string GetCachedString3853()
        {
            // Entries 3852 to 3856 pass third arguments 6, 6, 7, 6, 6. The chain therefore steps
            // 23192, 23198, 23204, 23211, 23217, 23223.
            return decodedStrings[3853] ?? DecodeAndCache(3853, 23198, 6);
        }

        public static string GetCachedString3854()
        {
            return decodedStrings[3854] ?? DecodeAndCache(3854, 23204, 7);
        }

        public static string GetCachedString3855()
        {
            return decodedStrings[3855] ?? DecodeAndCache(3855, 23211, 6);
        }

        public static string GetCachedString3856()
        {
            return decodedStrings[3856] ?? DecodeAndCache(3856, 23217, 6);
        }

        public static string GetCachedString3857()
        {
            return decodedStrings[3857] ?? DecodeAndCache(3857, 23223, 7);
        }

        public static string GetCachedString3858()
        {
            return decodedStrings[3858] ?? DecodeAndCache(3858, 23230, 9);
        }

        public static string GetCachedString3859()
        {
            // Entries 3858 to 3863 pass 9, 11, 6, 7, 9, 11. Here 23239 + 11 = 23250 is the second
            // argument of GetCachedString3860.
            return decodedStrings[3859] ?? DecodeAndCache(3859, 23239, 11);
        }

        public static string GetCachedString3860()
        {
            return decodedStrings[3860] ?? DecodeAndCache(3860, 23250, 6);
        }

        public static string GetCachedString3861()
        {
            return decodedStrings[3861] ?? DecodeAndCache(3861, 23256, 7);
        }

        public static string GetCachedString3862()
        {
            return decodedStrings[3862] ?? DecodeAndCache(3862, 23263, 9);
        }

        public static string GetCachedString3863()
        {
            // The third argument 11 repeats the value at entry 3859. 23272 + 11 = 23283 continues
            // the chain.
            return decodedStrings[3863] ?? DecodeAndCache(3863, 23272, 11);
        }

        public static string GetCachedString3864()
        {
            return decodedStrings[3864] ?? DecodeAndCache(3864, 23283, 4);
        }

        public static string GetCachedString3865()
        {
            return decodedStrings[3865] ?? DecodeAndCache(3865, 23287, 7);
        }

        public static string GetCachedString3866()
        {
            return decodedStrings[3866] ?? DecodeAndCache(3866, 23294, 7);
        }

        public static string GetCachedString3867()
        {
            return decodedStrings[3867] ?? DecodeAndCache(3867, 23301, 5);
        }

        public static string GetCachedString3868()
        {
            return decodedStrings[3868] ?? DecodeAndCache(3868, 23306, 6);
        }

        public static string GetCachedString3869()
        {
            return decodedStrings[3869] ?? DecodeAndCache(3869, 23312, 5);
        }

        public static string GetCachedString3870()
        {
            return decodedStrings[3870] ?? DecodeAndCache(3870, 23317, 4);
        }

        public static string GetCachedString3871()
        {
            // Entries 3871 to 3873 each pass 7, so the second arguments rise evenly: 23321, 23328,
            // 23335, and then 23342 at entry 3874.
            return decodedStrings[3871] ?? DecodeAndCache(3871, 23321, 7);
        }

        public static string GetCachedString3872()
        {
            return decodedStrings[3872] ?? DecodeAndCache(3872, 23328, 7);
        }

        public static string GetCachedString3873()
        {
            return decodedStrings[3873] ?? DecodeAndCache(3873, 23335, 7);
        }

        public static string GetCachedString3874()
        {
            return decodedStrings[3874] ?? DecodeAndCache(3874, 23342, 5);
        }

        public static string GetCachedString3875()
        {
            return decodedStrings[3875] ?? DecodeAndCache(3875, 23347, 3);
        }

        public static string GetCachedString3876()
        {
            return decodedStrings[3876] ?? DecodeAndCache(3876, 23350, 6);
        }

        public static string GetCachedString3877()
        {
            // The third argument 16 is the largest so far. 23356 + 16 = 23372 is exactly the
            // second argument of GetCachedString3878.
            return decodedStrings[3877] ?? DecodeAndCache(3877, 23356, 16);
        }

        public static string GetCachedString3878()
        {
            // 23372 + 12 = 23384, the next second argument. Together with the entry above, these
            // two calls advance the chain by 28.
            return decodedStrings[3878] ?? DecodeAndCache(3878, 23372, 12);
        }

        public static string GetCachedString3879()
        {
            return decodedStrings[3879] ?? DecodeAndCache(3879, 23384, 6);
        }

        public static string GetCachedString3880()
        {
            return decodedStrings[3880] ?? DecodeAndCache(3880, 23390, 4);
        }

        public static string GetCachedString3881()
        {
            return decodedStrings[3881] ?? DecodeAndCache(3881, 23394, 3);
        }

        public static string GetCachedString3882()
        {
            return decodedStrings[3882] ?? DecodeAndCache(3882, 23397, 5);
        }

        public static string GetCachedString3883()
        {
            return decodedStrings[3883] ?? DecodeAndCache(3883, 23402, 3);
        }

        public static string GetCachedString3884()
        {
            return decodedStrings[3884] ?? DecodeAndCache(3884, 23405, 7);
        }

        public static string GetCachedString3885()
        {
            return decodedStrings[3885] ?? DecodeAndCache(3885, 23412, 3);
        }

        public static string GetCachedString3886()
        {
            return decodedStrings[3886] ?? DecodeAndCache(3886, 23415, 5);
        }

        public static string GetCachedString3887()
        {
            // The third argument 8 appears here and again two entries later, with 3 between them:
            // 23420, 23428, 23431, 23439.
            return decodedStrings[3887] ?? DecodeAndCache(3887, 23420, 8);
        }

        public static string GetCachedString3888()
        {
            return decodedStrings[3888] ?? DecodeAndCache(3888, 23428, 3);
        }

        public static string GetCachedString3889()
        {
            return decodedStrings[3889] ?? DecodeAndCache(3889, 23431, 8);
        }

        public static string GetCachedString3890()
        {
            return decodedStrings[3890] ?? DecodeAndCache(3890, 23439, 3);
        }

        public static string GetCachedString3891()
        {
            return decodedStrings[3891] ?? DecodeAndCache(3891, 23442, 6);
        }

        public static string GetCachedString3892()
        {
            return decodedStrings[3892] ?? DecodeAndCache(3892, 23448, 3);
        }

        public static string GetCachedString3893()
        {
            return decodedStrings[3893] ?? DecodeAndCache(3893, 23451, 6);
        }

        public static string GetCachedString3894()
        {
            return decodedStrings[3894] ?? DecodeAndCache(3894, 23457, 3);
        }

        public static string GetCachedString3895()
        {
            // The same 8, 3, 8 rhythm as entries 3887 to 3889 appears here, stepping 23460, 23468,
            // 23471, 23479.
            return decodedStrings[3895] ?? DecodeAndCache(3895, 23460, 8);
        }

        public static string GetCachedString3896()
        {
            return decodedStrings[3896] ?? DecodeAndCache(3896, 23468, 3);
        }

        public static string GetCachedString3897()
        {
            return decodedStrings[3897] ?? DecodeAndCache(3897, 23471, 8);
        }

        public static string GetCachedString3898()
        {
            return decodedStrings[3898] ?? DecodeAndCache(3898, 23479, 3);
        }

        public static string GetCachedString3899()
        {
            return decodedStrings[3899] ?? DecodeAndCache(3899, 23482, 7);
        }

        public static string GetCachedString3900()
        {
            // Entries 3900 to 3903 pass 9, 10, 10, 11, so the chain steps 23489, 23498, 23508,
            // 23518, 23529.
            return decodedStrings[3900] ?? DecodeAndCache(3900, 23489, 9);
        }

        public static string GetCachedString3901()
        {
            return decodedStrings[3901] ?? DecodeAndCache(3901, 23498, 10);
        }

        public static string GetCachedString3902()
        {
            return decodedStrings[3902] ?? DecodeAndCache(3902, 23508, 10);
        }

        public static string GetCachedString3903()
        {
            // 23518 + 11 = 23529, the second argument of GetCachedString3904.
            return decodedStrings[3903] ?? DecodeAndCache(3903, 23518, 11);
        }

        public static string GetCachedString3904()
        {
            return decodedStrings[3904] ?? DecodeAndCache(3904, 23529, 7);
        }

        public static string GetCachedString3905()
        {
            return decodedStrings[3905] ?? DecodeAndCache(3905, 23536, 3);
        }

        public static string GetCachedString3906()
        {
            return decodedStrings[3906] ?? DecodeAndCache(3906, 23539, 7);
        }

        public static string GetCachedString3907()
        {
            return decodedStrings[3907] ?? DecodeAndCache(3907, 23546, 3);
        }

        public static string GetCachedString3908()
        {
            return decodedStrings[3908] ?? DecodeAndCache(3908, 23549, 7);
        }

        public static string GetCachedString3909()
        {
            return decodedStrings[3909] ?? DecodeAndCache(3909, 23556, 3);
        }

        public static string GetCachedString3910()
        {
            return decodedStrings[3910] ?? DecodeAndCache(3910, 23559, 5);
        }

        public static string GetCachedString3911()
        {
            // 23564 + 11 = 23575. GetCachedString3912 then adds 12 to reach 23587.
            return decodedStrings[3911] ?? DecodeAndCache(3911, 23564, 11);
        }

        public static string GetCachedString3912()
        {
            return decodedStrings[3912] ?? DecodeAndCache(3912, 23575, 12);
        }

        public static string GetCachedString3913()
        {
            return decodedStrings[3913] ?? DecodeAndCache(3913, 23587, 7);
        }

        public static string GetCachedString3914()
        {
            // The third argument 12 also appears at entry 3912. Here 23594 + 12 = 23606.
            return decodedStrings[3914] ?? DecodeAndCache(3914, 23594, 12);
        }

        public static string GetCachedString3915()
        {
            return decodedStrings[3915] ?? DecodeAndCache(3915, 23606, 9);
        }

        public static string GetCachedString3916()
        {
            return decodedStrings[3916] ?? DecodeAndCache(3916, 23615, 9);
        }

        public static string GetCachedString3917()
        {
            return decodedStrings[3917] ?? DecodeAndCache(3917, 23624, 8);
        }

        public static string GetCachedString3918()
        {
            return decodedStrings[3918] ?? DecodeAndCache(3918, 23632, 4);
        }

        public static string GetCachedString3919()
        {
            return decodedStrings[3919] ?? DecodeAndCache(3919, 23636, 5);
        }

        public static string GetCachedString3920()
        {
            return decodedStrings[3920] ?? DecodeAndCache(3920, 23641, 3);
        }

        public static string GetCachedString3921()
        {
            return decodedStrings[3921] ?? DecodeAndCache(3921, 23644, 4);
        }

        public static string GetCachedString3922()
        {
            // Entries 3922 to 3930 repeat the third arguments 2, 5, 4 three times. Each group
            // advances the chain by 11: 23648, 23659, 23670, 23681.
            return decodedStrings[3922] ?? DecodeAndCache(3922, 23648, 2);
        }

        public static string GetCachedString3923()
        {
            return decodedStrings[3923] ?? DecodeAndCache(3923, 23650, 5);
        }

        public static string GetCachedString3924()
        {
            return decodedStrings[3924] ?? DecodeAndCache(3924, 23655, 4);
        }

        public static string GetCachedString3925()
        {
            return decodedStrings[3925] ?? DecodeAndCache(3925, 23659, 2);
        }

        public static string GetCachedString3926()
        {
            return decodedStrings[3926] ?? DecodeAndCache(3926, 23661, 5);
        }

        public static string GetCachedString3927()
        {
            return decodedStrings[3927] ?? DecodeAndCache(3927, 23666, 4);
        }

        public static string GetCachedString3928()
        {
            return decodedStrings[3928] ?? DecodeAndCache(3928, 23670, 2);
        }

        public static string GetCachedString3929()
        {
            return decodedStrings[3929] ?? DecodeAndCache(3929, 23672, 5);
        }

        public static string GetCachedString3930()
        {
            // This entry closes that run. 23677 + 4 = 23681, where GetCachedString3931 continues
            // with 5.
            return decodedStrings[3930] ?? DecodeAndCache(3930, 23677, 4);
        }

        public static string GetCachedString3931()
        {
            return decodedStrings[3931] ?? DecodeAndCache(3931, 23681, 5);
        }

        public static string GetCachedString3932()
        {
            return decodedStrings[3932] ?? DecodeAndCache(3932, 23686, 3);
        }

        public static string GetCachedString3933()
        {
            return decodedStrings[3933] ?? DecodeAndCache(3933, 23689, 7);
        }

        public static string GetCachedString3934()
        {
            return decodedStrings[3934] ?? DecodeAndCache(3934, 23696, 3);
        }

        public static string GetCachedString3935()
        {
            return decodedStrings[3935] ?? DecodeAndCache(3935, 23699, 8);
        }

        public static string GetCachedString3936()
        {
            return decodedStrings[3936] ?? DecodeAndCache(3936, 23707, 3);
        }

        public static string GetCachedString3937()
        {
            return decodedStrings[3937] ?? DecodeAndCache(3937, 23710, 5);
        }

        public static string GetCachedString3938()
        {
            // Entries 3938 to 3947 alternate third arguments 8 and 3. Each pair advances by 11:
            // 23715, 23726, 23737, 23748, 23759, 23770.
            return decodedStrings[3938] ?? DecodeAndCache(3938, 23715, 8);
        }

        public static string GetCachedString3939()
        {
            return decodedStrings[3939] ?? DecodeAndCache(3939, 23723, 3);
        }

        public static string GetCachedString3940()
        {
            return decodedStrings[3940] ?? DecodeAndCache(3940, 23726, 8);
        }

        public static string GetCachedString3941()
        {
            return decodedStrings[3941] ?? DecodeAndCache(3941, 23734, 3);
        }

        public static string GetCachedString3942()
        {
            return decodedStrings[3942] ?? DecodeAndCache(3942, 23737, 8);
        }

        public static string GetCachedString3943()
        {
            return decodedStrings[3943] ?? DecodeAndCache(3943, 23745, 3);
        }

        public static string GetCachedString3944()
        {
            return decodedStrings[3944] ?? DecodeAndCache(3944, 23748, 8);
        }

        public static string GetCachedString3945()
        {
            return decodedStrings[3945] ?? DecodeAndCache(3945, 23756, 3);
        }

        public static string GetCachedString3946()
        {
            return decodedStrings[3946] ?? DecodeAndCache(3946, 23759, 8);
        }

        public static string GetCachedString3947()
        {
            // This is the last entry of the 8, 3 run. 23767 + 3 = 23770, and then
            // GetCachedString3948 switches to 6.
            return decodedStrings[3947] ?? DecodeAndCache(3947, 23767, 3);
        }

        public static string GetCachedString3948()
        {
            return decodedStrings[3948] ?? DecodeAndCache(3948, 23770, 6);
        }

        public static string GetCachedString3949()
        {
            return decodedStrings[3949] ?? DecodeAndCache(3949, 23776, 3);
        }

        public static string GetCachedString3950()
        {
            return decodedStrings[3950] ?? DecodeAndCache(3950, 23779, 6);
        }

        public static string GetCachedString3951()
        {
            return decodedStrings[3951] ?? DecodeAndCache(3951, 23785, 3);
        }

        public static string GetCachedString3952()
        {
            return decodedStrings[3952] ?? DecodeAndCache(3952, 23788, 8);
        }

        public static string GetCachedString3953()
        {
            return decodedStrings[3953] ?? DecodeAndCache(3953, 23796, 3);
        }

        public static string GetCachedString3954()
        {
            return decodedStrings[3954] ?? DecodeAndCache(3954, 23799, 7);
        }

        public static string GetCachedString3955()
        {
            // Entries 3955 to 3958 pass 9, 10, 10, 11, the same sequence as 3900 to 3903. The
            // chain steps 23806, 23815, 23825, 23835, 23846.
            return decodedStrings[3955] ?? DecodeAndCache(3955, 23806, 9);
        }

        public static string GetCachedString3956()
        {
            return decodedStrings[3956] ?? DecodeAndCache(3956, 23815, 10);
        }

        public static string GetCachedString3957()
        {
            return decodedStrings[3957] ?? DecodeAndCache(3957, 23825, 10);
        }

        public static string GetCachedString3958()
        {
            return decodedStrings[3958] ?? DecodeAndCache(3958, 23835, 11);
        }

        public static string GetCachedString3959()
        {
            return decodedStrings[3959] ?? DecodeAndCache(3959, 23846, 7);
        }

        public static string GetCachedString3960()
        {
            return decodedStrings[3960] ?? DecodeAndCache(3960, 23853, 3);
        }

        public static string GetCachedString3961()
        {
            return decodedStrings[3961] ?? DecodeAndCache(3961, 23856, 7);
        }

        public static string GetCachedString3962()
        {
            return decodedStrings[3962] ?? DecodeAndCache(3962, 23863, 3);
        }

        public static string GetCachedString3963()
        {
            return decodedStrings[3963] ?? DecodeAndCache(3963, 23866, 7);
        }

        public static string GetCachedString3964()
        {
            return decodedStrings[3964] ?? DecodeAndCache(3964, 23873, 3);
        }

        public static string GetCachedString3965()
        {
            return decodedStrings[3965] ?? DecodeAndCache(3965, 23876, 6);
        }

        public static string GetCachedString3966()
        {
            return decodedStrings[3966] ?? DecodeAndCache(3966, 23882, 3);
        }

        public static string GetCachedString3967()
        {
            return decodedStrings[3967] ?? DecodeAndCache(3967, 23885, 7);
        }

        public static string GetCachedString3968()
        {
            return decodedStrings[3968] ?? DecodeAndCache(3968, 23892, 6);
        }

        public static string GetCachedString3969()
        {
            // 23898 + 8 = 23906, the second argument of GetCachedString3970.
            return decodedStrings[3969] ?? DecodeAndCache(3969, 23898, 8);
        }

        public static string GetCachedString3970()
        {
            return decodedStrings[3970] ?? DecodeAndCache(3970, 23906, 7);
        }

        public static string GetCachedString3971()
        {
            return decodedStrings[3971] ?? DecodeAndCache(3971, 23913, 3);
        }

        public static string GetCachedString3972()
        {
            return decodedStrings[3972] ?? DecodeAndCache(3972, 23916, 5);
        }

        public static string GetCachedString3973()
        {
            return decodedStrings[3973] ?? DecodeAndCache(3973, 23921, 2);
        }

        public static string GetCachedString3974()
        {
            return decodedStrings[3974] ?? DecodeAndCache(3974, 23923, 6);
        }

        public static string GetCachedString3975()
        {
            return decodedStrings[3975] ?? DecodeAndCache(3975, 23929, 7);
        }

        public static string GetCachedString3976()
        {
            // 23936 + 3 = 23939 feeds the next entry, which adds 4.
            return decodedStrings[3976] ?? DecodeAndCache(3976, 23936, 3);
        }

        public static string GetCachedString3977()
        {
            return decodedStrings[3977] ?? DecodeAndCache(3977, 23939, 4);
        }

        public static string GetCachedString3978()
        {
            return decodedStrings[3978] ?? DecodeAndCache(3978, 23943, 2);
        }

        public static string GetCachedString3979()
        {
            return decodedStrings[3979] ?? DecodeAndCache(3979, 23945, 5);
        }

        public static string GetCachedString3980()
        {
            return decodedStrings[3980] ?? DecodeAndCache(3980, 23950, 7);
        }

        public static string GetCachedString3981()
        {
            return decodedStrings[3981] ?? DecodeAndCache(3981, 23957, 2);
        }

        public static string GetCachedString3982()
        {
            return decodedStrings[3982] ?? DecodeAndCache(3982, 23959, 7);
        }

        public static string GetCachedString3983()
        {
            return decodedStrings[3983] ?? DecodeAndCache(3983, 23966, 2);
        }

        public static string GetCachedString3984()
        {
            return decodedStrings[3984] ?? DecodeAndCache(3984, 23968, 4);
        }

        public static string GetCachedString3985()
        {
            return decodedStrings[3985] ?? DecodeAndCache(3985, 23972, 2);
        }

        public static string GetCachedString3986()
        {
            return decodedStrings[3986] ?? DecodeAndCache(3986, 23974, 5);
        }

        public static string GetCachedString3987()
        {
            return decodedStrings[3987] ?? DecodeAndCache(3987, 23979, 7);
        }

        public static string GetCachedString3988()
        {
            return decodedStrings[3988] ?? DecodeAndCache(3988, 23986, 3);
        }

        public static string GetCachedString3989()
        {
            // The first argument 3989 and the second argument 23989 share their last four digits
            // but are separate values. Only the first one must match the array index in the read.
            return decodedStrings[3989] ?? DecodeAndCache(3989, 23989, 4);
        }

        public static string GetCachedString3990()
        {
            return decodedStrings[3990] ?? DecodeAndCache(3990, 23993, 4);
        }

        public static string GetCachedString3991()
        {
            return decodedStrings[3991] ?? DecodeAndCache(3991, 23997, 7);
        }

        public static string GetCachedString3992()
        {
            // 24004 + 10 = 24014, the next entry's second argument.
            return decodedStrings[3992] ?? DecodeAndCache(3992, 24004, 10);
        }

        public static string GetCachedString3993()
        {
            return decodedStrings[3993] ?? DecodeAndCache(3993, 24014, 6);
        }

        public static string GetCachedString3994()
        {
            return decodedStrings[3994] ?? DecodeAndCache(3994, 24020, 2);
        }

        public static string GetCachedString3995()
        {
            return decodedStrings[3995] ?? DecodeAndCache(3995, 24022, 9);
        }

        public static string GetCachedString3996()
        {
            return decodedStrings[3996] ?? DecodeAndCache(3996, 24031, 2);
        }

        public static string GetCachedString3997()
        {
            return decodedStrings[3997] ?? DecodeAndCache(3997, 24033, 7);
        }

        public static string GetCachedString3998()
        {
            // The third argument 12 ties entries 3878, 3912 and 3914. 24040 + 12 = 24052.
            return decodedStrings[3998] ?? DecodeAndCache(3998, 24040, 12);
        }

        public static string GetCachedString3999()
        {
            return decodedStrings[3999] ?? DecodeAndCache(3999, 24052, 9);
        }

        public static string GetCachedString4000()
        {
            // 24061 + 7 = 24068 continues the chain into GetCachedString4001.
            return decodedStrings[4000] ?? DecodeAndCache(4000, 24061, 7);
        }

        public static string GetCachedString4001()
        {
            return decodedStrings[4001] ?? DecodeAndCache(4001, 24068, 6);
        }

        public static string GetCachedString4002()
        {
            return decodedStrings[4002] ?? DecodeAndCache(4002, 24074, 7);
        }

        public static string GetCachedString4003()
        {
            return decodedStrings[4003] ?? DecodeAndCache(4003, 24081, 5);
        }

        public static string GetCachedString4004()
        {
            return decodedStrings[4004] ?? DecodeAndCache(4004, 24086, 2);
        }

        public static string GetCachedString4005()
        {
            return decodedStrings[4005] ?? DecodeAndCache(4005, 24088, 6);
        }

        public static string GetCachedString4006()
        {
            return decodedStrings[4006] ?? DecodeAndCache(4006, 24094, 6);
        }

        public static string GetCachedString4007()
        {
            return decodedStrings[4007] ?? DecodeAndCache(4007, 24100, 5);
        }

        public static string GetCachedString4008()
        {
            return decodedStrings[4008] ?? DecodeAndCache(4008, 24105, 2);
        }

        public static string GetCachedString4009()
        {
            return decodedStrings[4009] ?? DecodeAndCache(4009, 24107, 6);
        }

        public static string GetCachedString4010()
        {
            return decodedStrings[4010] ?? DecodeAndCache(4010, 24113, 7);
        }

        public static string GetCachedString4011()
        {
            // 24120 + 9 = 24129. The next entry adds 3, reaching 24132.
            return decodedStrings[4011] ?? DecodeAndCache(4011, 24120, 9);
        }

        public static string GetCachedString4012()
        {
            return decodedStrings[4012] ?? DecodeAndCache(4012, 24129, 3);
        }

        public static string GetCachedString4013()
        {
            return decodedStrings[4013] ?? DecodeAndCache(4013, 24132, 7);
        }

        public static string GetCachedString4014()
        {
            return decodedStrings[4014] ?? DecodeAndCache(4014, 24139, 3);
        }

        public static string GetCachedString4015()
        {
            return decodedStrings[4015] ?? DecodeAndCache(4015, 24142, 5);
        }

        public static string GetCachedString4016()
        {
            return decodedStrings[4016] ?? DecodeAndCache(4016, 24147, 5);
        }

        public static string GetCachedString4017()
        {
            return decodedStrings[4017] ?? DecodeAndCache(4017, 24152, 4);
        }

        public static string GetCachedString4018()
        {
            return decodedStrings[4018] ?? DecodeAndCache(4018, 24156, 7);
        }

        public static string GetCachedString4019()
        {
            return decodedStrings[4019] ?? DecodeAndCache(4019, 24163, 3);
        }

        public static string GetCachedString4020()
        {
            return decodedStrings[4020] ?? DecodeAndCache(4020, 24166, 7);
        }

        public static string GetCachedString4021()
        {
            return decodedStrings[4021] ?? DecodeAndCache(4021, 24173, 3);
        }

        public static string GetCachedString4022()
        {
            return decodedStrings[4022] ?? DecodeAndCache(4022, 24176, 5);
        }

        public static string GetCachedString4023()
        {
            return decodedStrings[4023] ?? DecodeAndCache(4023, 24181, 4);
        }

        public static string GetCachedString4024()
        {
            // 24185 + 8 = 24193 continues into GetCachedString4025.
            return decodedStrings[4024] ?? DecodeAndCache(4024, 24185, 8);
        }

        public static string GetCachedString4025()
        {
            return decodedStrings[4025] ?? DecodeAndCache(4025, 24193, 3);
        }

        public static string GetCachedString4026()
        {
            return decodedStrings[4026] ?? DecodeAndCache(4026, 24196, 5);
        }

        public static string GetCachedString4027()
        {
            return decodedStrings[4027] ?? DecodeAndCache(4027, 24201, 7);
        }

        public static string GetCachedString4028()
        {
            return decodedStrings[4028] ?? DecodeAndCache(4028, 24208, 3);
        }

        public static string GetCachedString4029()
        {
            return decodedStrings[4029] ?? DecodeAndCache(4029, 24211, 6);
        }

        public static string GetCachedString4030()
        {
            return decodedStrings[4030] ?? DecodeAndCache(4030, 24217, 9);
        }

        public static string GetCachedString4031()
        {
            return decodedStrings[4031] ?? DecodeAndCache(4031, 24226, 3);
        }

        public static string GetCachedString4032()
        {
            // Entries 4032 to 4034 pass 13, 13, 15, stepping 24229, 24242, 24255, 24270.
            return decodedStrings[4032] ?? DecodeAndCache(4032, 24229, 13);
        }

        public static string GetCachedString4033()
        {
            return decodedStrings[4033] ?? DecodeAndCache(4033, 24242, 13);
        }

        public static string GetCachedString4034()
        {
            // 24255 + 15 = 24270, the second argument of GetCachedString4035.
            return decodedStrings[4034] ?? DecodeAndCache(4034, 24255, 15);
        }

        public static string GetCachedString4035()
        {
            return decodedStrings[4035] ?? DecodeAndCache(4035, 24270, 10);
        }

        public static string GetCachedString4036()
        {
            return decodedStrings[4036] ?? DecodeAndCache(4036, 24280, 3);
        }

        public static string GetCachedString4037()
        {
            return decodedStrings[4037] ?? DecodeAndCache(4037, 24283, 14);
        }

        public static string GetCachedString4038()
        {
            // The third argument 16 ties entry 3877. 24297 + 16 = 24313 follows the 14 passed by
            // GetCachedString4037.
            return decodedStrings[4038] ?? DecodeAndCache(4038, 24297, 16);
        }

        public static string GetCachedString4039()
        {
            return decodedStrings[4039] ?? DecodeAndCache(4039, 24313, 7);
        }

        public static string GetCachedString4040()
        {
            return decodedStrings[4040] ?? DecodeAndCache(4040, 24320, 3);
        }

        public static string GetCachedString4041()
        {
            return decodedStrings[4041] ?? DecodeAndCache(4041, 24323, 5);
        }

        public static string GetCachedString4042()
        {
            return decodedStrings[4042] ?? DecodeAndCache(4042, 24328, 9);
        }

        public static string GetCachedString4043()
        {
            return decodedStrings[4043] ?? DecodeAndCache(4043, 24337, 3);
        }

        public static string GetCachedString4044()
        {
            return decodedStrings[4044] ?? DecodeAndCache(4044, 24340, 8);
        }

        public static string GetCachedString4045()
        {
            return decodedStrings[4045] ?? DecodeAndCache(4045, 24348, 3);
        }

        public static string GetCachedString4046()
        {
            return decodedStrings[4046] ?? DecodeAndCache(4046, 24351, 6);
        }

        public static string GetCachedString4047()
        {
            return decodedStrings[4047] ?? DecodeAndCache(4047, 24357, 3);
        }

        public static string GetCachedString4048()
        {
            return decodedStrings[4048] ?? DecodeAndCache(4048, 24360, 8);
        }

        public static string GetCachedString4049()
        {
            return decodedStrings[4049] ?? DecodeAndCache(4049, 24368, 3);
        }

        public static string GetCachedString4050()
        {
            // 24371 + 9 = 24380, the second argument of GetCachedString4051.
            return decodedStrings[4050] ?? DecodeAndCache(4050, 24371, 9);
        }

        public static string GetCachedString4051()
        {
            return decodedStrings[4051] ?? DecodeAndCache(4051, 24380, 3);
        }

        public static string GetCachedString4052()
        {
            return decodedStrings[4052] ?? DecodeAndCache(4052, 24383, 5);
        }

        public static string GetCachedString4053()
        {
            return decodedStrings[4053] ?? DecodeAndCache(4053, 24388, 4);
        }

        public static string GetCachedString4054()
        {
            return decodedStrings[4054] ?? DecodeAndCache(4054, 24392, 5);
        }

        public static string GetCachedString4055()
        {
            // Entries 4055 to 4060 pass 2, 6, 2, 7, 2, 6. The chain steps 24397, 24399, 24405,
            // 24407, 24414, 24416, 24422.
            return decodedStrings[4055] ?? DecodeAndCache(4055, 24397, 2);
        }

        public static string GetCachedString4056()
        {
            return decodedStrings[4056] ?? DecodeAndCache(4056, 24399, 6);
        }

        public static string GetCachedString4057()
        {
            return decodedStrings[4057] ?? DecodeAndCache(4057, 24405, 2);
        }

        public static string GetCachedString4058()
        {
            return decodedStrings[4058] ?? DecodeAndCache(4058, 24407, 7);
        }

        public static string GetCachedString4059()
        {
            return decodedStrings[4059] ?? DecodeAndCache(4059, 24414, 2);
        }

        public static string GetCachedString4060()
        {
            return decodedStrings[4060] ?? DecodeAndCache(4060, 24416, 6);
        }

        public static string GetCachedString4061()
        {
            // The third argument 17 is exceeded only by the next entry. 24422 + 17 = 24439.
            return decodedStrings[4061] ?? DecodeAndCache(4061, 24422, 17);
        }

        public static string GetCachedString4062()
        {
            // The third argument 18 is the largest in the range. 24439 + 18 = 24457 is where
            // GetCachedString4063 starts.
            return decodedStrings[4062] ?? DecodeAndCache(4062, 24439, 18);
        }

        public static string GetCachedString4063()
        {
            return decodedStrings[4063] ?? DecodeAndCache(4063, 24457, 5);
        }

        public static string GetCachedString4064()
        {
            return decodedStrings[4064] ?? DecodeAndCache(4064, 24462, 5);
        }

        public static string GetCachedString4065()
        {
            // 24467 + 3 = 24470 feeds the next entry, which adds 6 to reach 24476.
            return decodedStrings[4065] ?? DecodeAndCache(4065, 24467, 3);
        }

        public static string GetCachedString4066()
        {
            return decodedStrings[4066] ?? DecodeAndCache(4066, 24470, 6);
        }

        /// <summary>
        /// This is the last entry in this range. The read of decodedStrings[4067] needs the array
        /// to have at least 4068 slots.
        /// </summary>
        public static string GetCachedString4067()
        {
            // 24476 + 2 = 24478 ends the chain. The third arguments across the 333 calls sum to
            // 24478 − 22621 = 1857.
            return decodedStrings[4067] ?? DecodeAndCache(4067, 24476, 2);
        }
    }
}
