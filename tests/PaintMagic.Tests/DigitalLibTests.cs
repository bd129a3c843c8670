/*
 * Calls the native library directly on small synthetic pictures: palette search, superpixel
 * colouring with given colour groups, tracing a labelled map into areas and lines, and placing
 * area numbers. The calls use the same argument order and two-call sizing that PaintTask relies
 * on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace PaintMagic.Tests
{
    /// <summary>The native library, through NativeMethods as the program declares it.</summary>
    public class DigitalLibTests
    {
        static readonly (byte, byte, byte) Red = (200, 30, 30), Green = (20, 200, 20), Navy = (10, 10, 90);

        [Fact]
        public void GetMainClrs_FindsTheFlatColoursSortedByBrightness()
        {
            byte[] img = Pictures.Rgb(30, 10, (x, y) => x < 10 ? Navy : x < 20 ? Red : Green);
            byte[] clrs = new byte[9];
            Assert.True(NativeMethods.GetMainClrs(img, 30, 10, 3, clrs));
            // The expected order here is by falling channel sum: red 260, green 240, navy 110.
            Assert.Equal(new byte[] { 200, 30, 30, 20, 200, 20, 10, 10, 90 }, clrs);
        }

        [Fact]
        public void GetMainClrs_RefusesBadArguments()
        {
            byte[] img = Pictures.Rgb(4, 4, (x, y) => Red);
            // Zero width, a zero colour count and a null output buffer are each refused with
            // false.
            Assert.False(NativeMethods.GetMainClrs(img, 0, 4, 2, new byte[6]));
            Assert.False(NativeMethods.GetMainClrs(img, 4, 4, 0, new byte[6]));
            Assert.False(NativeMethods.GetMainClrs(img, 4, 4, 2, null!));
        }

        [Fact]
        public void Slic_WithClrGroups_KeepsTheGivenColoursAndCountsEveryPixel()
        {
            byte[] img = Pictures.Rgb(40, 20, (x, y) => x < 20 ? Red : Navy);
            // Uses superpixel width 10 on a 40 x 20 picture, with last argument 0, as PaintTask
            // passes when a colour library is matched.
            IntPtr obj = NativeMethods.SLICInit(img, 10, 40, 20, 2, new byte[] { 200, 30, 30, 10, 10, 90 }, 0);
            byte[] groups = { 255, 0, 0, 0, 0, 128 };
            Assert.True(NativeMethods.SetClrGroups(obj, 2, groups));
            for (int i = 0; i < 11 && NativeMethods.SLICLoop(obj); i++) { }
            NativeMethods.SLICRemoveNoise(obj);
            int[] map = new int[40 * 20];
            uint[] counts = new uint[2];
            byte[] palette = new byte[6];
            Assert.True(NativeMethods.SLICFinish(obj, map, counts, palette));
            // The final palette becomes the group colours, not the colours given to SLICInit.
            Assert.Equal(groups, palette);
            Assert.Equal(800u, counts[0] + counts[1]);
            // 400 pixels is the 20 x 20 red half. map is indexed y * 40 + x, so the next two
            // checks read x 3 and x 30 on row 5.
            Assert.Equal(400u, counts[0]);
            Assert.Equal(0, map[5 * 40 + 3]);
            Assert.Equal(1, map[5 * 40 + 30]);
        }

        /// <summary>Area i's lines as (pointer, forwards, points in the area's walking order).</summary>
        static List<(IntPtr line, int fwd, double[] xs, double[] ys)> AreaLines(IntPtr obj, int i, out int clr, out int father)
        {
            NativeMethods.GetAreasCount(obj, i, out ulong count, out clr, out father);
            int[] fwds = new int[count];
            IntPtr[] ptrs = new IntPtr[count];
            NativeMethods.GetAreas(obj, i, out count, fwds, out clr, ptrs, out father);
            var lines = new List<(IntPtr, int, double[], double[])>();
            for (int j = 0; j < (int)count; j++)
            {
                NativeMethods.GetLine(ptrs[j], out ulong points, IntPtr.Zero, IntPtr.Zero);
                double[] xs = new double[points], ys = new double[points];
                NativeMethods.GetLine(ptrs[j], out points, xs, ys);
                if (fwds[j] == 0) { Array.Reverse(xs); Array.Reverse(ys); }
                lines.Add((ptrs[j], fwds[j], xs, ys));
            }
            return lines;
        }

        [Fact]
        public void Trace_SharesBordersFindsFathersAndClosesLoops()
        {
            IntPtr obj = NativeMethods.InitTrace(Pictures.IslandMap(), 8, 6, 1);
            NativeMethods.GetTrace(obj, out ulong areas);
            Assert.Equal(3ul, areas);
            var by_clr = new Dictionary<int, (int area, int father, List<(IntPtr line, int fwd, double[] xs, double[] ys)> lines)>();
            for (int i = 0; i < 3; i++)
            {
                var lines = AreaLines(obj, i, out int clr, out int father);
                by_clr[clr] = (i, father, lines);
                // Each line starts where the previous one ends, and every loop ends at its start.
                double start_x = lines[0].xs[0], start_y = lines[0].ys[0];
                // A line that ends at the current loop's start closes that loop, and the next line
                // opens a new one, a hole. Otherwise each line must begin where the previous one
                // ended, and the last line must close the last loop.
                for (int j = 1; j < lines.Count; j++)
                {
                    var prev = lines[j - 1];
                    double end_x = prev.xs[^1], end_y = prev.ys[^1];
                    if (end_x == start_x && end_y == start_y)
                    {
                        start_x = lines[j].xs[0];
                        start_y = lines[j].ys[0];
                    }
                    else
                        Assert.Equal((end_x, end_y), (lines[j].xs[0], lines[j].ys[0]));
                }
                Assert.Equal((start_x, start_y), (lines[^1].xs[^1], lines[^1].ys[^1]));
            }
            // The island's father is the area of colour 0, which surrounds it, and -1 means no
            // enclosing area.
            Assert.Equal(by_clr[0].area, by_clr[2].father);
            Assert.Equal(-1, by_clr[0].father);
            Assert.Equal(-1, by_clr[1].father);

            // The border between the halves is one line, used forwards by one and reversed by the other.
            var shared = by_clr[0].lines.Join(by_clr[1].lines, a => a.line, b => b.line, (a, b) => (a, b)).ToList();
            // Joining on the line pointer finds the lines both halves use. A fwd sum of 1 means
            // one area walks it forwards and the other backwards.
            Assert.Single(shared);
            Assert.Equal(1, shared[0].a.fwd + shared[0].b.fwd);
            // Both points lie at x 4, making a vertical border between the halves.
            Assert.Equal(new double[] { 4, 4 }, shared[0].a.xs);
            // The island's border is one closed line, and area 0 walks it as a hole of its own.
            Assert.Single(by_clr[2].lines);
            // Area 0 lists the island's own line, so TraceImage writes it as a hole sub-path of
            // area 0.
            Assert.Contains(by_clr[0].lines, l => l.line == by_clr[2].lines[0].line);
            NativeMethods.FinishTrace(obj);
        }

        [Fact]
        public void GetDigitalNumber2_CountsAgreeAndSmallRegionsGetNoNumber()
        {
            // Two 20 x 20 blocks; a 3 x 3 spot of the first colour inside the second is too small.
            byte[] bgra = Pictures.Bgra(40, 20, (x, y) => x < 20 || (x >= 30 && x < 33 && y >= 8 && y < 11) ? Red : Green);
            byte[] clrs = { 200, 30, 30, 20, 200, 20 };
            // The first call, with null, only counts the numbered areas; the second fills four
            // floats for each.
            Assert.True(NativeMethods.GetDigitalNumber2(bgra, 40, 20, clrs, 2, null!, out int count));
            float[] centers = new float[4 * count];
            Assert.True(NativeMethods.GetDigitalNumber2(bgra, 40, 20, clrs, 2, centers, out int filled));
            // The 3 x 3 spot gets no number, so only the two blocks count. The first entry holds x
            // and y near the block centre 10, 10, a size near 10 and index 0, and centers[7] is
            // the second block's index.
            Assert.Equal(2, count);
            Assert.Equal(count, filled);
            Assert.Equal(0, centers[3]);
            Assert.InRange(centers[0], 8, 12);
            Assert.InRange(centers[1], 8, 12);
            Assert.InRange(centers[2], 9, 11);
            Assert.Equal(1, centers[7]);
        }
    }
}
