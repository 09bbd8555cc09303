// Stand-in for the microscope's image files: writes an uncompressed 16-bit grayscale TIFF (one strip, little-endian).
using System;
using System.IO;

namespace Rendario.Applications.Perseus.La.Client
{
    internal static class Tiff16
    {
        // The resolution is given in pixels per centimetre, from the pixel size.
        public static void Write(string path, int width, int height, ushort[] pixels, double pixelUm)
        {
            int dataBytes = width * height * 2;
            // The two resolutions share one RATIONAL after the directory (8 + data + 2 + 12 entries of 12 + 4 bytes).
            int resolution = 8 + dataBytes + 150;
            using (var w = new BinaryWriter(File.Create(path)))
            {
                // Header: byte order, magic number, offset of the directory (after the pixel data).
                w.Write((byte)'I');
                w.Write((byte)'I');
                w.Write((ushort)42);
                w.Write(8 + dataBytes);
                foreach (ushort p in pixels)
                {
                    w.Write(p);
                }

                // Directory entries (tag, type 3 = SHORT, 4 = LONG or 5 = RATIONAL, count 1, value or offset), in tag order.
                int[,] entries =
                {
                    { 256, 4, width }, { 257, 4, height }, { 258, 3, 16 }, { 259, 3, 1 }, { 262, 3, 1 },
                    { 273, 4, 8 }, { 277, 3, 1 }, { 278, 4, height }, { 279, 4, dataBytes },
                    { 282, 5, resolution }, { 283, 5, resolution }, { 296, 3, 3 }
                };
                w.Write((ushort)entries.GetLength(0));
                for (int i = 0; i < entries.GetLength(0); i++)
                {
                    w.Write((ushort)entries[i, 0]);
                    w.Write((ushort)entries[i, 1]);
                    w.Write(1);
                    if (entries[i, 1] == 3)
                    {
                        w.Write((ushort)entries[i, 2]);
                        w.Write((ushort)0);
                    }
                    else
                    {
                        w.Write(entries[i, 2]);
                    }
                }

                w.Write(0);
                w.Write((int)Math.Round(1e7 / pixelUm));
                w.Write(1000);
            }
        }
    }
}
