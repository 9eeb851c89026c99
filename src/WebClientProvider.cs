/*
 * Default INetworkProvider. Form POSTs and GETs each use a new WebClient, and segment uploads go
 * through UploadFile's multipart request; replies come back as strings, with POST replies decoded
 * as UTF-8.
 */
using System.Collections.Specialized;
using System.Net;
using System.Text;

namespace Uploader
{
    class WebClientProvider : INetworkProvider
    {
        public WebClientProvider()
        {
            
        }

        public string POST(string url, NameValueCollection data)
        {
            using (WebClient client = new WebClient())
            {
                 // UploadValues sends the collection url-encoded as the request body.
                 byte[] responseBytes = client.UploadValues(url, "POST", data);
                 return Encoding.UTF8.GetString(responseBytes);
            }
        }


        public string POSTSegment(string url, NameValueCollection data, byte[] segmentData)
        {
            var responseBytes = UploadFile.UploadFiles(url, segmentData, data);
            return Encoding.UTF8.GetString(responseBytes);
        }

        public string GET(string url)
        {
            using (var client = new WebClient())
            {
                return client.DownloadString(url);
            }
        }
    }
}
