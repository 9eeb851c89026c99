/*
 * Static helpers for hashing data to lowercase hex SHA-256 strings, JSON serialisation and
 * forgiving deserialisation, exact-length file reads, stream copying, collecting file parts and
 * turning web errors into readable text. Error text passes from WebExceptionToString through
 * StatusJsonResponseToString into FromJSON, which returns a default value instead of throwing. The
 * helpers keep no shared state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;

using System.Security.Cryptography;

using Newtonsoft.Json;

namespace Uploader
{
    internal class Utils
    {
        /// <summary>
        /// Segments are collected into a set of references, so a part object referenced by more than
        /// one file is returned once, while equal parts of other files each stay and get their id.
        /// </summary>
        public static HashSet<FilePartEntity> AllSegments(IDictionary<string,FileEntity> dicts)
        {
            var result = new HashSet<FilePartEntity>(ReferenceEqualityComparer.Instance);
            foreach (var e in dicts.Values)
            {
                foreach (var p in e.parts)
                    result.Add(p);
            }
            return result;
        }

        public static void CopyStreamAToB(Stream a, Stream b)
        {
            byte[] buffer = new byte[4096];
            int bytesRead;

            // Copies in 4096-byte chunks from a's current position until Read returns 0; b is
            // neither flushed nor rewound, so callers handle that.
            while ((bytesRead = a.Read(buffer, 0, buffer.Length)) != 0)
            {
                b.Write(buffer, 0, bytesRead);
            }
        }

        public static string dataToString(byte[] data)
        {
            string s = string.Empty;

            foreach (var b in data)
            {
                // Each byte becomes two lowercase hex digits, e.g. 10 becomes "0a", so a 32-byte
                // SHA-256 hash yields 64 characters.
                s += b.ToString("x2");
            }

            return s;
        }

        public static string sha256(Stream inputStream)
        {
            SHA256Managed sha256 = new SHA256Managed();
            // Hashes from the stream's current position to its end.
            byte[] data = sha256.ComputeHash(inputStream);
            return dataToString(data);
        }

        public static string sha256(byte[] data)
        {
            SHA256Managed sha256 = new SHA256Managed();
            byte[] Hash = sha256.ComputeHash(data);
            return dataToString(Hash);
        }

        public static string sha256(byte[] data, int offset, int length)
        {
            SHA256Managed sha256 = new SHA256Managed();
            // Only the given range is hashed, e.g. offset 4 and length 2 cover bytes 4 and 5.
            byte[] Hash = sha256.ComputeHash(data, offset, length);
            return dataToString(Hash);
        }

        public static String ToJSON<T>(T obj)
        {
            // Reference loops are skipped instead of raising an error, and the output has no
            // indentation.
            return JsonConvert.SerializeObject(obj, Formatting.None,
                new JsonSerializerSettings { ReferenceLoopHandling = ReferenceLoopHandling.Ignore });
        }

        public static T FromJSON<T>(string json)
        {
            // Empty input and parse errors both log to the console and yield default(T), which is
            // null for reference types, so callers must check the result rather than catch.
            if (string.IsNullOrEmpty(json))
            {
                Console.WriteLine($"Failed to parse <{typeof(T).FullName}> from empty/null json");
                return default(T);
            }
            try
            {
                return JsonConvert.DeserializeObject<T>(json);
            }
            catch (Exception e)
            {
                Console.WriteLine($"Failed to parse <{typeof(T).FullName}> from json : {json} error = {e}");
                return default(T);
            }

        }

        public static byte[] ReadAllBytes(FileStream fileStream)
        {
            // Reads Length bytes from the current position, so the stream must be at its start or
            // the read runs out and throws.
            return ReadBytes(fileStream, fileStream.Length);
        }

        public static byte[] ReadBytes(FileStream fileStream, long length)
        {
            var offset = 0;
            var count = (int)length;

            byte[] data = new byte[length];
            // Read may return fewer bytes than asked, so the loop advances offset until the
            // requested count is filled.
            while (count > 0)
            {
                int n = fileStream.Read(data, offset, count);
                if (n == 0)
                    throw new IOException("Unexpected end of stream");
                offset += n;
                count -= n;
            }
            return data;
        }

        public static string WebExceptionToString(WebException e)
        {
            if (e == null)
                return "(NULL)";

            WebResponse response = e.Response;
            // With no response only the exception message is available; with one, the server's
            // body is read and formatted as a status.
            if (response == null)
            {
                return e.Message;
            }
            else
            {
                using (StreamReader sr = new StreamReader(response.GetResponseStream()))
                {
                    // Read the content.
                    string responseFromServer = sr.ReadToEnd();
                    return StatusJsonResponseToString(responseFromServer);
                }
            }
        }
        public static string StatusJsonResponseToString(string json)
        {
            if (json == null)
                return "null";
            try
            {
                var sr = Utils.FromJSON<StatusResponse>(json);
                // A null result means FromJSON could not parse the text, so the raw body is
                // returned unchanged.
                if (sr == null)
                    return json;
                return sr.ToString() + $" raw json = '{json}'";
            }
            catch (System.Exception e)
            {
                Console.WriteLine(e);
                return json;
            }
        }
    }
}
