using System.Drawing;

namespace ObdeNix.Japan.ImageProcessing.UserControls.WebServer
{
    /// <summary>
    /// One plate as the API returns it. AreaPlates and AreaConfidences hold province, small number,
    /// hiragana and number, in that order.
    /// </summary>
    public class LicensePlateRecognitionResult
    {
        public string LicensePlate { get; set; }
        public float Confidence { get; set; }
        public Rectangle Rect { get; set; }
        public string PlateColor { get; set; }
        public string[] AreaPlates { get; set; }
        public float[] AreaConfidences { get; set; }
        public string Model { get; set; }
        public string Color { get; set; }
        public bool IsBadPlate { get; set; }
    }
}
