/*
 * Tests that the config store writes its defaults to a file on first start and, after a save and a
 * reload, returns the saved values and drops unsaved ones. They also test that RGB to CMYK
 * conversion maps pure red both ways on a 0–100 scale and puts black entirely into the key
 * channel.
 */
using System.IO;
using Xunit;

namespace PaintMagic.Tests
{
    /// <summary>The rules the start and the colour windows rest on: the config file and CMYK.</summary>
    public class SettingsTests
    {
        [Fact]
        public void JsonConfig_WritesDefaultsAndReadsBackWhatWasSaved()
        {
            // Deleting the file first means the checks below see the built-in defaults rather than
            // a file left by an earlier run.
            File.Delete("Config.json");
            Assert.True(JsonConfig.InitConfig());
            Assert.True(File.Exists("Config.json"));
            Assert.Equal("24", JsonConfig.GetValue("CLR_COUNT"));
            Assert.Equal("40", JsonConfig.GetValue("EXP_SIZE"));
            Assert.Equal("5", JsonConfig.GetValue("QUALITY"));
            Assert.Equal("0", JsonConfig.GetValue("MATCH_CLR"));
            Assert.Equal("0", JsonConfig.GetValue("ORIGIN_CLR"));
            Assert.Equal("#000000", JsonConfig.GetValue("NUMBER_CLR"));
            Assert.Equal("1.0", JsonConfig.GetValue("NUMBER_OPACITY"));
            Assert.Equal("0.3", JsonConfig.GetValue("FILL_OPACITY"));
            Assert.Equal("", JsonConfig.GetValue("USER_NAME"));

            JsonConfig.SetValue("EXP_SIZE", "60");
            // A non-ASCII name checks that text beyond ASCII survives the file round trip.
            JsonConfig.SetValue("USER_NAME", "张三");
            JsonConfig.SaveConfig();
            // The 70 is never saved, so reloading must bring back 60 from the file, while
            // CLR_COUNT keeps its default of 24.
            JsonConfig.SetValue("EXP_SIZE", "70");
            JsonConfig.InitConfig();
            Assert.Equal("60", JsonConfig.GetValue("EXP_SIZE"));
            Assert.Equal("张三", JsonConfig.GetValue("USER_NAME"));
            Assert.Equal("24", JsonConfig.GetValue("CLR_COUNT"));
        }

        [Fact]
        public void CommonTools_ConvertsBetweenRgbAndCmyk()
        {
            CommonTools.ConvertToCMYK(255, 0, 0, out byte c, out byte m, out byte y, out byte k);
            Assert.Equal((0, 100, 100, 0), (c, m, y, k));
            // Converting red's (0, 100, 100, 0) back must give exactly 255, 0, 0, with no rounding
            // drift.
            CommonTools.ConvertToRGB(c, m, y, k, out byte r, out byte g, out byte b);
            Assert.Equal((255, 0, 0), (r, g, b));

            // Black has no colour, so its darkness goes to k = 100 with c, m and y at 0.
            CommonTools.ConvertToCMYK(0, 0, 0, out c, out m, out y, out k);
            Assert.Equal((0, 0, 0, 100), (c, m, y, k));
        }
    }
}
