/*
 * Serves the license plate endpoints. Recognition takes an image as base64 or raw text, runs
 * Global.Recognition and answers with JSON, optionally saving the plate image and a debug record.
 * A second endpoint serves saved plate or debug images by name. A history page reads one day's
 * debug records back into an HTML table. A test page accepts an uploaded file and renders the
 * result in a self-contained HTML page. The debug writer and the history reader share a layout:
 * debug_img/<port>/<dd_MM_yyyy>/<timestamp>.jpg with a matching .txt holding two lines per plate.
 */
using ObdeNix.Common.Base;
using ObdeNix.Common.WebServer;
using ObdeNix.Japan.ImageProcessing.UserControls.Setting;
using System;
using System.Collections.Generic;
using System.Diagnostics.Contracts;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Windows.Forms;

namespace ObdeNix.Japan.ImageProcessing.UserControls.WebServer
{
    /// <summary>
    /// Contain all api for Recognition
    /// </summary>
    public class RecognitionController : BaseController
    {
        /// <summary>
        /// Backing field for Instance, created on first access and reused afterwards.
        /// </summary>
        private static RecognitionController _instance;

        /// <summary>
        /// Only POST runs recognition; any other method gets the MethodNotAllowed response.
        /// </summary>
        public FQHttpResponse Recognition(HttpListenerContext context)
        {
            if (context.Request.HttpMethod == "POST")
            {
                return LicensePlateRecognitionProc(context);
            } else 
            {
                return FQHttpResponse.MethodNotAllowed();
            }
        }

        public FQHttpResponse GetPlateImg(HttpListenerContext context)
        {
            if (context.Request.HttpMethod != "GET")
            {
                return FQHttpResponse.MethodNotAllowed();
            }
            return GetPlateImgProc(context);
        }

        public FQHttpResponse GetHistories(HttpListenerContext context)
        {
            if (context.Request.HttpMethod != "GET")
            {
                return FQHttpResponse.MethodNotAllowed();
            }

            // A date, when given, must match yyyy-MM-dd exactly. Otherwise ParseExact throws, and
            // the server's request callback turns that into a server error response.
            Dictionary<string, string> requestData = GetRequestData(context);
            DateTime date;
            if (!requestData.ContainsKey("date"))
            {
                date = DateTime.Now.Date;
            }
            else
            {
                date = DateTime.ParseExact(requestData["date"], "yyyy-MM-dd", System.Globalization.CultureInfo.CurrentCulture);
            }

            // The template path is relative, so it resolves against the working directory and is
            // read on every request; its {{ date }} and {{ body }} placeholders are replaced.
            string html = System.IO.File.ReadAllText("history.html");
            html = html.Replace("{{ date }}", date.ToString("yyyy-MM-dd"));
            StringBuilder sb = new StringBuilder();

            string port = Global.GetWebServerPort().ToString();
            string folder = date.ToString("dd_MM_yyyy");
            // This is the same folder layout WriteDebugHistory writes: the port from Global, then
            // the day folder in dd_MM_yyyy form.
            string fDir = Path.Combine("debug_img", port, folder);

            if (Directory.Exists(fDir))
            {
                int i = 1;
                string lastDetectionId = "";
                // Every .jpg needs a .txt of the same name, or ReadAllText throws and the whole
                // page fails. Rows follow the order GetFiles returns.
                foreach (string f in Directory.GetFiles(fDir, "*.jpg"))
                {
                    string fWithoutExt = Path.GetFileNameWithoutExtension(f);
                    string txtContent = System.IO.File.ReadAllText(Path.Combine(fDir, fWithoutExt + ".txt"));
                    if (!string.IsNullOrEmpty(txtContent))
                    {
                        // TrimEnd drops the final newline, so two plates give four lines. A file
                        // with an odd line count is skipped entirely.
                        string[] results = txtContent.TrimEnd().Split('\n');
                        if (results.Length >= 1 && (results.Length % 2 == 0))
                        {
                            string line1 = "";
                            string line2 = "";
                            string line3 = "";
                            for (var j = 0; j < results.Length; j += 2)
                            {
                                // The second line of each pair is
                                // "areaConfidences|detectionId|confidence|bad". Index 0 holds the
                                // area confidences, 1 the detectionId, 2 the overall confidence,
                                // and an optional 3 is "1" for a bad plate. Pairs with fewer than
                                // three fields are ignored.
                                var line2Values = results[j + 1].Split('|');
                                if (line2Values.Length >= 3)
                                {
                                    // For each plate, line1 gathers the area text and "area
                                    // confidences => confidence". line2 keeps the last plate's
                                    // detectionId, and line3 becomes " (bad)" if any plate in the
                                    // file was flagged.
                                    line1 += results[j] + "\n";
                                    line1 = line1 + line2Values[0] + " => " + line2Values[2] + "\n";
                                    line2 = line2Values[1];

                                    if (line2Values.Length == 4 && line2Values[3] == "1")
                                    {
                                        line3 = " (bad)";
                                    }
                                }
                            }

                            if (!string.IsNullOrWhiteSpace(line1))
                            {
                                /* Dòng phân cách giữa các detectionId */
                                if (lastDetectionId != line2)
                                {
                                    if (lastDetectionId != "")
                                    {
                                        sb.Append("<tr class='tr-line'>");
                                        sb.Append("<td></td>");
                                        sb.Append("<td></td>");
                                        sb.Append("<td></td>");
                                        sb.Append("<td></td>");
                                        sb.Append("<td></td>");
                                        sb.Append("</tr>");
                                    }
                                    lastDetectionId = line2;
                                }

                                sb.Append("<tr>");
                                sb.Append("<td>" + i.ToString() + "</td>");
                                // The file name is parsed back into a time, so a .jpg whose name
                                // is not in dd_MM_yyyy__HH_mm_ss_fff form throws and fails the
                                // page.
                                sb.Append("<td>" + DateTime.ParseExact(fWithoutExt, "dd_MM_yyyy__HH_mm_ss_fff", System.Globalization.CultureInfo.CurrentCulture).ToString() + "</td>");
                                // The relative path is encoded with "----" in place of "/", and
                                // GetPlateImgProc turns it back; d=1 selects its debug branch. For
                                // example, this gives f=debug_img----8080----<day>----<name>.
                                sb.Append("<td><img src='/plate-img?d=1&f=debug_img" + "----" + port + "----" + folder + "----" + fWithoutExt +  "' /></td>");
                                sb.Append("<td>" + line1.Replace("\n", "<br />") + line3 + "</td>");
                                sb.Append("<td>" + WebUtility.HtmlEncode(line2) + "</td>");
                                sb.Append("</tr>");
                                i++; 
                            }
                        }
                    }
                }
            }

            html = html.Replace("{{ body }}", sb.ToString());

            return new FQHttpResponse()
            {
                ContentType = "text/html",
                StatusCode = HttpStatusCode.OK,
                Data = Encoding.UTF8.GetBytes(html)
            };
        }

