/*
 * Compares images and finds regions in them, using ImageMagick, OpenCvSharp and LEADTOOLS.
 * Creating the class first runs SetLicense so the LEADTOOLS calls can work. ImageCompare and
 * ImageCompare_File write a difference picture to a temporary PNG and return its path.
 * GetBoundBoxInImage reads such an image and returns the outermost bounding boxes of its edge
 * contours. The ChangeCmp methods load the first page of an image, from a URL or a file, with
 * LEADTOOLS and re-save it as PNG, either to a stream or to a temporary file.
 */
using System;
using System.Collections.Generic;
using OpenCvSharp;
using ImageMagick;

using System.IO;
using System.Net;

using Leadtools;
using Leadtools.Codecs;
using System.Diagnostics;

namespace IXLANO
{
    public class CompareLib
    {
        /// <summary>
        /// Colours for the comparison: lowlight marks pixels that match and highlight marks pixels
        /// that differ, so changes show as blue on white.
        /// </summary>
        private string ColorString_Stroke = "#0000FF";
        private string ColorString_LowLight = "#FFFFFF";
        private string ColorString_Highlight = "#0000FF";

        /// <summary>
        /// The result of SetLicense is ignored, so the object is built even when licensing fails.
        /// </summary>
        public CompareLib()
        {
            SetLicense();
        }
        /// <summary>
        /// An 80% fuzz on the first image makes colours within that distance count as equal, so
        /// only strong changes are highlighted. The path returned is a new file, and the caller is
        /// left to delete it.
        /// </summary>
        public string ImageCompare(Stream originalPng, Stream targetPng)
        {
            using (MagickImage image1 = new MagickImage(originalPng))
            {
                image1.ColorFuzz = new Percentage(80);
                using (MagickImage image2 = new MagickImage(targetPng))
                {
                    CompareSettings settings = new CompareSettings(ErrorMetric.Undefined);
                    image1.Settings.StrokeColor = new MagickColor(ColorString_Stroke);
                    settings.LowlightColor = new MagickColor(ColorString_LowLight);
                    settings.HighlightColor = new MagickColor(ColorString_Highlight);
                    double metric;
                    using (IMagickImage<byte> image3 = image1.Compare(image2, settings, out metric))
                    {


                        // GetTempFileName creates an empty .tmp file; replacing the extension
                        // gives a separate .png path that the diff image is written to.
                        string tempName = System.IO.Path.GetTempFileName().Replace(".tmp", ".png");
                        image3.Write(tempName);
                        return tempName;
                    } //end using image3
                } //end using image2
            } //end using image1
            
        }


        /// <summary>
        /// Same as ImageCompare but reads both images from file paths instead of streams.
        /// </summary>
        public string ImageCompare_File(string originalPng, string targetPng)
        {
            using (MagickImage image1 = new MagickImage(originalPng))
            {
                image1.ColorFuzz = new Percentage(80);
                using (MagickImage image2 = new MagickImage(targetPng))
                {
                    CompareSettings settings = new CompareSettings(ErrorMetric.Undefined);
                    image1.Settings.StrokeColor = new MagickColor(ColorString_Stroke);
                    settings.LowlightColor = new MagickColor(ColorString_LowLight);
                    settings.HighlightColor = new MagickColor(ColorString_Highlight);
                    double metric;
                    using (IMagickImage<byte> image3 = image1.Compare(image2, settings, out metric))
                    {


                        string tempName = System.IO.Path.GetTempFileName().Replace(".tmp", ".png");
                        image3.Write(tempName);
                        return tempName;
                    } //end using image3
                } //end using image2
            } //end using image1

        }

        /// <summary>
        /// Returns false when rect lies strictly inside any rect in list, and true otherwise.
        /// Because the comparisons are strict, a rect is never inside itself, and rects that touch
        /// an edge are kept. For example, (10,10,5,5) in (0,0,100,100) gives 10&gt;0, 10&gt;0,
        /// 15&lt;100, 15&lt;100, so it returns false.
        /// </summary>
        private static bool CheckInBound(Rect rect, List<Rect> list)
        {
            foreach(Rect lrect in list)
            {
                if ((rect.X > lrect.X) 
                    && (rect.Y > lrect.Y) 
                    && ((rect.X + rect.Width) < (lrect.X + lrect.Width))
                    && ((rect.Y + rect.Height) < (lrect.Y + lrect.Height)))
                {
                    return false;
                } //end if
            }

            return true;
        }

        public List<System.Windows.Rect> GetBoundBoxInImage(string targetImage)
        {
            List<System.Windows.Rect> list = new List<System.Windows.Rect>();
            // The grayscale copy drives edge detection; the blur removes noise before Canny so
            // small speckles yield fewer contours.
            Mat src = new Mat(targetImage, ImreadModes.Grayscale);
            Mat original = new Mat(targetImage, ImreadModes.Color);
            Mat blurred = new Mat();

            OpenCvSharp.Cv2.GaussianBlur(src, blurred, new OpenCvSharp.Size(9, 9), 0, 0, BorderTypes.Reflect101);
            
            Mat cannyOutput = new Mat();
            // Gradients below 20 are rejected and those above 135 are strong edges; weaker ones
            // are kept only when linked to strong ones.
            OpenCvSharp.Cv2.Canny(blurred, cannyOutput, 20, 135, 3, false);

            OpenCvSharp.Point[][] contours;
            HierarchyIndex[] hierachy;
            // Find contours
            OpenCvSharp.Cv2.FindContours(cannyOutput, out contours, out hierachy, 
                RetrievalModes.Tree, ContourApproximationModes.ApproxTC89KCOS);

            Console.WriteLine(string.Format("contours={0}", contours.Length));
            List<Rect> contourRects = new List<Rect>();
            foreach (var contour in contours)
            {
                // Contours with five points or fewer are skipped as too small to matter.
                if (contour.Length > 5)
                    contourRects.Add(Cv2.BoundingRect(contour));
            }

            List<Rect> rectList = new List<Rect>();
           
            // Each box is checked against every box, including itself, so the cost is quadratic in
            // the number of contours and only outermost boxes survive.
            for(int i=0; i< contourRects.Count; i++)
            {
                if (CheckInBound(contourRects[i], contourRects))
                {
                    rectList.Add(contourRects[i]);
                }
            }

            foreach (Rect rect in rectList)
            {
                list.Add(new System.Windows.Rect(rect.X, rect.Y, rect.Width, rect.Height));
            } //end foreach

            return list;
        }

