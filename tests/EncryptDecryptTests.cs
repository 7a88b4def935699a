/*
 * Checks EncryptDecrypt's helpers: a string encrypted with a password decrypts only with that same
 * password, and a byte array written to a file reads back unchanged, with null once the file is
 * gone.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using Xunit;

namespace MiddleTierConfig.Tests
{
	public class EncryptDecryptTests
	{
		[Fact]
		public void EncryptedStringDecryptsWithTheSamePasswordOnly()
		{
			string encrypted = EncryptDecrypt.EncryptString("sa;secret", "key");

			Assert.NotEqual("sa;secret", encrypted);
			Assert.Equal("sa;secret", EncryptDecrypt.DecryptString(encrypted, "key"));
			// A wrong password must throw CryptographicException rather than return other text.
			Assert.Throws<CryptographicException>(() => EncryptDecrypt.DecryptString(encrypted, "other"));
		}

		[Fact]
		public void ByteArrayRoundTripsThroughAFileAndAMissingFileGivesNull()
		{
			string file = Path.GetTempFileName();
			byte[] data = { 0, 1, 2, 250, 255 };

			Assert.True(EncryptDecrypt.ConvertByteArrayToFile(file, data));
			Assert.Equal(data, EncryptDecrypt.ConvertFileToByteArray(file));
			File.Delete(file);
			Assert.Null(EncryptDecrypt.ConvertFileToByteArray(file));
		}
	}
}
