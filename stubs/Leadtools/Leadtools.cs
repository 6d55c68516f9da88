// Stand-in for LEADTOOLS 19 (Leadtools, Leadtools.Codecs), which no package registry serves: only the members
// that CompareLib calls. No licence can be set here, so the kernel stays expired and the codecs refuse to work,
// as LEADTOOLS does without a licence.
using System;
using System.IO;

namespace Leadtools
{
    public enum RasterImageFormat { Png }

    public static class RasterSupport
    {
        public static bool KernelExpired
        {
            get { return true; }
        }

        public static void SetLicense(string licenseFile, string developerKey)
        {
            // This stub always throws, whatever file and key are given, while LEADTOOLS accepts a
            // valid licence file and key.
            throw new InvalidOperationException("The LEADTOOLS licence was refused.");
        }

        // What the codecs throw: the kernel never leaves the expired state here.
        internal static Exception Expired()
        {
            return new InvalidOperationException("The LEADTOOLS kernel has expired: no licence is set.");
        }
    }

    public class RasterImage : IDisposable
    {
        public int BitsPerPixel { get; private set; }

        public void Dispose() { }
    }
}

namespace Leadtools.Codecs
{
    public enum CodecsLoadByteOrder { Bgr }

    public class RasterCodecs : IDisposable
    {
        public RasterImage Load(Stream stream, int bitsPerPixel, CodecsLoadByteOrder order, int firstPage, int lastPage)
        {
            throw RasterSupport.Expired();
        }

        public RasterImage Load(string fileName, int bitsPerPixel, CodecsLoadByteOrder order, int firstPage, int lastPage)
        {
            throw RasterSupport.Expired();
        }

        public void Save(RasterImage image, Stream stream, RasterImageFormat format, int bitsPerPixel)
        {
            throw RasterSupport.Expired();
        }

        public void Save(RasterImage image, string fileName, RasterImageFormat format, int bitsPerPixel)
        {
            throw RasterSupport.Expired();
        }

        public void Dispose() { }
    }
}
