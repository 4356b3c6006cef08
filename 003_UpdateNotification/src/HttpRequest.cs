/*
 * Wraps HttpClient for two one-shot tasks: fetching a URL's body as text with a timeout, and
 * streaming a GET response into a file. Each call creates and disposes its own HttpClient, so
 * calls share no state. The text fetch lets exceptions reach the caller, while the download
 * reports every failure as null.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
namespace Fenvolio.RacingAnalyzer.Base.Component.HttpRequest
{
    class HttpRequest
    {
        private const int TimeOutMillis = 5000;

        /// <summary>
        /// A response slower than timeoutMillis (default 5000) makes GetStringAsync throw.
        /// </summary>
        internal static async Task<string> HttpGetRequest(string url, int timeoutMillis = TimeOutMillis)
        {
            var responseText = string.Empty;
            using (var httpClient = new HttpClient())
            {
                httpClient.Timeout = TimeSpan.FromMilliseconds(timeoutMillis);
                responseText = await httpClient.GetStringAsync(url);
            }
            return responseText;
            
        }

        internal static async Task<string> HttpDownload(string url, string downloadPath)
        {
            try
            {
                string fileName = Path.GetFileName(url);
                string downloadFilePath = string.Empty;
                if (Path.GetFileName(downloadPath) != string.Empty)
                {
                    downloadFilePath = downloadPath;
                }
                else 
                {
                    downloadFilePath = downloadPath + fileName;
                }

                using (var httpClient = new HttpClient())
                {
                    using (var request = new HttpRequestMessage(HttpMethod.Get, new Uri(url)))
                    {
                        // ResponseHeadersRead returns once headers arrive, so the body streams to
                        // disk instead of being buffered.
                        using (HttpResponseMessage response = await httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead))
                        {
                            if (response.StatusCode == HttpStatusCode.OK)
                            {
                                using (HttpContent content = response.Content)
                                {
                                    using (Stream contentStream = await content.ReadAsStreamAsync())
                                    {
                                        // FileMode.Create overwrites any existing file at that
                                        // path.
                                        using (FileStream fileStream = new FileStream(downloadFilePath, FileMode.Create, FileAccess.Write, FileShare.None))
                                        {
                                            contentStream.CopyTo(fileStream);
                                        }
                                    }
                                }
                                return downloadFilePath;
                            }
                            else
                            {
                                // Any status other than 200 OK, including other 2xx codes, yields
                                // null and writes no file.
                                return null;
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
                // Bad URLs and network or file errors also yield null.
                return null;
            }
        }
    }
}
