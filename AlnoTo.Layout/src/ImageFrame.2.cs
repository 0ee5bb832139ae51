using AlnoTo.Imaging;

namespace AlnoTo.Layout;

/// <summary>
/// Ein Rasterbild (JPEG oder PNG) wird in einem Rechteckrahmen platziert.
/// <para>
/// Die Bildmasse (<see cref="PixelWidth"/>/<see cref="PixelHeight"/>) werden im Konstruktor ermittelt
/// (<see cref="Rasterbild.Masse"/>) und bestimmen zusammen mit dem <see cref="ImageFit"/>-Modus, wie das Bild
/// in den zugewiesenen Rahmen eingepasst wird. Ungueltige Bilddaten werden mit einer
/// <see cref="ArgumentException"/> abgewiesen.
/// </para>
/// <para>
/// Ueber <see cref="ReplaceImageBytes"/> laesst sich das Bild austauschen; Position, Groesse und Dekoration
/// bleiben erhalten. Der Bildzuschnitt (<see cref="Crop"/>/<see cref="CropScale"/>/
/// <see cref="CropOffsetX"/>/<see cref="CropOffsetY"/>) laesst sich jederzeit neu setzen.
/// </para>
/// </summary>
public sealed class ImageFrame : LayoutObject
{
	/// <summary>
	/// Validation happens before any property is set, so a rejected image never leaves a partly
	/// initialised frame.
	/// </summary>
	public ImageFrame(ReadOnlyMemory<byte> imageBytes, ImageFit fit = ImageFit.Contain)
	{
		(int width, int height) masse;
		// Only decoding errors become an ArgumentException; any other exception from
		// Rasterbild.Masse passes through unchanged.
		try
		{
			masse = Rasterbild.Masse(imageBytes);
		}
		catch (Exception exception) when (exception is InvalidDataException or NotSupportedException)
		{
			throw new ArgumentException("Ungueltige oder nicht unterstuetzte Bilddaten (weder JPEG noch PNG).", nameof(imageBytes), exception);
		}
		// Zero or negative dimensions are rejected because Layout and WrapContentBounds divide by
		// PixelWidth and PixelHeight.
		if (masse.width <= 0 || masse.height <= 0)
		{
			throw new ArgumentException("Das Bild hat keine gueltigen Pixelmasse.", nameof(imageBytes));
		}
		ImageBytes = imageBytes;
		PixelWidth = masse.width;
		PixelHeight = masse.height;
		Fit = fit;
	}

	/// <summary>Verankerung des Bildes im Rahmen. Default <see cref="ImageAnchor.Center"/>.</summary>
	public ImageAnchor Alignment { get; set; } = ImageAnchor.Center;

	/// <summary>
	/// Rohdaten des JPEG- oder PNG-Bildes. Austauschbar per <see cref="ReplaceImageBytes"/>.
	/// </summary>
	public ReadOnlyMemory<byte> ImageBytes { get; private set; }

	/// <summary>Bildbreite in Pixeln (aus den Bilddaten ermittelt).</summary>
	public int PixelWidth { get; private set; }

	/// <summary>Bildhoehe in Pixeln (aus den Bilddaten ermittelt).</summary>
	public int PixelHeight { get; private set; }

	/// <summary>
	/// Verhalten bei abweichendem Seitenverhaeltnis. Default <see cref="ImageFit.Contain"/>.
	/// </summary>
	public ImageFit Fit { get; set; }

	/// <summary>
	/// Optionaler Pfad der Bildquelle; wird beim Klonen mitkopiert, vom Modell selbst aber nicht ausgewertet.
	/// </summary>
	public string SourcePath { get; set; }

	/// <summary>
	/// Skalierung des Bildausschnitts. <see cref="CropScale"/>=0 (Default) = kein Zuschnitt.
	/// </summary>
	public double CropScale { get; private set; }

	/// <summary>Horizontale Verschiebung des gerenderten Bildausschnitts.</summary>
	public double CropOffsetX { get; private set; }

	/// <summary>Vertikale Verschiebung des gerenderten Bildausschnitts.</summary>
	public double CropOffsetY { get; private set; }

	/// <summary>
	/// Setzt den Bildzuschnitt (<see cref="CropScale"/>/<see cref="CropOffsetX"/>/<see cref="CropOffsetY"/>).
	/// </summary>
	public ImageFrame Crop(double scale, double offsetX, double offsetY)
	{
		CropScale = scale;
		CropOffsetX = offsetX;
		CropOffsetY = offsetY;
		return this;
	}

