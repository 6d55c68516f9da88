/*
 * Compares two image files given on the command line and prints the result, then prints each
 * bounding box found in the second image with its middle point. An optional third argument is
 * converted to PNG, and any failure there is printed rather than thrown.
 */
using System;
using System.Windows;

namespace IXLANO
{
    class Program
    {
        static void Main(string[] args)
        {
            // With fewer than two arguments, only the usage line is printed and nothing is
            // compared.
            if (args.Length < 2)
            {
                Console.WriteLine("Usage: Example ORIGINAL TARGET [CMP]");
                return;
            }

            CompareLib compareLib = new CompareLib();
            Console.WriteLine("Difference picture: " + compareLib.ImageCompare_File(args[0], args[1]));
            foreach (Rect box in compareLib.GetBoundBoxInImage(args[1]))
            {
                // The middle point is computed from the box's top-left and bottom-right corners.
                OpenCvSharp.Point middle = CompareLib.getMiddlePoint(new OpenCvSharp.Point(box.Left, box.Top), new OpenCvSharp.Point(box.Right, box.Bottom));
                Console.WriteLine(string.Format("Box {0}, middle {1}", box, middle));
            }

            if (args.Length > 2)
            {
                try
                {
                    // Any value starting with "http" goes to the URL conversion; any other value
                    // goes to the local-file conversion.
                    string png = args[2].StartsWith("http") ? compareLib.ChangeCmpUrlToPng_File(args[2]) : compareLib.ChangeCmpToPng(args[2]);
                    Console.WriteLine("PNG: " + png);
                }
                catch (Exception ex)
                {
                    Console.WriteLine("CMP: " + ex.Message);
                } //end try
            } //end if
        }
    }
}
