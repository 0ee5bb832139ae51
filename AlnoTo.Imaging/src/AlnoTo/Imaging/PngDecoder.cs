/*
 * Decodes PNG byte streams in two stages. ReadChunks walks the chunk list, keeps the header fields
 * and the first PLTE and tRNS, and joins every IDAT payload; ReconstructScanlines then inflates
 * that zlib data, undoes the per-row filters and spreads each pass into one byte per sample.
 * Decode turns those samples into an RGBA buffer, while DecodeSamples keeps colour and alpha apart
 * and leaves palette indices unresolved. Both paths recheck the header and cap pixel count,
 * compressed size and inflated size before allocating.
 */
using System.Buffers.Binary;
using System.IO.Compression;

namespace AlnoTo.Imaging
{
	public static class PngDecoder
	{
		/// <summary>
		/// Caps width times height; ValidateIhdr multiplies in long so large dimensions cannot
		/// overflow the check.
		/// </summary>
		public const int MaxPixels = 64_000_000;
		/// <summary>
		/// A 128 MiB ceiling applied to both the inflated filtered stream and the
		/// one-byte-per-sample output.
		/// </summary>
		private const long BufferLimit = 134_217_728;
		/// <summary>
		/// Ceiling on the summed length of all IDAT chunks, checked before each chunk is added.
		/// </summary>
		private const int MaxIdatBytes = 67_108_864;

		private static ReadOnlySpan<byte> Signature => [0x89,0x50,0x4E,0x47,0x0D,0x0A,0x1A,0x0A];

		/// <summary>
		/// Adam7 tables, one entry per pass: first column, first row, then column stride and row
		/// stride.
		/// </summary>
		static readonly int[] PassXStart = [0,4,0,2,0,1,0];
		static readonly int[] PassYStart = [0,0,4,0,2,0,1];
		static readonly int[] PassXStep  = [8,8,4,4,2,2,1];
		static readonly int[] PassYStep  = [8,8,8,4,4,2,2];

		public static bool IsPng(ReadOnlySpan<byte> data) => data.Length >= 8 && data[..8].SequenceEqual(Signature);

		public static PngChunks ReadChunks(ReadOnlySpan<byte> data)
		{
			if (!IsPng(data)) throw new InvalidDataException("not a PNG stream");

			int width=0,height=0,bitDepth=0,colorType=-1,interlace=0,compression=0,filter=0; bool hasIhdr=false;
			byte[]? palette = null, transparency = null;
			var idat = new List<(int offset,int length)>(); long idatTotal = 0;

			// Skip the 8-byte signature; each chunk is a 4-byte length, a 4-byte type, the data
			// and a 4-byte CRC.
			int pos = 8;
			while (pos + 8 <= data.Length)
			{
				int clen = (int)BinaryPrimitives.ReadUInt32BigEndian(data[pos..]);
				// A length above int.MaxValue turns negative in the cast; the 12 covers the
				// length, type and CRC bytes, so the whole chunk must fit inside data.
				if (clen < 0 || clen > data.Length - pos - 12) throw new InvalidDataException("truncated/oversized PNG chunk");
				var ctype = data.Slice(pos+4,4); var cdata = data.Slice(pos+8, clen);
				if (ctype.SequenceEqual("IHDR"u8))
				{
					if (clen < 13) throw new InvalidDataException("short IHDR");
					width = (int)BinaryPrimitives.ReadUInt32BigEndian(cdata);
					height = (int)BinaryPrimitives.ReadUInt32BigEndian(cdata[4..]);
					bitDepth = cdata[8]; colorType = cdata[9];
					compression = cdata[10]; filter = cdata[11];
					interlace = cdata[12];
					hasIhdr = true;
				}
				else if (ctype.SequenceEqual("PLTE"u8)) { if (palette is null) palette = cdata.ToArray(); }
				else if (ctype.SequenceEqual("tRNS"u8)) { if (transparency is null) transparency = cdata.ToArray(); }
				else if (ctype.SequenceEqual("IDAT"u8))
				{
					// Only offsets are kept here; payloads are copied once after the loop, when
					// the total is known.
					if (idatTotal + clen > MaxIdatBytes) throw new InvalidDataException("IDAT stream too large");
					idatTotal += clen;
					idat.Add((pos+8, clen));
				}
				else if (ctype.SequenceEqual("IEND"u8)) break;
				// Step over length, type, data and CRC. The loop also ends when fewer than 8 bytes
				// remain, so a stream with no IEND is still read.
				pos += 12 + clen;
			}
			// A later IHDR overwrites an earlier one, so only the last values seen are checked.
			if (!hasIhdr||width<=0||height<=0) throw new InvalidDataException("missing IHDR");
			if (compression != 0) throw new NotSupportedException($"PNG compression method {compression} not supported");
			if (filter != 0) throw new NotSupportedException($"PNG filter method {filter} not supported");
			if (interlace > 1) throw new NotSupportedException($"PNG interlace method {interlace} not supported");
			ValidateIhdr(width, height, bitDepth, colorType, palette);

			var idatData = new byte[idatTotal]; int p = 0;
			// The zlib stream can be split across IDAT chunks, so the pieces are joined in file
			// order.
			foreach ((int off,int len) in idat) { data.Slice(off, len).CopyTo(idatData.AsSpan(p)); p += len; }

			return new PngChunks(width,height,bitDepth,colorType,interlace==1,palette,transparency,idatData);
		}

