/*
 * Holds the CIE L*a*b* value type and the colour math the transforms call: Lab/XYZ conversion
 * against a reference white, Bradford chromatic adaptation, and 3×3 row-major matrix helpers.
 * IccLab is an immutable value whose equality compares all three components exactly. IccColor
 * keeps no state beyond read-only constants. BradfordAdaptation is built from ApplyMatrix,
 * MultiplyMatrices and InvertMatrix.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace AlnoTo.Imaging.Farbe;
/// <summary>
/// CIE L*a*b* 颜色坐标。
/// </summary>
public readonly struct IccLab : IEquatable<IccLab> {
public IccLab(double L,double A,double B) {
// The a* value is stored in A2; Deconstruct hands it back as A.
this.L=L; this.A2=A; this.B=B;
}

/// <summary>L* 分量。</summary>
public double L { get; init; }
/// <summary>a* 分量。</summary>
public double A2 { get; init; }
/// <summary>b* 分量。</summary>
public double B { get; init; }

/// <summary>以 <c>Lab (L, A, B)</c> 形式返回当前坐标的可读字符串。</summary>
public override string ToString() {
// Uses the invariant culture and six decimals, so Lab(50, 0, 0) prints as Lab (50.000000,
// 0.000000, 0.000000) on any locale.
return string.Create(System.Globalization.CultureInfo.InvariantCulture,$"Lab ({L:F6}, {A2:F6}, {B:F6})");
}

public static bool operator!=(IccLab left,IccLab right) {
return !(left==right);
}

public static bool operator==(IccLab left,IccLab right) {
return left.Equals(right);
}

/// <inheritdoc />
public override int GetHashCode() {
return (((EqualityComparer<double>.Default.GetHashCode(L))*-1521134295+EqualityComparer<double>.Default.GetHashCode(A2))*-1521134295+EqualityComparer<double>.Default.GetHashCode(B));
}

/// <inheritdoc />
public override bool Equals(object obj) {
return obj is IccLab&&Equals((IccLab)obj);
}

/// <inheritdoc />
public bool Equals(IccLab other) {
// Components compare with double.Equals, so two NaN values count as equal and no tolerance
// applies: 50 and 50.0000001 differ.
return EqualityComparer<double>.Default.Equals(L,other.L)&&EqualityComparer<double>.Default.Equals(A2,other.A2)&&EqualityComparer<double>.Default.Equals(B,other.B);
}

public void Deconstruct(out double L,out double A,out double B) {
L=this.L;
A=A2;
B=this.B;
}
}

/// <summary>
/// Lab/XYZ、色适应矩阵与矩阵运算。
/// </summary>
public static class IccColor {
/// <summary>
/// Bradford cone-response matrix in row-major order, indexed row*3+col as ApplyMatrix expects.
/// </summary>
private static readonly double[] BradfordM={0.8951,0.2664,-0.1614,-0.7502,1.7135,0.0367,0.0389,-0.0685,1.0296};

/// <summary>D50 参考白点。</summary>
public static readonly IccXyz D50=new(0.9642,1.0000,0.8249);
/// <summary>D65 参考白点。</summary>
public static readonly IccXyz D65=new(0.95047,1.0000,1.08883);

/// <summary>
/// (6/29)³: XYZ ratios at or below this take the linear segment instead of the cube root; 6/29
/// below is where the two segments meet.
/// </summary>
private const double LabEpsilon=0.008856451679035631;
private const double LabDeltaCube=0.20689655172413793;

/// <summary>将 XYZ 转换为 L*a*b*。</summary>
/// <param name="xyz">输入三刺激值。</param>
/// <param name="white">参考白点。</param>
/// <returns>对应的 L*a*b*。</returns>
public static IccLab XyzToLab(IccXyz xyz,IccXyz white) {
var fx=Forward(xyz.X/white.X);
var fy=Forward(xyz.Y/white.Y);
var fz=Forward(xyz.Z/white.Z);
// With xyz equal to white every ratio is 1 and every f is 1, giving L=100, a*=0, b*=0.
return new IccLab(116*fy-16,500*(fx-fy),200*(fy-fz));
}

/// <summary>将 L*a*b* 转换为 XYZ。</summary>
/// <param name="lab">输入 L*a*b*。</param>
/// <param name="white">参考白点。</param>
/// <returns>对应的三刺激值。</returns>
public static IccXyz LabToXyz(IccLab lab,IccXyz white) {
// L=50 gives fy=66/116≈0.569, above 6/29, so Y becomes 0.569³≈0.184 times white.Y.
var fy=(lab.L+16)/116;
var fx=fy+lab.A2/500;
var fz=fy-lab.B/200;
return new IccXyz(Inverse(fx)*white.X,Inverse(fy)*white.Y,Inverse(fz)*white.Z);
}

/// <summary>计算源白点到目标白点的 Bradford 色适应矩阵。</summary>
/// <param name="sourceWhite">源白点。</param>
/// <param name="destWhite">目标白点。</param>
/// <returns>3×3 行主序矩阵，长度为 9。</returns>
public static double[] BradfordAdaptation(IccXyz sourceWhite,IccXyz destWhite) {
var src=ApplyMatrix(BradfordM,sourceWhite);
var dst=ApplyMatrix(BradfordM,destWhite);
var scale=new double[]{dst.X/src.X,0,0,0,dst.Y/src.Y,0,0,0,dst.Z/src.Z};
// Maps both whites to cone space, scales each cone by dst/src, then maps back; equal whites give a
// scale of ones and so the identity up to rounding.
return MultiplyMatrices(InvertMatrix(BradfordM),MultiplyMatrices(scale,BradfordM));
}

/// <summary>在两个白点之间执行颜色适应。</summary>
/// <param name="xyz">输入三刺激值。</param>
/// <param name="sourceWhite">源白点。</param>
/// <param name="destWhite">目标白点。</param>
/// <returns>适应后的三刺激值。</returns>
public static IccXyz Adapt(IccXyz xyz,IccXyz sourceWhite,IccXyz destWhite) {
// The adaptation matrix, inversion included, is rebuilt on every call, so adapting many colours
// repeats that work each time.
return ApplyMatrix(BradfordAdaptation(sourceWhite,destWhite),xyz);
}

private static double Forward(double t) {
// Zero input takes the linear branch and yields 16/116, which makes L*=0.
return t>LabEpsilon?Math.Cbrt(t):t/(3*LabDeltaCube*LabDeltaCube)+16.0/116;
}

private static double Inverse(double t) {
return t>LabDeltaCube?t*t*t:3*LabDeltaCube*LabDeltaCube*(t-16.0/116);
}

internal static IccXyz ApplyMatrix(double[] matrix,IccXyz xyz) {
return new IccXyz(matrix[0]*xyz.X+matrix[1]*xyz.Y+matrix[2]*xyz.Z,matrix[3]*xyz.X+matrix[4]*xyz.Y+matrix[5]*xyz.Z,matrix[6]*xyz.X+matrix[7]*xyz.Y+matrix[8]*xyz.Z);
}

internal static double[] MultiplyMatrices(double[] left,double[] right) {
var result=new double[9];
for(var row=0;row<3;row++) {
for(var col=0;col<3;col++) {
result[row*3+col]=left[row*3]*right[col]+left[row*3+1]*right[3+col]+left[row*3+2]*right[6+col];
}
}
return result;
}

internal static double[] InvertMatrix(double[] m) {
var det=m[0]*(m[4]*m[8]-m[5]*m[7])-m[1]*(m[3]*m[8]-m[5]*m[6])+m[2]*(m[3]*m[7]-m[4]*m[6]);
// The inverse is the adjugate over the determinant. A near-zero determinant throws
// InvalidDataException. The matrix/TRC factory catches that exception and returns null.
if(Math.Abs(det)<1e-12) throw new InvalidDataException("Singular 3x3 matrix.");
var invDet=1.0/det;
return new[]{
(m[4]*m[8]-m[5]*m[7])*invDet, (m[2]*m[7]-m[1]*m[8])*invDet, (m[1]*m[5]-m[2]*m[4])*invDet,
(m[5]*m[6]-m[3]*m[8])*invDet, (m[0]*m[8]-m[2]*m[6])*invDet, (m[2]*m[3]-m[0]*m[5])*invDet,
(m[3]*m[7]-m[4]*m[6])*invDet, (m[1]*m[6]-m[0]*m[7])*invDet, (m[0]*m[4]-m[1]*m[3])*invDet
};
}
}
