/*
 * Holds one gallery photo: a path, an optional caption, and its image bytes.
 */
using System;

namespace Wellavik.PDFTools.PhotoRendering;

public sealed record PhotoGalleryEntry(String Path, String? Caption, ReadOnlyMemory<Byte> Image);
