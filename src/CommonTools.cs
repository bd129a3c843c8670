/*
 * Converts colours between RGB bytes (0–255) and CMYK percentages (0–100) with the plain
 * subtractive formulas. A round trip can drift slightly, because one direction rounds and the
 * other truncates.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Media3D;

namespace PaintMagic
{
    internal class CommonTools
    {
        public static void ConvertToCMYK(byte R,byte G,byte B,out byte C, out byte M, out byte Y, out byte K)
        {
            // 将RGB值转换为0到1之间的标准化值  
            double r = R / 255.0;
            double g = G / 255.0;
            double b = B / 255.0;

            // 计算K值  
            double k = 1 - Math.Max(r, Math.Max(g, b));

            // 如果K等于1，则C、M、Y均为0  
            if (k == 1.0)
            {
                // Pure black is handled here because 1-k would be zero in the divisions below.
                C = M = Y = 0;
                K = 100;
                return;
            }

            // 计算C、M、Y值  
            double c = (1.0 - r - k) / (1.0 - k);
            double m = (1.0 - g - k) / (1.0 - k);
            double y = (1.0 - b - k) / (1.0 - k);

            // 将结果转换为百分比，并四舍五入到整数  
            c = Math.Round(c * 100);
            m = Math.Round(m * 100);
            y = Math.Round(y * 100);
            k = Math.Round(k * 100);
            C = (byte)c;
            M = (byte)m;
            Y = (byte)y;
            K = (byte)k;
        }

        public static void ConvertToRGB(byte C,byte M,byte Y,byte K,out byte R, out byte G, out byte B)
        {
            // 将CMYK值转换为0到1之间的标准化值  
            double c = C / 100.0;
            double m = M / 100.0;
            double y = Y / 100.0;
            double k = K / 100.0;

            // 计算RGB值  
            double r = 1 - Math.Min(1, c * (1 - k) + k);
            double g = 1 - Math.Min(1, m * (1 - k) + k);
            double b = 1 - Math.Min(1, y * (1 - k) + k);

            // 将结果转换为0到255之间的整数  
            R = (byte)(r * 255);
            G = (byte)(g * 255);
            B = (byte)(b * 255);
        }

    }

}
