// Stand-in for the RacingAnalyzer host program: it only keeps its process running,
// so that UpdateNotification finds its version and its process.
using System.Threading;

namespace RacingAnalyzer
{
    static class Program
    {
        static void Main()
        {
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
