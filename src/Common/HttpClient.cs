/*
 * Downloads a URL with one GET request and returns the whole body as an in-memory stream, so the
 * connection is closed before the caller reads anything.
 */
using System.IO;
using System.Net;

namespace Common
{
    public class HttpClient
    {
        string url;

        /// <summary>
        /// 超时(毫秒)
        /// </summary>
        public int TimeOut { get; set; }

        public HttpClient(string url)
        {
            this.url = url;
        }

        /// <summary>
        /// GET请求，返回响应内容
        /// </summary>
        public Stream GetStream()
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.Timeout = TimeOut;
            // GetResponse throws a WebException on timeout or an error status, and nothing here
            // catches it.
            using (WebResponse response = request.GetResponse())
            using (Stream stream = response.GetResponseStream())
            {
                MemoryStream content = new MemoryStream();
                stream.CopyTo(content);
                // Rewound so reading starts at the first byte; the caller owns the returned
                // stream.
                content.Position = 0;
                return content;
            }
        }
    }
}
