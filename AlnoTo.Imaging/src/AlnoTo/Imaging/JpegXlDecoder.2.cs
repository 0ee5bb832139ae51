/*
 * Decodes a lossless (modular) JPEG XL codestream into clamped, interleaved integer samples.
 * Decode takes the codestream out of a container if there is one, reads the image header, frame
 * header and table of contents, and rejects each feature outside the supported subset. It then
 * gives each section its own bit reader. Section 0 supplies the global tree, the entropy code and
 * the full-frame channels. The DC groups and then the AC groups each decode one tile into a small
 * image, undo that tile's transforms and copy the tile back into the shared frame channels. The
 * global transforms are undone last, and BaueBild builds the result.
 */
namespace AlnoTo.Imaging;

/// <summary>
/// Dekodiert einen JPEG-XL-Codestream.
/// </summary>
/// <remarks>
/// <para>
/// Es wird <b>nur</b> der verlustfreie (modulare) Pfad unterstuetzt. Der verlustbehaftete
/// Pfad (VarDCT) wird nicht dekodiert.
/// </para>
/// <para>
/// Der modulare Pfad gliedert sich in drei Stufen: das Auskundschaften (Entropiecode, Baum,
/// Abschnitte), das Dekodieren der einzelnen Gruppen mit den umgekehrten Verwandlungen und
/// das Zusammensetzen der belegten Kanaele in Zeilenreihenfolge.
/// </para>
/// </remarks>
public static class JpegXlDecoder
{
	/// <summary>Anzahl der vordefinierten Quantisierungstafeln im Rahmenkopf.</summary>
	private const int NumQuantTables = 17;