        /// <summary>
        /// GET renders the empty upload form; a POST with a multipart file also shows the result.
        /// </summary>
        public FQHttpResponse TestRecognition(HttpListenerContext context)
        {
            if (context.Request.HttpMethod == "POST" || context.Request.HttpMethod == "GET")
            {
                return TestLicensePlateRecognitionProc(context);
            } else
            {
                return FQHttpResponse.MethodNotAllowed();
            }
        }


        #region Private Function

        // POST /api/recognition
        private FQHttpResponse LicensePlateRecognitionProc(HttpListenerContext context)
        {
            Dictionary<string, string> requestData = GetRequestData(context);
            // The image must come in as base64Data, or as imgData carrying raw text.
            if (!requestData.ContainsKey("base64Data") && !requestData.ContainsKey("imgData"))
            {
                return FQHttpResponse.BadRequest("Vui lòng truyền base64Data(base64) hoặc imgData(byte)");
            }

            // Every flag except night is true whenever its key is present, whatever the value, so
            // multi=false still returns the list. night is true only for the exact value "true".
            bool multi = requestData.ContainsKey("multi");
            bool save = requestData.ContainsKey("save");
            bool night = (requestData.ContainsKey("night") && requestData["night"] == "true");
            bool fromALPR = requestData.ContainsKey("fromALPR");
            bool attr = requestData.ContainsKey("attr");
            bool plateColor = requestData.ContainsKey("plateColor");
            string detectionId = requestData.ContainsKey("detectionId") ? requestData["detectionId"] : null;


            APIResponse rsp = null;

            try
            {
                // Convert base64 string to byte[]
                byte[] byteArr = requestData.ContainsKey("base64Data")
                    ? Convert.FromBase64String(requestData["base64Data"])
                    : Encoding.Unicode.GetBytes(requestData["imgData"]);

                // With save, the image is stored under plate_img with a new GUID name, and that
                // GUID is returned as the image id. Without save, the path is empty and the id is
                // null.
                string savePlateImgPath = save
                    ? GenSavePlateImgPath()
                    : "";
                int timeProcessing;
                List<LicensePlateRecognitionResult> results = Global.Recognition(byteArr, savePlateImgPath, attr, plateColor, night, fromALPR, false, out timeProcessing);

                // No plates gives success=false with a message. multi returns the whole list;
                // otherwise only the first result is returned.
                if (results.Count == 0)
                {
                    rsp = new APIResponse(false, "Not found number plate", timeProcessing, "");
                }
                else if (multi) // multi license plate
                {
                    rsp = new APIResponse(true, results, timeProcessing, GetSavePlateImgId(savePlateImgPath));
                }
                else // single license plate
                {
                    rsp = new APIResponse(true, results[0], timeProcessing, GetSavePlateImgId(savePlateImgPath));
                }

                // The debug record is written after the response is built, so an error while
                // writing it replaces the success response with the error message.
                if(AppSetting.Instance.Setting.AllowSaveDebugImage == true)
                {
                    WriteDebugHistory(results, byteArr, detectionId);
                }
            }
            catch (Exception ex)
            {
                // Invalid base64, recognition errors and debug-write errors all end as
                // success=false with the exception text and a time of zero.
                rsp = new APIResponse(false, ex.Message, 0, "");
            }
            return FQHttpResponse.Json(rsp);
        }

