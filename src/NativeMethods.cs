/*
 * Declares cdecl entry points in DigitalLib.dll. Managed arrays are passed as pointers to buffers
 * the caller allocates and sizes, and the native code reads and writes them in place. SLICInit and
 * InitTrace return native handles, which the other calls take as their first IntPtr argument.
 * Among the declarations, FinishTrace is the only one that takes a trace handle and returns
 * nothing else.
 */
using System;
using System.Runtime.InteropServices;
namespace PaintMagic
{
    internal class NativeMethods
    {
        /// <summary>
        /// A bool return uses the default marshalling of a 4-byte Win32 BOOL, where any non-zero
        /// value reads as true.
        /// </summary>
        [DllImport("DigitalLib.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern bool GetMainClrs(byte[] bitmap, int width, int height, int clr_count, byte[] clr_info);

        [DllImport("DigitalLib.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr SLICInit(byte[] bitmap, int min_slic_width, int width, int height, int clrnumber, byte[] inputpalette, int re_clr);

        [DllImport("DigitalLib.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern bool SetClrGroups(IntPtr _obj, int group_count, byte[] group_clrs);

        [DllImport("DigitalLib.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern bool SLICLoop(IntPtr _obj);

        [DllImport("DigitalLib.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern bool SLICRemoveNoise(IntPtr _obj);

        [DllImport("DigitalLib.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern bool SLICFinish(IntPtr _obj, int[] clr_map, uint[] plattle_pix_count, byte[] outputpaltte);

        [DllImport("DigitalLib.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr InitTrace(int[] clr_map, int width, int height, int max_error);

        [DllImport("DigitalLib.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void GetTrace(IntPtr obj, out UInt64 areas);

        /// <summary>
        /// line_ptrs receives native line handles, which are passed one by one to GetLine.
        /// </summary>
        [DllImport("DigitalLib.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void GetAreas(IntPtr _obj, int area_idx, out UInt64 lines, int[] fwds, out int clr, IntPtr[] line_ptrs, out int farterarea);

        [DllImport("DigitalLib.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void GetAreasCount(IntPtr _obj, int area_idx, out UInt64 lines, out int clr, out int farterarea);

        /// <summary>
        /// This overload fills managed double arrays, which must be large enough for the point
        /// count.
        /// </summary>
        [DllImport("DigitalLib.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void GetLine(IntPtr line_ptr, out UInt64 points, double[] point_x, double[] point_y);

        /// <summary>
        /// This overload writes to raw unmanaged buffers, e.g. from Marshal.AllocHGlobal, which the
        /// caller must allocate and free.
        /// </summary>
        [DllImport("DigitalLib.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void GetLine(IntPtr line_ptr, out UInt64 points,IntPtr point_x,IntPtr point_y);

        [DllImport("DigitalLib.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void GetDigitalNumber(IntPtr clr_map, int width, int height, Byte[] num_map,Byte[] num_size);

        [DllImport("DigitalLib.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern public bool GetDigitalNumber2(byte[] bmp_clr, int width, int height, byte[] clrs, int clr_count, float[] center_info, out int center_count);

        [DllImport("DigitalLib.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void FinishTrace(IntPtr obj);

        /// <summary>
        /// With the default CharSet, both strings are marshalled as ANSI.
        /// </summary>
        [DllImport("DigitalLib.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void CheckLicenceKey(string guid,string key);
    }
}
