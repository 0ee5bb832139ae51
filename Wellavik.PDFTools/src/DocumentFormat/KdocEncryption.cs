/*
 * Packs Kdoc parts into a password-protected container and opens such containers again. Encrypt
 * turns the texts and resources into a length-prefixed binary package, encrypts it with AES-CBC
 * under a key derived from the password and a fresh random salt, and appends an HMAC-SHA256.
 * Decrypt reads the same layout back: it checks the magic and the minimum length, then checks the
 * HMAC in fixed time, and only then decrypts and unpacks. Failures at these stages are raised as
 * KdocException. Aes256 offers the two operations through the KdocVerschluesselung base type.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using AlnoTo.Layout;
using AlnoTo.Layout.Kdoc;

namespace Wellavik.PDFTools.DocumentFormat;

/// <summary>Verschlüsselte Kdoc-Behälter: die Teile (Texte und Ressourcen) werden zu einem
/// Paket geschrieben und mit AES-256 / CBC / PKCS7 verschlüsselt; die Schlüssel werden per
/// PBKDF2 (SHA-256) aus dem Passwort und einem zufälligen Salz abgeleitet, die Integrität
/// sichert ein HMAC-SHA256 über Kennung, Salz, IV und Chiffrat.</summary>
internal static class KdocEncryption {
   private static readonly byte[] Magic = "KDOCENC1"u8.ToArray();

   /// <summary>
   /// Container layout is 8 magic bytes, 16 salt, 16 IV, the cipher, then 32 MAC bytes; the 32-byte
   /// key selects AES-256.
   /// </summary>
   private const int SaltBytes = 16, IvBytes = 16, KeyBytes = 32, MacBytes = 32;
   /// <summary>
   /// Encrypt and Decrypt must use the same count, because changing it makes existing containers
   /// fail the HMAC check.
   /// </summary>
   private const int Iterations = 200_000; // PBKDF2-HMAC-SHA256

   /// <summary>Verschlüsselt die Teile zu einem Behälter
   /// (Kennung, Salz, IV, Chiffrat und HMAC).</summary>
   internal static byte[] Encrypt(KdocParts parts, string password) {
      var plain = Pack(parts);
      var salt = RandomNumberGenerator.GetBytes(SaltBytes);
      var iv = RandomNumberGenerator.GetBytes(IvBytes);
      // One PBKDF2 call yields 64 bytes: the first half becomes the AES key and the second half
      // the HMAC key.
      var (key, macKey) = DeriveKeys(password, salt);

      var cipher = EncryptWith(key, iv, plain);
      using var output = new MemoryStream();
      output.Write(Magic);
      output.Write(salt);
      output.Write(iv);
      output.Write(cipher);
      // The MAC also covers the magic, salt and IV, so any change to the header is detected as
      // well as a change to the cipher.
      var mac = HmacOver(macKey, Magic, salt, iv, cipher);
      output.Write(mac);
      return output.ToArray();
   }

   /// <summary>Öffnet einen verschlüsselten Behälter. Fehlende Kennung, falsches Passwort
   /// oder Beschädigung führen zu einer <see cref="KdocException"/>.</summary>
   internal static KdocParts Decrypt(ReadOnlySpan<byte> container, string password) {
      // 8 + 16 + 16 + 32 = 72 bytes, the smallest length that holds every fixed field.
      var headLen = Magic.Length + SaltBytes + IvBytes + MacBytes;
      if (container.Length < headLen || !container[..Magic.Length].SequenceEqual(Magic))
         throw new KdocException("Das ist kein verschluesselter .kdoc-Behaelter (die Kennung fehlt oder die Datei ist zu kurz).");

      var position = Magic.Length;
      var salt = container.Slice(position, SaltBytes).ToArray(); position += SaltBytes;
      var iv = container.Slice(position, IvBytes).ToArray(); position += IvBytes;
      // The cipher is whatever lies between the IV and the trailing MAC; for a 120-byte container
      // that is 120 - 40 - 32 = 48 bytes.
      var cipherLen = container.Length - position - MacBytes;
      var cipher = container.Slice(position, cipherLen).ToArray();
      var storedMac = container.Slice(position + cipherLen, MacBytes).ToArray();

      var (key, macKey) = DeriveKeys(password, salt);
      var expectedMac = HmacOver(macKey, Magic, salt, iv, cipher);
      // A wrong password derives a different MAC key, so it is rejected here before any decryption
      // is tried; FixedTimeEquals keeps the comparison time independent of where the bytes differ.
      if (!CryptographicOperations.FixedTimeEquals(expectedMac, storedMac))
         throw new KdocException("Der Behaelter liess sich nicht oeffnen: falsches Passwort oder beschaedigte Datei (die Integritaetspruefung schlug fehl).");

      byte[] plain;
      try { plain = DecryptWith(key, iv, cipher); }
      catch (CryptographicException cexc) {
         throw new KdocException("Der Behaelter liess sich nicht entschluesseln (falsches Passwort oder beschaedigt).", cexc);
      }
      return Unpack(plain);
   }

   /// <summary>Meldet, ob die Bytes mit der Kennung eines verschlüsselten Behälters beginnen.</summary>
   internal static bool LooksEncrypted(ReadOnlySpan<byte> data) =>
      data.Length >= Magic.Length && data[..Magic.Length].SequenceEqual(Magic);

   // -- Kryptographie & Überführung --------------------------------------

   private static byte[] EncryptWith(byte[] key, byte[] iv, byte[] plain) {
      using var aes = Aes.Create();
      aes.Key = key;
      return aes.EncryptCbc(plain, iv, PaddingMode.PKCS7);
   }

   private static byte[] DecryptWith(byte[] key, byte[] iv, byte[] cipher) {
      using var aes = Aes.Create();
      aes.Key = key;
      return aes.DecryptCbc(cipher, iv, PaddingMode.PKCS7);
   }

   private static (byte[] Key, byte[] MacKey) DeriveKeys(string password, byte[] salt) {
      // A null password is treated as an empty one; salt and iteration count must match those used
      // by Encrypt.
      var material = Rfc2898DeriveBytes.Pbkdf2(
         Encoding.UTF8.GetBytes(password ?? string.Empty), salt, Iterations, HashAlgorithmName.SHA256, KeyBytes * 2);
      return (material[..KeyBytes], material[KeyBytes..]);
   }

   /// <summary>HMAC-SHA256 über eine Folge von Bytefolgen
   /// (Stück für Stück, ohne sie aneinanderzuhängen).</summary>
   private static byte[] HmacOver(byte[] key, params byte[][] chunks) {
      using var mac = new HMACSHA256(key);
      foreach (var chunk in chunks)
         mac.TransformBlock(chunk, 0, chunk.Length, null, 0);
      // Finishing with an empty final block completes the hash, so Hash is set when it is read.
      mac.TransformFinalBlock([], 0, 0);
      return mac.Hash!;
   }

   // -- Paketform der Teile -----------------------------------------

   private static byte[] Pack(KdocParts parts) {
      using var stream = new MemoryStream();
      using (var writer = new BinaryWriter(stream, Encoding.UTF8, leaveOpen: true)) {
         // Package format: an Int32 count, then for each entry an Int32 length with the UTF-8 key
         // and an Int32 length with the value bytes; resources follow in the same form.
         writer.Write(parts.Texts.Count);
         // Ordinal key order makes the package bytes the same for equal parts, whatever order the
         // dictionary holds them in.
         foreach (var (key, value) in parts.Texts.OrderBy(kv => kv.Key, StringComparer.Ordinal)) {
            WriteString(writer, key);
            WriteBytes(writer, Encoding.UTF8.GetBytes(value));
         }
         writer.Write(parts.Resources.Count);
         foreach (var (key, value) in parts.Resources.OrderBy(kv => kv.Key, StringComparer.Ordinal)) {
            WriteString(writer, key);
            WriteBytes(writer, value.ToArray());
         }
         // Flushing before ToArray makes sure all buffered writer output is in the stream.
         writer.Flush();
         return stream.ToArray();
      }
   }

   private static KdocParts Unpack(byte[] plain) {
      var result = new KdocParts();
      try {
         using var stream = new MemoryStream(plain);
         using var reader = new BinaryReader(stream, Encoding.UTF8, leaveOpen: true);
         var textCount = reader.ReadInt32();
         // A key that appears twice keeps only its last value.
         for (var i = 0; i<textCount; i++) result.Texts[ReadString(reader)] = Encoding.UTF8.GetString(ReadBytes(reader));
         var resourceCount = reader.ReadInt32();
         for (var i = 0; i<resourceCount; i++) result.Resources[ReadString(reader)] = ReadBytes(reader);
      } catch (Exception exc) when (exc is EndOfStreamException or IOException or OverflowException or ArgumentOutOfRangeException) {
         throw new KdocException("Der entschluesselte Inhalt ist beschaedigt (das Paket liess sich nicht lesen).", exc);
      }
      return result;
   }

   private static void WriteString(BinaryWriter writer, string value) => WriteBytes(writer, Encoding.UTF8.GetBytes(value));

   private static void WriteBytes(BinaryWriter writer, byte[] data) {
      writer.Write(data.Length);
      writer.Write(data);
   }

   private static string ReadString(BinaryReader reader) => Encoding.UTF8.GetString(ReadBytes(reader));

   private static byte[] ReadBytes(BinaryReader reader) {
      var count = reader.ReadInt32();
      // Lengths below 0 or above 64 MiB (67,108,864 bytes) are rejected before any buffer is
      // allocated; this KdocException passes through Unpack's catch filter unchanged.
      if (count < 0 || count > 64 * 1024 * 1024) throw new KdocException("Eine Teilgroesse im Paket ist unplausibel.");
      return reader.ReadBytes(count);
   }

   /// <summary>AES-256-Verfahren für verschlüsselte Kdoc-Behälter.</summary>
   internal sealed class Aes256 : KdocVerschluesselung {
      /// <summary>
      /// Both methods only forward to the static Encrypt and Decrypt, so the container format is
      /// the same either way.
      /// </summary>
      public override byte[] Verschluessele(KdocParts teile, string passwort) => KdocEncryption.Encrypt(teile, passwort);
      public override KdocParts Entschluessele(ReadOnlySpan<byte> behaelter, string passwort) => KdocEncryption.Decrypt(behaelter, passwort);
   }
}