        private void WriteDebugHistory(List<LicensePlateRecognitionResult>results, byte[] imgBytes, string detectionId)
        {

            // Without a detectionId, the current tick count serves as the id, so each such call
            // gets its own separator group in the history.
            if (string.IsNullOrEmpty(detectionId))
            {
                detectionId = DateTime.Now.Ticks.ToString();
            }

            /* Nếu k nhận diện được => Không lưu */
            if (results == null || results.Count == 0)
            {
                return;
            }

            /* Tạo ra nội dung txt để lưu */
            string string2Write = "";
            // Each plate adds two lines: the four area texts, then the four area confidences
            // followed by "|detectionId|confidence|1 or 0". This is the layout GetHistories
            // parses. Indexes 0 to 3 are read, so each array needs at least four entries.
            foreach (LicensePlateRecognitionResult result in results)
            {
                string2Write = string2Write + result.AreaPlates[0] + ", " + result.AreaPlates[1] + ", " + result.AreaPlates[2] + ", " + result.AreaPlates[3] + "\n";
                string2Write = string2Write + result.AreaConfidences[0].ToString() + ", " + result.AreaConfidences[1].ToString() + ", " + result.AreaConfidences[2].ToString() + ", " + result.AreaConfidences[3].ToString() + "|" + detectionId + "|" + result.Confidence.ToString() + "|" + (result.IsBadPlate ? "1" : "0") + "\n";
            }

            DateTime dt = DateTime.Now;
            // The path is relative to the working directory, matching the folder the history page
            // reads.
            string fDir = "debug_img/" + Global.GetWebServerPort().ToString();
            if (!Directory.Exists(fDir))
            {
                Directory.CreateDirectory(fDir);
            }
            fDir = fDir + "/" + dt.ToString("dd_MM_yyyy");
            if (!Directory.Exists(fDir))
            {
                Directory.CreateDirectory(fDir);
            }

            /* Ghi file */
            string f = dt.ToString("dd_MM_yyyy__HH_mm_ss_fff");
            File.WriteAllBytes(fDir + "/" + f + ".jpg", imgBytes);
            File.WriteAllText(fDir + "/" + f + ".txt", string2Write);
        }

