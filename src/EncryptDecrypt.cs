using System;
using System.IO;
using System.Text;
using System.Security.Cryptography;

namespace MiddleTierConfig
{
	public class EncryptDecrypt
	{
		public static string EncryptString(string strData, string strPassword)
		{
			// First we need to turn the input strings into a byte array. 
			UTF8Encoding enc = new UTF8Encoding();
			MD5CryptoServiceProvider HashProvider = new MD5CryptoServiceProvider();
			byte[] arrInputAsBytes = enc.GetBytes(strData);
			// The 16-byte MD5 digest is used directly as a two-key TripleDES key, so any password
			// maps to a key of valid length.
			byte[] arrHashedKey = HashProvider.ComputeHash(enc.GetBytes(strPassword));
			byte[] arrEncrypted = null;

			// Create a new TripleDES service provider 
			TripleDESCryptoServiceProvider tdsp = new TripleDESCryptoServiceProvider();
			// Mode, padding, key hashing and UTF-8 must stay identical in DecryptString, or
			// existing ciphertext stops decrypting.
			tdsp.Mode = CipherMode.ECB;
			// PKCS7 always pads to the 8-byte block: 5 input bytes give 8 cipher bytes (12 Base64
			// chars), and 8 give 16.
			tdsp.Padding = PaddingMode.PKCS7;
			try
			{
				// assign the key 
				tdsp.Key = arrHashedKey;
				ICryptoTransform EncryptTran = tdsp.CreateEncryptor();

				// finally we are ready to encrypt the byte array. 
				arrEncrypted = EncryptTran.TransformFinalBlock(arrInputAsBytes, 0, arrInputAsBytes.Length);
			}
			finally
			{
				// Clear out the TripleDES and Hash providers. 
				tdsp.Clear();
				HashProvider.Clear();
			}

			// always convert the encrypted array to Base64 (Text) format.
			return Convert.ToBase64String(arrEncrypted);
		}

		public static string DecryptString(string strData, string strPassword)
		{
			UTF8Encoding enc = new UTF8Encoding();
			// Input that is not valid Base64 throws here, outside the try.
			byte[] arrInput = Convert.FromBase64String(strData);
			byte[] arrFinal = null;

			MD5CryptoServiceProvider HashProvider = new MD5CryptoServiceProvider();
			byte[] arrHashedKey = HashProvider.ComputeHash(enc.GetBytes(strPassword));

			TripleDESCryptoServiceProvider tdsp = new TripleDESCryptoServiceProvider();
			tdsp.Mode = CipherMode.ECB;
			tdsp.Padding = PaddingMode.PKCS7;
			try
			{
				tdsp.Key = arrHashedKey;
				ICryptoTransform DecryptTran = tdsp.CreateDecryptor();
				// The conversion back to plain text is fairly close to the 
				//  encryption but in reverse. 
				arrFinal = DecryptTran.TransformFinalBlock(arrInput, 0, arrInput.Length);
			}
			finally
			{
				tdsp.Clear();
				HashProvider.Clear();
			}

			return enc.GetString(arrFinal);
		}

		/// <summary>
		/// Returns null if the file cannot be opened or read; the error is only written to the
		/// console.
		/// </summary>
		public static byte[] ConvertFileToByteArray(string strExportfileNameWithPath)
		{
			byte[] arrInfo = null;
			try
			{
				int iInfolength;
				// Open the file for reading.
				using(FileStream FStreamObj = new FileStream(strExportfileNameWithPath, FileMode.Open, FileAccess.Read))
				{
					iInfolength = (int)FStreamObj.Length;
					arrInfo = new Byte[iInfolength];
					// Read the whole file
					FStreamObj.Read(arrInfo, 0, iInfolength);
				}
			}
			// Catch Exception.
			catch(Exception ex) 
			{
				Console.WriteLine("Error converting file {0}.", strExportfileNameWithPath);
				// Error Information
				Console.WriteLine("Exception Type: {0}", ex.GetType().ToString());
				Console.WriteLine("Exception Message: {0}", ex.Message);		
			}
			// Return the byte array
			return arrInfo;
		}

		/// <summary>
		/// FileMode.Create overwrites any existing file; any failure, including a null array,
		/// returns false instead of throwing.
		/// </summary>
		public static bool ConvertByteArrayToFile(string strExportfileNameWithPath, byte[] bFileInBytes)
		{
			try
			{
				// Create a file 
				using(FileStream FStreamObj = new FileStream(strExportfileNameWithPath, FileMode.Create, FileAccess.Write)) 
				{
					// Writes a block of bytes to this stream using data from a byte array.
					FStreamObj.Write(bFileInBytes, 0, bFileInBytes.Length);
				}
				return true;
			}
			catch(Exception ex)
			{
				Console.WriteLine("Error converting file {0}.", strExportfileNameWithPath);
				// Error Information
				Console.WriteLine("Exception Type: {0}", ex.GetType().ToString());
				Console.WriteLine("Exception Message: {0}", ex.Message);		
				return false;
			}
		}
	}
}
