/*
 * Hands every request the base listener accepts to Route.Process and sends back whatever response
 * that returns.
 */
namespace ObdeNix.Japan.ImageProcessing.UserControls.WebServer
{
    using ObdeNix.Common.WebServer;
    using System.Net;

    public class MyWebServer : SimpleHttpServer
    {
        protected override FQHttpResponse ProcessRequest(HttpListenerContext context)
        {
            return Route.Process(context);
        }
    }
}