        // GET /plate-img?f=abc.jpg
        private FQHttpResponse GetPlateImgProc(HttpListenerContext context)
        {
            Dictionary<string, string> requestData = GetRequestData(context);
            if (!requestData.ContainsKey("f"))
            {
                return FQHttpResponse.BadRequest("Vui lòng truyền vào tên image");
            }
            else
            {
                /* Debug image */
                if (requestData.ContainsKey("d"))
                {
                    // The "----" markers become "/" again. The resolved file must lie under the
                    // application base folder and exist, otherwise the request gets NotFound.
                    string f = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, requestData["f"].Replace("----", "/") + ".jpg");
                    if (!IsInsideFolder(f, AppDomain.CurrentDomain.BaseDirectory) || !File.Exists(f))
                    {
                        return FQHttpResponse.NotFound();
                    }
                    else
                    {
                        return FQHttpResponse.ImageJPG(File.ReadAllBytes(f), DateTime.Now);
                    }
                }
                else
                {
                    // Without d, f is the plate image id, and the file must resolve inside
                    // plate_img.
                    string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "plate_img", requestData["f"] + ".jpg");
                    if (!IsInsideFolder(path, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "plate_img")) || !File.Exists(path))
                    {
                        return FQHttpResponse.NotFound();
                    }
                    else
                    {
                        return FQHttpResponse.ImageJPG(File.ReadAllBytes(path), DateTime.Now);
                    }
                }
            }
            
        }

        // Check that a path resolves to a location under the given folder
        private static bool IsInsideFolder(string path, string baseFolder)
        {
            string fullBase = Path.GetFullPath(baseFolder);
            if (!fullBase.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                fullBase += Path.DirectorySeparatorChar;
            }
            return Path.GetFullPath(path).StartsWith(fullBase, StringComparison.OrdinalIgnoreCase);
        }

        // Generate save plate img path
        private string GenSavePlateImgPath()
        {
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "plate_img", Guid.NewGuid().ToString() + ".jpg");
        }

        /// <summary>
        /// Returns the GUID part of the saved file name, or null when nothing was saved.
        /// </summary>
        private string GetSavePlateImgId(string savePathImagePath)
        {
            if (string.IsNullOrEmpty(savePathImagePath))
            {
                return null;
            }

            return Path.GetFileNameWithoutExtension(savePathImagePath);
        }

        private FQHttpResponse TestLicensePlateRecognitionProc(HttpListenerContext context)
        {
            // Only multipart file parts are read. Without a part named "file", the page renders
            // with no result or image.
            Dictionary<string, byte[]> requestData = GetFilesData(context);

            string resultData = null;
            byte[] picData = null;
            if (requestData.ContainsKey("file"))
            {
                picData = requestData["file"];
                string savePlateImgPath = GenSavePlateImgPath();
                int timeProcessing;
                // The test page always saves the plate image and asks for attributes and plate
                // color.
                List<LicensePlateRecognitionResult> results = Global.Recognition(picData, savePlateImgPath, true, true, false, false, true, out timeProcessing);

                if (results != null && results.Count > 0)
                {
                    // This builds a JavaScript object literal rather than strict JSON: keys are
                    // unquoted and a trailing comma follows the last item. Decimal commas are
                    // swapped for dots so that cultures using a comma still give valid numbers,
                    // for example 0,95 becomes 0.95.
                    resultData = "{";
                    resultData += "statusCode: 200,";
                    resultData += "data: [";
                    foreach (LicensePlateRecognitionResult result in results)
                    {
                        resultData += "{";
                        resultData += "LicensePlate: \"" + result.LicensePlate + "\",";
                        resultData += "Confidence: " + result.Confidence.ToString().Replace(",", ".") + ",";
                        resultData += "Rect: \"" + result.Rect.X.ToString() + ", " + result.Rect.Y.ToString() + ", " + result.Rect.Width.ToString() + ", " + result.Rect.Height.ToString() + "\",";
                        resultData += "PlateColor: \"" + result.PlateColor + "\",";
                        resultData += "AreaPlates: [\"" + result.AreaPlates[0] + "\",\"" + result.AreaPlates[1] + "\",\"" + result.AreaPlates[2] + "\",\"" + result.AreaPlates[3] + "\"],";
                        resultData += "AreaConfidences: [" + result.AreaConfidences[0].ToString().Replace(",", ".") + ", " + result.AreaConfidences[1].ToString().Replace(",", ".") + ", " + result.AreaConfidences[2].ToString().Replace(",", ".") + ", " + result.AreaConfidences[3].ToString().Replace(",", ".") + "],";
                        resultData += "Model: \"" + result.Model + "\",";
                        resultData += "Color: \"" + result.Color + "\"";
                        resultData += "},";
                    }
                    resultData += "],";
                    resultData += "processingTime: " + timeProcessing.ToString() + ",";
                    resultData += "plateImgId: \"" + GetSavePlateImgId(savePlateImgPath) + "\"";
                    resultData += "}";
                }
                else
                {
                    resultData = "{message: \"License plate not found\", encoding: \"" + context.Request.ContentEncoding.EncodingName +  "\"}";
                }
            }

            // build html
            StringBuilder html = new StringBuilder();
            html.Append("<!DOCTYPE html>");
            html.Append("<html lang=\"en\">");
            html.Append("<head>");
            html.Append("<meta charset=\"UTF-8\">");
            html.Append("<meta http-equiv=\"X-UA-Compatible\" content=\"IE=edge\">");
            html.Append("<meta name=\"viewport\" content=\"width=device-width, initial-scale=1.0\">");
            html.Append("<title>OBDENIX JP LPR</title>");
            html.Append("<style>" +
                @"
        * {
            margin: 0;
            box-sizing: border-box;
        }
        #result {
            background-color: #eee;
            min-height: 30px;
            margin-top: 10px;
            padding: 10px;
        }

        #result pre {
            text-align: left;
            margin-bottom: 10px;
        }

        pre {outline: 1px solid #ccc; padding: 5px; }
        .string { color: hsl(79.8, 80.7%, 26.5%); }
        .number { color: hsl(27.1, 95.7%, 36.3%); }
        .boolean { color: blue; }
        .null { color: magenta; }
        .key { color: hsl(205.8, 100%, 25.1%); }
    ");
            html.Append("</style>");
            html.Append("</head>");
            html.Append("<body>");
            html.Append("<div style=\"width: 60vw;margin: 5% auto; text-align: center\">");
            // The model names, each followed by a newline, go into the heading's title attribute.
            html.Append("<h1 title='" + GetModelNames() + "'>TEST JAPAN LICENSE PLATE</h1>");
            html.Append("<br />");
            html.Append("<form action=\"\" id=\"upload\" method=\"post\" enctype=\"multipart/form-data\">");
            html.Append("<input type=\"file\" id=\"file\" name=\"file\" accept=\"image/png, image/gif, image/jpeg\" style=\"border: 1px solid #666; padding: 10px\" />");
            html.Append("<br /><br /><input type=\"submit\" value=\"Submit\"></input>");
            html.Append("</form>");
            html.Append("<div id=\"result\">");

            html.Append("</div>");

            if (picData != null)
            {
                string base64Image = Convert.ToBase64String(picData);
                // The uploaded bytes are echoed back as a data URL labelled JPEG, whatever the
                // file type.
                html.Append("<img width='1000px' src=\"data:image/jpeg;charset=utf-8;base64," + base64Image + "\" />");
            }
            html.Append("<script type=\"text/javascript\">");
            if (resultData != null)
            {
                html.Append("function syntaxHighlight(json) {" +
@"
                json = json.replace(/&/g, '&amp;').replace(/</g, '&lt;').replace(/>/g, '&gt;');
                return json.replace(/(""(\\u[a-zA-Z0-9]{4}|\\[^u]|[^\\""])*""(\s*:)?|\b(true|false|null)\b|-?\d+(?:\.\d*)?(?:[eE][+\-]?\d+)?)/g, function (match) {
                    var cls = 'number';
                    if (/^""/.test(match)) {
                        if (/:$/.test(match)) {
                            cls = 'key';
                        } else {
                            cls = 'string';
                        }
                    } else if (/true|false/.test(match)) {
                        cls = 'boolean';
                    } else if (/null/.test(match)) {
                        cls = 'null';
                    }
                    return '<span class=""' + cls + '"">' + match + '</span>';
                });
            }");
                // resultData is spliced in as script source, then pretty-printed with
                // JSON.stringify and colored by syntaxHighlight, which first escapes &, < and >.
                html.Append("var data = " + resultData + ";");
                html.Append("document.getElementById('result').innerHTML = '<pre>'+ syntaxHighlight(JSON.stringify(data, undefined, 4)) +'</pre>';");
                // When an id came back, the browser loads the saved plate image from /plate-img.
                html.Append(@"if(data.plateImgId) {
                    const plateImg = new Image();
                    plateImg.src = ""/plate-img?f="" + data.plateImgId; document.getElementById('result').append(plateImg);  }");
            }
            html.Append("</script>");
            html.Append("</body>");
            html.Append("</html>");


            return new FQHttpResponse()
            {
                ContentType = "text/html; charset=utf-8",
                StatusCode = HttpStatusCode.OK,
                Data = Encoding.UTF8.GetBytes(html.ToString())
            };
        }

        /// <summary>
        /// An empty model list gives an empty string.
        /// </summary>
        private string GetModelNames()
        {
            string strModelNames = "";
            foreach(string s in Global.ModelNames)
            {
                strModelNames = strModelNames + s + "\n";
            }

            return strModelNames;
        }


        public static RecognitionController Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new RecognitionController();
                }
                return _instance;
            }
        }

        
        #endregion
    }
}
