/*
 * Checks the Cryptography helper: text and files encrypted with a password and a vector come back
 * unchanged on decryption, and a different password does not restore the text. The MD5 helpers are
 * checked to agree for text, a file and a stream, and TrimTrailingEq is checked to drop the base64
 * padding. TrimTrailingEq is static, so its test restores it in finally to keep it from affecting
 * other tests.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Xunit;

namespace CyvaRia.Tests
{
	public class CryptographyTests
	{
		private readonly string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;

		[Fact]
		public void TextAndFileAreEncryptedAndDecryptedBack()
		{
			var crypto = new Cryptography("password", "vector");
			string encrypted = crypto.Encrypt("Photos of 2015");
			Assert.NotEqual("Photos of 2015", encrypted);
			// The static and instance calls give equal output for equal input, so encryption is
			// deterministic for a given password and vector.
			Assert.Equal(encrypted, Cryptography.Encrypt("Photos of 2015", "password", "vector"));
			Assert.Equal("Photos of 2015", crypto.Decrypt(encrypted));
			Assert.Equal("", crypto.Encrypt(""));

			string path = Path.Combine(dir, "data.bin");
			// A fixed seed gives the same 700000 bytes on every run, so a failure can be repeated.
			var data = new byte[700000];
			new Random(1).NextBytes(data);
			File.WriteAllBytes(path, data);
			// EncryptFile and DecryptFile rewrite the file in place at the same path.
			crypto.EncryptFile(path);
			Assert.NotEqual(data, File.ReadAllBytes(path));
			Cryptography.DecryptFile(path, "password", "vector");
			Assert.Equal(data, File.ReadAllBytes(path));
		}

		[Fact]
		public void AnotherPasswordDoesNotDecrypt()
		{
			string encrypted = Cryptography.Encrypt("secret text", "password", "vector");
			string decrypted;
			// Decrypting with the wrong password may either throw CryptographicException or return
			// other text; the test passes either way.
			try { decrypted = Cryptography.Decrypt(encrypted, "other", "vector"); }
			catch (CryptographicException) { decrypted = null; }
			Assert.NotEqual("secret text", decrypted);
			// An empty password is refused, and encrypting a file that does not exist throws
			// FileNotFoundException.
			Assert.Throws<ArgumentException>(() => new Cryptography("", "vector"));
			Assert.Throws<FileNotFoundException>(() => Cryptography.EncryptFile(Path.Combine(dir, "none"), "password", "vector"));
		}

		[Fact]
		public void MD5OfTextStreamAndFileAgree()
		{
			string path = Path.Combine(dir, "abc.txt");
			File.WriteAllText(path, "abc");
			string hash = Cryptography.CalculateMD5Hash("abc");
			// The expected value is the base64 form of the 16-byte digest: 24 characters, the last
			// two being padding.
			Assert.Equal("kAFQmDzST7DWlj99KOF/cg==", hash);
			Assert.Equal(hash, Cryptography.GetMD5HashFromFile(path));
			using (var stream = new MemoryStream(Encoding.UTF8.GetBytes("abc")))
			{
				// The stream is left at its end, yet the hash is expected to match, so the stream
				// overload does not hash from the current position.
				stream.Position = 3;
				Assert.Equal(hash, Cryptography.CalculateMD5Hash(stream));
			}
		}

		[Fact]
		public void TrimTrailingEqDropsThePadding()
		{
			Cryptography.TrimTrailingEq = true;
			try
			{
				// Sixteen digest bytes need 22 base64 characters plus two padding characters; with
				// TrimTrailingEq the two are dropped, and Decrypt still accepts ciphertext without
				// padding.
				Assert.Equal("kAFQmDzST7DWlj99KOF/cg", Cryptography.CalculateMD5Hash("abc"));
				string encrypted = Cryptography.Encrypt("Photos of 2015", "password", "vector");
				Assert.DoesNotContain("=", encrypted);
				Assert.Equal("Photos of 2015", Cryptography.Decrypt(encrypted, "password", "vector"));
			}
			finally
			{
				Cryptography.TrimTrailingEq = false;
			}
		}
	}
}
