using System;
using System.Collections.Generic;

namespace Uploader
{
    public class Program
    {
        /// <summary>
        /// A file path is taken as the game executable. Its &lt;name&gt;_Data folder is scanned
        /// with keys relative to the executable's folder. The executable, manifest.txt and
        /// UnityPlayer.dll are then added from beside it when present. A path that is neither file
        /// nor folder returns null with one error.
        /// </summary>
        static IDictionary<string, FileEntity> CreateFilesDictionary(string path, out int errors)
        {
            if (System.IO.File.Exists(path))
            {
                // path is a file -- so we need to scan its directory tree
                // but with one change: we need to rename this file to make it clear
                // what gets uploaded is the main file of an application
                string parentDir = System.IO.Path.GetDirectoryName(path);
                string realExeName = System.IO.Path.GetFileName(path);
                string noExt = System.IO.Path.GetFileNameWithoutExtension(path);
                string dataDir = noExt + "_Data";
                
                var dict = Scanner.FindAllFiles(parentDir, dataDir, out errors);
                Scanner.AppendFileIfExists(parentDir, realExeName, dict, ref errors);
                Scanner.AppendFileIfExists(parentDir, "manifest.txt", dict, ref errors);
                Scanner.AppendFileIfExists(parentDir, "UnityPlayer.dll", dict, ref errors);
                return dict;
            }
            else if (System.IO.Directory.Exists(path))
            {
                return Scanner.FindAllFiles(path, out errors);
            }
            else
            {
                errors = 1;
                Console.WriteLine("{0} is not a valid file or directory.", path);
                return null;
            }
        }

        /// <summary>
        /// Steps run in order: session, server-side check, upload of missing segments, segment
        /// registration, then confirmation. The report is built after DoUpload so it carries the
        /// new ids. On success this returns the scan error count, as it does for a path that is
        /// neither file nor folder, before any request.
        /// </summary>
        public static int Upload(UnityIntercom intercom, string path, string accessToken, long appId, string assetType, string description)
        {
            FB.accessToken = accessToken;
            FB.appId = appId;
            int errors = 0;

            //Map: source dir + all subfolders => AllFiles[ sha ] = FileEntry + FileParts
            IDictionary<string, FileEntity> allFiles = CreateFilesDictionary(path, out errors);
            if (allFiles == null)
                return errors;

            //All file parts
            var allSegments = Utils.AllSegments(allFiles);

            //Upload Proccess
            long sessionID = FB.CreateSession();
            // Progress milestones are 0.1, 0.2 and 0.9 around the upload, which itself reports up
            // to 0.6.
            if (sessionID != 0)
            {
                if (intercom != null)
                    intercom.ReportStatus(0.1f);

                //CheckSegments
                FB.CheckSegments(allSegments);
                if (intercom != null)
                    intercom.ReportStatus(0.2f);

                //DoUpload
                long[] allSegmentIds = FB.DoUpload(sessionID, allSegments, intercom);

                FB.AssetSegments(sessionID, allSegmentIds);

                // Report successful uploads via grouping by file
                var report = new Dictionary<string, FileEntityConfirmReport>();
                foreach (var file in allFiles)
                {
                    report[file.Key] = file.Value.Report();
                }

                if (intercom != null)
                    intercom.ReportStatus(0.9f);

                if (!FB.ConfirmUpload(sessionID, report, assetType, description))
                {
                    if (intercom != null)
                        intercom.ReportStatus(false, "Failed to confirm upload");

                    return 252;
                }
            }
            else
            {
                if (intercom != null)
                    intercom.ReportStatus(false, "SessionId is invalid");

                return 250;
            }

            if (intercom != null)
                intercom.ReportStatus(true);

            return errors;
        }

        public static int Main(string[] args)
        {
            Console.WriteLine("Segment Uploader. Starting...");

            // The arguments are the build host's artifacts URL, the upload URL, the token, the
            // asset type and an optional description. The path to upload comes from the host's
            // first artifact.
            if ((args.Length != 4) && (args.Length != 5))  //4 or 5 params : path_to_file url access_token upload_type [description]
            {
                Console.Error.WriteLine("Usage: Uploader path_to_file url access_token upload_type description");
                return 1;
            }

            try
            {
                //parse parameters
                string basesArtifactsUrl = args[0];
                string uploadUrl = args[1];
                string access_token = args[2];
                string upload_type = args[3];
                string description = (args.Length == 5) ? args[4] : "";

                long app_id = 0;
                try
                {
                    // The app id is whatever remains after stripping the fixed host prefix and
                    // /assets, so <prefix>1234/assets gives 1234. Anything else fails conversion
                    // and returns -3.
                    string app_id_str = uploadUrl.Replace("https://graph-video.facebook.com/", "").Replace("/assets", "");
                    app_id = Convert.ToInt64(app_id_str);
                }
                catch (Exception e)
                {
                    Console.WriteLine("appId <{0}> is not valid appId. e = {1}", uploadUrl, e);
                    return -3;
                }

                var intercom = new UnityIntercom(basesArtifactsUrl);

                // A null result from RequestArtifacts makes the next line throw, which ends in the
                // -99 exit.
                var artifacts = intercom.RequestArtifacts();
                var path = artifacts.paths[0];

                return Upload(intercom, path, access_token, app_id, upload_type, description);
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("Unhandled uploader error: " + e);
                return -99;
            }
        }
    }
}
