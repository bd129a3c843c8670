/*
 * Carries one picture through steps in a fixed order, and task_step records the last one finished.
 * GetClrBoard scales the chosen file into img_buf and finds the palette in clr_buf. SlicImage
 * gives each pixel a palette index in clr_map, TraceImage turns clr_map into paths in svgDocument,
 * and GetPixelsDigital2 numbers the areas of a render of that document. Each step reads fields
 * that an earlier step or the caller has set. The pixel work runs in native code through
 * NativeMethods, while this class sizes the buffers, converts units and writes the SVG.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Xml.Linq;

namespace PaintMagic
{
    /// <summary>
    /// The state of one picture and the steps that turn it into a paint-by-numbers sheet:
    /// palette, rendering (SLIC), vector picture (trace) and numbered picture.
    /// </summary>
    internal class PaintTask
    {
        /// <summary>
        /// Each method sets its value as its last statement, so an exception part way through
        /// leaves task_step at the earlier step.
        /// </summary>
        public enum Task_Step { TASK_INIT = 0, TASK_SELECT_FILE, TASK_CLR_BOARD, TASK_IMG_SLIC, TASK_IMG_TRACE, TASK_IMG_DIGIT };

        public Task_Step task_step = Task_Step.TASK_INIT;
        public string file_name = "";
        public int img_width;
        public int img_height;
        public byte[] img_buf = Array.Empty<byte>();    // RGB24, img_width*3 per row
        public int clr_count;
        public double export_cm;
        public int quality;
        public bool match_group;
        public byte[]? clr_buf;                         // R G B per palette entry
        public ColorGroup[]? new_buf;                   // library entries matched to the palette
        public uint[]? plattle_pix_count;
        public int[] clr_map = Array.Empty<int>();      // palette index per pixel
        public XDocument svgDocument = new XDocument();
        public int task_rate = 2;                       // the numbered picture is rendered at twice the size
        public bool digital_clr_org;
        public string digital_clr = "";
        public double digital_opacity;
        public double fill_opacity;
        public int pay_state;

        static readonly XNamespace svg_ns = "http://www.w3.org/2000/svg";

        public void SelectImage(string file)
        {
            // Choosing the same file again changes nothing. A new file resets pay_state and the
            // step, while the old picture's buffers stay until the next step overwrites them.
            if (file_name != file)
            {
                file_name = file;
                pay_state = 0;
                task_step = Task_Step.TASK_SELECT_FILE;
            }
        }

        /// <summary>
        /// Decodes the picture at 1 pixel per mm of the export size and finds its main colours.
        /// </summary>
        public void GetClrBoard(int clr_count, double export_cm, int quality, bool match_group)
        {
            BitmapSource source = BitmapFrame.Create(new Uri(file_name), BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
            // The longer side becomes export_cm * 10 pixels, one per millimetre. For example, a
            // 4000 x 3000 picture exported at 30 cm gets scale 300 / 4000 = 0.075 and becomes
            // about 300 x 225.
            double scale = export_cm * 10 / Math.Max(source.PixelWidth, source.PixelHeight);
            BitmapSource rgb = new FormatConvertedBitmap(new TransformedBitmap(source, new ScaleTransform(scale, scale)), PixelFormats.Rgb24, null, 0);
            img_width = rgb.PixelWidth;
            img_height = rgb.PixelHeight;
            img_buf = new byte[img_width * 3 * img_height];
            rgb.CopyPixels(img_buf, img_width * 3, 0);

            clr_buf = new byte[clr_count * 3];
            NativeMethods.GetMainClrs(img_buf, img_width, img_height, clr_count, clr_buf);
            // Cleared first so a match from an earlier run never survives. It stays null when
            // match_group is off or TransferClr does not return success, and the step goes on
            // without a match.
            new_buf = null;
            if (match_group)
            {
                List<ColorGroup> list_groups = new List<ColorGroup>();
                // TransferClr pairs each palette colour in clr_buf with the nearest library colour
                // not yet used, as ConnetionTests shows.
                if (Connetion.TransferClr(list_groups, clr_buf) == Connetion.enum_ret_success)
                    new_buf = list_groups.ToArray();
            }
            this.clr_count = clr_count;
            this.export_cm = export_cm;
            this.quality = quality;
            this.match_group = match_group;
            task_step = Task_Step.TASK_CLR_BOARD;
        }

        /// <summary>
        /// Superpixels of the picture, each painted with its nearest palette colour.
        /// </summary>
        public void SlicImage(int slic_width, int loop_count, bool match_group)
        {
            // The superpixel size is slic_width * 5 / quality in integer division: slic_width 15
            // gives 15 at quality 5 and 7 at quality 10, and quality 0 throws
            // DivideByZeroException. The last argument is 0 with a colour library and 1 without;
            // in PaintTaskTests the run without one replaces clr_buf with the colours of the
            // pixels.
            IntPtr obj = NativeMethods.SLICInit(img_buf, slic_width * 5 / quality, img_width, img_height, clr_count, clr_buf!, match_group ? 0 : 1);
            if (match_group && new_buf != null)
            {
                // Flattens the matched groups into R, G, B bytes in new_buf order for
                // SetClrGroups. In DigitalLibTests the final palette then holds exactly these
                // colours.
                byte[] group_clrs = new_buf.SelectMany(g => new[] { (byte)g.R, (byte)g.G, (byte)g.B }).ToArray();
                NativeMethods.SetClrGroups(obj, new_buf.Length, group_clrs);
            }
            for (int i = 0; i < loop_count && NativeMethods.SLICLoop(obj); i++)
            { }
            NativeMethods.SLICRemoveNoise(obj);
            // SLICFinish also writes the final palette back into clr_buf, and those are the
            // colours HexColor later gives the areas.
            clr_map = new int[img_width * img_height];
            plattle_pix_count = new uint[clr_count];
            NativeMethods.SLICFinish(obj, clr_map, plattle_pix_count, clr_buf!);
            task_step = Task_Step.TASK_IMG_SLIC;
        }

        /// <summary>
        /// One filled path per area of clr_map, holes as their own sub-paths; writes tmp.svg.
        /// </summary>
        public void TraceImage()
        {
            IntPtr obj = NativeMethods.InitTrace(clr_map, img_width, img_height, 1);
            // Native results come in two calls. The first returns only the sizes, the arrays are
            // made that big, and the second call fills them; GetLine with IntPtr.Zero works the
            // same way.
            NativeMethods.GetTrace(obj, out ulong areas);
            XElement root = new XElement("svg",
                new XAttribute("width", img_width),
                new XAttribute("height", img_height),
                new XAttribute("viewBox", $"0 0 {img_width} {img_height}"));
            for (int i = 0; i < (int)areas; i++)
            {
                NativeMethods.GetAreasCount(obj, i, out ulong lines, out int clr, out int father);
                int[] fwds = new int[lines];
                IntPtr[] line_ptrs = new IntPtr[lines];
                NativeMethods.GetAreas(obj, i, out lines, fwds, out clr, line_ptrs, out father);

                StringBuilder d = new StringBuilder();
                double pen_x = double.NaN, pen_y = double.NaN;
                for (int j = 0; j < (int)lines; j++)
                {
                    NativeMethods.GetLine(line_ptrs[j], out ulong points, IntPtr.Zero, IntPtr.Zero);
                    double[] xs = new double[points];
                    double[] ys = new double[points];
                    NativeMethods.GetLine(line_ptrs[j], out points, xs, ys);
                    // Neighbouring areas share each border line. A fwds[j] of 0 means this area
                    // walks line j backwards, so its points are reversed to keep the outline
                    // continuous.
                    if (fwds[j] == 0)
                    {
                        Array.Reverse(xs);
                        Array.Reverse(ys);
                    }
                    // While each line starts where the last one ended, its points join the current
                    // sub-path; a jump closes that sub-path with Z and opens a new one with M. The
                    // pen starts as NaN, which equals nothing, so the first line always opens with
                    // M. For example, a red area around a blue island gives M ... ZM ... Z, with
                    // two M in all.
                    if (xs[0] != pen_x || ys[0] != pen_y)
                        d.Append(d.Length == 0 ? "M" : "ZM").Append(Number(xs[0])).Append(' ').Append(Number(ys[0]));
                    for (int k = 1; k < xs.Length; k++)
                        d.Append('L').Append(Number(xs[k])).Append(' ').Append(Number(ys[k]));
                    pen_x = xs[xs.Length - 1];
                    pen_y = ys[ys.Length - 1];
                }
                d.Append('Z');
                root.Add(new XElement("path", new XAttribute("d", d.ToString()), new XAttribute("fill", HexColor(clr))));
            }
            NativeMethods.FinishTrace(obj);

            // root already has a parent in svgDocument, so the second XDocument gets a copy of it.
            // Only that copy is moved into the SVG namespace and saved to tmp.svg in the working
            // directory, while svgDocument keeps names with no namespace.
            svgDocument = new XDocument(root);
            XDocument file = new XDocument(root);
            ToSvgNamespace(file);
            file.Save("tmp.svg");
            task_step = Task_Step.TASK_IMG_TRACE;
        }

        /// <summary>
        /// The numbered line art: svgDocument with see-through fills and black outlines, and the
        /// palette number of every area at its centre, found in the Pbgra32 render in buffer.
        /// </summary>
        public void GetPixelsDigital2(byte[] buffer, string file)
        {
            int width = img_width * task_rate;
            int height = img_height * task_rate;
            // The first call passes null to learn how many areas get a number. The second fills
            // four floats per area: x, y and font size in render pixels, then the palette index.
            NativeMethods.GetDigitalNumber2(buffer, width, height, clr_buf!, clr_count, null!, out int count);
            float[] center_info = new float[4 * count];
            NativeMethods.GetDigitalNumber2(buffer, width, height, clr_buf!, clr_count, center_info, out count);

            // Works on a copy, so the opacity, outlines and numbers added here never reach
            // svgDocument, and a second call starts again from the plain picture.
            XDocument doc = new XDocument(svgDocument);
            XElement root = doc.Root!;
            // A document from TraceImage has no namespace and is moved into the SVG one, while a
            // loaded SVG file keeps its own.
            if (root.Name.Namespace == XNamespace.None)
                ToSvgNamespace(doc);
            XNamespace ns = root.Name.Namespace;
            string stroke_width = Number(Math.Max(img_width, img_height) / 1000.0);
            foreach (XElement element in root.Descendants().Where(e => e.Attribute("fill") != null))
            {
                element.SetAttributeValue("fill-opacity", Number(fill_opacity));
                element.SetAttributeValue("stroke", "#000000");
                element.SetAttributeValue("stroke-width", stroke_width);
            }

            // Render pixels are divided by task_rate to give picture units, then moved by the
            // viewBox's min-x and min-y. For viewBox "10 20 40 20", a centre at render x 20
            // becomes 20 / 2 + 10 = 20. This lines up only when the viewBox is img_width by
            // img_height in size.
            double origin_x = 0, origin_y = 0;
            string[] view_box = ((string?)root.Attribute("viewBox") ?? "").Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries);
            if (view_box.Length == 4)
            {
                origin_x = double.Parse(view_box[0], CultureInfo.InvariantCulture);
                origin_y = double.Parse(view_box[1], CultureInfo.InvariantCulture);
            }
            for (int i = 0; i < count; i++)
            {
                // Labels count from 1, so palette index 0 is written as "1". With digital_clr_org
                // set, each number takes its own palette colour instead of digital_clr.
                int index = (int)center_info[i * 4 + 3];
                root.Add(new XElement(ns + "text",
                    new XAttribute("x", Number(center_info[i * 4] / task_rate + origin_x)),
                    new XAttribute("y", Number(center_info[i * 4 + 1] / task_rate + origin_y)),
                    new XAttribute("font-size", Number(center_info[i * 4 + 2] / task_rate)),
                    new XAttribute("text-anchor", "middle"),
                    new XAttribute("dominant-baseline", "central"),
                    new XAttribute("fill", digital_clr_org ? HexColor(index) : digital_clr),
                    new XAttribute("fill-opacity", Number(digital_opacity)),
                    (index + 1).ToString()));
            }
            doc.Save(file);
            task_step = Task_Step.TASK_IMG_DIGIT;
        }

        private string HexColor(int index)
        {
            // Gives two upper-case hex digits per channel, so 200, 30, 30 becomes #C81E1E.
            return "#" + clr_buf![index * 3].ToString("X2") + clr_buf[index * 3 + 1].ToString("X2") + clr_buf[index * 3 + 2].ToString("X2");
        }

        private static string Number(double value)
        {
            // Uses three decimals and the invariant culture, so the decimal sign is always a
            // point: 1/3 gives "0.333".
            return Math.Round(value, 3).ToString(CultureInfo.InvariantCulture);
        }

        private static void ToSvgNamespace(XDocument doc)
        {
            foreach (XElement element in doc.Descendants())
                element.Name = svg_ns + element.Name.LocalName;
        }
    }
}
