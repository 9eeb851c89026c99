/*
 * Talks to the artifacts endpoint given on the command line. RequestArtifacts reads the input
 * paths as JSON, and both ReportStatus overloads post a JSON Progress object to that address with
 * "/SetProgress" appended. Fractional progress is sent at most once per second, while the final
 * status is always sent.
 */
using System;
using System.Linq;
using System.Net;

namespace Uploader
{
    public class UnityIntercom
    {
        public UnityIntercom(string artifactsUrl)
        {
            this.artifactsUrl = artifactsUrl;
        }

        public Artifacts RequestArtifacts()
        {
            using WebClient client = new WebClient();
            // Stays "-" if the download throws, so the log line tells a failed download apart from
            // unreadable JSON; any failure returns null.
            string json = "-";

            try
            {
                json = client.DownloadString(this.artifactsUrl);
                return Utils.FromJSON<Artifacts>(json);
            }
            catch (Exception e)
            {
                Console.WriteLine("Cannot deserialize Artifacts from " + this.artifactsUrl + " json = " + json + " error = " + e);
                return null;
            }
        }


        public void ReportStatus(float progress01)
        {
            // lastProgress starts at DateTime.MinValue, so the first report always goes out; later
            // reports within a second of the last sent one are dropped.
            if (DateTime.Now - this.lastProgress <= TimeSpan.FromSeconds(1.0))
                return;

            using (WebClient client = new WebClient())
            {
                ReportProgress(client, new Progress() { progress = progress01 });
                this.lastProgress = DateTime.Now;
            }
        }

        public void ReportStatus(bool success, string status= null)
        {
            // A success without text sends a JSON success body as its status, while a failure
            // keeps the message it was given.
            if (success && status == null)
                status = "{\"success\":true}";

            using (var client = new WebClient())
            {
                ReportProgress(client, new Progress() { progress = 1.0f, success = success, status = status });
            }
        }

        void ReportProgress(WebClient client, Progress progress)
        {
            // Network errors are logged and swallowed, so reporting never interrupts the upload.
            try
            {
                client.UploadString(this.artifactsUrl + "/SetProgress", Utils.ToJSON(progress));
            }
            catch (Exception e)
            {
                Console.WriteLine("Cannot ReportProgress to " + this.artifactsUrl + " error = " + e);
            }
        }

        [System.Serializable]
        public class Artifacts
        {
            public string[] paths = new string[0];
        }

        [System.Serializable]
        public class Progress
        {
            public float progress = 0;
            public string status = null;
            public bool success = false;
        }

        string artifactsUrl;
        DateTime lastProgress = DateTime.MinValue;
    }
}
