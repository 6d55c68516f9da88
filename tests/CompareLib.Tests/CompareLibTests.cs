using System.IO;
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
                string path = Path.GetTempFileName() + ".png";
                image.Write(path);
                return path;
            }
        }

        internal static string Color(string png, int x, int y)
        {
            using (MagickImage image = new MagickImage(png))
                return image.GetPixels().GetPixel(x, y).ToColor().ToHexString();
        }

        [Fact]
        public void ImageCompare_File_MarksTheChangedArea()
        {
            string difference = new CompareLib().ImageCompare_File(Picture(), Picture((MagickColors.Red, 10, 10, 20, 20)));

            Assert.True(File.Exists(difference));
            Assert.Equal("#0000FF", Color(difference, 15, 15));
            Assert.Equal("#FFFFFF", Color(difference, 45, 45));
        }
    }
}
