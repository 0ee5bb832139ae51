/*
 * Computes colour differences between two Lab values with three CIE formulas. Each is a pure
 * function of its arguments. Ciede2000 uses the precomputed 25⁷ constant, the degree-to-radian
 * factor and the private helpers.
 */
using System;

namespace AlnoTo.Imaging.Farbe;
/// <summary>
/// CIE Lab 色差度量。支持 Delta E 1976、Delta E 1994（graphic arts）和 Delta E 2000。
/// </summary>
public static class IccDeltaE {
private static readonly double Pow25To7=Math.Pow(25.0,7.0);
private const double Degrees=Math.PI/180.0;

/// <summary>CIE Delta E 1976：欧氏距离。</summary>
/// <param name="a">颜色 A。</param>
/// <param name="b">颜色 B。</param>
public static double Cie76(IccLab a,IccLab b) {
var dl=a.L-b.L;
var da=a.A2-b.A2;
var db=a.B-b.B;
// (50,0,0) against (50,3,4) gives 5.
return Math.Sqrt(dl*dl+da*da+db*db);
}

/// <summary>CIE Delta E 1994（graphic arts）。</summary>
/// <param name="reference">参考颜色。</param>
/// <param name="sample">测量颜色。</param>
public static double Cie94(IccLab reference,IccLab sample) {
var dL=reference.L-sample.L;
var cr=Math.Sqrt(reference.A2*reference.A2+reference.B*reference.B);
var cs=Math.Sqrt(sample.A2*sample.A2+sample.B*sample.B);
var dC=cr-cs;
var da=reference.A2-sample.A2;
var db=reference.B-sample.B;
var dH2=da*da+db*db-dC*dC;
// Rounding can push dH² slightly below zero; it is clamped to 0 so the square root gives no NaN.
var dH=dH2>0?Math.Sqrt(dH2):0;
// Both weights use the reference chroma only, so swapping reference and sample can change the
// result.
var sC=1.0+0.045*cr;
var sH=1.0+0.015*cr;
return Math.Sqrt(dL*dL+dC/sC*(dC/sC)+dH/sH*(dH/sH));
}

/// <summary>CIE Delta E 2000（CIEDE2000）。</summary>
/// <param name="a">颜色 A。</param>
/// <param name="b">颜色 B。</param>
public static double Ciede2000(IccLab a,IccLab b) {
var L1=a.L;
var a1=a.A2;
var b1=a.B;
var L2=b.L;
var a2=b.A2;
var b2=b.B;

var c1=Math.Sqrt(a1*a1+b1*b1);
var c2=Math.Sqrt(a2*a2+b2*b2);
var cbar=Math.Pow((c1+c2)/2,7);
var g=0.5*(1-Math.Sqrt(cbar/(cbar+Pow25To7)));
var ap1=(1+g)*a1;
var ap2=(1+g)*a2;
var cp1=Math.Sqrt(ap1*ap1+b1*b1);
var cp2=Math.Sqrt(ap2*ap2+b2*b2);
var hp1=HueAngle(b1,ap1);
var hp2=HueAngle(b2,ap2);
var dlp=L2-L1;
var dcp=cp2-cp1;
double dhp;
// If either chroma is zero the hue is undefined and the hue difference is 0. Otherwise it is
// wrapped into [-180,180]; for example, 350° and 10° give 20°.
if(cp1*cp2==0) dhp=0;
else if(Math.Abs(hp2-hp1)<=180) dhp=hp2-hp1;
else if(hp2-hp1>180) dhp=hp2-hp1-360;
else dhp=hp2-hp1+360;
var dh=2*Math.Sqrt(cp1*cp2)*Math.Sin(dhp/2*Degrees);

var lbarp=(L1+L2)/2;
var cbarp=(cp1+cp2)/2;
double hbarp;
// The mean hue wraps too: 350° and 10° differ by more than 180 and sum to 360, so their mean is
// 0°.
if(cp1*cp2==0) hbarp=hp1+hp2;
else if(Math.Abs(hp1-hp2)<=180) hbarp=(hp1+hp2)/2;
else if(hp1+hp2<360) hbarp=(hp1+hp2+360)/2;
else hbarp=(hp1+hp2-360)/2;
var t=1
-0.17*Math.Cos((hbarp-30)*Degrees)
+0.24*Math.Cos(2*hbarp*Degrees)
+0.32*Math.Cos((3*hbarp+6)*Degrees)
-0.20*Math.Cos((4*hbarp-63)*Degrees);
var dTheta=30*Math.Exp(-Sq((hbarp-275)/25));
var rc=2*Math.Sqrt(Math.Pow(cbarp,7)/(Math.Pow(cbarp,7)+Pow25To7));
var sl=1+0.015*Sq(lbarp-50)/Math.Sqrt(20+Sq(lbarp-50));
var sc=1+0.045*cbarp;
var sh=1+0.015*cbarp*t;
var rt=-Math.Sin(2*dTheta*Degrees)*rc;

var termL=dlp/sl;
var termC=dcp/sc;
var termH=dh/sh;
return Math.Sqrt(termL*termL+termC*termC+termH*termH+rt*termC*termH);
}

private static double Sq(double value)=>value*value;

private static double HueAngle(double b,double a) {
// Neutral colours get hue 0; negative Atan2 angles gain 360 so hues land in [0,360).
if(a==0&&b==0) return 0;
var angle=Math.Atan2(b,a)/Degrees;
return angle<0?angle+360:angle;
}
}
