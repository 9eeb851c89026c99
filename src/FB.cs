/*
 * Talks to the Graph upload server for one upload run, using the static appId and accessToken that
 * the caller sets before any request. Every request goes through SendRequest. SendRequest logs the
 * request with the token masked, picks GET, form POST or multipart POST by which arguments are
 * given, and returns the raw JSON or null on failure. The calls run in order: CreateSession, then
 * CheckSegments marks parts the server already holds, DoUpload sends the rest and collects the
 * segment ids, AssetSegments registers those ids with the session, and ConfirmUpload sends the
 * per-file report. Segment ids travel between steps inside the shared FilePartEntity objects.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace Uploader
{
    class FB
    {
        //-----------------------------
        public static long appId = 0;
        /// <summary>
        /// Sent with every request as the access_token field or query value; SendRequest hides it
        /// in its log lines.
        /// </summary>
        public static string accessToken = "";
        // Base address of the Graph upload server, read once from GRAPH_URL.
        public static string graphUrl = Environment.GetEnvironmentVariable("GRAPH_URL") ?? "https://graph.facebook.com/";

        //-----------------------------
        public static string CreateSessionURL
        {
            get
            {
                // Each address is built by plain concatenation, so graphUrl must end with a slash;
                // for example, appId 123 appends "123/upload_sessions/".
                return graphUrl + appId + "/upload_sessions/";
            }
        }

        //-----------------------------
        public static string AppAssetSegmentsURL
        {
            get
            {
                // Unlike the other addresses, this one carries the token in the query string and
                // ends open, so CheckSegments appends its comma-separated hash list straight after
                // it.
                return graphUrl + "app_asset_segments/" + "?access_token=" + accessToken + "&sha256_list=";
            }
        }

        //-----------------------------
        public static string UploadSegmentsURL
        {
            get
            {
                return graphUrl + appId + "/upload_segments/";
            }
        }

        //-----------------------------
        public static string AssetSegmentsURL
        {
            get
            {
                return graphUrl + appId + "/asset_segments/";
            }
        }

        public static string SegmentedAssetURL
        {
            get
            {
                return graphUrl + appId + "/segmented_assets/";
            }
        }

        /// <summary>
        /// Every request in this class goes through this provider, so swapping it changes the
        /// transport for all steps.
        /// </summary>
        public static INetworkProvider networkProvider = new WebClientProvider();

        //----------------------------
        static string SendRequest(string methodName, string url, NameValueCollection data = null, byte[] segment = null)
        {
            // String.Replace throws on an empty search value, so the URL is masked only when a
            // token is set; a form field named access_token is masked separately below.
            try
            {
                //Log into std.out what we are doing
                Console.Write(string.IsNullOrEmpty(accessToken) ? url : url.Replace(accessToken, "***"));
                if (data != null)
                {
                    // NameValueCollection enumerates its keys as objects holding strings, hence
                    // the cast when reading each value.
                    foreach (var key in data)
                    {
                        Console.Write(" | {0} = {1}", key, (key as string) == "access_token" ? "***" : data[key as string]);
                    }
                }
                Console.WriteLine();

                // The transport depends on which arguments are present: no form data means GET,
                // form data alone means a url-encoded POST, and form data plus bytes means a
                // multipart upload.
                string jsonResponse = "";
                //request or upload segment
                if (data == null)
                    jsonResponse = networkProvider.GET(url);
                else if (segment == null)
                    jsonResponse = networkProvider.POST(url, data);
                else
                    jsonResponse = networkProvider.POSTSegment(url, data, segment);
                //log it
                Console.WriteLine(" -> " + jsonResponse);

                return jsonResponse;
            }
            catch (WebException e)
            {
                //no internet
                Console.WriteLine("Failed to {0}. -> {1}", methodName, Utils.WebExceptionToString(e));
                // Callers treat null as failure; WebException is caught first so it is logged
                // through Utils.WebExceptionToString rather than by its bare message.
                return null;
            }
            catch (Exception e)
            {
                Console.WriteLine("Failed to {0} : {1}", methodName, e.Message);
                return null;
            }
        }

        //---------------------------
        public static long CreateSession()
        {
            //send request

            var data = new NameValueCollection();
            data["access_token"] = accessToken;
            // A session id of 0 signals failure; Program then reports an invalid session and
            // returns 250.
            string response = SendRequest("CreateSession", CreateSessionURL, data, null);

            var info = Utils.FromJSON<SessionId>(response);
            return (info != null) ? info.session_id : 0;
        }

        //1. CHECK
        public static bool CheckSegments(HashSet<FilePartEntity> segmentsHashList)
        {
            //make json and send the request
            string sha256_list = string.Join(",", segmentsHashList.Select(x => x.sha256).Distinct().ToArray());
            // Hashes are de-duplicated before joining, so parts with hashes a, b, a produce "a,b";
            // no form data is passed, so this is sent as a GET.
            string url = AppAssetSegmentsURL + sha256_list;
            string jsonResponse = SendRequest("CheckSegments", url, null);

            SegmentIds info = Utils.FromJSON<SegmentIds>(jsonResponse);
            if (info == null)
                return false;

            //take id from response for every matching part
            foreach (var seg in info.segment_ids)
                foreach (var part in segmentsHashList)
                    if (part.sha256 == seg.sha256)
                        part.segmentId = seg.segmentId;

            // Every part whose hash equals a returned key takes that id, so a part still at 0
            // after this is one DoUpload will send.
            return true;
        }

        /// <summary>
        /// Returns the distinct segment ids of all parts, both those the server already held and
        /// those uploaded now; a part whose upload fails adds nothing and keeps id 0.
        /// </summary>
        internal static long[] DoUpload(long sessionId, HashSet<FilePartEntity> segments, UnityIntercom intercom) //2. UPLOAD
        {
            // ConcurrentDictionary stands in for a thread-safe set here; only its keys are read.
            var allSegmentIds = new ConcurrentDictionary<long, byte>(); //fake hash (byte only for counter). we just need there our unique ids for segments
            // Keyed by hash, so each distinct content missing on the server is uploaded only once.
            var shaFilePartDict = new ConcurrentDictionary<string, FilePartEntity>();

            //upload all segments (which are not uploaded yet)

            int uploadedFilesCount = 0;
            // The 0.6 share of progress is divided by the total part count; for example, 120 parts
            // give 0.005 per finished upload. With no parts the guard keeps the step finite.
            float progressStep = segments.Count > 0 ? 0.6f / segments.Count : 0.6f;
            
            Parallel.ForEach<FilePartEntity>(segments, new ParallelOptions() { MaxDegreeOfParallelism = 4 }, s =>
            {
                    if (s.HasSegmentId())
                        allSegmentIds[s.segmentId] = 1;
                    else
                        shaFilePartDict[s.sha256] = s;
            });
            Parallel.ForEach<KeyValuePair<string, FilePartEntity>>(shaFilePartDict, new ParallelOptions() { MaxDegreeOfParallelism = 4 }, s =>
            {
                var p = s.Value;
                // UploadSegment writes the id straight into the part through out and leaves 0 on
                // any failure, so a failed part is not added below.
                UploadSegment(p.GetData(), out p.segmentId);

                if (p.HasSegmentId())
                    allSegmentIds[p.segmentId] = 1;

                // Interlocked keeps the shared count exact across threads; progress moves after
                // every attempt, whether it succeeded or not.
                var count = Interlocked.Increment(ref uploadedFilesCount);
                if (intercom != null)
                    intercom.ReportStatus(count * progressStep);
            });
            
            // Runs only after all uploads finish; any part still without an id takes the one now
            // stored for its hash.
            Parallel.ForEach<FilePartEntity>(segments, new ParallelOptions() { MaxDegreeOfParallelism = 4 }, s =>
            {
                    if (!s.HasSegmentId())
                        s.segmentId = shaFilePartDict[s.sha256].segmentId;
            });

            return allSegmentIds.Keys.ToArray();
        }

        //2.1 Upload one segment
        static bool UploadSegment(byte[] segmentData, out long segment_id)
        {
            // Cleared first so every failure path below leaves the caller with 0, which DoUpload
            // reads as not uploaded.
            segment_id = 0;

            // GetData returns null when the part's file cannot be read.
            if (segmentData == null)
            {
                Console.WriteLine("Failed to UploadSegment. segmentData == null");
                return false;
            }

            //Send Request
            var data = new NameValueCollection();
            data["access_token"] = accessToken;

            string response = SendRequest("UploadSegment", UploadSegmentsURL, data, segmentData);
            if (response == null)
            {
                Console.WriteLine("Failed to UploadSegment. Response is not valid");
                return false;
            }

            //Apply response to our structure
            try
            {
                // Any exception while applying the reply is caught below and reported as a failed
                // upload.
                SegmentId info = Utils.FromJSON<SegmentId>(response);
                if (info == null)
                    return false;

                segment_id = info.segment_id;
            }
            catch (Exception e)
            {
                Console.WriteLine("Failed to apply response of UploadSegment : " + e.Message);
                return false;
            }


            return true;
        }

        //---------------------------
        public static bool AssetSegments(long sessionId, long[] allSegmentIds)
        {
            //Check input
            if (allSegmentIds.Length == 0)
                return false;

            //Send request
            string slist = string.Join(",", Array.ConvertAll<long, string>(allSegmentIds, l => l.ToString()));
            // An empty id list already returned false above without sending anything; otherwise
            // the ids go as one field, for example {11, 12} becomes "11,12", together with their
            // session.
            var data = new NameValueCollection();
            data["access_token"] = accessToken;
            data["session_id"] = sessionId.ToString();
            data["segment_ids"] = slist;
            string jsonResponse = SendRequest("AssetSegments", AssetSegmentsURL, data, null);

            //Check WEB response
            StatusResponse info = Utils.FromJSON<StatusResponse>(jsonResponse);
            // Both an unparsable reply and success = false count as failure, and the raw reply is
            // logged through Utils.StatusJsonResponseToString.
            if ((info == null) || (!info.success))
            {
                Console.WriteLine("Failed to AssetSegments. Response status: " + Utils.StatusJsonResponseToString(jsonResponse));
                return false;
            }

            return info.success;
        }

        /// <summary>
        /// Sends the per-file report keyed by relative path; a null report goes as "{}", and the
        /// files field wraps the JSON in line breaks.
        /// </summary>
        public static bool ConfirmUpload(long sessionId, Dictionary<string, FileEntityConfirmReport> confirmDict, string assetType, string description)
        {
            //---------------------
            string sConfirmDict = "{}";
            //Create json string
            if (confirmDict != null)
                sConfirmDict = Utils.ToJSON(confirmDict);

            string filesParameter = Environment.NewLine +
                                    sConfirmDict +
                                    Environment.NewLine;

            //---------------------
            var data = new NameValueCollection();
            data["access_token"] = accessToken;
            data["session_id"] = sessionId.ToString();
            data["description"] = description;
            data["asset_type"] = assetType;
            data["files"] = filesParameter;
            //send request
            string jsonResponse = SendRequest("ConfirmUpload", SegmentedAssetURL, data, null);

            StatusResponse info = Utils.FromJSON<StatusResponse>(jsonResponse);
            if ((info == null) || (!info.success))
            {
                Console.WriteLine("Failed to ConfirmUpload. Response status: " + Utils.StatusJsonResponseToString(jsonResponse));
                return false;
            }

            return info.success;
        }
    };
}
