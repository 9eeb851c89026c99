/*
 * Sends one segment as a hand-built multipart/form-data POST and returns the raw reply bytes. The
 * body holds one text part per form value, then the binary part named segment, then the closing
 * boundary.
 */
using System;
using System.Collections.Specialized;
using System.IO;
using System.Text;
using System.Net;

namespace Uploader
{
    public class UploadFile
    {
        private static readonly Encoding encoding = Encoding.UTF8;

        private static void WriteMultipartFormDataSegment(
            Stream formDataStream,
            byte[] segmentData,
            NameValueCollection values,
            string boundary)
        {
            // Each text part is a boundary line, a disposition header, a blank line, the value and
            // a CRLF, so the next boundary starts on its own line.
            foreach (string key in values)
            {
                string data = values[key];
                string formitem = string.Format(
                    "--{0}\r\n" +
                    "Content-Disposition: form-data; name=\"{1}\"\r\n\r\n" +
                    "{2}\r\n",
                    boundary, key, data);
                formDataStream.Write(encoding.GetBytes(formitem), 0, encoding.GetByteCount(formitem));
            }

            string header = string.Format(
                "--{0}\r\n" +
                "Content-Disposition: form-data; name=\"segment\"; filename=\"segment\";\r\n" +
                "Content-Type: application/octet-stream\r\n\r\n",
                boundary);
            // The leading CRLF ends the binary part, and the trailing -- marks this as the last
            // boundary.
            string footer = "\r\n--" + boundary + "--\r\n";

            formDataStream.Write(encoding.GetBytes(header), 0, encoding.GetByteCount(header));

            // segment_data
            formDataStream.Write(segmentData, 0, segmentData.Length);

            // footer
            formDataStream.Write(encoding.GetBytes(footer), 0, encoding.GetByteCount(footer));

            // Closing here finishes the body before GetResponse is called; the caller's using
            // block then disposes the same stream again.
            formDataStream.Close();
        }
        public static byte[] UploadFiles(string address, byte[] segmentData, NameValueCollection values)
        {
            var request = (HttpWebRequest)WebRequest.Create(address);
            request.Method = "POST";
            // The boundary is dashes followed by the UTC tick count in hex, and the same text goes
            // into the Content-Type header.
            string boundary = "---------------------------" + DateTime.UtcNow.Ticks.ToString("x", System.Globalization.NumberFormatInfo.InvariantInfo);
            request.ContentType = "multipart/form-data; boundary=" + boundary;
            // With an infinite timeout, GetRequestStream and GetResponse wait as long as the
            // transfer takes.
            request.Timeout = System.Threading.Timeout.Infinite;

            using (Stream requestStream = request.GetRequestStream())
            {
                WriteMultipartFormDataSegment(requestStream, segmentData, values, boundary);
            }

            using (WebResponse response = request.GetResponse())
            {
                using (Stream responseStream = response.GetResponseStream())
                {
                    using (MemoryStream stream = new MemoryStream())
                    {
                        Utils.CopyStreamAToB(responseStream, stream);

                        return stream.ToArray();
                    }
                }
            }
        }
    }
}
