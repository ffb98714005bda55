// Stand-in for the maker's model download server, which can't be had. It listens on 127.0.0.1 at
// the port given first on its command line and serves, by file name, the files of the folder given
// second (GET /<name>); any other name gets 404.
using System;
using System.IO;
using System.Net;

namespace ModelServerStub
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            int port = int.Parse(args[0]);
            string dir = args[1];
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            Console.WriteLine("Model server stand-in serving " + dir + " on 127.0.0.1:" + port);
            while (true)
            {
                HttpListenerContext ctx = listener.GetContext();
                string path = Path.Combine(dir, Path.GetFileName(ctx.Request.Url.AbsolutePath));
                if (File.Exists(path))
                {
                    byte[] body = File.ReadAllBytes(path);
                    ctx.Response.OutputStream.Write(body, 0, body.Length);
                }
                else
                {
                    ctx.Response.StatusCode = 404;
                }
                ctx.Response.Close();
            }
        }
    }
}
