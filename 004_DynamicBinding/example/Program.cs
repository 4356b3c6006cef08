using System;
using System.IO;

namespace DynamicBinding.Example
{
	internal static class Program
	{
		private static void Main(string[] args)
		{
			using (FileStream file = File.OpenRead(args[0]))
			using (Stream payload = LicenseReader.ReadSignedPayload(file))
			using (Stream output = Console.OpenStandardOutput())
			{
				payload.CopyTo(output);
			}
		}
	}
}
