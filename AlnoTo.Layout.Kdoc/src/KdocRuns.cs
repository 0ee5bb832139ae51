/*
 * Describes fill sources as plain data. A tiling pattern carries cell size, step and raw content
 * bytes. A mesh shading carries packed binary data with its bit widths and decode ranges. An image
 * fill carries source, mode, crop, fill rectangle and tile offset and scale. Properties pass
 * values straight to and from fields without checks.
 */
using System;
using System.Collections.Generic;

namespace AlnoTo.Layout.Kdoc;
public sealed class KdocTilingPattern {
    private double width;
    private double height;
    private double xStep;
    private double yStep;
    /// <summary>
    /// Array.Empty supplies a shared zero-length array, so a new pattern has empty content without
    /// allocating. Once set, the getter returns the stored array itself, so writes through it
    /// change this pattern's content.
    /// </summary>
    private byte[] content = Array.Empty<byte>();

    public double Width { get => this.width; set => this.width = value; }
    public double Height { get => this.height; set => this.height = value; }
    public double XStep { get => this.xStep; set => this.xStep = value; }
    public double YStep { get => this.yStep; set => this.yStep = value; }
    public byte[] Content { get => this.content; set => this.content = value; }
}

public sealed class KdocMeshShading {
    private int shadingType;
    private MeshColorSpaceKind colorSpaceKind;
    private int bitsPerCoordinate;
    private int bitsPerComponent;
    private int bitsPerFlag;
    /// <summary>
    /// Decode and data start as shared empty arrays. The bit-width fields start at 0 until a caller
    /// sets them.
    /// </summary>
    private IReadOnlyList<double> decode = Array.Empty<double>();
    private byte[] data = Array.Empty<byte>();
    /// <summary>
    /// VerticesPerRow is nullable, so an unset value is distinct from an explicit 0.
    /// </summary>
    private int? verticesPerRow;

    public int ShadingType { get => this.shadingType; set => this.shadingType = value; }
    public MeshColorSpaceKind ColorSpaceKind { get => this.colorSpaceKind; set => this.colorSpaceKind = value; }
    public int BitsPerCoordinate { get => this.bitsPerCoordinate; set => this.bitsPerCoordinate = value; }
    public int BitsPerComponent { get => this.bitsPerComponent; set => this.bitsPerComponent = value; }
    public int BitsPerFlag { get => this.bitsPerFlag; set => this.bitsPerFlag = value; }
    public IReadOnlyList<double> Decode { get => this.decode; set => this.decode = value; }
    public int? VerticesPerRow { get => this.verticesPerRow; set => this.verticesPerRow = value; }
    public byte[] Data { get => this.data; set => this.data = value; }
}

public sealed class KdocImageFill {
    private string source;
    private ShapeImageFillMode mode;
    private IReadOnlyList<double> sourceCrop;
    private IReadOnlyList<double> fillRect;
    private double tileOffsetX;
    private double tileOffsetY;
    /// <summary>
    /// Tile scales default to 1.0 while tile offsets default to 0.
    /// </summary>
    private double tileScaleX = 1.0;
    private double tileScaleY = 1.0;

    public string Source { get => this.source; set => this.source = value; }
    public ShapeImageFillMode Mode { get => this.mode; set => this.mode = value; }
    public IReadOnlyList<double> SourceCrop { get => this.sourceCrop; set => this.sourceCrop = value; }
    public IReadOnlyList<double> FillRect { get => this.fillRect; set => this.fillRect = value; }
    public double TileOffsetX { get => this.tileOffsetX; set => this.tileOffsetX = value; }
    public double TileOffsetY { get => this.tileOffsetY; set => this.tileOffsetY = value; }
    public double TileScaleX { get => this.tileScaleX; set => this.tileScaleX = value; }
    public double TileScaleY { get => this.tileScaleY; set => this.tileScaleY = value; }
}