	/// <summary>Dekodiert die Daten und liefert die Bildwerte mit ihrem Farbbild.</summary>
	public static JpegXlDecodedImage Decode(ReadOnlySpan<byte> daten)
	{
		byte[] codestream = JpegXlContainer.ExtractCodestream(daten);

		// 1. Rahmenkopf und das Ende des Bildkopfs.
		(JpegXlImageInfo info, JpegXlBitReader leser) = JpegXlImageHeader.ReadHeaders(codestream);

		if (info.ExponentBitsPerSample != 0)
			throw new NotSupportedException("JPEG XL: Gleitkomma-Abtastwerte werden nicht dekodiert.");
		// The 24-bit limit keeps `(1 << BitsPerSample) - 1` in BaueBild a positive int.
		if (info.BitsPerSample is < 1 or > 24)
			throw new NotSupportedException(
				$"JPEG XL: {info.BitsPerSample} Bit je Abtastwert werden nicht dekodiert.");

		JpegXlFrameHeader rahmen = JpegXlFrameReader.Read(leser, info);

		if (rahmen.Encoding != JpegXlFrameEncoding.Modular)
			throw new NotSupportedException(
				"JPEG XL: verlustbehaftete Dateien (VarDCT) werden nicht dekodiert — nur der modulare Pfad.");

		if (rahmen.Flags != 0)
			throw new NotSupportedException(
				"JPEG XL: Flicken, Kurven, Rauschen und DC-Rahmen werden nicht dekodiert.");
		if (rahmen.Upsampling != 1)
			throw new NotSupportedException("JPEG XL: hochgerechnete Rahmen werden nicht dekodiert.");
		if (rahmen.ColorTransform == JpegXlColorTransform.YCbCr)
			throw new NotSupportedException(
				"JPEG XL: die Luma/Farbdifferenz-Trennung wird nicht dekodiert.");
		if (rahmen.CustomSizeOrOrigin)
			throw new NotSupportedException("JPEG XL: ein Rahmen mit eigener Groesse wird nicht dekodiert.");
		if (info.HasPreview)
			throw new NotSupportedException("JPEG XL: eine Vorschau wird nicht dekodiert.");
		foreach (var zk in info.ExtraChannelList)
			if (zk.DimensionShift != 0)
				throw new NotSupportedException(
					"JPEG XL: verkleinerte Zusatzkanaele werden nicht dekodiert.");

		// The number of table-of-contents entries follows from the group counts, the DC group
		// counts and the number of passes in the frame.
		var masse = JpegXlFrameDimensions.From(info.Width, info.Height, rahmen);
		var abschnitte = JpegXlFrameReader.NumTocEntries(masse.NumGroups, masse.NumDcGroups,
			(int)rahmen.NumPasses);
		(long[] groessen, uint[] letzte) = JpegXlFrameReader.ReadToc(leser, abschnitte);

		// 2. Anfaenge der Abschnitte im Codestream.
		var anfang = (int)(leser.BitPosition / 8);
		var lesegeraete = new JpegXlBitReader[abschnitte];
		for (var n = 0; n < abschnitte; n++)
		{
			// groessen[n] is used as the offset of section n from anfang, and letzte[n] as its
			// length. For example, anfang 40, offset 100 and length 30 give bytes 140 to 170.
			var a = anfang + groessen[n];
			var b = a + letzte[n];
			if (a < 0 || b > codestream.Length || b < a)
				throw new InvalidDataException("JPEG XL: ein Abschnitt liegt ausserhalb des Codestreams.");
			lesegeraete[n] = new JpegXlBitReader(codestream.AsSpan((int)a, (int)(b - a)));
		}

		// With a single entry, every stage reads in turn from the same reader, so the global data,
		// the DC groups and the AC groups must be decoded in exactly this order.
		var ohneAufteilung = abschnitte == 1;

		// 3. Das Bild: der Kopf steht in Abschnitt 0 vor den Bildteilen.
		JpegXlModularImage bild = LiesGesamtangaben(lesegeraete[0], info, masse, out var baum, out var code, out var wp);

		// 4. Die Gleichstromgruppen und die Wechselstromgruppen nach Stufen.
		for (var g = 0; g < masse.NumDcGroups; g++)
			LiesGruppe(ohneAufteilung ? lesegeraete[0] : lesegeraete[1 + g], bild, masse, g,
				minShift: 3, maxShift: 1000, stromNummer: 1 + masse.NumDcGroups + g, dcGruppe: true,
				baum, code, wp);
		// DC group g uses section 1+g and takes channels shifted by 3 or more. AC group g uses
		// section 2+NumDcGroups+g and takes shifts 0 to 2. With 4 DC groups, AC group 0 reads
		// section 6 and uses stream 1+12+17+0 = 30.
		for (var g = 0; g < masse.NumGroups; g++)
		{
			var gruppenLeser = ohneAufteilung
				? lesegeraete[0]
				: lesegeraete[2 + masse.NumDcGroups + g];
			var stromNummer = 1 + 3 * masse.NumDcGroups + NumQuantTables + g;
			LiesGruppe(gruppenLeser, bild, masse, g, minShift: 0, maxShift: 2, stromNummer, dcGruppe: false,
				baum, code, wp);
		}

		// 5. Die umgekehrten Verwandlungen auf das zugeschnittene Bild.
		JpegXlModularTransforms.UndoAll(bild, wp);

		return BaueBild(bild, info);
	}

