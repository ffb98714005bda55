using ObdeNix.Japan.ImageProcessing.UserControls.Base;
using ObdeNix.Japan.ImageProcessing.UserControls.Setting;
using ObdeNix.Japan.ImageProcessing.UserControls.WebServer;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;

namespace ObdeNix.Japan.ImageProcessing.UserControls
{
    /// <summary>
    /// State shared by the control and the web server: the control, the port, the models, the
    /// label texts and the recognition call.
    /// </summary>
    public static class Global
    {
        public static Form MainForm;
        public static int WebServerPort;
        public static bool IsExited { get; private set; }
        public static List<string> ModelNames = new List<string>();
        private static List<AIModelInfo> _models = new List<AIModelInfo>();

        // The recognition library returns the province and hiragana as indexes into these tables.
        public static string[] ProvinceText = { "札幌", "函館", "宮城", "福島", "水戸", "宇都宮", "群馬", "大宮", "千葉", "品川", "練馬", "足立", "多摩", "横浜", "湘南", "長野", "静岡", "名古屋", "京都", "大阪", "神戸", "広島", "福岡", "沖縄" };
        public static string[] HiraganaText = "さすせそたちつてとなにぬねのはひふほまみむめもやゆよらりるろれわあいうえかきくけこを".Select(c => c.ToString()).ToArray();
        private static readonly string[] CarModelText = { "Sedan", "SUV", "Minivan", "Kei car", "Truck", "Bus" };
        private static readonly string[] CarColorText = { "White", "Black", "Silver", "Gray", "Red", "Blue", "Green", "Yellow", "Brown" };
        private static readonly string[] PlateColorText = { "White", "Yellow", "Green", "Black" };

        public static int GetWebServerPort()
        {
            return WebServerPort;
        }

        public static void AppExited()
        {
            IsExited = true;
        }

        public static string GetCarModelName(int labelId)
        {
            return Label(CarModelText, labelId);
        }

        public static string GetCarColorName(int labelId)
        {
            return Label(CarColorText, labelId);
        }

        public static string GetPlateColorName(int labelId)
        {
            return Label(PlateColorText, labelId);
        }

        private static string Label(string[] texts, int labelId)
        {
            return labelId >= 0 && labelId < texts.Length ? texts[labelId] : "";
        }

        /// <summary>
        /// Makes the folder the API's plate crops go to and reads the model list from the setting.
        /// </summary>
        public static void InitializeBefore()
        {
            Directory.CreateDirectory(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "plate_img"));
            _models = AppSetting.Instance.Setting.ModelDownloadUrls.Select(x => new AIModelInfo(x)).ToList();
        }

        /// <summary>
        /// Fetches, through the proxy setting, each model the model folder does not have yet. A
        /// file is downloaded into the temp folder first, so a broken download never lands there;
        /// its temp name carries the port, as servers on other ports share the temp folder.
        /// </summary>
        public static void DownloadModels()
        {
            string modelDir = AppSetting.Instance.GetModelDirPath();
            string tempDir = AppSetting.Instance.GetTempModelDirPath();
            Directory.CreateDirectory(tempDir);
            foreach (AIModelInfo model in _models)
            {
                string path = Path.Combine(modelDir, model.Name);
                if (File.Exists(path))
                {
                    continue;
                }
                string tempPath = Path.Combine(tempDir, GetWebServerPort() + "_" + model.Name);
                using (WebClient client = new WebClient())
                {
                    client.Proxy = ProxySetting.Instance.CreateProxy() ?? WebRequest.DefaultWebProxy;
                    client.DownloadFile(model.DownloadUrl, tempPath);
                }
                File.Copy(tempPath, path, true);
                File.Delete(tempPath);
            }
        }

        public static void InitializeAfter()
        {
            ModelNames = _models.Select(x => x.Name).ToList();
        }

        public static void ExitApplication()
        {
            MainForm.ExitApplication();
        }

        public static void ShowHideApplication(bool hide)
        {
            MainForm.Invoke(new Action(() => MainForm.HideShowApp(hide)));
        }

        /// <summary>
        /// Runs the library on one image and returns its plates in the API's form; Model and Color
        /// only when attr, PlateColor only when plateColor. Test runs and ALPR-fed images leave the
        /// tracking data alone; night images use split binarization.
        /// </summary>
        public static List<LicensePlateRecognitionResult> Recognition(byte[] img, string savePlateImgPath, bool attr, bool plateColor, bool night, bool fromALPR, bool isTest, out int ms)
        {
            JPPlateRecognitionResultList plateResult = CSharpWrapper.JPPlateRecognitionWithTime(img,
                                                                    savePlateImgPath,
                                                                    isDebug: false,
                                                                    isAllowCropImage: !string.IsNullOrEmpty(savePlateImgPath),
                                                                    isAllowTrackingDataUpdate: !isTest && !fromALPR,
                                                                    isSaveTrackingToRedis: !isTest,
                                                                    isSplitBine: night);
            ms = plateResult.processingTime;
            List<LicensePlateRecognitionResult> results = new List<LicensePlateRecognitionResult>();
            foreach (var rs in plateResult.results)
            {
                // As in Form.DetectProc: the indexes become text before gen() builds the number.
                if (!string.IsNullOrEmpty(rs.areaPlates[0]))
                {
                    rs.areaPlates[0] = ProvinceText[int.Parse(rs.areaPlates[0])];
                }
                if (!string.IsNullOrEmpty(rs.areaPlates[2]))
                {
                    rs.areaPlates[2] = HiraganaText[int.Parse(rs.areaPlates[2])];
                }
                rs.gen();

                results.Add(new LicensePlateRecognitionResult
                {
                    LicensePlate = rs.PlateNumber,
                    Confidence = rs.conf,
                    Rect = rs.rect,
                    PlateColor = plateColor ? GetPlateColorName(rs.plateColorLabelId) : null,
                    AreaPlates = rs.areaPlates,
                    AreaConfidences = rs.areaConfidences,
                    Model = attr ? GetCarModelName(rs.carModelLabelId) : null,
                    Color = attr ? GetCarColorName(rs.carColorLabelId) : null,
                    // With the check on, a plate with an area read below half confidence is bad.
                    IsBadPlate = AppSetting.Instance.Setting.AllowBadPlateVerify && rs.areaConfidences.Any(c => c < 0.5f)
                });
            }

            MainForm.ShowApiDetectResultBeginInvoke(plateResult, img);
            return results;
        }
    }
}
