// Stand-in for the microscope's image files: writes an uncompressed 16-bit grayscale TIFF (one strip, little-endian).
using System.IO;

namespace Rendario.Applications.Perseus.La.Client
{
    internal static class Tiff16
    {
        public static void Write(string path, int width, int height, ushort[] pixels)
        {
            int dataBytes = width * height * 2;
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

                // Directory entries (tag, type 3 = SHORT or 4 = LONG, count 1, value), in tag order.
                int[,] entries =
                {
                    { 256, 4, width }, { 257, 4, height }, { 258, 3, 16 }, { 259, 3, 1 }, { 262, 3, 1 },
                    { 273, 4, 8 }, { 277, 3, 1 }, { 278, 4, height }, { 279, 4, dataBytes }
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
            }
        }
    }
}
