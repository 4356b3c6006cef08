using System.IO;
using System.IO.Compression;

namespace DynamicBinding
{
	internal static class CryptoHelpers
	{
		public static void Decompress(Stream source, Stream target)
		{
			using (DeflateStream deflate = new DeflateStream(source, CompressionMode.Decompress, true))
			{
				deflate.CopyTo(target);
			}
		}
	}
}
