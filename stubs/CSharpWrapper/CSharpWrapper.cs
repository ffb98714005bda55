// Stand-in for the maker's native plate-recognition library (CSharpWrapper), which can't be had.
// It decodes the image it is given and takes the bounding box of its bright pixels as the one
// plate (no plate when there is none). The box's four quarters, left to right, are the province,
// small number, hiragana and number areas: each area's confidence is its mean brightness, and the
// area values come from a checksum of the box's pixels (province and hiragana as indexes into the
// app's text tables, as the real library returns them). The plate colour is the nearest of the four
// Japanese plate colours to the box's mean colour. There is no tracking store, so the tracking and
// Redis flags do nothing here.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;

public class JPPlateRecognitionResult
{
    public int carModelLabelId;
    public int carColorLabelId;
    public int plateColorLabelId;
    public string PlateNumber;
    public float conf;
    public string[] areaPlates = new string[4];
    public float[] areaConfidences = new float[4];
    public Rectangle rect;

    /// <summary>
    /// Builds PlateNumber from the four areas, e.g. "品川 300 さ 12-34".
    /// </summary>
    public void gen()
    {
        PlateNumber = string.Join(" ", areaPlates);
    }
}

public class JPPlateRecognitionResultList
{
    public int processingTime;
    public List<JPPlateRecognitionResult> results = new List<JPPlateRecognitionResult>();
}

public static class CSharpWrapper
{
    // Label counts of the library's models; the app's text tables (Global) hold as many entries.
    private const int Provinces = 24, Hiraganas = 42, CarModels = 6, CarColors = 9;
    // White, yellow, green, black: the order of Global's plate colour names.
    private static readonly Color[] PlateColors = { Color.White, Color.FromArgb(240, 200, 0), Color.FromArgb(0, 120, 60), Color.Black };

    public static JPPlateRecognitionResultList JPPlateRecognitionWithTime(byte[] imageData, string plateImagePath, bool isDebug, bool isAllowCropImage, bool isAllowTrackingDataUpdate, bool isSaveTrackingToRedis, bool isSplitBine)
    {
        Stopwatch watch = Stopwatch.StartNew();
        JPPlateRecognitionResultList list = new JPPlateRecognitionResultList();
        using (MemoryStream ms = new MemoryStream(imageData))
        using (Bitmap bmp = new Bitmap(ms))
        {
            // Split binarization (night images) takes dimmer pixels as plate.
            int threshold = isSplitBine ? 40 : 80;
            int step = Math.Max(1, Math.Max(bmp.Width, bmp.Height) / 400);
            int minX = int.MaxValue, minY = int.MaxValue, maxX = -1, maxY = -1;
            for (int y = 0; y < bmp.Height; y += step)
            {
                for (int x = 0; x < bmp.Width; x += step)
                {
                    if (Luma(bmp.GetPixel(x, y)) > threshold)
                    {
                        minX = Math.Min(minX, x); minY = Math.Min(minY, y);
                        maxX = Math.Max(maxX, x); maxY = Math.Max(maxY, y);
                    }
                }
            }

            if (maxX >= 0)
            {
                Rectangle box = Rectangle.FromLTRB(minX, minY, Math.Min(bmp.Width, maxX + step), Math.Min(bmp.Height, maxY + step));
                JPPlateRecognitionResult rs = new JPPlateRecognitionResult { rect = box };
                uint hash = 2166136261;
                long r = 0, g = 0, b = 0, n = 0;
                for (int q = 0; q < 4; q++)
                {
                    long sum = 0, count = 0;
                    for (int y = box.Top; y < box.Bottom; y += step)
                    {
                        for (int x = box.Left + box.Width * q / 4; x < box.Left + box.Width * (q + 1) / 4; x += step)
                        {
                            Color c = bmp.GetPixel(x, y);
                            sum += Luma(c); count++;
                            r += c.R; g += c.G; b += c.B; n++;
                            hash = (hash ^ (uint)c.ToArgb()) * 16777619;
                        }
                    }
                    rs.areaConfidences[q] = count == 0 ? 0 : sum / (255f * count);
                }
                rs.conf = (rs.areaConfidences[0] + rs.areaConfidences[1] + rs.areaConfidences[2] + rs.areaConfidences[3]) / 4;
                rs.areaPlates[0] = (hash % Provinces).ToString();
                rs.areaPlates[1] = (100 + hash / 7 % 900).ToString();
                rs.areaPlates[2] = (hash / 11 % Hiraganas).ToString();
                uint number = hash / 13 % 10000;
                rs.areaPlates[3] = (number / 100).ToString("00") + "-" + (number % 100).ToString("00");
                rs.carModelLabelId = (int)(hash / 17 % CarModels);
                rs.carColorLabelId = (int)(hash / 19 % CarColors);
                Color mean = n == 0 ? Color.Black : Color.FromArgb((int)(r / n), (int)(g / n), (int)(b / n));
                int best = int.MaxValue;
                for (int i = 0; i < PlateColors.Length; i++)
                {
                    int d = Sq(mean.R - PlateColors[i].R) + Sq(mean.G - PlateColors[i].G) + Sq(mean.B - PlateColors[i].B);
                    if (d < best)
                    {
                        best = d;
                        rs.plateColorLabelId = i;
                    }
                }

                if (isAllowCropImage && !string.IsNullOrEmpty(plateImagePath))
                {
                    using (Bitmap crop = bmp.Clone(box, PixelFormat.Format24bppRgb))
                    {
                        crop.Save(plateImagePath, ImageFormat.Jpeg);
                    }
                }
                if (isDebug)
                {
                    Console.WriteLine("plate at " + box + ", conf " + rs.conf);
                }
                list.results.Add(rs);
            }
        }
        list.processingTime = (int)watch.ElapsedMilliseconds;
        return list;
    }

    public static JPPlateRecognitionResultList DebugJPPlateRecognition(byte[] imageData, string plateImagePath, bool isAllowCropImage, bool isSplitBine)
    {
        return JPPlateRecognitionWithTime(imageData, plateImagePath, true, isAllowCropImage, false, false, isSplitBine);
    }

    private static int Luma(Color c)
    {
        return (c.R * 299 + c.G * 587 + c.B * 114) / 1000;
    }

    private static int Sq(int v)
    {
        return v * v;
    }
}
