/*
 * Handles three privileged web requests that exit, hide or show the application. Each handler
 * follows the same steps. Only POST is accepted, and the request data must carry an "skey" value
 * equal to SKey. Then one Global call runs, and its outcome becomes an Ok or a server error
 * response. Instance hands out one shared controller created on first use.
 */
using ObdeNix.Common.WebServer;
using ObdeNix.Japan.ImageProcessing.UserControls.Base;
using System.Net;

namespace ObdeNix.Japan.ImageProcessing.UserControls.WebServer
{
    public class SudoController : BaseController
    {
        /// <summary>
        /// All three handlers compare this with the request's "skey" value as an exact,
        /// case-sensitive string.
        /// </summary>
        private const string SKey = "SUDO_SECRET_KEY_PLACEHOLDER";

        private static SudoController _instance = null;
        public static SudoController Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new SudoController();
                }
                return _instance;
            }
        }

        /// <summary>
        /// Sudo_ExitApplication
        /// </summary>
        public FQHttpResponse ExitApplication(HttpListenerContext context)
        {
            /// Check HTTP method
            if (context.Request.HttpMethod == "POST")
            {
                /// Get request body data
                var requestData = GetRequestData(context);
                /// Check sec key
                if (!requestData.ContainsKey("skey") || requestData["skey"] != SKey)
                {
                    // A missing or mismatched key returns a generic bad request, and
                    // Global.ExitApplication is not reached.
                    return FQHttpResponse.BadRequest("Error");
                }
                try
                {
                    // Ok is returned only if this call returns normally; any exception becomes a
                    // server error carrying its message.
                    Global.ExitApplication();
                    /// Return success message
                    return FQHttpResponse.Ok();
                }
                catch (System.Exception ex)
                {
                    return FQHttpResponse.ServerError(ex.Message);
                }
            }
            // Any other method gets method not allowed without the body being read.
            return FQHttpResponse.MethodNotAllowed();
        }

        //////////////////////////////////////////////////////
        // Sudo_HideApplication
        public FQHttpResponse HideApplication(HttpListenerContext context)
        {
            /// Check HTTP method
            if (context.Request.HttpMethod == "POST")
            {
                /// Get request body data
                var requestData = GetRequestData(context);
                /// Check sec key
                if (!requestData.ContainsKey("skey") || requestData["skey"] != SKey)
                {
                    // Same key rule as ExitApplication: without a matching key the window state is
                    // left unchanged.
                    return FQHttpResponse.BadRequest("Error");
                }
                try
                {
                    // hide: true selects hiding; ShowApplication passes false to the same Global
                    // method.
                    Global.ShowHideApplication(hide: true);
                    /// Return success message
                    return FQHttpResponse.Ok();
                }
                catch (System.Exception ex)
                {
                    return FQHttpResponse.ServerError(ex.Message);
                }
            }
            return FQHttpResponse.MethodNotAllowed();
        }

        //////////////////////////////////////////////////////
        // Sudo_ShowApplication
        public FQHttpResponse ShowApplication(HttpListenerContext context)
        {
            /// Check HTTP method
            if (context.Request.HttpMethod == "POST")
            {
                /// Get request body data
                var requestData = GetRequestData(context);
                /// Check sec key
                if (!requestData.ContainsKey("skey") || requestData["skey"] != SKey)
                {
                    return FQHttpResponse.BadRequest("Error");
                }
                try
                {
                    Global.ShowHideApplication(hide: false);
                    /// Return success message
                    return FQHttpResponse.Ok();
                }
                catch (System.Exception ex)
                {
                    return FQHttpResponse.ServerError(ex.Message);
                }
            }
            // Non-POST requests are rejected the same way as in the other two handlers.
            return FQHttpResponse.MethodNotAllowed();
        }
    }
}
