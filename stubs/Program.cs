// Stand-ins for the uploader's two servers, on one HttpListener at 127.0.0.1: the build host's
// plain stand-in (BuildHost.cs) under /artifacts, and a working replacement of the Graph upload
// server (GraphServer.cs) under every other path.
using System;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace Stubs
{
    public class StubServer : IDisposable
    {
        readonly HttpListener listener = new HttpListener();
        readonly BuildHost buildHost;
        readonly GraphServer graphServer;

        public StubServer(string buildPath, string outputFolder, int port)
        {
            buildHost = new BuildHost(buildPath);
            graphServer = new GraphServer(outputFolder);
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            Task.Run(Listen);
        }

        //-----------------------------
        void Listen()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception)
                {
                    // The listener was stopped.
                    return;
                }
                Task.Run(() => Handle(context));
            }
        }

        //-----------------------------
        void Handle(HttpListenerContext context)
        {
            string[] path = context.Request.Url.AbsolutePath.Trim('/').Split('/');
            int status = 200;
            string reply;
            try
            {
                reply = path[0] == "artifacts"
                    ? buildHost.Handle(context.Request, path)
                    : graphServer.Handle(context.Request, path[path.Length - 1]);
            }
            catch (Exception e)
            {
                // Errors go out in the body shape that the uploader's StatusResponse reads.
                status = e is GraphException ? 400 : 500;
                // Every error goes out here with type GraphMethodException and code 100, whatever
                // its cause, while Graph reports different types and codes for different errors,
                // such as OAuthException for a bad access token.
                reply = JsonConvert.SerializeObject(new { error = new { message = e.Message, type = "GraphMethodException", code = 100 } });
            }

            try
            {
                byte[] bytes = System.Text.Encoding.UTF8.GetBytes(reply);
                context.Response.StatusCode = status;
                context.Response.ContentType = "application/json";
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
            catch (Exception e)
            {
                Console.WriteLine("Cannot answer " + context.Request.Url + " error = " + e.Message);
            }
        }

        public void Dispose()
        {
            listener.Close();
        }

        //-----------------------------
        public static int Main(string[] args)
        {
            if ((args.Length != 2) && (args.Length != 3))
            {
                Console.Error.WriteLine("Usage: Stubs build_path output_folder [port]");
                return 1;
            }

            int port = (args.Length == 3) ? int.Parse(args[2]) : 5080;
            using (new StubServer(args[0], args[1], port))
            {
                Console.WriteLine("Stubs listening: artifacts URL http://127.0.0.1:{0}/artifacts, GRAPH_URL http://127.0.0.1:{0}/", port);
                Thread.Sleep(Timeout.Infinite);
            }
            return 0;
        }
    }
}