	private static JpegXlModularImage LiesGesamtangaben(JpegXlBitReader leser, JpegXlImageInfo info,
		JpegXlFrameDimensions masse, out List<JpegXlTreeNode>? baum, out JpegXlAnsCode? code,
		out JpegXlWeightedHeader wpKopf)
	{
		// A cleared bit means three f16 values follow. They are read and discarded only to keep
		// the reader aligned.
		var xybOriginale = !leser.ReadBool();
		if (xybOriginale)
			for (var k = 0; k < 3; k++)
				leser.ReadF16();

		baum = null;
		code = null;
		// If this bit is clear, baum and code stay null.
		if (leser.Read(1) != 0)
		{
			// This caps the tree size. A 256x256 image with 3 channels gives 1024 + 196608/16 =
			// 13312, which is below 2^22.
			long groesse = Math.Min(1L << 22,
				1024L + (long)masse.Width * masse.Height * info.TotalChannels / 16);
			baum = JpegXlModularTree.Decode(leser, groesse);
			// A tree with 7 nodes gives (7+1)/2 = 4 histogram contexts.
			code = JpegXlEntropy.ReadHistograms(leser, (baum.Count + 1) / 2, false);
		}

		var farben = info.ColourChannels;
		var bild = new JpegXlModularImage { Width = masse.Width, Height = masse.Height, BitDepth = info.BitsPerSample };
		for (var k = 0; k < farben + info.ExtraChannels; k++)
			bild.Channels.Add(new JpegXlModularChannel(masse.Width, masse.Height, 0, 0));

		var optionen = new JpegXlModularOptions { MaxChannelSize = masse.GroupDim };
		JpegXlModularGroupHeader kopf = JpegXlModularDecoder.Decode(leser, bild, 0, optionen, baum, code);
		wpKopf = kopf.WpHeader;
		return bild;
	}

	private static void LiesGruppe(JpegXlBitReader leser, JpegXlModularImage bild,
		JpegXlFrameDimensions masse, int gruppe, int minShift, int maxShift, int stromNummer,
		bool dcGruppe, List<JpegXlTreeNode>? baum, JpegXlAnsCode? code, JpegXlWeightedHeader wpKopf)
	{
		// Gruppen am Rand sind kleiner.
		var breite = dcGruppe ? masse.GroupDim * 8 : masse.GroupDim;
		var spalten = dcGruppe ? masse.DcGroupsX : masse.GroupsX;
		// This maps a group number to its tile origin. With GroupDim 256 and 4 columns, group 5
		// gives gx 1, gy 1 and origin (256, 256). A last column at x0 768 in a 1000-wide frame is
		// 232 wide.
		var gx = gruppe % spalten;
		var gy = gruppe / spalten;
		var x0 = gx * breite;
		var y0 = gy * breite;

		var gruppenbild = new JpegXlModularImage
		{
			Width = Math.Min(breite, masse.Width - x0),
			Height = Math.Min(breite, masse.Height - y0),
			BitDepth = bild.BitDepth
		};

		// Zu dieser Gruppe gehoerende Kanaele mit ihrem Ausschnitt.
		var g = bild.MetaChannels;
		// The loop skips the leading channels that fit within one group and stops at the first
		// larger one. Only channels from that index on are decoded by the groups.
		for (; g < bild.Channels.Count; g++)
		{
			var kanal = bild.Channels[g];
			if (kanal.W > masse.GroupDim || kanal.H > masse.GroupDim)
				break;
		}
		var entnommen = new List<int>();
		for (var k = g; k < bild.Channels.Count; k++)
		{
			var kanal = bild.Channels[k];
			// The smaller of a channel's two shifts decides whether the DC pass or the AC pass
			// takes it.
			var stufe = Math.Min(kanal.HShift, kanal.VShift);
			if (stufe > maxShift || stufe < minShift)
				continue;
			(var bx, var by, var w, var h) = Ausschnitt(kanal, x0, y0, breite);
			if (w == 0 || h == 0)
				continue;
			gruppenbild.Channels.Add(new JpegXlModularChannel(w, h, kanal.HShift, kanal.VShift));
			// Group channel k belongs to frame channel entnommen[k], and the copy-back loop pairs
			// them by this position.
			entnommen.Add(k);
		}

		if (gruppenbild.Channels.Count == 0)
			return;

		var optionen = new JpegXlModularOptions();
		JpegXlModularGroupHeader kopf = JpegXlModularDecoder.Decode(leser, gruppenbild, stromNummer,
			optionen, baum, code);
		// Die umgekehrten Verwandlungen der Gruppe.
		JpegXlModularTransforms.UndoAll(gruppenbild,
			kopf.UseGlobalTree ? wpKopf : kopf.WpHeader);

		// In den Platz auf dem Rahmen zurueckkopieren.
		for (var k = 0; k < entnommen.Count && k < gruppenbild.Channels.Count; k++)
		{
			var ziel = bild.Channels[entnommen[k]];
			var quelle = gruppenbild.Channels[k];
			(var bx, var by, var w, var h) = Ausschnitt(ziel, x0, y0, breite);
			for (var zeile = 0; zeile < h && zeile < quelle.H; zeile++)
			{
				Array.Copy(quelle.Pixel, zeile * quelle.W,
					ziel.Pixel, (by + zeile) * ziel.W + bx, Math.Min(w, quelle.W));
			}
		}
	}

