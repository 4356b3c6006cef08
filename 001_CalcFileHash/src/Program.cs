using System;
using System.IO;
using System.Security.Cryptography;

namespace CalcFileHash
{
    class Program
    {
        /// <summary>
        ///     Calculates the MD5 encoding of a given file and optionally writes the result to a text file.
        /// </summary>
        /// <param name="args">
        ///     The path to the file to encode, and an optional target location to write the output to.
        /// </param>
        static void Main(string[] args)
        {
            // A missing first argument throws here before anything is written.
            string md5 = GetMd5(args[0]);
            // Written without a newline, so console output matches the file contents exactly.
            Console.Out.Write(md5);

            if (args.Length >= 2)
                File.WriteAllText(args[1], md5);
        }

        /// <summary>
        ///     Calculates the MD5 hash of a given file.
        /// </summary>
        /// <param name="filePath">The file for which to calculate the MD5 hash.</param>
        /// <returns>The MD5 hash.</returns>
        private static string GetMd5(string filePath)
        {
            using (FileStream stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (MD5CryptoServiceProvider csp = new MD5CryptoServiceProvider())
            {
                byte[] hashAsBytes = csp.ComputeHash(stream);

                // BitConverter yields uppercase pairs joined by dashes, so bytes 0x9E,0x10 become
                // "9E-10" and then "9e10"; an MD5 digest always ends as 32 lowercase hex
                // characters.
                return BitConverter.ToString(hashAsBytes).ToLower().Replace("-", "");
            }
        }
    }
}
