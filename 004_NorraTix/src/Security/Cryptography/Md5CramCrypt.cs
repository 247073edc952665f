/*
 * Computes HMAC-MD5 over a 64-byte block. A key longer than 64 bytes is hashed first, then the key
 * is XORed into an inner pad of 0x36 and an outer pad of 0x5c, and the outer hash covers the inner
 * hash.
 */
namespace NorraTix.Security.Cryptography {
	using System;
	using System.Security.Cryptography;

	internal class Md5CramCrypt {
		// variables
		private readonly byte[] _key;

		// constructors
		public Md5CramCrypt(byte[] key) {
			if (key == null) {
				throw new ArgumentNullException("key");
			}
			if (key.Length > 0x40) {
				key = MD5.Create().ComputeHash(key);
			}
			_key = key;
		}

		// methods (public)
		public byte[] GetHash(byte[] data) {
			MD5 algorithm = MD5.Create();

			byte[] buffer = new byte[0x40 + data.Length];
			byte[] dst = new byte[0x40 + (algorithm.HashSize / 8)];
			for (int i = 0; i < 0x40; i++) {
				buffer[i] = 0x36;
				dst[i] = 0x5c;
			}
			// Pad bytes past the key's length stay unchanged, which has the same effect as
			// zero-padding the key.
			for (int i = 0; i < _key.Length; i++) {
				buffer[i] = (byte)(buffer[i] ^ _key[i]);
				dst[i] = (byte)(dst[i] ^ _key[i]);
			}
			data.CopyTo(buffer, 0x40);
			data = algorithm.ComputeHash(buffer);
			data.CopyTo(dst, 0x40);

			return algorithm.ComputeHash(dst);
		}
	}
}