		static void ValidateIhdr(int width,int height,int bitDepth,int colorType,byte[]? palette)
		{
			if (width<=0||height<=0) throw new InvalidDataException("bad IHDR dims");
			// Example: 10000x7000 is 70 million pixels and is rejected.
			if ((long)width*height>MaxPixels) throw new InvalidDataException($"image {width}x{height} exceeds {MaxPixels} px limit");
			DepthCodec(colorType,bitDepth);
			// The palette must hold whole RGB triples.
			if (colorType==3 && (palette is null || palette.Length<3 || palette.Length%3!=0)) throw new InvalidDataException("indexed PNG missing PLTE");
		}

		/// <summary>
		/// decodes PNG image data and returns a sequence of raw reconstructed pixel samples (NOT Actual colours)
		/// <para/>
		/// PNG colour types are type 0 (monochrome/grayscale), type 2 (RGB truecolor), 
		/// type 3 (indexed color, using a palette), type 4 (grayscale with alpha channel), and type 6 (RGB truecolor with alpha channel)
		/// <para/>
		/// Type 0 supports bit depths of 1, 2, 4, 8, and 16; type 3 supports bit depths of 1, 2, 4, and 8; 
		/// types 2, 4, and 6 support bit depths of only 8 and 16.
		/// </summary>
		/// <exception cref="ArgumentNullException"></exception>
		/// <exception cref="InvalidDataException"></exception>
		public static PngSamples DecodeSamples(PngChunks png)
		{
			ArgumentNullException.ThrowIfNull(png);
			ValidateIhdr(png.Width, png.Height, png.BitDepth, png.ColorType, png.Palette);
			if (png.Idat is null) throw new InvalidDataException("could not decode PNG image from IDAT blocks");
			byte[] raw = ReconstructScanlines(png);

			var npix = png.Width*png.Height; 
			var chans = png.Channels; 
			// chunks counts colour samples per pixel, alpha excluded: 3 for types 2 and 6, 1
			// otherwise.
			int chunks = (png.ColorType == 2||png.ColorType == 6) ? 3 : 1; 
			byte[] twoDSamples; 
			byte[]? alpha = null;

			// Types 4 and 6 carry alpha as the sample after the colour samples; it is split off so
			// Color holds colour only. Example with 4 samples per pixel for type 6: pixel 2 has
			// colour at raw[8..10] and alpha at raw[11].
			if (png.ColorType == 4||png.ColorType == 6) 
			{ 
				twoDSamples = new byte[(long)npix*chunks]; 
				alpha = new byte[npix]; 
				for (int px=0;px<npix;px++) 
				{ 
					for (int ch=0;ch<chunks;ch++) 
						twoDSamples[px*chunks+ch]=raw[px*chans+ch]; 
					alpha[px]=raw[px*chans+chunks]; 
				} 
			} 
			else 
				twoDSamples = raw;
			

			if (png.ColorType==0) ScaleGray(twoDSamples, png.BitDepth);
			// tRNS is consulted only when the image has no alpha channel of its own.
			if (png.Transparency is not null && alpha is null) alpha = ExpandTrnsAlpha(twoDSamples, npix, png.ColorType, png.Transparency, png.Palette, png.BitDepth);
			// The palette is returned only for indexed images, where Color holds indices.
			byte[]? palette = png.ColorType==3 ? png.Palette : null;

			return new PngSamples(png.Width, png.Height, png.ColorType, twoDSamples, alpha, palette);
		}

