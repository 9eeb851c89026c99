// Working replacement of the Graph upload server that src/FB.cs calls, written from those calls:
// sessions, segments kept in memory under their SHA-256, segments bound to a session, and
// confirmed assets written to <output folder>/<session id>/<path>.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Web;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Net.Http.Headers;
using Newtonsoft.Json;

namespace Stubs
{
    /// <summary>
    /// Any non-empty access_token opens a session in this stub, and the later calls check no token
    /// at all, unlike Graph, which rejects an access token it does not recognise.
    /// </summary>
    class GraphException : Exception
    {
        public GraphException(string message) : base(message)
        {
        }
    }

    class GraphServer
    {
        class AssetFile
        {
            public string sha256 = null;
            public long[] segments = null;
        }

        readonly string outputFolder;
        readonly object sync = new object();
        long lastId = 0;
        readonly Dictionary<string, long> segmentIds = new Dictionary<string, long>();
        readonly Dictionary<long, byte[]> segments = new Dictionary<long, byte[]>();
        readonly Dictionary<long, HashSet<long>> sessions = new Dictionary<long, HashSet<long>>();

        public GraphServer(string outputFolder)
        {
            this.outputFolder = outputFolder;
        }

        //-----------------------------
        public string Handle(HttpListenerRequest request, string method)
        {
            switch (method)
            {
                case "upload_sessions":
                    return CreateSession(ReadForm(request));
                case "app_asset_segments":
                    return FindSegments(request.QueryString["sha256_list"]);
                case "upload_segments":
                    return UploadSegment(request);
                case "asset_segments":
                    return BindSegments(ReadForm(request));
                case "segmented_assets":
                    return ConfirmAsset(ReadForm(request));
                default:
                    throw new GraphException("Unknown method " + method);
            }
        }

        //-----------------------------
        string CreateSession(NameValueCollection form)
        {
            if (string.IsNullOrEmpty(form["access_token"]))
                throw new GraphException("An access token is required to request this resource.");

            lock (sync)
            {
                long id = ++lastId;
                sessions[id] = new HashSet<long>();
                return JsonConvert.SerializeObject(new { session_id = id });
            }
        }

        //-----------------------------
        string FindSegments(string sha256List)
        {
            var hashes = (sha256List ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries);
            lock (sync)
            {
                // A hash the server does not hold gets 0.
                var found = hashes.Select(h => new { key = h, value = segmentIds.GetValueOrDefault(h) });
                return JsonConvert.SerializeObject(new { segment_ids = found });
            }
        }

        //-----------------------------
        string UploadSegment(HttpListenerRequest request)
        {
            string boundary = HeaderUtilities.RemoveQuotes(MediaTypeHeaderValue.Parse(request.ContentType).Boundary).Value;
            var reader = new MultipartReader(boundary, request.InputStream);
            byte[] data = null;
            MultipartSection section;
            while ((section = reader.ReadNextSectionAsync().Result) != null)
            {
                if (section.GetContentDispositionHeader().Name.Value != "segment")
                    continue;
                using (var bytes = new MemoryStream())
                {
                    section.Body.CopyTo(bytes);
                    data = bytes.ToArray();
                }
            }
            if (data == null)
                throw new GraphException("No segment in the request");

            string sha256 = Hash(data);
            lock (sync)
            {
                if (!segmentIds.TryGetValue(sha256, out long id))
                {
                    id = ++lastId;
                    segmentIds[sha256] = id;
                    segments[id] = data;
                }
                return JsonConvert.SerializeObject(new { segment_id = id });
            }
        }

        //-----------------------------
        string BindSegments(NameValueCollection form)
        {
            var ids = (form["segment_ids"] ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries).Select(long.Parse);
            lock (sync)
            {
                var bound = Session(form["session_id"]);
                foreach (long id in ids)
                {
                    if (!segments.ContainsKey(id))
                        throw new GraphException("Unknown segment " + id);
                    bound.Add(id);
                }
                return "{\"success\":true}";
            }
        }

        //-----------------------------
        string ConfirmAsset(NameValueCollection form)
        {
            var files = JsonConvert.DeserializeObject<Dictionary<string, AssetFile>>(form["files"]);
            var contents = new Dictionary<string, byte[]>();
            lock (sync)
            {
                var bound = Session(form["session_id"]);
                foreach (var file in files)
                {
                    var content = new MemoryStream();
                    foreach (long id in file.Value.segments)
                    {
                        if (!bound.Contains(id))
                            throw new GraphException("File " + file.Key + ": segment " + id + " is not bound to the session");
                        content.Write(segments[id]);
                    }
                    // An empty file has no segments and an empty hash.
                    contents[file.Key] = content.ToArray();
                    string sha256 = (file.Value.segments.Length == 0) ? "" : Hash(contents[file.Key]);
                    if (sha256 != file.Value.sha256)
                        throw new GraphException("File " + file.Key + ": content does not match sha256 " + file.Value.sha256);
                }
            }

            string folder = Path.Combine(outputFolder, form["session_id"]);
            foreach (var content in contents)
            {
                string path = Path.Combine(folder, content.Key);
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllBytes(path, content.Value);
            }
            Console.WriteLine("Asset {0} '{1}': {2} files in {3}", form["asset_type"], form["description"], contents.Count, folder);
            return "{\"success\":true}";
        }

        //-----------------------------
        HashSet<long> Session(string sessionId)
        {
            if (!long.TryParse(sessionId, out long id) || !sessions.TryGetValue(id, out var bound))
                throw new GraphException("Unknown session " + sessionId);
            return bound;
        }

        static NameValueCollection ReadForm(HttpListenerRequest request)
        {
            using (var reader = new StreamReader(request.InputStream))
            {
                return HttpUtility.ParseQueryString(reader.ReadToEnd());
            }
        }

        static string Hash(byte[] data)
        {
            return Convert.ToHexStringLower(SHA256.HashData(data));
        }
    }
}
