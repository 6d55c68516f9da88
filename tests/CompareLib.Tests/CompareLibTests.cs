using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using ImageMagick;
using ImageMagick.Drawing;
using Xunit;

namespace IXLANO
{
    public class CompareLibTests
    {
        // A light yellow .png (colour, not grey, as ImageCompare needs) with a filled rectangle for each shape.
        internal static string Picture(params (MagickColor Fill, int X, int Y, int Width, int Height)[] shapes)
        {
            using (MagickImage image = new MagickImage(MagickColors.LightYellow, 60, 60))
            {
                foreach (var s in shapes)
                    new Drawables().FillColor(s.Fill).Rectangle(s.X, s.Y, s.X + s.Width - 1, s.Y + s.Height - 1).Draw(image);
                // The ".png" suffix makes ImageMagick write PNG, whatever the temporary name is.
                string path = Path.GetTempFileName() + ".png";
                image.Write(path);
                return path;
            }
        }

        // The difference of Picture() and Picture(Changed): the changed area highlighted, the rest in lowlight.
        private static readonly (MagickColor, int, int, int, int) Changed = (MagickColors.Red, 10, 10, 20, 20);

        private static void AssertDifference(string png)
        {
            using (MagickImage image = new MagickImage(png))
            {
                // Pixel (15,15) lies inside Changed, which covers 10 to 29, and (45,45) lies
                // outside it. Blue is expected for the change and white for the rest.
                Assert.Equal("#0000FF", image.GetPixels().GetPixel(15, 15).ToColor().ToHexString());
                Assert.Equal("#FFFFFF", image.GetPixels().GetPixel(45, 45).ToColor().ToHexString());
            }
        }

        private static readonly byte[] Served = { 67, 77, 80, 0, 255 };

        // Serves Served at url until disposed; url + "missing" answers 404.
        internal static HttpListener Serve(out string url)
        {
            // Port 0 lets the system pick a free port. The probe is stopped before HttpListener
            // takes the same port.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            url = "http://localhost:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
            probe.Stop();
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(url);
            listener.Start();
            Task.Run(() =>
            {
                // Disposing the listener makes the pending GetContext throw, which ends this loop.
                while (listener.IsListening)
                {
                    HttpListenerContext context = listener.GetContext();
                    // Only the exact path "/missing" answers 404, and every other path gets
                    // Served.
                    if (context.Request.Url.AbsolutePath == "/missing")
                        context.Response.StatusCode = 404;
                    else
                        context.Response.OutputStream.Write(Served, 0, Served.Length);
                    context.Response.Close();
                }
            });
            return listener;
        }

        [Fact]
        public void ImageCompare_MarksTheChangedArea()
        {
            using (Stream original = File.OpenRead(Picture()))
            using (Stream target = File.OpenRead(Picture(Changed)))
                AssertDifference(new CompareLib().ImageCompare(original, target));
        }

        [Fact]
        public void ImageCompare_File_MarksTheChangedArea()
        {
            string difference = new CompareLib().ImageCompare_File(Picture(), Picture(Changed));

            Assert.True(File.Exists(difference));
            AssertDifference(difference);
        }

        [Fact]
        public void GetBoundBoxInImage_LeavesOutShapesInsideAnother()
        {
            string picture = Picture((MagickColors.Black, 5, 5, 30, 30), (MagickColors.White, 12, 12, 16, 16), (MagickColors.Blue, 42, 10, 12, 40));

            var boxes = new CompareLib().GetBoundBoxInImage(picture);

            // Rect.Contains(Rect) is true only when the argument lies wholly inside. The black
            // square and the blue bar must each be covered by a box, and no box may lie within the
            // black square, so the white square inside it must yield none.
            Assert.Contains(boxes, b => b.Contains(new System.Windows.Rect(5, 5, 30, 30)));
            Assert.Contains(boxes, b => b.Contains(new System.Windows.Rect(42, 10, 12, 40)));
            Assert.DoesNotContain(boxes, b => new System.Windows.Rect(5, 5, 30, 30).Contains(b));
        }

        [Fact]
        public void getMiddlePoint_DividesAsIntegers()
        {
            // The expected values truncate halves: (1+4)/2 = 2 and (3+6)/2 = 4.
            Assert.Equal(new OpenCvSharp.Point(2, 4), CompareLib.getMiddlePoint(new OpenCvSharp.Point(1, 3), new OpenCvSharp.Point(4, 6)));
        }

        [Fact]
        public void GetStreamFromUrl_DownloadsWholeAndThrowsOnNotFound()
        {
            string url;
            using (Serve(out url))
            {
                CompareLib compare = new CompareLib();

                // The cast expects a MemoryStream. ToArray compares the whole body, so a partial
                // download fails.
                Assert.Equal(Served, ((MemoryStream)compare.GetStreamFromUrl(url + "image.cmp")).ToArray());
                Assert.Throws<WebException>(() => compare.GetStreamFromUrl(url + "missing"));
            }
        }

        [Fact]
        public void CmpConversions_RefuseWithoutLicence()
        {
            string url;
            using (Serve(out url))
            {
                CompareLib compare = new CompareLib();

                // This expects false, since the stub refuses every licence.
                Assert.False(compare.SetLicense());
                // A .png stands in for the CMP file, because the stub's Load throws before reading
                // anything.
                Assert.Contains("expired", Assert.Throws<InvalidOperationException>(() => compare.ChangeCmpToPng(Picture())).Message);
                Assert.Contains("expired", Assert.Throws<InvalidOperationException>(() => compare.ChangeCmpUrlToPng(url + "image.cmp")).Message);
                Assert.Contains("expired", Assert.Throws<InvalidOperationException>(() => compare.ChangeCmpUrlToPng_File(url + "image.cmp")).Message);
            }
        }
    }
}
