/*
 * Carries an image's raw bytes with its width and height as flow content.
 */
namespace AlnoTo.Layout;

public sealed record FlowImageItem(
	ReadOnlyMemory<byte> Bytes, double Width, double Height)
	: FlowContentItem;