	/// <summary>
	/// Tauscht die Rohdaten des Bildes aus. Die Bildmasse (<see cref="PixelWidth"/>/<see cref="PixelHeight"/>)
	/// werden neu ermittelt; Position, Groesse, Dekoration und <see cref="SourcePath"/> bleiben erhalten.
	/// Ungueltige Bilddaten werden mit einer <see cref="ArgumentException"/> abgewiesen.
	/// </summary>
	public void ReplaceImageBytes(ReadOnlyMemory<byte> imageBytes)
	{
		(int width, int height) masse;
		// These are the same checks as the constructor. If the new bytes are rejected, the
		// previous image, dimensions and crop stay as they were.
		try
		{
			masse = Rasterbild.Masse(imageBytes);
		}
		catch (Exception exception) when (exception is InvalidDataException or NotSupportedException)
		{
			throw new ArgumentException("Ungueltige oder nicht unterstuetzte Bilddaten (weder JPEG noch PNG).", nameof(imageBytes), exception);
		}
		if (masse.width <= 0 || masse.height <= 0)
		{
			throw new ArgumentException("Das Bild hat keine gueltigen Pixelmasse.", nameof(imageBytes));
		}
		ImageBytes = imageBytes;
		PixelWidth = masse.width;
		PixelHeight = masse.height;
		alpha = null;
		alphaSchonVersucht = false;
	}

	/// <inheritdoc/>
	public override LayoutObject Clone()
	{
		var clone = new ImageFrame(ImageBytes, Fit) { Alignment = Alignment, SourcePath = SourcePath };
		// CropScale 0 means no crop, so the clone keeps the default and Crop is not called.
		if (CropScale != 0) // Bildzuschnitt mitkopieren
		{
			clone.Crop(CropScale, CropOffsetX, CropOffsetY);
		}
		CopyBaseTo(clone);
		return clone;
	}

	/// <inheritdoc/>
	public override LayoutResult Layout(Size available)
	{
		// With AutoSize the frame height follows the image aspect ratio. For example, width 300
		// and 1200 x 800 pixels give a 300 x 200 frame.
		if (Sizing == SizingMode.AutoSize)
		{
			// Rahmen = Rahmenbreite im Seitenverhaeltnis des Bildes, ohne Breite die Pixelmasse.
			var size = FrameSize.Width > 0
				? new Size(FrameSize.Width, FrameSize.Width * PixelHeight / PixelWidth)
				: new Size(PixelWidth, PixelHeight);
			return new LayoutResult(size, size, null);
		}
		// Passt der konfigurierte Rahmen (+Toleranz) in den verfuegbaren Raum, bleibt er unveraendert —
		// sonst wird das ganze Bild als Rest weitergereicht.
		if (FrameSize.Width <= available.Width + FitTolerance && FrameSize.Height <= available.Height + FitTolerance)
		{
			return new LayoutResult(FrameSize, FrameSize, null);
		}

		// The remainder carries the image, fit, alignment and crop. This piece reports a used size
		// of 0 x 0, so the whole image moves on.
		var rest = new ImageFrame(ImageBytes, Fit) { Alignment = Alignment };
		if (CropScale > 0) // Bildzuschnitt beim Umbrechen erhalten
		{
			rest.Crop(CropScale, CropOffsetX, CropOffsetY);
		}
		return new LayoutResult(new Size(0, 0), FrameSize, rest);
	}

	/// <inheritdoc/>
	public override void Draw(IZeichenflaeche canvas, double originX, double originY)
	{
		ArgumentNullException.ThrowIfNull(canvas);
		var worldX = originX + X;
		var worldY = originY + Y;
		if (!double.IsFinite(worldX) || !double.IsFinite(worldY)
			|| !double.IsFinite(FrameSize.Width) || !double.IsFinite(FrameSize.Height)
			|| FrameSize.Width <= 0 || FrameSize.Height <= 0)
		{
			return; // nicht darstellbare Position/Groesse — nichts zeichnen
		}
		var rotation = double.IsFinite(Rotation) ? Rotation : 0;
		var opacity = double.IsFinite(Opacity) ? Opacity : 1.0;
		// Save and Restore run only when some canvas state changes. The same flag guards Restore,
		// so the pair always matches.
		var needsScope = rotation != 0 || opacity != 1.0 || BlendMode != null || DropShadow != null || FlipH || FlipV;
		if (needsScope)
		{
			canvas.Save();
			// Rotation and flips pivot around the frame centre.
			var cx = worldX + FrameSize.Width / 2;
			var cy = worldY + FrameSize.Height / 2;
			ApplyObjectTransform(canvas, rotation, cx, cy);
			if (opacity != 1.0)
			{
				canvas.SetOpacity(opacity);
			}
			if (BlendMode != null)
			{
				canvas.SetBlendMode(BlendMode);
			}
		}
		// Order matters here: shadow and glow go beneath the image, and front effects go on top.
		DrawDropShadow(canvas, worldX, worldY, FrameSize.Width, FrameSize.Height);
		DrawGlowBehind(canvas, worldX, worldY, FrameSize.Width, FrameSize.Height);
		DrawFeathered(canvas, worldX, worldY, FrameSize.Width, FrameSize.Height, (x, y) =>
		{
			// The placement uses the x and y that DrawFeathered passes to the callback.
			var placement = ImagePlacement.Frame(x, y, FrameSize.Width, FrameSize.Height).WithFit(Fit).WithAnchor(Alignment);
			if (CropScale > 0)
			{
				placement = placement.Crop(CropScale, CropOffsetX, CropOffsetY);
			}
			canvas.DrawImage(ImageBytes, placement);
		});
		DrawFrontEffects(canvas, worldX, worldY, FrameSize.Width, FrameSize.Height);
		if (needsScope)
		{
			canvas.Restore();
		}
	}

