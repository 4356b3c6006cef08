using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;

namespace Tests
{
    // Writes the payload format that LicenseReader.ReadSignedPayload reads.
    static class LicensePayload
    {
        public static byte[] Write(byte[] content, bool encrypted, bool compressed, bool keyEmbedded)
        {
            byte[] key = { 1, 2, 3, 4, 5, 6, 7, 8 };
            byte[] iv = { 8, 7, 6, 5, 4, 3, 2, 1 };
            byte[] mask = { 0x5A, 0xA5, 0x3C, 0xC3 };

            MemoryStream header = new MemoryStream();
            BinaryWriter headerWriter = new BinaryWriter(header);
            headerWriter.Write("licence");
            headerWriter.Write(encrypted);
            headerWriter.Write(compressed);
            headerWriter.Write(0);
            headerWriter.Write(keyEmbedded);
            headerWriter.Write((byte)key.Length);
            if (encrypted)
            {
                if (keyEmbedded)
                {
                    headerWriter.Write(key);
                }
                headerWriter.Write((byte)iv.Length);
                headerWriter.Write(iv);
            }
            byte[] headerBytes = header.ToArray();
            for (int i = 0; i < headerBytes.Length; i++)
            {
                headerBytes[i] ^= mask[i % 4];
            }

            byte[] body = content;
            if (compressed)
            {
                MemoryStream deflated = new MemoryStream();
                using (DeflateStream deflate = new DeflateStream(deflated, CompressionMode.Compress))
                {
                    deflate.Write(body, 0, body.Length);
                }
                body = deflated.ToArray();
            }
            if (encrypted)
            {
                using (DESCryptoServiceProvider des = new DESCryptoServiceProvider())
                {
                    body = des.CreateEncryptor(key, iv).TransformFinalBlock(body, 0, body.Length);
                }
            }

            MemoryStream payload = new MemoryStream();
            BinaryWriter writer = new BinaryWriter(payload);
            writer.Write((ushort)headerBytes.Length);
            writer.Write(headerBytes);
            writer.Write(mask);
            writer.Write(body);
            return payload.ToArray();
        }
    }
}
