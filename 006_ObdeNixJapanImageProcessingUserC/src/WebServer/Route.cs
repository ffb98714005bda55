/*
 * Chooses a handler by the start of the URL path. Prefixes are tested in order and the first match
 * wins. Recognition, image, history and test paths go to the RecognitionController instance, and
 * the sudo paths go to SudoController.
 */
namespace ObdeNix.Japan.ImageProcessing.UserControls.WebServer
{
    using ObdeNix.Common.WebServer;
    using System;
    using System.Net;

    public class Route
    {
        public static FQHttpResponse Process(HttpListenerContext context)
        {
            string absolutePath = context.Request.Url.AbsolutePath;
            // Prefix matching means paths such as "/api/recognition/x" or "/historyABC" also
            // match. The query string is not part of AbsolutePath, so it never affects the choice.
            if(absolutePath.StartsWith("/api/recognition"))
            {
                return RecognitionController.Instance.Recognition(context);
            } 
            else if (absolutePath.StartsWith("/sudo/exit"))
            {
                return SudoController.Instance.ExitApplication(context);
            }
            else if (absolutePath.StartsWith("/sudo/hide"))
            {
                return SudoController.Instance.HideApplication(context);
            }
            else if (absolutePath.StartsWith("/sudo/show"))
            {
                return SudoController.Instance.ShowApplication(context);
            }
            else if (absolutePath.StartsWith("/plate-img"))
            {
                return RecognitionController.Instance.GetPlateImg(context);
            }
            else if (absolutePath.StartsWith("/history"))
            {
                return RecognitionController.Instance.GetHistories(context);
            }
            else if (absolutePath.StartsWith("/jp-lpr"))
            {
                return RecognitionController.Instance.TestRecognition(context);
            }
            else if(absolutePath.StartsWith("/"))
            {
                return FQHttpResponse.Ok("Welcome to http://lpr-vendor.example");
            }
            else
            {
                return FQHttpResponse.NotFound();
            }
        }
    }
}
