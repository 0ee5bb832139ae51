/*
 * Parses CSS color text into a CssColor and blends two colors. TryParse handles transparent first,
 * then the functional syntaxes through TryParseFunction, and finally passes hex, named and rgb
 * forms to HtmlColors, reading alpha itself from the hex digits or the rgb arguments.
 * TryParseFunction splits the argument list, reads each component against a percentage basis, and
 * converts HSL, HWB, Lab, LCH, Oklab and OKLCH values to gamma-encoded sRGB clamped to 0..1.
 * Interpolate uses the Legacy flag to choose between mixing sRGB channels directly or going
 * through Oklab, with alpha-premultiplied mixing in both cases.
 */
using System;
using System.Globalization;
using AlnoTo.Html.Css;

namespace AlnoTo.Html;

/// <summary>
/// Legacy is true for transparent, hex, named, rgb, hsl and hwb results and false for the
/// Lab-family functions; Interpolate mixes in plain sRGB only when both colors carry it.
/// </summary>
public readonly record struct CssColor(double R, double G, double B, double Alpha, bool Legacy);

public static class CssColorSpaces
{
    private enum ColorFunction { Hsl, Hwb, Lab, Lch, Oklab, Oklch }

    /// <summary>
    /// Multipliers that LabToXyz applies to X and Z before adaptation; Y is used unscaled.
    /// </summary>
    private const double D50X = 0.9642956764295677;
    private const double D50Z = 0.8251046025104602;

