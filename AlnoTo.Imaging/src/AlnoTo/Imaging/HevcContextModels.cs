/*
 * Holds one array of CABAC context states for each syntax element of a slice, each filled by
 * running HevcCabacContext.Initialize over a fixed list of init values at the slice QP. Callers
 * pass elements of these arrays by ref to the decoder or encoder, so each coded bin updates the
 * stored state in place. Clone copies every array, so a snapshot and the working set then evolve
 * independently.
 */
namespace AlnoTo.Imaging;

/// <summary>
///     Die H.265-Verteilungsmodelle eines Slice (ITU‑T H.265, 9.3.2.2).
/// </summary>
public sealed class HevcContextModels
{
    /// <summary>
    /// Each list holds one init value per context index of its syntax element; its length fixes the
    /// length of the matching property array, so an index at or past it throws
    /// IndexOutOfRangeException.
    /// </summary>
    private static readonly int[] SaoMergeInit = [153];
    private static readonly int[] SaoTypeInit = [200];
    private static readonly int[] SplitCuInit = [139, 141, 157];
    private static readonly int[] CuTransquantBypassInit = [154];
    private static readonly int[] PartModeInit = [184, 154, 139, 154];
    private static readonly int[] PrevIntraInit = [184];
    private static readonly int[] IntraChromaInit = [63];
    private static readonly int[] CbfLumaInit = [111, 141];
    private static readonly int[] CbfChromaInit = [94, 138, 182, 154];
    private static readonly int[] SplitTransformInit = [153, 138, 138];
    /// <summary>
    /// These eighteen values serve both LastSignificantX and LastSignificantY, each of which gets
    /// its own array built from this list.
    /// </summary>
    private static readonly int[] LastSigPrefixInit =
    [
        110, 110, 124, 125, 140, 153, 125, 127, 140, 109, 111, 143, 127, 111, 79, 108,
        123, 63
    ];
    private static readonly int[] CodedSubBlockInit = [91, 171, 134, 141];
    /// <summary>
    /// Forty-four values for the significant-coefficient flags; choosing the index within them is
    /// left to the callers.
    /// </summary>
    private static readonly int[] SignificantCoeffInit =
    [
        111, 111, 125, 110, 110, 94, 124, 108, 124, 107, 125, 141, 179, 153, 125, 107,
        125, 141, 179, 153, 125, 107, 125, 141, 179, 153, 125, 140, 139, 182, 182, 152,
        136, 152, 136, 153, 136, 139, 111, 136, 139, 111, 141, 111
    ];
    private static readonly int[] Greater1Init =
    [
        140, 92, 137, 138, 140, 152, 138, 139, 153, 74, 149, 92, 139, 107, 122, 152,
        140, 179, 166, 182, 140, 227, 122, 197
    ];
    private static readonly int[] Greater2Init = [138, 153, 136, 167, 152, 152];
    private static readonly int[] CuQpDeltaAbsInit = [154, 154];
    private static readonly int[] TransformSkipInit = [139, 139];

    /// <summary>
    ///     Legt die Verteilungsmodelle nach den Startzahlen für I-Slices an.
    /// </summary>
    public HevcContextModels(int sliceQpY)
    {
        // Every array is initialized with the same slice QP, and the starting states depend on it,
        // so a set built for one QP holds only that QP's starting states.
        SaoMergeFlag = Build(SaoMergeInit, sliceQpY);
        SaoTypeIdx = Build(SaoTypeInit, sliceQpY);
        SplitCuFlag = Build(SplitCuInit, sliceQpY);
        CuTransquantBypassFlag = Build(CuTransquantBypassInit, sliceQpY);
        PartMode = Build(PartModeInit, sliceQpY);
        PrevIntraLumaPredFlag = Build(PrevIntraInit, sliceQpY);
        IntraChromaPredMode = Build(IntraChromaInit, sliceQpY);
        CbfLuma = Build(CbfLumaInit, sliceQpY);
        CbfChroma = Build(CbfChromaInit, sliceQpY);
        SplitTransformFlag = Build(SplitTransformInit, sliceQpY);
        LastSignificantX = Build(LastSigPrefixInit, sliceQpY);
        // A separate Build call gives Y its own array, so X and Y contexts adapt independently
        // despite equal start values.
        LastSignificantY = Build(LastSigPrefixInit, sliceQpY);
        CodedSubBlockFlag = Build(CodedSubBlockInit, sliceQpY);
        SignificantCoeffFlag = Build(SignificantCoeffInit, sliceQpY);
        CoeffAbsLevelGreater1 = Build(Greater1Init, sliceQpY);
        CoeffAbsLevelGreater2 = Build(Greater2Init, sliceQpY);
        CuQpDeltaAbs = Build(CuQpDeltaAbsInit, sliceQpY);
        TransformSkipFlag = Build(TransformSkipInit, sliceQpY);
    }

