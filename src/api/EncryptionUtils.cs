using System;
using System.Text;
using System.Security.Cryptography;

namespace com.calvidor.safe.tcplink.api
{
	/// <summary>
	/// A utility class containing encryption and decryption methods
	/// </summary>
	internal class EncryptionUtils
	{

		public static readonly byte[] AES_KEY_ARY = Encoding.ASCII.GetBytes("AES_KEY_16_BYTES");
		
		private static readonly byte[] IV_ARY = new byte[]{0xac, 0x89, 0x19, 0x38, 0x9c, 0x64, 0x88, 0xd3, 0x54, 0x43, 0x60, 0x0A, 0x18, 0x6F, 0x70, 0x89};
		
		/* pool of characters to be used as seeds for random values */
		private static System.String mAllowedCharPool = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz1234567890!@#$%^&*()_+-=/|~{}";
		
		/* length of encryption key */
		private const int KEY_LENGTH = 16;
		
		/// <summary> Encrypt the given data with the AES symmetric algorithm, using AES_KEY_ARY and not the given key </summary>
		public static byte[] encrypt(byte[] key, byte[] data)
		{
			RijndaelManaged RMCrypto = new RijndaelManaged();

			// The key must be 16, 24 or 32 bytes long. The key argument plays no part in the
			// result.
			RMCrypto.Key = AES_KEY_ARY;
			RMCrypto.IV = IV_ARY;
			RMCrypto.Mode = CipherMode.CBC;
			// PKCS7 always pads up to the next 16-byte block: 20 bytes in gives 32 out, and 16
			// bytes in also gives 32 out.
			RMCrypto.Padding = PaddingMode.PKCS7;
			
			ICryptoTransform encryptor = RMCrypto.CreateEncryptor();
			return encryptor.TransformFinalBlock(data, 0, data.Length);
		}

		/// <summary> Decrypt the given data, using AES_KEY_ARY and not the given key </summary>
		public static byte[] decrypt(byte[] key, byte[] data)
		{
			RijndaelManaged RMCrypto = new RijndaelManaged();
			
			RMCrypto.Key = AES_KEY_ARY;
			RMCrypto.IV = IV_ARY;
			RMCrypto.Mode = CipherMode.CBC;
			// Key, IV, mode and padding must match encrypt(). Otherwise the padding check in
			// TransformFinalBlock normally throws CryptographicException.
			RMCrypto.Padding = PaddingMode.PKCS7;
			
			ICryptoTransform decryptor = RMCrypto.CreateDecryptor();
			return decryptor.TransformFinalBlock(data, 0, data.Length);
		}
		
		/// <summary> Generate a sequence of random characters to be used as the encryption key  </summary>
		public static byte[] generateKey()
		{
			byte[] key_ary = new byte[KEY_LENGTH];
			byte[] rnd = new byte[4];
			using (RNGCryptoServiceProvider r = new RNGCryptoServiceProvider())
			{
				for (int i = 0; i < KEY_LENGTH; i++)
				{
					r.GetBytes(rnd);
					// Four random bytes, taken modulo the pool length, pick one pool character, so
					// every key byte is a printable ASCII character from mAllowedCharPool.
					key_ary[i] = (byte) mAllowedCharPool[(int) (BitConverter.ToUInt32(rnd, 0) % (uint) mAllowedCharPool.Length)];
				}
			}
			return key_ary;
		}
	}
}