    public static bool TryParse(string token, out CssColor color)
    {
        color = default;
        // A null token becomes empty here, so it returns false instead of throwing.
        string value = token?.Trim() ?? string.Empty;
        if (value.Length == 0) return false;
        // All channels and alpha are zero, and Legacy is true so it mixes in sRGB with other
        // legacy colors.
        if (value.Equals("transparent", StringComparison.OrdinalIgnoreCase)) { color = new CssColor(0, 0, 0, 0, true); return true; }
        if (TryParseFunction(value, out color)) return true;
        // Only the first three entries from HtmlColors become R, G and B, and fewer than three
        // rejects the input; alpha is read from the text below.
        if (!HtmlColors.TryParse(value, out var c) || c.Count < 3) return false;
        double alpha = 1;
        // Four-digit hex repeats its last digit, so #f008 reads "88" = 136 and alpha 136/255 ≈
        // 0.53; eight-digit hex takes its last two digits, and other hex lengths keep alpha 1.
        // Input starting with rgb gets alpha from ParseLegacyAlpha instead.
        if (value.StartsWith('#') && value.Length is 5 or 9 && int.TryParse(value.Length == 5 ? new string(value[4],2) : value.Substring(7,2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int a)) alpha = a/255d;
        else if (value.StartsWith("rgb", StringComparison.OrdinalIgnoreCase)) alpha = ParseLegacyAlpha(value);
        color = new CssColor(c[0], c[1], c[2], alpha, true);
        return true;
    }

    public static bool TryParseFunction(string token, out CssColor color)
    {
        color = default;
        string value = token.Trim();
        int open = value.IndexOf('(');
        // open <= 0 rejects text with no '(' or nothing before it, and the trailing ')' is
        // required because the inner slice drops the last character.
        if (open <= 0 || !value.EndsWith(')')) return false;
        ColorFunction? function = value[..open].ToLowerInvariant() switch { "hsl" or "hsla" => ColorFunction.Hsl, "hwb" => ColorFunction.Hwb, "lab" => ColorFunction.Lab, "lch" => ColorFunction.Lch, "oklab" => ColorFunction.Oklab, "oklch" => ColorFunction.Oklch, _ => null };
        if (function is null) return false;
        var (parts, alphaText) = SplitComponents(value[(open + 1)..^1]);
        // Comma syntax such as hsl(120, 50%, 50%, 0.5) has no slash, so its fourth part becomes
        // the alpha; only hsl/hsla get this, so hwb and the Lab forms need the slash.
        if (function == ColorFunction.Hsl && alphaText is null && parts.Length == 4 && value.Contains(',')) { alphaText = parts[3]; parts = parts[..3]; }
        if (parts.Length != 3) return false;
        // Alpha reads 50% as 0.5 and none as 0, and is clamped to 0..1 whatever was written.
        double alpha = 1; if (alphaText is not null && !TryParseNumber(alphaText, 1, out alpha)) return false; alpha = Math.Clamp(alpha, 0, 1);
        switch (function)
        {
            // Saturation and lightness use basis 100, so 50% and a bare 50 both become 0.5 after
            // the division.
            case ColorFunction.Hsl: if(!TryParseHue(parts[0],out var h)||!TryParseNumber(parts[1],100,out var s)||!TryParseNumber(parts[2],100,out var l)) return false; var hsl=HslToRgb(h,s/100,l/100); color=new CssColor(hsl.R,hsl.G,hsl.B,alpha,true); return true;
            case ColorFunction.Hwb: if(!TryParseHue(parts[0],out var hwbHue)||!TryParseNumber(parts[1],100,out var white)||!TryParseNumber(parts[2],100,out var black)) return false; var hwb=HwbToRgb(hwbHue,white/100,black/100); color=new CssColor(hwb.R,hwb.G,hwb.B,alpha,true); return true;
            // Lab a and b use basis 125, so 100% means 125.
            case ColorFunction.Lab: if(!TryParseNumber(parts[0],100,out var lab)||!TryParseNumber(parts[1],125,out var a)||!TryParseNumber(parts[2],125,out var b)) return false; var labRgb=LabToSrgb(lab,a,b); color=new CssColor(labRgb.R,labRgb.G,labRgb.B,alpha,false); return true;
            // Hue becomes Lab by polar conversion: chroma 40 at hue 90 gives a ≈ 0 and b = 40.
            case ColorFunction.Lch: if(!TryParseNumber(parts[0],100,out var lch)||!TryParseNumber(parts[1],150,out var chroma)||!TryParseHue(parts[2],out var hue)) return false; var h2=hue*Math.PI/180; var lchRgb=LabToSrgb(lch,chroma*Math.Cos(h2),chroma*Math.Sin(h2)); color=new CssColor(lchRgb.R,lchRgb.G,lchRgb.B,alpha,false); return true;
            // Oklab lightness has basis 1 and a/b basis 0.4, so -50% in a gives -0.2.
            case ColorFunction.Oklab: if(!TryParseNumber(parts[0],1,out var ok)||!TryParseNumber(parts[1],.4,out var oa)||!TryParseNumber(parts[2],.4,out var ob)) return false; var ok0=OklabToSrgb(ok,oa,ob); color=new CssColor(ok0.R,ok0.G,ok0.B,alpha,false); return true;
            case ColorFunction.Oklch: if(!TryParseNumber(parts[0],1,out var oL)||!TryParseNumber(parts[1],.4,out var c)||!TryParseHue(parts[2],out var ohHue)) return false; var ohr=ohHue*Math.PI/180; var ok1=OklabToSrgb(oL,c*Math.Cos(ohr),c*Math.Sin(ohr)); color=new CssColor(ok1.R,ok1.G,ok1.B,alpha,false); return true;
        }
        return false;
    }

    public static CssColor Interpolate(CssColor a, CssColor b, double t)
    {
        // Alpha is interpolated linearly, e.g. t = 0.25 from alpha 1 to 0 gives 0.75.
        double alpha = Math.Clamp(a.Alpha + (b.Alpha-a.Alpha)*t,0,1), r,g,bl;
        // When either color is non-legacy, the following line clamps both to 0..1, converts them
        // to Oklab, mixes there and returns a non-legacy color.
        if(a.Legacy && b.Legacy){ double red=MixPremultiplied(a.R,b.R,a.Alpha,b.Alpha,t,alpha), green=MixPremultiplied(a.G,b.G,a.Alpha,b.Alpha,t,alpha), blue=MixPremultiplied(a.B,b.B,a.Alpha,b.Alpha,t,alpha); return new CssColor(Math.Clamp(red,0,1),Math.Clamp(green,0,1),Math.Clamp(blue,0,1),alpha,true);}
        (double r1,double g1,double b1)=SrgbToOklab(Math.Clamp(a.R,0,1),Math.Clamp(a.G,0,1),Math.Clamp(a.B,0,1)); (double r2,double g2,double b2)=SrgbToOklab(Math.Clamp(b.R,0,1),Math.Clamp(b.G,0,1),Math.Clamp(b.B,0,1)); double ro=MixPremultiplied(r1,r2,a.Alpha,b.Alpha,t,alpha), go=MixPremultiplied(g1,g2,a.Alpha,b.Alpha,t,alpha), bo=MixPremultiplied(b1,b2,a.Alpha,b.Alpha,t,alpha); (r,g,bl)=OklabToSrgb(ro,go,bo); return new CssColor(r,g,bl,alpha,false);
    }
    /// <summary>
    /// Channels are weighted by their alpha and divided by the mixed alpha, so a transparent
    /// endpoint does not pull the color: from 1 (alpha 1) to 0 (alpha 0) at t = 0.5 gives (1 - 0.5)
    /// / 0.5 = 1. Zero mixed alpha yields 0.
    /// </summary>
    private static double MixPremultiplied(double from,double to,double fromAlpha,double toAlpha,double t,double alpha)=>alpha<=0?0:(from*fromAlpha+(to*toAlpha-from*fromAlpha)*t)/alpha;
    /// <summary>
    /// Linearizes each channel, maps it to l, m, s intermediates, takes signed cube roots and
    /// applies a second matrix to reach L, a, b.
    /// </summary>
    private static (double,double,double) SrgbToOklab(double r,double g,double b){double r0=ToLinear(r),g0=ToLinear(g),b0=ToLinear(b);double l=.4122214708*r0+.5363325363*g0+.0514459929*b0, m=.2119034982*r0+.6806995451*g0+.1073969566*b0, s=.0883024619*r0+.2817188376*g0+.6299787005*b0;double l0=Cbrt(l),m0=Cbrt(m),s0=Cbrt(s);return (.2104542553*l0+.793617785*m0-.0040720468*s0,1.9779984951*l0-2.428592205*m0+.4505937099*s0,.0259040371*l0+.7827717662*m0-.808675766*s0);}
    /// <summary>
    /// Inverse of SrgbToOklab: cubes undo the cube roots, and each channel is clamped, so
    /// out-of-gamut colors are cut per channel.
    /// </summary>
    private static (double R,double G,double B) OklabToSrgb(double L,double aDim,double bDim){double l=L+.3963377774*aDim+.2158037573*bDim,m=L-.1055613458*aDim-.0638541728*bDim,s=L-.0894841775*aDim-1.291485548*bDim;double l3=l*l*l,m3=m*m*m,s3=s*s*s;double red=4.0767416621*l3-3.3077115913*m3+.2309699292*s3,g=-1.2684380046*l3+2.6097574011*m3-.3413193965*s3,blue=-.0041960863*l3-.7034186147*m3+1.707614701*s3;return (Math.Clamp(ToGamma(red),0,1),Math.Clamp(ToGamma(g),0,1),Math.Clamp(ToGamma(blue),0,1));}
    private static double ToLinear(double v)=>v<=.04045?v/12.92:Math.Pow((v+.055)/1.055,2.4);
    /// <summary>
    /// Negative input returns 0 before Math.Pow, which would give NaN for a negative base with a
    /// fractional exponent.
    /// </summary>
    private static double ToGamma(double v)=>v<=0?0:v<=.0031308?v*12.92:1.055*Math.Pow(v,1/2.4)-.055;
    /// <summary>
    /// Math.Pow gives NaN for a negative base with exponent 1/3, so the sign is applied separately:
    /// -8 gives -2.
    /// </summary>
    private static double Cbrt(double v)=>Math.Sign(v)*Math.Pow(Math.Abs(v),1.0/3);
    /// <summary>
    /// X and Z use the cube of their f value above the threshold and a linear formula below it,
    /// while Y switches on L &gt; 8.
    /// </summary>
    private static (double x,double y,double z) LabToXyz(double l,double aDim,double bDim){double fy=(l+16)/116,fx=aDim/500+fy,fz=fy-bDim/200;double xr=fx*fx*fx>.008856451679035631?fx*fx*fx:(116*fx-16)/903.2962962962963;double yr=l>8?Math.Pow((l+16)/116,3):l/903.2962962962963;double zr=fz*fz*fz>.008856451679035631?fz*fz*fz:(116*fz-16)/903.2962962962963;return (xr*D50X,yr,zr*D50Z);}
    private static (double,double,double) AdaptD50ToD65(double x,double y,double z)=>(.9554734527042182*x-.023098536874261423*y+.0632593086610217*z,-.028369706963208136*x+1.0099954580058226*y+.021041398966943008*z,.012314001688319899*x-.020507696433477912*y+1.3303659366080753*z);
    private static (double,double,double) XyzToLinearSrgb(double x,double y,double z)=>(3.2409699419045226*x-1.537383177570094*y-.4986107602930034*z,-.9692436362808796*x+1.8759675015077202*y+.04155505740717559*z,.05563007969699366*x-.20397695888897652*y+1.0569715142428786*z);
    /// <summary>
    /// Lab goes to XYZ, is adapted from D50 to D65, converted to linear sRGB, gamma-encoded and
    /// clamped to 0..1.
    /// </summary>
    private static (double R,double G,double B) LabToSrgb(double l,double aDim,double bDim){var (x,y,z)=LabToXyz(l,aDim,bDim);var (lx,ly,lz)=AdaptD50ToD65(x,y,z);var (r,g,b)=XyzToLinearSrgb(lx,ly,lz);return (Math.Clamp(ToGamma(r),0,1),Math.Clamp(ToGamma(g),0,1),Math.Clamp(ToGamma(b),0,1));}
    /// <summary>
    /// Hue is wrapped into 0..360, so -30 becomes 330. For hue 0, s 1, l 0.5: chroma 1, x 0, m 0,
    /// giving (1, 0, 0).
    /// </summary>
    private static (double R,double G,double B) HslToRgb(double h,double s,double l){s=Math.Clamp(s,0,1);l=Math.Clamp(l,0,1);h=(h%360+360)%360;double chroma=(1-Math.Abs(2*l-1))*s,x=chroma*(1-Math.Abs(h/60%2-1)),m=l-chroma/2;var p=h<60?(chroma,x,0d):h<120?(x,chroma,0d):h<180?(0d,chroma,x):h<240?(0d,x,chroma):h<300?(x,0d,chroma):(chroma,0d,x);return (p.Item1+m,p.Item2+m,p.Item3+m);}
    /// <summary>
    /// When whiteness + blackness reaches 1 the result is gray, e.g. 0.6 and 0.6 give 0.5;
    /// otherwise the pure hue is scaled by 1 - w - b and lifted by w.
    /// </summary>
    private static (double R,double G,double B) HwbToRgb(double h,double whiteness,double blackness){whiteness=Math.Clamp(whiteness,0,1);blackness=Math.Clamp(blackness,0,1);if(whiteness+blackness>=1){double g=whiteness/(whiteness+blackness);return (g,g,g);}var(red,green,blue)=HslToRgb(h,1,.5);return(Mix(red),Mix(green),Mix(blue));double Mix(double c)=>c*(1-whiteness-blackness)+whiteness;}
    /// <summary>
    /// The last '/' separates alpha; commas become spaces and empty entries are dropped, so both
    /// comma and space syntax yield the same parts.
    /// </summary>
    private static (string[] parts,string alpha) SplitComponents(string value){int slash=value.LastIndexOf('/');string main=slash<0?value:value[..slash],alpha=slash<0?null!:value[(slash+1)..].Trim();return (main.Replace(',',' ').Split(default(char[]),StringSplitOptions.RemoveEmptyEntries),alpha);}
    /// <summary>
    /// none succeeds with 0; a percentage is scaled by the basis, so 50% at basis 125 gives 62.5.
    /// Infinity and NaN are rejected.
    /// </summary>
    private static bool TryParseNumber(string value,double basis,out double number){number=0;value=value.Trim();if(value.Length==0)return false;if(value.Equals("none",StringComparison.OrdinalIgnoreCase))return true;bool percent=value.EndsWith('%');if(!double.TryParse(percent?value[..^1]:value,NumberStyles.Float,CultureInfo.InvariantCulture,out number)||!double.IsFinite(number))return false;number=percent?number/100*basis:number;return true;}
    /// <summary>
    /// CssAngle results are treated as radians and converted to degrees; a bare number is taken as
    /// degrees, and none gives 0.
    /// </summary>
    private static bool TryParseHue(string value,out double angle){angle=0;value=value.Trim();if(value.Length==0)return false;if(value.Equals("none",StringComparison.OrdinalIgnoreCase))return true;if(CssAngle.TryParse(value,out double radians)){angle=radians*180/Math.PI;return true;}return double.TryParse(value,NumberStyles.Float,CultureInfo.InvariantCulture,out angle)&&double.IsFinite(angle);}
    /// <summary>
    /// Slashes and commas become separators, and the fourth token is the alpha, so rgba(255, 0, 0,
    /// 50%) gives 0.5; any missing or unreadable alpha yields 1.
    /// </summary>
    private static double ParseLegacyAlpha(string value){int open=value.IndexOf('('),close=value.LastIndexOf(')');if(open<0||close<=open)return 1;string[] parts=value[(open+1)..close].Replace('/',' ').Replace(',',' ').Split(default(char[]),StringSplitOptions.RemoveEmptyEntries);if(parts.Length<4)return 1;string text=parts[3];return double.TryParse(text.TrimEnd('%'),NumberStyles.Float,CultureInfo.InvariantCulture,out double a)&&double.IsFinite(a)?Math.Clamp(text.EndsWith('%')?a/100:a,0,1):1;}
}
