/*
 * Runs Connetion's colour-library parsing, nearest-colour matching and licence calls against the
 * fixture's licence server. That server refuses every licence, so each call that reaches it ends
 * with the refusal.
 */
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace PaintMagic.Tests
{
    /// <summary>Connetion against the licence server stand-in, which refuses every licence.</summary>
    public class ConnetionTests : IClassFixture<LicenceServerFixture>
    {
        [Fact]
        public void SaveColor_ReadsTheLibraryThenTheServerRefuses()
        {
            // The library text allows a full-width colon, spaces between hex pairs, blank lines
            // and either line ending. The parsed groups are kept even though the server then
            // refuses.
            string library = "CLR_1:FF0000\r\nCLR_2 ： 00 80 FF\r\n\r\nCLR_3:000000\n";
            Assert.Equal(Connetion.enum_ret_licence_error, Connetion.SaveColor(library));
            Assert.Equal(new[] { "CLR_1", "CLR_2", "CLR_3" }, Connetion.list_current_groups.Select(g => g.tag));
            ColorGroup second = Connetion.list_current_groups[1];
            Assert.Equal((0, 128, 255), (second.R, second.G, second.B));

            // A line with no colon makes the whole text malformed, and the list is emptied rather
            // than keeping the good line.
            Assert.Equal(Connetion.enum_ret_args_error, Connetion.SaveColor("CLR_1:FF0000\nCLR_2-00FF00\n"));
            Assert.Empty(Connetion.list_current_groups);
            // A tag that comes twice is malformed too.
            Assert.Equal(Connetion.enum_ret_args_error, Connetion.SaveColor("CLR_1:FF0000\nCLR_1:00FF00\n"));
            Assert.Empty(Connetion.list_current_groups);
        }

        [Fact]
        public void TransferClr_TakesTheNearestLibraryColourNotYetUsed()
        {
            Connetion.list_current_groups = new List<ColorGroup>
            {
                new ColorGroup { tag = "A", R = 250, G = 0, B = 0 },
                new ColorGroup { tag = "B", R = 0, G = 0, B = 250 },
                new ColorGroup { tag = "C", R = 180, G = 0, B = 0 },
            };
            List<ColorGroup> matched = new List<ColorGroup>();
            // Palette colours are matched in order, each to the nearest free library colour.
            // 255,0,0 takes A at 250, and 240,10,0 would take A too, but A is used, so it gets C
            // at 180. Finally, 0,0,255 takes B.
            Assert.Equal(Connetion.enum_ret_success, Connetion.TransferClr(matched, new byte[] { 255, 0, 0, 240, 10, 0, 0, 0, 255 }));
            Assert.Equal(new[] { "A", "C", "B" }, matched.Select(g => g.tag));
            // More palette colours than the library holds.
            Assert.Equal(Connetion.enum_ret_args_error, Connetion.TransferClr(matched, new byte[12]));

            // With no library it asks the server, which refuses.
            Connetion.list_current_groups = new List<ColorGroup>();
            Assert.Equal(Connetion.enum_ret_args_error, Connetion.TransferClr(matched, new byte[] { 255, 0, 0 }));
        }

        [Fact]
        public void GetColorsAndCheckAuth_WhenRefused()
        {
            List<ColorGroup> groups = new List<ColorGroup> { new ColorGroup { tag = "old" } };
            // A refused GetColors empties the list it was given, and a refused CheckAuth answers
            // 0.
            Assert.Equal(Connetion.enum_ret_licence_error, Connetion.GetColors(groups));
            Assert.Empty(groups);
            Assert.Equal(0, Connetion.CheckAuth("picture.jpg"));
        }
    }
}