		internal static byte[] ReconstructScanlines(PngChunks c) 
		{
			ArgumentNullException.ThrowIfNull(c); 
			int w = c.Width, h = c.Height, depth = c.BitDepth, bpp = c.Channels; 
			bool inter = c.Interlaced; 
			bool Interlaced = inter; 
			// The first loop sizes the inflated stream exactly: each row is one filter-type byte
			// plus its packed bytes. Example: gray at depth 1, width 10, not interlaced gives
			// (10+7)/8 = 2 bytes, so 3 per row.
			long total = 0; 
			int nPass = Interlaced ? 7 : 1;
			for (int pass=0;pass<nPass;pass++) 
			{ 
				var (passW, passH) = PassDims(w, h, pass, Interlaced); 
				if (passW == 0 || passH == 0) continue; 
				long rowBytes = ((long)passW*bpp*depth + 7) / 8; 
				total += passH * (rowBytes + 1); 
			}
			// Both sizes are checked before Inflate and before the output array is allocated.
			if (total > BufferLimit || (long)w*h*bpp > BufferLimit) throw new InvalidDataException("PNG image too large to decode");
			var raw = Inflate(c.Idat, total); 
			// The output holds one byte per sample whatever the depth, in row-major image order.
			var out8 = new byte[(long)w*h*bpp]; 
			long p = 0;
			for (int pass=0;pass<nPass;pass++) 
			{ 
				var (passW, passH) = PassDims(w, h, pass, Interlaced); 
				if (passW == 0 || passH == 0) continue; 
				int rowBytes = (int)(((long)passW*bpp*depth + 7) / 8); 
				// p is passed by ref, so each pass reads on from where the previous pass stopped.
				Scatter(Unfilter(raw, ref p, passH, rowBytes, bpp, depth), out8, w, passW, passH, rowBytes, bpp, depth, Interlaced ? PassXStart[pass] : 0, Interlaced ? PassYStart[pass] : 0, Interlaced ? PassXStep[pass] : 1, Interlaced ? PassYStep[pass] : 1); 
			}
			return out8;
		}

		/// <summary>Scales PNG gray samples to 0..255:
		/// maximum bit depth is ScaleGray trivial, as is 8.  If bit depth is reduced (less 8)
		/// the samples are in the low end of the bit depth (e.g. 0,1,2...).  The minimum depth is 1,
		/// and converting 1 to 255 does not work, so instead multiply by (255/2^bitdepth-1) to scale the values
		/// to 0..255
		/// </summary>
		/// <exception cref="ArgumentNullException"></exception>
		internal static void ScaleGray(byte[] samples, int bitDepth)
		{
			ArgumentNullException.ThrowIfNull(samples);
			// Depths 8 and 16 already span 0..255, because Scatter keeps only the high byte of
			// 16-bit samples.
			if (bitDepth >= 8 || bitDepth <= 0) return; int max = (1 << bitDepth) - 1;
			// Example at depth 2: max is 3, so sample 2 becomes 2*255/3 = 170.
			for (int i=0;i<samples.Length;i++) samples[i] = (byte)(samples[i] * 255 / max);
		}
		
		internal static byte[]? ExpandTrnsAlpha(byte[] samples, int npix, int colorType, byte[] trns, byte[]? palette, int bitDepth)
		{
			ArgumentNullException.ThrowIfNull(samples); 
			ArgumentNullException.ThrowIfNull(trns); 
			// The alpha array is created at the first transparent pixel, so a null result means
			// every pixel is opaque.
			byte[]? a = null;
			switch(colorType) 
			{ 
			// indexed: tRNS is per palette entry
			case 3: 
				// Indices with no palette entry or no tRNS entry stay opaque.
				int nPal = (palette is not null ? palette.Length : 0) / 3; 
				for (int i=0;i<npix;i++) 
				{ 
					int idx = samples[i]; 
					if (idx < trns.Length && idx < nPal && trns[idx] != 0xFF) 
					{
						a ??= Full(npix); 
						a[i] = trns[idx]; 
					} 
				} 
				break; 
			// gray: trns is a single gray sample
			case 0: if (trns.Length < 2) return null; 
				// Rescale puts the key on the same scale that ScaleGray left the samples on.
				// Example at depth 4: key 5 becomes 85, as does sample 5.
				byte g = Rescale(BinaryPrimitives.ReadUInt16BigEndian(trns), bitDepth); 
				for (int i=0;i<npix;i++) 
				{ 
					if (samples[i]==g) 
					{
						a ??= Full(npix); 
						a[i]=0; 
					} 
				} 
				break; 
			// RGB: tRNS is one sample per channel
			case 2: if (trns.Length < 6) return null; 
				// At depth 16 each key is cut to its high byte, so the match compares high bytes
				// only.
				byte r = Rescale(BinaryPrimitives.ReadUInt16BigEndian(trns), bitDepth); 
				byte gChan = Rescale(BinaryPrimitives.ReadUInt16BigEndian(trns.AsSpan(2)), bitDepth); 
				byte b = Rescale(BinaryPrimitives.ReadUInt16BigEndian(trns.AsSpan(4)), bitDepth); 
				for (int i=0;i<npix;i++) 
				{ 
					if (samples[i*3]==r && samples[i*3+1]==gChan && samples[i*3+2]==b) 
					{
						a ??= Full(npix); 
						a[i]=0; 
					} 
				} 
				break; 
			default: return null;
			 }
			return a;
		}

