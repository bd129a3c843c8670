using System;

namespace PaintMagic.Tests
{
    /// <summary>Small pictures built in memory for the tests.</summary>
    internal static class Pictures
    {
        /// <summary>An RGB24 picture whose pixel (x, y) takes the colour that paint returns.</summary>
        public static byte[] Rgb(int width, int height, Func<int, int, (byte r, byte g, byte b)> paint)
        {
            byte[] buf = new byte[width * height * 3];
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                    (buf[(y * width + x) * 3], buf[(y * width + x) * 3 + 1], buf[(y * width + x) * 3 + 2]) = paint(x, y);
            return buf;
        }

        /// <summary>The same picture as Pbgra32 (opaque), as the pages render it.</summary>
        public static byte[] Bgra(int width, int height, Func<int, int, (byte r, byte g, byte b)> paint)
        {
            byte[] rgb = Rgb(width, height, paint);
            byte[] buf = new byte[width * height * 4];
            for (int p = 0; p < width * height; p++)
            {
                buf[p * 4] = rgb[p * 3 + 2];
                buf[p * 4 + 1] = rgb[p * 3 + 1];
                buf[p * 4 + 2] = rgb[p * 3];
                buf[p * 4 + 3] = 255;
            }
            return buf;
        }

        /// <summary>An 8 x 6 index map: 0 on the left half, 1 on the right, and an island of 2 inside the 0.</summary>
        public static int[] IslandMap()
        {
            int[] map = new int[8 * 6];
            for (int y = 0; y < 6; y++)
                for (int x = 0; x < 8; x++)
                    map[y * 8 + x] = (x >= 4) ? 1 : (x >= 1 && x <= 2 && y >= 2 && y <= 3) ? 2 : 0;
            return map;
        }
    }
}
