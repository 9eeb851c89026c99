// Plain stand-in for the build host that starts the uploader: it hands out one build path and
// prints the progress reports it receives. It is not a build host.
using System;
using System.IO;
using System.Net;
using Newtonsoft.Json;

namespace Stubs
{
    class BuildHost
    {
        readonly string buildPath;

        public BuildHost(string buildPath)
        {
            this.buildPath = buildPath;
        }

        //-----------------------------
        // GET /artifacts gives the build's path; POST /artifacts/SetProgress prints its body.
        public string Handle(HttpListenerRequest request, string[] path)
        {
            if (path.Length == 2 && path[1] == "SetProgress")
            {
                using (var reader = new StreamReader(request.InputStream))
                {
                    Console.WriteLine("SetProgress " + reader.ReadToEnd());
                }
                return "{}";
            }
            return JsonConvert.SerializeObject(new { paths = new[] { buildPath } });
        }
    }
}
