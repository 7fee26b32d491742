/*
 * Provides AES encryption of strings and files, and MD5 digests, with byte results rendered as
 * Base64. An instance stores a key and IV derived from text, and its methods forward to static
 * overloads that accept text or raw bytes. File operations rename the original to a temporary
 * name, stream it through a CryptoStream into a new file at the original path, then delete the
 * temporary file. TrimTrailingEq affects every Base64 result, and Decrypt restores the padding.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace CyvaRia
{
	public class Cryptography
	{
		public static bool TrimTrailingEq = false;

		/// <summary>
		/// With TrimTrailingEq set, the pattern keeps only the characters before the trailing =
		/// padding.
		/// </summary>
		private static string ToBStr(byte[] b) => TrimTrailingEq ? RegexCaptures.ExtractOne("^([^=]+)=*$", Convert.ToBase64String(b)) : Convert.ToBase64String(b);

		// ----------------------------------------------------------

		private readonly byte[] key;
		private readonly byte[] iv;

		private const int BufferSize = 512000;
		/// <summary>
		/// Sizes are in bytes and read once from the provider's defaults, so derived keys and IVs
		/// match what CreateEncryptor expects: 32 and 16 with the default 256-bit key and 128-bit
		/// block.
		/// </summary>
		private static readonly int KeySize;
		private static readonly int BlockSize;

		static Cryptography()
		{
			using (var aes = new AesCryptoServiceProvider())
			{
				KeySize = aes.KeySize / 8;
				BlockSize = aes.BlockSize / 8;
			}
		}

		// ----------------------------------------------------------

		public Cryptography(string password, string ivstring)
		{
			if (string.IsNullOrEmpty(password) || string.IsNullOrEmpty(ivstring))
				throw new ArgumentException("Password and IV must be defined");
			key = Pass2Key(password);
			iv = Desc2Iv(ivstring);
		}

		// ----------------------------------------------------------

		private static byte[] Str2Vec(string pass, int size)
		{
			// Example for 16 bytes: pass "abc" repeats to abcabcabcabcabca. Pass "abcd" divides 16
			// evenly, so "," is appended first and the five-byte cycle gives abcd,abcd,abcd,a. The
			// check uses the character count, the cycle the UTF-8 byte count. An empty pass makes
			// the modulo throw; the constructor rejects it before this point.
			byte[] b = new UTF8Encoding().GetBytes(pass + ((size % pass.Length) == 0 ? "," : ""));
			var bResult = new byte[size];
			for (int i = 0; i < bResult.Length; i++) bResult[i] = b[i % b.Length];
			return bResult;
		}

		private static byte[] Pass2Key(string pass) => Str2Vec(pass, KeySize);

		private static byte[] Desc2Iv(string pass) => Str2Vec(pass, BlockSize);

		// ----------------------------------------------------------

		public static string CalculateMD5Hash(string input)
		{
			byte[] hash;
			using (var md5 = MD5.Create())
				hash = md5.ComputeHash(Encoding.UTF8.GetBytes(input));
			return ToBStr(hash);
		}

		public static string GetMD5HashFromFile(string fileName)
		{
			byte[] retVal;
			using (var file = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.Read))
			using (var md5 = new MD5CryptoServiceProvider())
				retVal = md5.ComputeHash(file);
			return ToBStr(retVal);
		}

		public static string CalculateMD5Hash(Stream stream)
		{
			// Rewinds first so the digest covers the whole stream regardless of its position; the
			// stream must therefore support seeking.
			stream.Seek(0, SeekOrigin.Begin);
			byte[] retVal;
			using (var md5 = new MD5CryptoServiceProvider())
				retVal = md5.ComputeHash(stream);
			return ToBStr(retVal);
		}
		// ----------------------------------------------------------

		public string Encrypt(string input) => Encrypt(input, key, iv);

		public static string Encrypt(string input, string pass, string strIv) => Encrypt(input, Pass2Key(pass), Desc2Iv(strIv));

		public static string Encrypt(string input, byte[] localKey, byte[] localIv)
		{
			if (string.IsNullOrEmpty(input)) return "";
			byte[] retVal;
			// The bytes are taken with ToArray after FlushFinalBlock, because only that call
			// writes the final padded block.
			var mem = new MemoryStream();
			using (var aes = new AesCryptoServiceProvider())
			using (var cs = new CryptoStream(mem, aes.CreateEncryptor(localKey, localIv), CryptoStreamMode.Write))
			{
				byte[] bin = Encoding.UTF8.GetBytes(input);
				cs.Write(bin, 0, bin.Length);
				cs.FlushFinalBlock();
				retVal = mem.ToArray();
			}
			return ToBStr(retVal);
		}

		public string Decrypt(string input) => Decrypt(input, key, iv);

		public static string Decrypt(string input, string pass, string strIv) => Decrypt(input, Pass2Key(pass), Desc2Iv(strIv));

		private static string Decrypt(string input, byte[] localKey, byte[] localIv)
		{
			if (string.IsNullOrEmpty(input)) return "";
			byte[] retVal;
			// Text written with TrimTrailingEq has lost its padding: it is put back.
			var mem = new MemoryStream(Convert.FromBase64String(input.PadRight((input.Length + 3) / 4 * 4, '=')));
			using (var aes = new AesCryptoServiceProvider())
			using (var cs = new CryptoStream(mem, aes.CreateDecryptor(localKey, localIv), CryptoStreamMode.Read))
			{
				// The buffer is sized to the ciphertext length, which is at least the plaintext
				// length. Its unused tail stays zero, and the first NUL below marks where the text
				// ends.
				retVal = new byte[mem.Length];
				cs.Read(retVal, 0, retVal.Length);
			}
			string text = Encoding.UTF8.GetString(retVal);
			int end = text.IndexOf('\0');
			// As a result, a plaintext that itself contains a NUL character comes back cut off at
			// that point.
			return end >= 0 ? text.Substring(0, end) : text;
		}

		public int EncryptFile(string path) => EncryptFile(path, key, iv);

		public static int EncryptFile(string path, string pass, string strIv) => EncryptFile(path, Pass2Key(pass), Desc2Iv(strIv));

		public static int EncryptFile(string path, byte[] localKey, byte[] localIv)
		{
			if (!File.Exists(path)) throw new FileNotFoundException("File not found", path);
			// The original is moved aside first so the output can be created at the same path; if
			// encryption throws, the data stays under the _toenc name.
			string tmp = path + "_toenc";
			File.Move(path, tmp);

			int retVal;
			using (var inFs = new FileStream(tmp, FileMode.Open, FileAccess.Read))
			using (var outfs = new FileStream(path, FileMode.Create, FileAccess.Write))
			using (var aes = new AesCryptoServiceProvider())
			using (var cs = new CryptoStream(outfs, aes.CreateEncryptor(localKey, localIv), CryptoStreamMode.Write))
			{
				// Reads in 512000-byte chunks until Read returns 0. Disposing the CryptoStream at
				// the end of the using block writes the final padded block.
				byte[] buffer = new byte[BufferSize];
				retVal = inFs.Read(buffer, 0, BufferSize);
				while (retVal > 0)
				{
					cs.Write(buffer, 0, retVal);
					retVal = inFs.Read(buffer, 0, BufferSize);
				}
			}
			File.Delete(tmp);
			return retVal;
		}

		public int DecryptFile(string path) =>  DecryptFile(path, key, iv);

		public static int DecryptFile(string path, string pass, string strIv) => DecryptFile(path, Pass2Key(pass), Desc2Iv(strIv));

		private static int DecryptFile(string path, byte[] localKey, byte[] localIv)
		{
			if (!File.Exists(path)) throw new FileNotFoundException("File not found", path);
			string tmp = path + "_todec";
			File.Move(path, tmp);

			int retVal;
			// This stream has no using of its own; the CryptoStream wrapping it disposes it when
			// the block ends, before the temporary file is deleted.
			var inFs = new FileStream(tmp, FileMode.Open, FileAccess.Read);
			using (var aes = new AesCryptoServiceProvider())
			using (var cs = new CryptoStream(inFs, aes.CreateDecryptor(localKey, localIv), CryptoStreamMode.Read))
			using (var outfs = new FileStream(path, FileMode.Create, FileAccess.Write))
			{
				byte[] buffer = new byte[BufferSize];
				retVal = cs.Read(buffer, 0, BufferSize);
				while (retVal > 0)
				{
					outfs.Write(buffer, 0, retVal);
					retVal = cs.Read(buffer, 0, BufferSize);
				}
				outfs.Flush();
			}
			File.Delete(tmp);
			return retVal;
		}

		// ----------------------------------------------------------

		public static byte[] GenerateKey()
		{
			// Returns random key material of the provider's default size, for use with the
			// byte-array overloads.
			using (var aes = new AesCryptoServiceProvider())
			{
				aes.GenerateKey();
				return aes.Key;
			}
		}

		public static byte[] GenerateIV()
		{
			using (var aes = new AesCryptoServiceProvider())
			{
				aes.GenerateIV();
				return aes.IV;
			}
		}
	}
}
