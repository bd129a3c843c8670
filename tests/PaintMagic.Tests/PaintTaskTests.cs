/*
 * Runs PaintTask's SlicImage, TraceImage and GetPixelsDigital2 on small synthetic pictures and
 * checks the fields and SVG files they produce. Renders are built by hand at twice the picture
 * size, and output files go to the working directory.
 */
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace PaintMagic.Tests
{
    /// <summary>The bitmap page's steps after the palette, on pictures set up as GetClrBoard leaves them.</summary>
    public class PaintTaskTests
    {
        static readonly XNamespace Svg = "http://www.w3.org/2000/svg";
        static readonly (byte, byte, byte) Red = (200, 30, 30), Navy = (10, 10, 90);

        /// <summary>A 40 x 20 picture, red on the left and navy on the right, with its palette.</summary>
        static PaintTask TwoBlocks()
        {
            // clr_buf starts a little off the block colours so the SLIC test can see it replaced.
            // quality 5 turns slic_width 15 into a superpixel width of 15.
            return new PaintTask
            {
                img_width = 40,
                img_height = 20,
                img_buf = Pictures.Rgb(40, 20, (x, y) => x < 20 ? Red : Navy),
                clr_buf = new byte[] { 190, 40, 40, 20, 20, 80 },
                clr_count = 2,
                quality = 5,
                task_step = PaintTask.Task_Step.TASK_CLR_BOARD,
            };
        }

        [Fact]
        public void SlicImage_PaintsEachBlockWithItsPaletteColour()
        {
            PaintTask task = TwoBlocks();
            // match_group is false, so there is no library and the palette is taken from the
            // pixels.
            task.SlicImage(15, 11, false);
            Assert.Equal(PaintTask.Task_Step.TASK_IMG_SLIC, task.task_step);
            for (int y = 0; y < 20; y++)
                for (int x = 0; x < 40; x++)
                    Assert.Equal(x < 20 ? 0 : 1, task.clr_map[y * 40 + x]);
            // Each block is 20 x 20 = 400 pixels.
            Assert.Equal(new uint[] { 400, 400 }, task.plattle_pix_count);
            // Without a colour library the palette takes the colours of its pixels.
            Assert.Equal(new byte[] { 200, 30, 30, 10, 10, 90 }, task.clr_buf);
        }

        [Fact]
        public void TraceImage_WritesOnePathPerAreaWithHolesAsSubPaths()
        {
            PaintTask task = new PaintTask
            {
                img_width = 8,
                img_height = 6,
                clr_map = Pictures.IslandMap(),
                clr_buf = new byte[] { 255, 0, 0, 0, 255, 0, 0, 0, 255 },
                clr_count = 3,
            };
            task.TraceImage();
            Assert.Equal(PaintTask.Task_Step.TASK_IMG_TRACE, task.task_step);
            Assert.Equal(3, task.svgDocument.Descendants("path").Count());

            XDocument file = XDocument.Load("tmp.svg");
            Assert.Equal(Svg + "svg", file.Root!.Name);
            Assert.Equal("0 0 8 6", (string?)file.Root.Attribute("viewBox"));
            var paths = file.Root.Elements(Svg + "path").ToDictionary(p => (string)p.Attribute("fill")!, p => (string)p.Attribute("d")!);
            // Fills come from clr_buf by palette index, so index 0 is #FF0000, 1 is #00FF00 and 2
            // is #0000FF.
            Assert.Equal(new[] { "#0000FF", "#00FF00", "#FF0000" }, paths.Keys.OrderBy(k => k));
            // The red area holds the blue island: its outline and the hole are two sub-paths.
            Assert.Equal(2, paths["#FF0000"].Count(c => c == 'M'));
            // The island holds no hole, so it is a single sub-path.
            Assert.Equal(1, paths["#0000FF"].Count(c => c == 'M'));
        }

        [Fact]
        public void GetPixelsDigital2_NumbersTheAreasWithTheChosenSettings()
        {
            PaintTask task = TwoBlocks();
            task.SlicImage(15, 11, false);
            task.TraceImage();
            task.digital_clr = "#123456";
            task.digital_opacity = 0.8;
            task.fill_opacity = 0.3;
            // Built at task_rate times the 40 x 20 picture, in the palette colours SlicImage left.
            // A red centre near render x 20 therefore maps to picture x 10.
            byte[] render = Pictures.Bgra(80, 40, (x, y) => x < 40 ? Red : Navy);
            task.GetPixelsDigital2(render, "digital.svg");
            Assert.Equal(PaintTask.Task_Step.TASK_IMG_DIGIT, task.task_step);

            XElement root = XDocument.Load("digital.svg").Root!;
            Assert.All(root.Elements(Svg + "path"), p =>
            {
                Assert.Equal("0.3", (string?)p.Attribute("fill-opacity"));
                Assert.Equal("#000000", (string?)p.Attribute("stroke"));
            });
            var texts = root.Elements(Svg + "text").OrderBy(t => t.Value).ToList();
            Assert.Equal(new[] { "1", "2" }, texts.Select(t => t.Value));
            Assert.InRange((double)texts[0].Attribute("x")!, 8, 12);
            Assert.InRange((double)texts[0].Attribute("y")!, 8, 12);
            // This is the navy block's centre, 30 in picture units.
            Assert.InRange((double)texts[1].Attribute("x")!, 28, 32);
            Assert.Equal("middle", (string?)texts[0].Attribute("text-anchor"));
            Assert.All(texts, t => Assert.Equal("#123456", (string?)t.Attribute("fill")));
            Assert.All(texts, t => Assert.Equal("0.8", (string?)t.Attribute("fill-opacity")));

            // With digital_clr_org set, each number takes its area's palette colour: 200, 30, 30
            // is #C81E1E and 10, 10, 90 is #0A0A5A.
            task.digital_clr_org = true;
            task.GetPixelsDigital2(render, "digital.svg");
            var fills = XDocument.Load("digital.svg").Root!.Elements(Svg + "text").OrderBy(t => t.Value).Select(t => (string?)t.Attribute("fill"));
            Assert.Equal(new[] { "#C81E1E", "#0A0A5A" }, fills);
        }

        [Fact]
        public void GetPixelsDigital2_OnAnSvgFile_KeepsItsNamespaceAndViewBox()
        {
            // As the SVG page sets the task up: the file as loaded, its size and its fill colours.
            File.WriteAllText("picture.svg", "<svg xmlns='http://www.w3.org/2000/svg' width='40' height='20' viewBox='10 20 40 20'>" +
                "<path d='M10 20h20v20h-20z' fill='#C81E1E'/><g fill='#0A0A5A'><path d='M30 20h20v20h-20z'/></g></svg>");
            // The file already has the SVG namespace and viewBox origin 10, 20, so centres shift
            // by it. The first block's 10, 10 becomes 20, 30, and the second block's x 30 becomes
            // 40.
            PaintTask task = new PaintTask
            {
                svgDocument = XDocument.Load("picture.svg"),
                img_width = 40,
                img_height = 20,
                clr_buf = new byte[] { 200, 30, 30, 10, 10, 90 },
                clr_count = 2,
                digital_clr = "#000000",
                digital_opacity = 1,
                fill_opacity = 0.5,
            };
            task.GetPixelsDigital2(Pictures.Bgra(80, 40, (x, y) => x < 40 ? Red : Navy), "digital2.svg");

            XElement root = XDocument.Load("digital2.svg").Root!;
            // The g has a fill, so it takes fill-opacity, while its inner path has no fill of its
            // own and is left unchanged.
            Assert.Equal("0.5", (string?)root.Element(Svg + "g")!.Attribute("fill-opacity"));
            var texts = root.Elements(Svg + "text").OrderBy(t => t.Value).ToList();
            Assert.Equal(new[] { "1", "2" }, texts.Select(t => t.Value));
            Assert.InRange((double)texts[0].Attribute("x")!, 18, 22);
            Assert.InRange((double)texts[0].Attribute("y")!, 28, 32);
            Assert.InRange((double)texts[1].Attribute("x")!, 38, 42);
        }
    }
}