    /// <summary>
    /// The getters return the arrays themselves; the properties cannot be reassigned, but their
    /// elements change whenever they are passed by ref to the coder.
    /// </summary>
    public HevcCabacContext[] SaoMergeFlag { get; }
    public HevcCabacContext[] SaoTypeIdx { get; }
    public HevcCabacContext[] SplitCuFlag { get; }
    public HevcCabacContext[] CuTransquantBypassFlag { get; }
    public HevcCabacContext[] PartMode { get; }
    public HevcCabacContext[] PrevIntraLumaPredFlag { get; }
    public HevcCabacContext[] IntraChromaPredMode { get; }
    public HevcCabacContext[] CbfLuma { get; }
    public HevcCabacContext[] CbfChroma { get; }
    public HevcCabacContext[] SplitTransformFlag { get; }
    public HevcCabacContext[] LastSignificantX { get; }
    public HevcCabacContext[] LastSignificantY { get; }
    public HevcCabacContext[] CodedSubBlockFlag { get; }
    public HevcCabacContext[] SignificantCoeffFlag { get; }
    public HevcCabacContext[] CoeffAbsLevelGreater1 { get; }
    public HevcCabacContext[] CoeffAbsLevelGreater2 { get; }
    public HevcCabacContext[] CuQpDeltaAbs { get; }
    public HevcCabacContext[] TransformSkipFlag { get; }

    /// <summary>
    /// Returns a fresh array on every call, so no two properties share storage.
    /// </summary>
    private static HevcCabacContext[] Build(int[] initValues, int sliceQpY)
    {
        var result = new HevcCabacContext[initValues.Length];
        for (var i = 0; i < initValues.Length; i++)
        {
            // Each element starts from the init value at the same index.
            result[i] = HevcCabacContext.Initialize(initValues[i], sliceQpY);
        }

        return result;
    }

    /// <summary>
    ///     Eine Kopie des Zustands.
    /// </summary>
    public HevcContextModels Clone() => new(this);

    /// <summary>
    /// Array.Clone copies the struct elements by value, so the clone's states are independent of
    /// the source; a property not copied here would be null in clones.
    /// </summary>
    private HevcContextModels(HevcContextModels s)
    {
        SaoMergeFlag = (HevcCabacContext[])s.SaoMergeFlag.Clone();
        SaoTypeIdx = (HevcCabacContext[])s.SaoTypeIdx.Clone();
        SplitCuFlag = (HevcCabacContext[])s.SplitCuFlag.Clone();
        CuTransquantBypassFlag = (HevcCabacContext[])s.CuTransquantBypassFlag.Clone();
        PartMode = (HevcCabacContext[])s.PartMode.Clone();
        PrevIntraLumaPredFlag = (HevcCabacContext[])s.PrevIntraLumaPredFlag.Clone();
        IntraChromaPredMode = (HevcCabacContext[])s.IntraChromaPredMode.Clone();
        CbfLuma = (HevcCabacContext[])s.CbfLuma.Clone();
        CbfChroma = (HevcCabacContext[])s.CbfChroma.Clone();
        SplitTransformFlag = (HevcCabacContext[])s.SplitTransformFlag.Clone();
        LastSignificantX = (HevcCabacContext[])s.LastSignificantX.Clone();
        LastSignificantY = (HevcCabacContext[])s.LastSignificantY.Clone();
        CodedSubBlockFlag = (HevcCabacContext[])s.CodedSubBlockFlag.Clone();
        SignificantCoeffFlag = (HevcCabacContext[])s.SignificantCoeffFlag.Clone();
        CoeffAbsLevelGreater1 = (HevcCabacContext[])s.CoeffAbsLevelGreater1.Clone();
        CoeffAbsLevelGreater2 = (HevcCabacContext[])s.CoeffAbsLevelGreater2.Clone();
        CuQpDeltaAbs = (HevcCabacContext[])s.CuQpDeltaAbs.Clone();
        TransformSkipFlag = (HevcCabacContext[])s.TransformSkipFlag.Clone();
    }
}