		/// <summary>Decodes a PNG stream to an RGBA image
		/// </summary>
		/// <exception cref="InvalidDataException"></exception>
		public static RgbaImage Decode(ReadOnlySpan<byte> data)
		{
			// ReadChunks has already validated the header, so the samples are reconstructed
			// straight away.
			var png = ReadChunks(data);
			var raw = ReconstructScanlines(png); 
			int npix = png.Width*png.Height;
			if (png.ColorType==0) ScaleGray(raw, png.BitDepth);
			var trans = png.Transparency; 
			// Types 4 and 6 take alpha from their own samples instead.
			byte[]? alpha = (trans is not null && (png.ColorType==0 || png.ColorType==2 || png.ColorType==3)) ? ExpandTrnsAlpha(raw, npix, png.ColorType, trans, png.Palette, png.BitDepth) : null;
			// Type 6 samples are already R, G, B, A per pixel, so raw is returned as it is.
			if (png.ColorType==6) return new RgbaImage(png.Width, png.Height, raw);
			var rgba = new byte[npix*4]; var pal = png.Palette; int palN = (pal is not null ? pal.Length : 0) / 3;
			for (int i=0;i<npix;i++) 
			{
				int o = i*4; 
				switch(png.ColorType) 
				{
				case 0: rgba[o]=rgba[o+1]=rgba[o+2]=raw[i]; rgba[o+3]=255; break;
				case 2: rgba[o]=raw[i*3]; rgba[o+1]=raw[i*3+1]; rgba[o+2]=raw[i*3+2]; rgba[o+3]=255; break;
				// An index past the palette leaves RGB at zero from the new array and still sets
				// the pixel opaque.
				case 3: int idx=raw[i]; if (idx<palN) { rgba[o]=pal![idx*3]; rgba[o+1]=pal![idx*3+1]; rgba[o+2]=pal![idx*3+2]; } rgba[o+3]=255; break;
				// Reached for type 4, whose samples are gray and alpha pairs.
				default: rgba[o]=rgba[o+1]=rgba[o+2]=raw[i*2]; rgba[o+3]=raw[i*2+1]; break;
				}
				// tRNS alpha overrides the 255 set above.
				if (alpha is not null) rgba[o+3]=alpha[i];
			}
			return new RgbaImage(png.Width, png.Height, rgba);
		}

		// ---------------- helpers ----------------
		private static void DepthCodec(int colorType, int depth)
		{
			bool ok = colorType switch { 0 => depth is 1 or 2 or 4 or 8 or 16, 2 => depth is 8 or 16, 3 => depth is 1 or 2 or 4 or 8, 4 => depth is 8 or 16, 6 => depth is 8 or 16, _ => false };
			bool ok2 = colorType is 0 or 2 or 3 or 4 or 6;
			// The colour type is tested first, so an unknown type reports invalid data rather than
			// an unsupported depth.
			if (!ok2) throw new InvalidDataException($"PNG colour type {colorType} not valid");
			if (!ok) throw new NotSupportedException($"PNG colour type {colorType} at bit depth {depth} not supported");
		}

		private static (int pw,int ph) PassDims(int width,int height,int pass,bool Interlaced) 
		{
			// Ceiling division of the columns and rows left after the pass start. Example: width 3
			// in pass 1 (start 4, step 8) gives (3-4+7)/8 = 0, so that pass is skipped.
			if (!Interlaced) return (width,height); int pw=(width-PassXStart[pass]+PassXStep[pass]-1)/PassXStep[pass]; int ph=(height-PassYStart[pass]+PassYStep[pass]-1)/PassYStep[pass]; 
			return (Math.Max(0,pw),Math.Max(0,ph));
		}


