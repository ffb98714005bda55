/*
 * Provides one shared HTTP server, created on first read of Instance, that hands every incoming
 * listener context to Route.Process and returns that result as the response.
 */
using ObdeNix.Common.WebServer;
using System.Net;

namespace SQLServer2MongoDb.WebServer
{
    public class MyHttpServer : SimpleHttpServer
    {
        static MyHttpServer _instance;

        protected override FQHttpResponse ProcessRequest(HttpListenerContext context)
        {
            return Route.Process(context);
        }

        public static MyHttpServer Instance
        {
            get
            {
                // Builds the server on the first read; later reads return the same object.
                if(_instance == null)
                {
                    _instance = new MyHttpServer();
                }
                return MyHttpServer._instance;
            }
        }

        public MyHttpServer()
        {
        }
    }
}