	// --- Bild-Textfluss (Konturflaeche) ---------------------------------------------------------
	// belegt wird der sichtbare Bildanteil im Rahmen; ohne WrapPolygon liefert der Alphakanal des Bildes
	// das Konturprofil.

	/// <inheritdoc/>
	protected override (double, double, double, double) WrapContentBounds()
	{
		if (FrameSize.Width <= 0 || FrameSize.Height <= 0 || PixelWidth <= 0 || PixelHeight <= 0)
		{
			return base.WrapContentBounds();
		}

		// belegter Bereich = sichtbarer Bildanteil (Fit, Verankerung, Zuschnitt), auf den Rahmen beschnitten.
		var platzierung = ImagePlacement.Frame(0, 0, FrameSize.Width, FrameSize.Height)
			.WithFit(Fit).WithAnchor(Alignment);
		if (CropScale > 0)
		{
			platzierung = platzierung.Crop(CropScale, CropOffsetX, CropOffsetY);
		}
		var (destX, destY, destW, destH) = ImageGeometry.Compute(platzierung, (double)PixelWidth / PixelHeight);
		if (!double.IsFinite(destX) || !double.IsFinite(destY) || !double.IsFinite(destW) || !double.IsFinite(destH))
		{
			return base.WrapContentBounds(); // nicht darstellbare Bildgeometrie — Fallback (vgl. Draw)
		}
		// Clamping to the frame works like this: an image spanning x from -20 to 120 in a 100-wide
		// frame occupies 0 to 100.
		var links = Math.Max(0, destX);
		var oben = Math.Max(0, destY);
		var rechts = Math.Min(FrameSize.Width, destX + destW);
		var unten = Math.Min(FrameSize.Height, destY + destH);
		if (rechts <= links || unten <= oben)
		{
			return base.WrapContentBounds(); // Bildbereich liegt ausserhalb des Rahmens — kein verwertbarer Bereich
		}
		return (links, oben, rechts - links, unten - oben);
	}

	/// <inheritdoc/>
	protected override ContourProfile? BuildContourProfile(double boxLeft, double boxBottom, double boxRight, double boxTop, TextWrapSettings wrap)
	{
		// konfiguriertes WrapPolygon: Basis-Ableitung
		if (WrapPolygon is not null)
		{
			return base.BuildContourProfile(boxLeft, boxBottom, boxRight, boxTop, wrap);
		}
		// ohne WrapPolygon: aus dem Alphakanal des Bildes
		EnsureAlpha();
		// alpha can still be null here when no opacity map could be derived.
		return ContourProfile.TryBuild(alpha, alphaBreite, alphaHoehe, boxLeft, boxBottom, boxRight, boxTop, wrap);
	}

	/// <summary>Deckkraftkarte samt Dimensionen — einmal aus <see cref="ImageBytes"/> abgeleitet, gecacht.</summary>
	private byte[]? alpha;
	private int alphaBreite;
	private int alphaHoehe;
	private bool alphaSchonVersucht;

	private void EnsureAlpha()
	{
		// The flag is set before decoding, so a failing or alpha-less image is not decoded again
		// on each wrap request. In that case alpha stays null.
		if (alphaSchonVersucht)
		{
			return;
		}
		// einmalig, auch ohne Erfolg
		alphaSchonVersucht = true;
		try
		{
			if (Rasterbild.Deckkraft(ImageBytes) is { } deckkraft)
			{
				(alpha, alphaBreite, alphaHoehe) = deckkraft;
			}
		}
		catch (Exception exception) when (exception is InvalidDataException or NotSupportedException)
		{
			// nicht dekodierbare Bilder bleiben ohne Alphakarte
		}
	}
}
