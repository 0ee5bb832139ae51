using AlnoTo.Pdf.Objects;
using AlnoTo.Pdf.Writer;

namespace AlnoTo.Pdf.Security;

/// <summary>
/// Adaptiert einen <see cref="ISecurityEncryptor"/> an den von <see cref="PdfObjectStore.Write"/>
/// erwarteten <see cref="IPdfEncryptor"/>.
/// </summary>
internal sealed class EncryptorAdapter : IPdfEncryptor
{
	private readonly ISecurityEncryptor _inner;

	/// <summary>
	/// Both methods pass through unchanged. Strings and streams are treated differently only if the
	/// inner encryptor does so.
	/// </summary>
	public EncryptorAdapter(ISecurityEncryptor encryptor) => _inner = encryptor;

	public byte[] EncryptString(ReadOnlySpan<byte> data, int objectNumber, int generation) =>
		_inner.EncryptString(data, objectNumber, generation);

	public byte[] EncryptStream(ReadOnlySpan<byte> data, int objectNumber, int generation) =>
		_inner.EncryptStream(data, objectNumber, generation);
}
