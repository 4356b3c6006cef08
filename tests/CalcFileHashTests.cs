using System;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using Xunit;

namespace Tests
{
    public class CalcFileHashTests
    {
        [Fact]
        public void PrintsAndWritesMd5OfFile()
        {
            string input = Path.GetTempFileName();
            string output = Path.GetTempFileName();
            byte[] content = Encoding.UTF8.GetBytes("RacingAnalyzer");
            File.WriteAllBytes(input, content);
            string expected;
            using (MD5 md5 = MD5.Create())
            {
                expected = BitConverter.ToString(md5.ComputeHash(content)).Replace("-", "").ToLowerInvariant();
            }

            TextWriter original = Console.Out;
            StringWriter printed = new StringWriter();
            Console.SetOut(printed);
            try
            {
                MethodInfo main = Assembly.Load("CalcFileHash").EntryPoint;
                main.Invoke(null, new object[] { new[] { input, output } });
            }
            finally
            {
                Console.SetOut(original);
            }

            Assert.Equal(expected, printed.ToString());
            Assert.Equal(expected, File.ReadAllText(output));
        }
    }
}