		private static byte[] Unfilter(byte[] raw,ref long p,int height,int rowBytes,int bpp,int depth)
		{
			// Filters look back one whole pixel in bytes, which is 1 when a pixel takes less than
			// 8 bits. Example: RGB at depth 16 gives 3*16/8 = 6.
			int filterBpp = Math.Max(1,bpp*depth/8);
			var rows = new byte[(long)rowBytes*height];
			for (int y=0;y<height;y++)
			{
				// The +1 counts the row's filter-type byte.
				if (p+1+rowBytes>raw.Length) throw new InvalidDataException("PNG raster data truncated/corrupt");
				byte filter=raw[p++]; long cur=(long)y*rowBytes, prev=cur-rowBytes;
				for (int i=0;i<rowBytes;i++)
				{
					// Neighbours outside the image count as zero; all of them read bytes that are
					// already reconstructed.
					int left = i>=filterBpp ? rows[cur+i-filterBpp] : 0;
					int up_  = y>0 ? rows[prev+i] : 0;
					int upLeft = (y>0 && i>=filterBpp) ? rows[prev+i-filterBpp] : 0;
					int x = raw[p+i];
					// Average uses the halved sum rounded down; every result wraps modulo 256
					// below.
					int add = filter switch { 0=>x, 1=>x+left, 2=>x+up_, 3=>x+(left+up_)/2, 4=>x+Paeth(left,up_,upLeft), _=> throw new InvalidDataException($"bad filter {filter}") };
					rows[cur+i] = (byte)(add&0xFF);
				}
				p+=rowBytes;
			}
			return rows;
		}

		private static void Scatter(byte[] pass,byte[] out8,int width,int passW,int passH,int passRowBytes,int bpp,int depth,int xStart,int yStart,int xStep,int yStep)
		{
			for (int py=0;py<passH;py++) 
			{
				// Pass pixel (px, py) lands at image column xStart+px*xStep and row
				// yStart+py*yStep. Example: in pass 1, px 1 goes to column 12.
				long rowBase = (long)py*passRowBytes; int oy=yStart+py*yStep;
				for (int px=0;px<passW;px++) 
				{
					int ox = xStart+px*xStep; long di = ((long)oy*width+ox)*bpp;
					for (int ch=0;ch<bpp;ch++) 
					{
						int si = px*bpp+ch;
						// At depth 16 the first, high-order byte of each big-endian sample is
						// kept; below 8 bits PackSample extracts the value.
						out8[di+ch] = depth==8 ? pass[rowBase+si] : depth==16 ? pass[rowBase+si*2] : PackSample(pass,rowBase,si,depth);
					}
				}
			}
		}

		private static byte PackSample(byte[] row,long rowBase,int i,int depth)
		{
			// Samples are packed from the most significant bits. Example at depth 2 with i=5: byte
			// 1, shift 8-2-1*2 = 4, so bits 5..4.
			int perByte = 8/depth;
			byte b = row[rowBase + i/perByte];
			int shift = 8-depth-(i%perByte)*depth;
			return (byte)((b>>shift) & ((1<<depth)-1));
		}

		/// <summary>
		/// Maps a key the same way the samples were mapped: low byte at 8, high byte at 16,
		/// otherwise scaled like ScaleGray.
		/// </summary>
		private static byte Rescale(ushort value,int depth)
			=> depth==8 ? (byte)(value&0xFF) : depth==16 ? (byte)(value>>8) : (byte)((value & ((1<<depth)-1)) * 255 / ((1<<depth)-1));

		/// <summary>
		/// Alpha array set fully opaque for n pixels.
		/// </summary>
		private static byte[] Full(int n) { var a = new byte[n]; Array.Fill(a,(byte)0xFF); return a; }

		private static byte[] Inflate(byte[] data,long expected)
		{
			// Reads until the buffer is full; bytes past expected are never read, and short output
			// is rejected below.
			var result = new byte[(int)expected]; int filled = 0;
			try { using var s = new ZLibStream(new MemoryStream(data), CompressionMode.Decompress); int n; while (filled < result.Length && (n = s.Read(result,filled,result.Length-filled))>0) filled+=n; }
			catch (InvalidDataException ex) { throw new InvalidDataException("PNG deflate data corrupt",ex); }
			catch (IOException ex) { throw new InvalidDataException("PNG deflate data corrupt",ex); }
			if (filled<result.Length) throw new InvalidDataException("PNG raster data truncated/corrupt");
			return result;
		}

		private static int Paeth(int a,int b,int c) 
		{ 
			// Picks whichever neighbour is closest to a+b-c, with ties going to a, then b.
			// Example: a=10, b=20, c=15 gives pi 15 and pc 0, so c is returned.
			int pi=a+b-c; 
			int pa=Math.Abs(pi-a), pb=Math.Abs(pi-b), pc=Math.Abs(pi-c); 
			if (pa<=pb 
			&& pa<=pc) return a; 
			if (pb<=pc) return b; return c; 
		}
	}
}
