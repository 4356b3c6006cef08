/*
 * Reads a framed stream and returns its body as a rewound MemoryStream. The stream holds a
 * length-prefixed header XOR-masked with a 4-byte key, then a body that may be DES-encrypted,
 * compressed, or both. Header flags choose the path. When no key is embedded, the DES key and an
 * RSA public key both come from the executing assembly's 160-byte public key, and the decoded body
 * is checked against the header's signature. ParseRsaKey, MatchesAt and ReadBytes turn a key blob
 * into RSAParameters.
 */
using System;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;

namespace DynamicBinding
{
	[Obfuscation(Feature = "dead code", Exclude = true, StripAfterObfuscation = false)]
	internal class LicenseReader
	{
		public static Stream ReadSignedPayload(Stream e)
		{
			BinaryReader reader = new BinaryReader(e);
			DESCryptoServiceProvider des = new DESCryptoServiceProvider();
			// The mask follows the header, so the header is read first and unmasked afterwards:
			// byte i is XORed with mask[i % 4], so byte 5 uses mask[1].
			int headerLength = reader.ReadUInt16();
			byte[] header = new byte[headerLength];
			reader.Read(header, 0, headerLength);
			byte[] mask = new byte[4];
			reader.Read(mask, 0, 4);
			for (int i = 0; i < headerLength; i++)
			{
				header[i] ^= mask[i % 4];
			}

			BinaryReader headerReader = new BinaryReader(new MemoryStream(header, false));
			// The leading string is read only to advance past it.
			headerReader.ReadString();
			bool encrypted = headerReader.ReadBoolean();
			bool compressed = headerReader.ReadBoolean();
			int signatureLength = headerReader.ReadInt32();
			byte[] signature = new byte[signatureLength];
			headerReader.Read(signature, 0, signatureLength);
			bool keyEmbedded = headerReader.ReadBoolean();
			int keyLength = headerReader.ReadByte();
			byte[] key = new byte[keyLength];
			RSACryptoServiceProvider rsa = null;

			// With an embedded key, rsa stays null and no signature check runs later.
			if (!keyEmbedded)
			{
				byte[] publicKey = Assembly.GetExecutingAssembly().GetName().GetPublicKey();
				// Only a 160-byte key passes, which is the length ParseRsaKey reads as a public
				// key.
				if (publicKey == null || publicKey.Length != 160)
				{
					throw new InvalidOperationException();
				}
				// Copies keyLength bytes starting at offset 12 of the public key, then sets the
				// high bit of the sixth byte.
				Buffer.BlockCopy(publicKey, 12, key, 0, keyLength);
				key[5] |= 128;
				rsa = new RSACryptoServiceProvider();
				rsa.ImportParameters(ParseRsaKey(publicKey));
			}

			if (encrypted)
			{
				if (keyEmbedded)
				{
					// The embedded key sits before the IV length byte, so this read order must
					// match how the header was written.
					headerReader.Read(key, 0, keyLength);
				}
				int ivLength = headerReader.ReadByte();
				byte[] iv = new byte[ivLength];
				headerReader.Read(iv, 0, ivLength);
				des.IV = iv;
				des.Key = key;
			}

			MemoryStream output = new MemoryStream();
			if (encrypted)
			{
				// The body is whatever remains in the input after the mask bytes.
				using (CryptoStream cryptoStream = new CryptoStream(reader.BaseStream, des.CreateDecryptor(), CryptoStreamMode.Read))
				{
					if (compressed)
					{
						CryptoHelpers.Decompress(cryptoStream, output);
					}
					else
					{
						CopyStream(cryptoStream, output);
					}
				}
			}
			else
			{
				if (compressed)
				{
					CryptoHelpers.Decompress(reader.BaseStream, output);
				}
				else
				{
					CopyStream(reader.BaseStream, output);
				}
			}

			if (rsa != null)
			{
				// The signature covers the decoded bytes, not the raw body, so the stream is
				// rewound and hashed after decoding.
				output.Position = 0L;
				if (!VerifySignature(rsa, output, signature))
				{
					throw new InvalidOperationException();
				}
			}
			output.Position = 0L;
			return output;
		}

