/*
 * Holds a fixed, ordered list of glyph name strings and an ordinal set over the same strings.
 * Every entry is produced by a call on Resources.Messages while the type initializes. Names keeps
 * each string at its position in the array, so order matters to anyone indexing it. NameSet
 * answers membership questions.
 */
namespace Cff2Charstrings;

internal static class GlyphNameTable
{
    /// <summary>
    /// Entries are positional: inserting, removing or reordering a call shifts the index of every
    /// later name. If any call throws, type initialization fails, and each later access to the
    /// class throws TypeInitializationException.
    /// </summary>
    public static readonly IReadOnlyList<string> Names = new ArrayView<string>(new string[]
    {
        Resources.Messages.bY(), Resources.Messages.Qh(), Resources.Messages.QI(), Resources.Messages.CE(), Resources.Messages.Ce(),
        Resources.Messages.CF(), Resources.Messages.Cf(), Resources.Messages.CG(), Resources.Messages.Cg(), Resources.Messages.CH(),
        Resources.Messages.Db(), Resources.Messages.CI(), Resources.Messages.Ci(), Resources.Messages.CJ(), Resources.Messages.Cj(),
        Resources.Messages.CK(), Resources.Messages.Ck(), Resources.Messages.CL(), Resources.Messages.Cl(), Resources.Messages.CM(),
        Resources.Messages.Cm(), Resources.Messages.CN(), Resources.Messages.Cn(), Resources.Messages.CO(), Resources.Messages.Co(),
        Resources.Messages.CP(), Resources.Messages.Cp(), Resources.Messages.CQ(), Resources.Messages.Cq(), Resources.Messages.CR(),
        Resources.Messages.Cr(), Resources.Messages.CS(), Resources.Messages.Cs(), Resources.Messages.CT(), Resources.Messages.Ct(),
        Resources.Messages.CU(), Resources.Messages.Cu(), Resources.Messages.CV(), Resources.Messages.ah(), Resources.Messages.Cv(),
        Resources.Messages.CW(), Resources.Messages.Cw(), Resources.Messages.CX(), Resources.Messages.Cx(), Resources.Messages.CY(),
        Resources.Messages.Cy(), Resources.Messages.CZ(), Resources.Messages.Cz(), Resources.Messages.cA(), Resources.Messages.ai(),
        Resources.Messages.ca(), Resources.Messages.cB(), Resources.Messages.cb(), Resources.Messages.cC(), Resources.Messages.cc(),
        Resources.Messages.cD(), Resources.Messages.cd(), Resources.Messages.cE(), Resources.Messages.ce(), Resources.Messages.cF(),
        Resources.Messages.cf(), Resources.Messages.cG(), Resources.Messages.cg(), Resources.Messages.cH(), Resources.Messages.ch(),
        Resources.Messages.cI(), Resources.Messages.ci(), Resources.Messages.Dl(), Resources.Messages.cj(), Resources.Messages.cK(),
        Resources.Messages.ck(), Resources.Messages.cL(), Resources.Messages.cl(), Resources.Messages.cM(), Resources.Messages.Bx(),
        Resources.Messages.cm(), Resources.Messages.cN(), Resources.Messages.cn(), Resources.Messages.cO(), Resources.Messages.co(),
        Resources.Messages.cP(), Resources.Messages.cp(), Resources.Messages.cQ(), Resources.Messages.cq(), Resources.Messages.cR(),
        Resources.Messages.cr(), Resources.Messages.cS(), Resources.Messages.cs(), Resources.Messages.cT(), Resources.Messages.ct(),
        Resources.Messages.cU(), Resources.Messages.aY(), Resources.Messages.cu(), Resources.Messages.cV(), Resources.Messages.cv(),
        Resources.Messages.cW(), Resources.Messages.cw(), Resources.Messages.cX(), Resources.Messages.dK(), Resources.Messages.dL(),
        Resources.Messages.dM(), Resources.Messages.dm(), Resources.Messages.dq(), Resources.Messages.dS(), Resources.Messages.dV(),
        Resources.Messages.dx(), Resources.Messages.dZ(), Resources.Messages.dY(), Resources.Messages.dy(), Resources.Messages.EA(),
        Resources.Messages.dz(), Resources.Messages.Ea(), Resources.Messages.EB(), Resources.Messages.Ec(), Resources.Messages.Eb(),
        Resources.Messages.EC(), Resources.Messages.ED(), Resources.Messages.Ee(), Resources.Messages.Ed(), Resources.Messages.EE(),
        Resources.Messages.EF(), Resources.Messages.Ef(), Resources.Messages.EH(), Resources.Messages.EG(), Resources.Messages.Eg(),
        Resources.Messages.Eh(), Resources.Messages.Ei(), Resources.Messages.EK(), Resources.Messages.EJ(), Resources.Messages.Ej(),
        Resources.Messages.Df(), Resources.Messages.dE(), Resources.Messages.cY(), Resources.Messages.cy(), Resources.Messages.Da(),
        Resources.Messages.Dh(), Resources.Messages.DH(), Resources.Messages.DY(), Resources.Messages.dG(), Resources.Messages.di(),
        Resources.Messages.dA(), Resources.Messages.DM(), Resources.Messages.DP(), Resources.Messages.Lt(), Resources.Messages.Ds(),
        Resources.Messages.DU(), Resources.Messages.LR(), Resources.Messages.db(), Resources.Messages.LS(), Resources.Messages.Lq(),
        Resources.Messages.cz(), Resources.Messages.Dz(), Resources.Messages.LU(), Resources.Messages.LW(), Resources.Messages.LV(),
        Resources.Messages.Lu(), Resources.Messages.Lr(), Resources.Messages.DT(), Resources.Messages.DV(), Resources.Messages.LP(),
        Resources.Messages.Dv(), Resources.Messages.DX(), Resources.Messages.DL(), Resources.Messages.cx(), Resources.Messages.DZ(),
        Resources.Messages.Lv(), Resources.Messages.DA(), Resources.Messages.LQ(), Resources.Messages.Lo(), Resources.Messages.Dc(),
        Resources.Messages.Dj(), Resources.Messages.DK(), Resources.Messages.Qi(), Resources.Messages.dk(), Resources.Messages.dl(),
        Resources.Messages.dT(), Resources.Messages.Du(), Resources.Messages.Dx(), Resources.Messages.DF(), Resources.Messages.DS(),
        Resources.Messages.DC(), Resources.Messages.DJ(), Resources.Messages.cJ(), Resources.Messages.Ch(), Resources.Messages.dD(),
        Resources.Messages.Ls(), Resources.Messages.EL(), Resources.Messages.dw(), Resources.Messages.cZ(), Resources.Messages.DB(),
        Resources.Messages.DD(), Resources.Messages.Dd(), Resources.Messages.DE(), Resources.Messages.De(), Resources.Messages.DG(),
        Resources.Messages.Dg(), Resources.Messages.DI(), Resources.Messages.Di(), Resources.Messages.Dk(), Resources.Messages.dj(),
        Resources.Messages.dN(), Resources.Messages.dJ(), Resources.Messages.dn(), Resources.Messages.dO(), Resources.Messages.@do(),
        Resources.Messages.dP(), Resources.Messages.dp(), Resources.Messages.dQ(), Resources.Messages.dR(), Resources.Messages.dr(),
        Resources.Messages.Lp(), Resources.Messages.ds(), Resources.Messages.dU(), Resources.Messages.du(), Resources.Messages.dv(),
        Resources.Messages.DW(), Resources.Messages.Dm(), Resources.Messages.DN(), Resources.Messages.Dn(), Resources.Messages.DO(),
        Resources.Messages.Do(), Resources.Messages.Dp(), Resources.Messages.DQ(), Resources.Messages.Dq(), Resources.Messages.DR(),
        Resources.Messages.Dr(), Resources.Messages.Dt(), Resources.Messages.Dw(), Resources.Messages.dt(), Resources.Messages.EI(),
        Resources.Messages.dX(), Resources.Messages.El(), Resources.Messages.dd(), Resources.Messages.da(), Resources.Messages.dH(),
        Resources.Messages.dW(), Resources.Messages.Ek(), Resources.Messages.dC(), Resources.Messages.de(), Resources.Messages.dg(),
        Resources.Messages.dh(), Resources.Messages.Dy(), Resources.Messages.df(), Resources.Messages.dI(), Resources.Messages.dB(),
        Resources.Messages.dc(), Resources.Messages.dF(), Resources.Messages.QJ(), Resources.Messages.Qj(), Resources.Messages.QK(),
        Resources.Messages.Qk(), Resources.Messages.QL(), Resources.Messages.Ql(), Resources.Messages.QM(), Resources.Messages.Qm(),
        Resources.Messages.QN(), Resources.Messages.Qn(), Resources.Messages.QO(),
    });

    /// <summary>
    /// Static initializers run in textual order, so Names must stay declared above this line;
    /// otherwise the set would be built from a null list and throw. The comparison is ordinal, so
    /// lookups are case-sensitive and culture-independent. Duplicate strings in Names collapse into
    /// one entry, so the set can hold fewer items than the list.
    /// </summary>
    public static readonly IReadOnlySet<string> NameSet = new HashSet<string>(Names, StringComparer.Ordinal);
}
