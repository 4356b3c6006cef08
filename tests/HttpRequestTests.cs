using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Fenvolio.RacingAnalyzer.Base.Component.HttpRequest;
using Xunit;

namespace Tests
{
    public class HttpRequestTests
    {
        [Fact]
        public async Task HttpGetRequestReturnsServedBody()
        {
            TcpListener portFinder = new TcpListener(IPAddress.Loopback, 0);
            portFinder.Start();
            int port = ((IPEndPoint)portFinder.LocalEndpoint).Port;
            portFinder.Stop();

            string body = "{\"version\": \"1.0.1.0\", \"path\": \"http://localhost/RacingAnalyzer.zip\"}";
            using (HttpListener listener = new HttpListener())
            {
                listener.Prefixes.Add($"http://localhost:{port}/");
                listener.Start();
                Task serve = listener.GetContextAsync().ContinueWith(context =>
                {
                    byte[] bytes = Encoding.UTF8.GetBytes(body);
                    context.Result.Response.OutputStream.Write(bytes, 0, bytes.Length);
                    context.Result.Response.Close();
                });

                string response = await HttpRequest.HttpGetRequest($"http://localhost:{port}/config.json");

                await serve;
                Assert.Equal(body, response);
            }
        }
    }
}