		/// <summary>
		/// Returns null instead of throwing when the source is null or shorter than offset + count.
		/// </summary>
		private static byte[] ReadBytes(byte[] e, int offset, int count)
		{
			if (e == null)
			{
				return null;
			}
			if (e.Length < offset + count)
			{
				return null;
			}
			byte[] result = new byte[count];
			Array.Copy(e, offset, result, 0, count);
			return result;
		}

		private static void CopyStream(Stream e, Stream target)
		{
			byte[] buffer = new byte[4096];
			for (;;)
			{
				int read = e.Read(buffer, 0, buffer.Length);
				if (read <= 0)
				{
					break;
				}
				target.Write(buffer, 0, read);
			}
		}

		/// <summary>
		/// A 160-byte blob is read as public, with the magic at offset 20. Any other length is read
		/// as private, with the magic at 8. Fields begin 8 bytes past the magic and are stored
		/// reversed, so each is flipped with Array.Reverse. For a public key, the exponent is bytes
		/// 28 to 31 and the modulus bytes 32 to 159. A magic mismatch returns an empty
		/// RSAParameters.
		/// </summary>
		private static RSAParameters ParseRsaKey(byte[] e)
		{
			bool isPublicKey = e.Length == 160;
			if (isPublicKey && !MatchesAt(e, PublicKeyMagic, 20))
			{
				return default(RSAParameters);
			}
			if (!isPublicKey && !MatchesAt(e, PrivateKeyMagic, 8))
			{
				return default(RSAParameters);
			}

			RSAParameters result = default(RSAParameters);
			int offset = isPublicKey ? 20 : 8;
			int length;

			offset += 8;
			length = 4;
			result.Exponent = ReadBytes(e, offset, length);
			Array.Reverse(result.Exponent);
			offset += length;
			length = 128;
			result.Modulus = ReadBytes(e, offset, length);
			Array.Reverse(result.Modulus);
			if (isPublicKey)
			{
				return result;
			}

			offset += length;
			length = 64;
			result.P = ReadBytes(e, offset, length);
			Array.Reverse(result.P);
			offset += length;
			length = 64;
			result.Q = ReadBytes(e, offset, length);
			Array.Reverse(result.Q);
			offset += length;
			length = 64;
			result.DP = ReadBytes(e, offset, length);
			Array.Reverse(result.DP);
			offset += length;
			length = 64;
			result.DQ = ReadBytes(e, offset, length);
			Array.Reverse(result.DQ);
			offset += length;
			length = 64;
			result.InverseQ = ReadBytes(e, offset, length);
			Array.Reverse(result.InverseQ);
			offset += length;
			length = 128;
			result.D = ReadBytes(e, offset, length);
			Array.Reverse(result.D);
			return result;
		}

		/// <summary>
		/// There is no bounds check, so an e shorter than offset plus the pattern length throws.
		/// </summary>
		private static bool MatchesAt(byte[] e, byte[] pattern, int offset)
		{
			for (int i = 0; i < pattern.Length; i++)
			{
				if (e[i + offset] != pattern[i])
				{
					return false;
				}
			}
			return true;
		}

		private static bool VerifySignature(RSACryptoServiceProvider e, Stream data, byte[] signature)
		{
			SHA1CryptoServiceProvider sha = new SHA1CryptoServiceProvider();
			// Hashes from the stream's current position, so the caller must rewind first.
			byte[] hash = sha.ComputeHash(data);
			return e.VerifyHash(hash, null, signature);
		}

		private static byte[] PublicKeyMagic = new byte[]
		{
			82,
			83,
			65,
			49
		};

		private static byte[] PrivateKeyMagic = new byte[]
		{
			82,
			83,
			65,
			50
		};
	}
}