	/// <summary>
	/// Liefert den Ausschnitt eines Kanals zu einem Gruppenfeld auf der Rahmennetzflaeche des
	/// Bildes samt Verkleinerung. Ist der Ausschnitt leer, sind alle Werte <c>0</c>.
	/// </summary>
	private static (int X, int Y, int Weite, int Hoehe) Ausschnitt(JpegXlModularChannel k,
		int x0, int y0, int dim)
	{
		// The tile is scaled down by the channel's shifts. With x0 512, HShift 1 and dim 256, x is
		// 256 and w is 128, and w is then cut to the channel's remaining width.
		var x = x0 >> k.HShift;
		var y = y0 >> k.VShift;
		var w = dim >> k.HShift;
		var h = dim >> k.VShift;
		w = Math.Max(0, Math.Min(w, k.W - x));
		h = Math.Max(0, Math.Min(h, k.H - y));
		// A tile origin beyond the channel yields (0, 0, 0, 0), and callers skip it.
		if (x >= k.W || y >= k.H)
			return (0, 0, 0, 0);
		return (x, y, w, h);
	}

	private static JpegXlDecodedImage BaueBild(JpegXlModularImage bild, JpegXlImageInfo info)
	{
		var farben = info.ColourChannels;
		var zusatz = info.ExtraChannels;
		var kanaele = farben + zusatz;
		if (bild.Channels.Count < kanaele)
			throw new InvalidDataException("JPEG XL: es fehlen Kanaele nach dem Dekodieren.");

		var breite = info.Width;
		var hoehe = info.Height;
		// The product is formed in long so that the size check cannot itself overflow int.
		if ((long)breite * hoehe * kanaele > int.MaxValue)
			throw new InvalidDataException("JPEG XL: das Bild ist unbrauchbar gross.");

		var abtastwerte = new int[breite * hoehe * kanaele];
		var hoechst = (1 << info.BitsPerSample) - 1;
		for (var k = 0; k < kanaele; k++)
		{
			var kanal = bild.Channels[k];
			// Channels may be wider than the image, so each row is read with the channel width as
			// its stride.
			if (kanal.W < breite || kanal.H < hoehe)
				throw new InvalidDataException("JPEG XL: ein Kanal ist kleiner als das Bild.");
			for (var zeile = 0; zeile < hoehe; zeile++)
			{
				var quelle = zeile * kanal.W;
				// Sample (zeile, spalte, k) lands at (zeile*breite+spalte)*kanaele+k. With width 4
				// and 3 channels, row 1, column 2, channel 1 goes to index 19.
				var ziel = zeile * breite * kanaele + k;
				for (var spalte = 0; spalte < breite; spalte++)
					abtastwerte[ziel + spalte * kanaele] =
						Math.Clamp(kanal.Pixel[quelle + spalte], 0, hoechst);
			}
		}

		// alpha is the index of the first alpha channel in the extra-channel list, or -1 if there
		// is none.
		var alpha = -1;
		for (var k = 0; k < info.ExtraChannelList.Count; k++)
			if (info.ExtraChannelList[k].Type == JpegXlExtraChannelType.Alpha)
			{
				alpha = k;
				break;
			}

		return new JpegXlDecodedImage(breite, hoehe, farben, zusatz, info.BitsPerSample, abtastwerte, alpha);
	}
}