        /// <summary>
        /// Integer division truncates toward zero, so (1,1) and (2,4) give (1,2), and (-3,0) and
        /// (0,0) give (-1,0).
        /// </summary>
        public static OpenCvSharp.Point getMiddlePoint(OpenCvSharp.Point p1, OpenCvSharp.Point p2)
        {
            return new OpenCvSharp.Point()
            {
                X = (p1.X + p2.X) / 2,
                Y = (p1.Y + p2.Y) / 2
            };
        }

        /// <summary>
        /// The whole response is read into memory; a failed download throws from DownloadData and
        /// is not caught here.
        /// </summary>
        public Stream GetStreamFromUrl(string url)
        {
            byte[] imageData = null;
            using (WebClient wc = new WebClient())
            {
                imageData = wc.DownloadData(url);
            }
            return new MemoryStream(imageData);
        }

        public Stream ChangeCmpUrlToPng(string url)
        {
            RasterCodecs codecs = new RasterCodecs();
            // bitsPerPixel 0 keeps the source depth, and first and last page 1 load only the first
            // page.
            RasterImage image = codecs.Load(GetStreamFromUrl(url), 0, CodecsLoadByteOrder.Bgr, 1, 1);
            MemoryStream stream1 = new MemoryStream();
            codecs.Save(image, stream1, RasterImageFormat.Png, image.BitsPerPixel);
            // The stream is rewound so the caller reads the PNG from its start.
            stream1.Position = 0;
            image.Dispose();
            codecs.Dispose();
            return stream1;
        }

        /// <summary>
        /// Like ChangeCmpUrlToPng, but saves to a temporary path ending in .png and returns that
        /// path.
        /// </summary>
        public string ChangeCmpUrlToPng_File(string url)
        {
            RasterCodecs codecs = new RasterCodecs();
            RasterImage image = codecs.Load(GetStreamFromUrl(url), 0, CodecsLoadByteOrder.Bgr, 1, 1);
            string tempName = System.IO.Path.GetTempFileName().Replace(".tmp", ".png");

            codecs.Save(image, tempName, RasterImageFormat.Png, image.BitsPerPixel);
            image.Dispose();
            codecs.Dispose();
            return tempName;
        }

        public string ChangeCmpToPng(string fileName)
        {
            RasterCodecs codecs = new RasterCodecs();
            RasterImage image = codecs.Load(fileName, 0, CodecsLoadByteOrder.Bgr, 1, 1);
            // Unlike the URL variant, the temp name keeps its .tmp extension even though PNG data
            // is written.
            string tempName = System.IO.Path.GetTempFileName();

            codecs.Save(image, tempName, RasterImageFormat.Png, image.BitsPerPixel);
            image.Dispose();
            codecs.Dispose();
            return tempName;
        }

        /// <summary>
        /// Only tries the license file when the kernel reports expired, and then checks again so
        /// the result reflects whether loading worked.
        /// </summary>
        public bool SetLicense()
        {
            if (RasterSupport.KernelExpired)
            {
                string licFilePath = @"C:\LEADTOOLS 19\Common\License\LEADTOOLS.LIC";
                string keyFilePath = @"C:\LEADTOOLS 19\Common\License\LEADTOOLS.LIC.KEY";
                if ((File.Exists(licFilePath)) && (File.Exists(keyFilePath)))
                {
                    string keyData = File.ReadAllText(keyFilePath);
                    try
                    {
                        RasterSupport.SetLicense(licFilePath, keyData);
                    }
                    catch (Exception ex)
                    {
                        // A bad license is only written to debug output; the second check below
                        // decides the result.
                        Debug.Write(ex.Message);

                    } //end try
                } //end if
            } //end if

            if (RasterSupport.KernelExpired)
            {
                string strPrompt = "Your license file is missing, invalid or expired. LEADTOOLS will not function. Please contact LEAD Sales for information on obtaining a valid license.";
                string strMessage = string.Format("*** NOTE: {0} ***{1}", strPrompt, Environment.NewLine);

                Debugger.Log(0, null, "*******************************************************************************" + Environment.NewLine);
                Debugger.Log(0, null, strMessage);
                Debugger.Log(0, null, "*******************************************************************************" + Environment.NewLine);
                // Opens the evaluation page with the system handler before returning false.
                System.Diagnostics.Process.Start("https://www.leadtools.com/downloads/evaluation-form.asp?evallicenseonly=true");
                return false;

            }
            return true;
        }
    }
}
