/*
 * Declares the HTTP calls the uploader needs: a form POST, a POST carrying a byte segment, and a
 * GET.
 */
using System.Collections.Specialized;
namespace Uploader
{
    interface INetworkProvider
    {
        string POST(string url, NameValueCollection data);
        string POSTSegment(string url, NameValueCollection data, byte[] segmentData);
        string GET(string url);
    }
}
