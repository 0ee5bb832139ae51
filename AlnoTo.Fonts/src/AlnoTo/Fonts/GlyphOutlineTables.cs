using System.Buffers;
using System.Buffers.Binary;
using System.Text;

using System.Linq;
using System.Runtime.CompilerServices;

namespace AlnoTo.Fonts;

/// <summary>
/// Baut die Glyphentabellen einer neuen Schrift: Kurvenzüge in <c>glyf/loca</c>
/// (TrueType, Quadratik) oder in eine <c>CFF</c>-Tabelle (Typ 2, Kubik).
///
/// <para>
/// Für <c>glyf</c> werden die Kurvenzüge quadratisch genähert, für CFF kubisch.
/// </para>
/// </summary>
internal static class GlyphOutlineTables
{

#region Methoden

public static byte[] BuildGlyfEntry(GlyphPath path, double tolerance = 0.5)
{
var quad=path.ToQuadratic(tolerance);
var xs=new List<int>();var ys=new List<int>();var on=new List<bool>();
var ends=new List<int>();
void AddPoint(GlyphPoint p,bool ist)
{xs.Add(Round(p.X));ys.Add(Round(p.Y));on.Add(ist);}
foreach(var c in quad.Contours)
{if(c.Segments.Count==0)continue;
var first=xs.Count;
AddPoint(c.Start,true);
foreach(var s in c.Segments)
{if(s.Kind==GlyphSegmentKind.Quadratic)AddPoint(s.Control1,false);
AddPoint(s.End,true);}
// Der Schlusspunkt des Kurvenzuges entfällt: die Endung berührt den Anfang, und der
// Zug ist von selber geschlossen.
if(xs.Count-first>=2&&on[^1]&&xs[^1]==xs[first]&&ys[^1]==ys[first])
{xs.RemoveAt(xs.Count-1);ys.RemoveAt(ys.Count-1);on.RemoveAt(on.Count-1);}
// Contours left with fewer than two points are dropped entirely, so no end index refers to them.
if(xs.Count-first<2){xs.RemoveRange(first,xs.Count-first);ys.RemoveRange(first,ys.Count-first);on.RemoveRange(first,on.Count-first);}
else ends.Add(xs.Count-1);}
// With no contour left, the entry is empty and takes no space in glyf.
if(ends.Count==0)return Array.Empty<byte>();
using var data=new MemoryStream();
WriteInt16(data,ends.Count);
WriteInt16(data,xs.Min());WriteInt16(data,ys.Min());
WriteInt16(data,xs.Max());WriteInt16(data,ys.Max());
foreach(var e in ends)WriteInt16(data,e);
WriteInt16(data,0); // instructionLength
// Each flag byte carries only the on-curve bit. The short-vector and repeat bits stay clear, so
// every delta below is a full int16.
foreach(var f in on)data.WriteByte((byte)(f?1:0));
var prev=0;
// Coordinates are stored as deltas from the previous point; the first one is measured from zero.
foreach(var x in xs){WriteInt16(data,x-prev);prev=x;}
prev=0;
foreach(var y in ys){WriteInt16(data,y-prev);prev=y;}
var raw=data.ToArray();
// The entry is padded to a multiple of four, so 37 bytes become 40.
var padded=new byte[(raw.Length+3)&~3];
raw.CopyTo(padded,0);
return padded;
}

public static byte[] BuildCompositeEntry(IReadOnlyList<GlyphComponent> parts,
    (int xMin,int yMin,int xMax,int yMax) bounds)
=>BuildCompositeEntry(parts,bounds,null);

/// <summary>
/// Der <c>glyf</c>-Eintrag eines zusammengesetzten Glyphen — <paramref name="parts" /> in
/// Reihenfolge. <paramref name="bounds" /> wird unverändert als Umgrenzung geschrieben.
/// <paramref name="metricsFrom" /> nennt den Teil, dessen Metrik der Glyph übernimmt.
/// </summary>
public static byte[] BuildCompositeEntry(IReadOnlyList<GlyphComponent> parts,
    (int xMin,int yMin,int xMax,int yMax) bounds,int? metricsFrom)
{
ArgumentNullException.ThrowIfNull(parts);
// The index check runs before the empty check, so an empty list with a metrics index fails with
// ArgumentOutOfRangeException.
if(metricsFrom is {} m&&(m<0||m>=parts.Count))throw new ArgumentOutOfRangeException(nameof(metricsFrom),"Der Index nennt keinen Teil.");
if(parts.Count==0)throw new ArgumentException("Ein zusammengesetzter Glyph braucht mindestens einen Teil.",nameof(parts));
var data=new List<byte>(10+parts.Count*16);
// A contour count of -1 marks the entry as composite.
AddI16(data,-1);AddI16(data,bounds.xMin);AddI16(data,bounds.yMin);
AddI16(data,bounds.xMax);AddI16(data,bounds.yMax);
for(var i=0;i<parts.Count;i++)
{var p=parts[i];
// Offsets outside the signed-byte range need 16-bit arguments.
var g=p.Dx<-128||p.Dx>127||p.Dy<-128||p.Dy>127;
var einfach=p.Scale01==0&&p.Scale10==0;
var flags=0x0002; // Argumente sind x/y-Versätze
if(g)flags|=0x0001;
// A full 2x2 matrix takes precedence over separate x/y scales, and those over one uniform scale. A
// uniform scale of 1 writes no transform.
if(!einfach)flags|=0x0080;
else if(p.ScaleX!=p.ScaleY)flags|=0x0040;
else if(p.ScaleX!=1)flags|=0x0008;
// Every part except the last announces that another part follows.
if(i+1<parts.Count)flags|=0x0020;
if(metricsFrom==i)flags|=0x0200;
AddU16(data,flags);AddU16(data,p.GlyphId);
if(g){AddI16(data,p.Dx);AddI16(data,p.Dy);}
else {data.Add((byte)(sbyte)p.Dx);data.Add((byte)(sbyte)p.Dy);}
if((flags&0x0080)!=0){AddF2Dot14(data,p.ScaleX);AddF2Dot14(data,p.Scale01);AddF2Dot14(data,p.Scale10);AddF2Dot14(data,p.ScaleY);}
else if((flags&0x0040)!=0){AddF2Dot14(data,p.ScaleX);AddF2Dot14(data,p.ScaleY);}
else if((flags&0x0008)!=0)AddF2Dot14(data,p.ScaleX);}
while(data.Count%4!=0)data.Add(0);
return data.ToArray();
}

private static void AddU16(List<byte> ziel,int wert)
{ziel.Add((byte)((wert>>8)&0xFF));ziel.Add((byte)(wert&0xFF));}
private static void AddI16(List<byte> ziel,int wert)
{var v=(short)Math.Clamp(wert,short.MinValue,short.MaxValue);AddU16(ziel,(ushort)v);}
private static void AddF2Dot14(List<byte> ziel,double wert)
{
    // F2Dot14 covers about -2 to +2, and 0.5 becomes 8192. Values beyond that range are clamped.
    var roh=(int)Math.Round(wert*16384);
    AddI16(ziel,Math.Clamp(roh,short.MinValue,short.MaxValue));
}

/// <summary>Tabelle (loca) im 32-Bit-Format (head.indexToLocFormat = 1).</summary>
public static byte[] BuildLocaLong(IReadOnlyList<byte[]> entries)
{
// There is one offset more than there are entries, and the last holds the total length. An empty
// entry repeats the offset of the next one. The order must match the concatenation in BuildGlyf.
var table=new byte[(entries.Count+1)*4];
var offset=0;
for(var i=0;i<entries.Count;i++)
{BinaryPrimitives.WriteUInt32BigEndian(table.AsSpan(i*4),(uint)offset);
offset+=entries[i].Length;}
BinaryPrimitives.WriteUInt32BigEndian(table.AsSpan(entries.Count*4),(uint)offset);
return table;
}

public static byte[] BuildGlyf(IReadOnlyList<byte[]> entries)
{
using var ms=new MemoryStream();
foreach(var e in entries)ms.Write(e);
return ms.ToArray();
}

/// <summary>
/// Typ-2-Charstring eines Glyphen: Vorschub, Kurvenzüge (quadratische Segmente kubisch
/// genähert), Endzeichen.
/// </summary>
public static byte[] BuildCharString(GlyphPath path,int advanceWidth)
{
var cubic=path.ToCubic();
using var ms=new MemoryStream();
// The first operand before the first rmoveto is read as the advance width.
EncodeNumber(ms,advanceWidth);
int cx=0,cy=0;
foreach(var c in cubic.Contours)
{if(c.Segments.Count==0)continue;
var sx=Round(c.Start.X);var sy=Round(c.Start.Y);
EncodeNumber(ms,sx-cx);EncodeNumber(ms,sy-cy);
ms.WriteByte(21); // rmoveto
// The current point carries across contours because rmoveto is also relative.
cx=sx;cy=sy;
for(var i=0;i<c.Segments.Count;i++)
{var s=c.Segments[i];
var ex=Round(s.End.X);var ey=Round(s.End.Y);
// Der Schlusspunkt des Kurvenzuges darf entfallen — CFF schliesst ihn von selber.
if(s.Kind==GlyphSegmentKind.Line&&i==c.Segments.Count-1&&ex==sx&&ey==sy)break;
if(s.Kind==GlyphSegmentKind.Line)
{EncodeNumber(ms,ex-cx);EncodeNumber(ms,ey-cy);
ms.WriteByte(5); // rlineto
}
else
{var c1x=Round(s.Control1.X);var c1y=Round(s.Control1.Y);
var c2x=Round(s.Control2.X);var c2y=Round(s.Control2.Y);
EncodeNumber(ms,c1x-cx);EncodeNumber(ms,c1y-cy);
EncodeNumber(ms,c2x-c1x);EncodeNumber(ms,c2y-c1y);
EncodeNumber(ms,ex-c2x);EncodeNumber(ms,ey-c2y);
ms.WriteByte(8); // rrcurveto
}
cx=ex;cy=ey;}}
ms.WriteByte(14); // endchar
return ms.ToArray();
}

/// <summary>
/// Vollständige CFF-Tabelle (Version 1.0, eine Schrift). Der Name von Glyph <c>N</c> steht
/// in <paramref name="glyphNames" /> an Stelle <c>N − 1</c>.
/// </summary>
public static byte[] BuildCffTable(IReadOnlyList<byte[]> charStrings,string fontName,
    IReadOnlyList<string>? glyphNames=null)
{
var n=charStrings.Count;
// Glyph 0 ist .notdef; alle übrigen erhalten einen eigenen Namen, sonst „g“ mit ihrer Nummer.
var eigennamen=new List<byte[]>();
for(var i=1;i<n;i++)
{var name=glyphNames is not null&&i-1<glyphNames.Count&&!string.IsNullOrEmpty(glyphNames[i-1])?glyphNames[i-1]:$"g{i}";
eigennamen.Add(Encoding.ASCII.GetBytes(SanitizeName(name)));}

var namesIndex=EncodeIndex([Encoding.ASCII.GetBytes(SanitizeName(fontName))]);
var stringsIndex=EncodeIndex(eigennamen);
var globalSubrs=EncodeIndex(new List<byte[]>());

var charsetData=BuildCharset(n);
var charStringsIndex=EncodeIndex(charStrings);
var privateDict=Array.Empty<byte>();

// Der Platz der DICT-Indizes ist hier unbekannt; zwei Durchläufe: zuerst das Layout mit
// einem vorläufigen Top-DICT, dann — sobald die Versätze feststehen — das echte.
var provDict=BuildTopDict(0,0,0,0);
// WriteDictInt always writes five bytes, so the provisional DICT is exactly as long as the real
// one. The offsets computed from it therefore stay valid.
var provIndexLen=EncodeIndex([provDict]).Length;

// The 4 bytes are the header. The charset follows the name, top-DICT, strings and empty
// global-subroutine indices, in the same order they are written below.
var charsetOffset=4+namesIndex.Length+provIndexLen+stringsIndex.Length+globalSubrs.Length;
var charStringsOffset=charsetOffset+charsetData.Length;
var privateOffset=charStringsOffset+charStringsIndex.Length;

var topDict=BuildTopDict(charsetOffset,charStringsOffset,privateDict.Length,privateOffset);
var topDictIndex=EncodeIndex([topDict]);

using var ms=new MemoryStream();
// Header: major version 1, minor version 0, header size 4, absolute offset size 1.
ms.WriteByte(1);ms.WriteByte(0);ms.WriteByte(4);ms.WriteByte(1);
ms.Write(namesIndex);
ms.Write(topDictIndex);
ms.Write(stringsIndex);
ms.Write(globalSubrs);
ms.Write(charsetData);
ms.Write(charStringsIndex);
ms.Write(privateDict);
return ms.ToArray();
}

/// <summary>
/// Charset (Format 0): jeder Glyph ausser <c>.notdef</c> erhält eine eigene String-ID.
/// </summary>
private static byte[] BuildCharset(int glyphCount)
{
using var ms=new MemoryStream();
ms.WriteByte(0);
for(var i=1;i<glyphCount;i++)
{// Eigene Strings folgen auf die 391 Standardstrings.
// Glyph names sit in the strings index in glyph order, so glyph 1 gets SID 391 and glyph 5 gets
// SID 395.
int sid=391+(i-1);
ms.WriteByte((byte)(sid>>8));ms.WriteByte((byte)(sid&0xFF));}
return ms.ToArray();
}

// <c>maxp</c> Version 1.0: Glyphenzahl, Punkt- und Konturmaximum und maxZones; alles
// übrige bleibt 0.
public static byte[] Maxp10(int numGlyphs,int maxPoints,int maxContours)
{
var table=new byte[32];
BinaryPrimitives.WriteUInt32BigEndian(table.AsSpan(0),0x00010000);
// Counts above 65535 or below zero are clamped rather than rejected.
BinaryPrimitives.WriteUInt16BigEndian(table.AsSpan(4),(ushort)Math.Clamp(numGlyphs,0,ushort.MaxValue));
BinaryPrimitives.WriteUInt16BigEndian(table.AsSpan(6),(ushort)Math.Clamp(maxPoints,0,ushort.MaxValue));
BinaryPrimitives.WriteUInt16BigEndian(table.AsSpan(8),(ushort)Math.Clamp(maxContours,0,ushort.MaxValue));
BinaryPrimitives.WriteUInt16BigEndian(table.AsSpan(14),2); // maxZones
return table;
}

/// <summary>Punktanzahl und Konturzahl eines <c>glyf</c>-Eintrags; für leere und zusammengesetzte Einträge (0, 0).</summary>
public static (int Points,int Contours) GlyfEntryExtent(ReadOnlySpan<byte> entry)
{
if(entry.Length<10)return(0,0);
var contours=BinaryPrimitives.ReadInt16BigEndian(entry);
if(contours<=0||10+contours*2>entry.Length)return(0,0);
// The point count is the last contour end index plus one, so ends 3 and 7 give 8 points in 2
// contours. Composites have a negative count and yield (0, 0).
return(BinaryPrimitives.ReadUInt16BigEndian(entry[(10+(contours-1)*2)..])+1,contours);
}

/// <summary>
/// Halves always round upward, so 2.5 gives 3 and -2.5 gives -2, unlike the default of Math.Round.
/// </summary>
private static int Round(double v)=>(int)Math.Floor(v+0.5);

private static void WriteInt16(MemoryStream ms,int v)
{var clamped=Math.Clamp(v,short.MinValue,short.MaxValue);
ms.WriteByte((byte)((clamped>>8)&0xFF));
ms.WriteByte((byte)(clamped&0xFF));}

// CFF-Stringindex-Einträge dürfen nur druckbares ASCII ohne Eigensymbole sein.
private static string SanitizeName(string name)
{
var clean=new string((name??string.Empty).Where(c=>c>='!'&&c<='~'
    &&c!='['&&c!=']'&&c!='('&&c!=')'&&c!='{'&&c!='}'&&c!='<'&&c!='>'&&c!='/'&&c!='%').ToArray());
return clean.Length==0?"WellavikFont":clean;
}

// Mindestfassung des Top-DICTs: nur Charset, Charstrings-Index und Private.
private static byte[] BuildTopDict(int charsetOff,int charStringsOff,int privateSize,int privateOff)
{
using var ms=new MemoryStream();
WriteDictInt(ms,charsetOff);ms.WriteByte(15); // charset
WriteDictInt(ms,charStringsOff);ms.WriteByte(17); // CharStrings
WriteDictInt(ms,privateSize);WriteDictInt(ms,privateOff);ms.WriteByte(18); // Private
return ms.ToArray();
}

private static void WriteDictInt(MemoryStream ms,int value)
{ms.WriteByte(29);ms.WriteByte((byte)(value>>24));ms.WriteByte((byte)(value>>16));
ms.WriteByte((byte)(value>>8));ms.WriteByte((byte)value);}

private static void EncodeNumber(MemoryStream ms,int v)
{
// One byte covers -107..107, so 0 becomes 139. Two bytes cover ±108..1131, so 500 becomes 248,
// 136.
if(v>=-107&&v<=107){ms.WriteByte((byte)(v+139));return;}
if(v>=108&&v<=1131)
{v-=108;ms.WriteByte((byte)((v>>8)+247));ms.WriteByte((byte)(v&0xFF));return;}
if(v>=-1131&&v<=-108)
{v=-v-108;ms.WriteByte((byte)((v>>8)+251));ms.WriteByte((byte)(v&0xFF));return;}
if(v>=short.MinValue&&v<=short.MaxValue)
{ms.WriteByte(28);ms.WriteByte((byte)((v>>8)&0xFF));ms.WriteByte((byte)(v&0xFF));return;}
ms.WriteByte(255);
long fixedPoint=(long)v*65536;
ms.WriteByte((byte)((fixedPoint>>24)&0xFF));ms.WriteByte((byte)((fixedPoint>>16)&0xFF));
ms.WriteByte((byte)((fixedPoint>>8)&0xFF));ms.WriteByte((byte)(fixedPoint&0xFF));
}

private static byte[] EncodeIndex(IReadOnlyList<byte[]> objects)
{
using var ms=new MemoryStream();
var count=objects.Count;
ms.WriteByte((byte)(count>>8));ms.WriteByte((byte)(count&0xFF));
// An empty index is only its two-byte zero count, with no offSize and no offsets.
if(count==0)return ms.ToArray();
var total=objects.Sum(o=>o.Length);
// The last offset is total+1, and offSize is the smallest width that holds it. Objects of 3 and 5
// bytes give offsets 1, 4, 9 with offSize 1.
int offSize=total+1<=0xFF?1:total+1<=0xFFFF?2:total+1<=0xFFFFFF?3:4;
ms.WriteByte((byte)offSize);
var offset=1;WriteOffset(ms,offset,offSize);
foreach(var o in objects){offset+=o.Length;WriteOffset(ms,offset,offSize);}
foreach(var o in objects)ms.Write(o);
return ms.ToArray();
}

private static void WriteOffset(MemoryStream ms,int value,int offSize)
{for(var s=offSize-1;s>=0;s--)ms.WriteByte((byte)(value>>(s*8)));}
#endregion

}
