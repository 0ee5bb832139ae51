/*
 * Holds three fixed license-checking values as public constants and computes nothing itself. They
 * are a 64-digit hex value named as a SHA-256 digest, a dotted object identifier, and a Base64
 * public key.
 */
using AlnoTo.Krypto;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
namespace AlnoTo.Licensing{
	public static class LicenseKeys{
		/// <summary>
		/// Sixty-four uppercase hex digits encode 32 bytes, the length of a SHA-256 digest, so any
		/// comparison needs uppercase hex or a case-insensitive check.
		/// </summary>
		public const string StelleRootSha256 = "68F0091C3E0CAA66C2A8479233A35055333645733EAD5F8830BD909E9C60D843";
		// OID 2.25.147696104456295304205526185024949017709
		public const string LizenzsignaturOid = "2.25.147696104456295304205526185024949017709";
		/// <summary>
		/// This is Base64 text of a DER SubjectPublicKeyInfo, so it must be decoded to bytes before
		/// ImportSubjectPublicKeyInfo can load it.
		/// </summary>
		public const string AuthorPublicKeySpki = "MIICIjANBgkqhkiG9w0BAQEFAAOCAg8AMIICXeNRIrHZfzazN1UgDc+/UVSvngL/5vQttcaKsignEpZp6HUKwJr5HK2zJhOL7tPFOkQ53bbmHR9bDr1yFSmDZ7wMTGyx2dK/t79P9BjUR41MaJq/R494PnXBfXaZoPhjuRv+pUn+E0wmUPi5WgpoyiGLN/vVgjwq+i2EYZv1/QTNKvEvz5WNRc1fmHs6iaAXh73c40gU2JChUnECEGE9J4TEtFQOZqk8IbExlefQaQQNZcd+mXXDbvuhO5NhAsFZyNBQnZFT7qhc/u/GHeezed2JvSaKd7QeMXxKf3CZv/paPe4qM0UIg9mlif3NytHLxeeKbWhGzFrL5E8qz/M5BP/+gYhDsixU7xMvKFZ2g4qNIeZVUUjxgXznLXww9UjDx0c/ZQfQtMUn+JDWoWikXIBk3ZwkAJ+o5yNM8U7wgIWSwB9fQAE79vm7CnlGr7jXDvvFigd78F6BKBx3Zo7k4zIOucfGN1yFrf5hGFATIyAoV8C6NjJogv0UfDlg7oDQDELoTnSiwMGcrlgzTWBAwJ3Iz2o5/vGs8DJNOcwtBc1WEB9VSRF6ygOW+x7FJogPeD2UDL3D0T1AeWNWcGII7HWWdEHkiP6k94TaWDrsCGl0qhzi0nfGlLUz5r/3L4R1VdcMPO2eFQ4hCc8sM7w/L9Ab2Vd9eLBV89fLjIDN37vv3Puu0yRVOiBFNL==";
	}
}
