/*
 * Loads the image named by the first argument and prints its header text and then its S-records. A
 * missing argument, or an ArgumentException while loading, prints a message to standard error and
 * returns exit code 1; any other exception is not caught.
 */
using System;
using Encoding;

namespace ImageInfo
{
    // Loads an appliance image file and prints its header and its S-records.
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.Error.WriteLine("Usage: ImageInfo FILE");
                return 1;
            }

            try
            {
                var image = new ApplianceImage(args[0]);
                Console.WriteLine(image.Header.ToString());
                Console.Write(image.ToSRecord().ToString());
                return 0;
            }
            catch (ArgumentException e)
            {
                Console.Error.WriteLine(e.Message);
                return 1;
            }
        }
    }
}
