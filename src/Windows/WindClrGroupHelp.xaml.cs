/*
 * Helps build colour library text. It shows a sample of the code:RRGGBB format with instructions,
 * converts lines typed as 'name:R G B' or 'name:C M Y K' into that hex format in the output box,
 * and saves the output box text to a file. Both conversions share the same line cleanup and drop
 * lines they cannot split. The save button writes whatever the output box holds.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using System.IO;

namespace PaintMagic.Windows
{
    /// <summary>
    /// WindClrGroupHelp.xaml 的交互逻辑
    /// </summary>
    public partial class WindClrGroupHelp : Window
    {
        public WindClrGroupHelp()
        {
            InitializeComponent();
        }

        private void Window_ContentRendered(object sender, EventArgs e)
        {
            // The sample lists lines in the exact form WindClrGroup imports: a code, a colon, and
            // six hex digits for red, green and blue.
            tbSample.Text = "CLR_1:000000\r\nCLR_2:000010\r\nCLR_3:000020\r\n" +
                "CLR_4:000030\r\nCLR_5:000040\r\nCLR_6:000050\r\n" +
                "CLR_7:000060\r\nCLR_8:000070\r\nCLR_9:000080\r\n" +
                "CLR_10:000090\r\nCLR_11:0000A0\r\nCLR_12:0000B0\r\n" +
                "CLR_13:0000C0\r\nCLR_14:0000D0\r\nCLR_15:0000E0\r\n" +
                "CLR_16:0000F0\r\nCLR_17:001000\r\nCLR_18:001010\r\n" +
                "CLR_19:001020\r\nCLR_20:001030";

            tbInputText.Text = "RGB转换文本输入如下格式：\r\nCLR_1:0 0 0\r\nCLR_2:100 0 255\r\n";
            tbInputText.Text += "CMYK转换文本输入如下格式：\r\nCLR_3:0 0 0 0\r\nCLR_4:30 0 30 20\r\n";
            tbInputText.Text += "\r\n调整格式复制到当前文本框并覆盖当前文本，点击对应按钮转换。";
        }

        private void btnRGBtoStr_Click(object sender, RoutedEventArgs e)
        {
            // Tabs become spaces and runs of spaces collapse to one, so the values split cleanly.
            // For 'CLR_2:100 0 255' the name is CLR_2, and the parts 100, 0 and 255 give the line
            // CLR_2:6400FF.
            string[] lines = tbInputText.Text.Split('\n'); //分行
            string save_str = "";
            foreach (string line in lines)
            {
                string line2 = line.Replace("\r", ""); // 剔除换行
                line2 = line2.Replace("\t", " ");
                while (line2.Contains("  "))
                    line2 = line2.Replace("  ", " ");

                int idx = line2.IndexOf(':');
                // A line needs a colon after at least one character; a line without one, or with
                // fewer than three parts, adds nothing. A part that does not parse becomes 0, and
                // a space right after the colon gives an empty first part, which shifts the values
                // along.
                if (idx > 0)
                {
                    string clr_name = line2.Substring(0, idx);
                    string[] clrs = line2.Substring(idx + 1).Split(' ');  //分到RGB数据
                    int R=0, G=0, B=0;
                    if (clrs.Length >= 3)
                    {
                        int.TryParse(clrs[0], out R);
                        int.TryParse(clrs[1], out G);
                        int.TryParse(clrs[2], out B);
                        save_str += clr_name + ":" + R.ToString("X2") + G.ToString("X2") + B.ToString("X2") + "\r\n";
                    }
                }
            }
            tbOutputText.Text = save_str;
        }

        private void btnCMYKtoStr_Click(object sender, RoutedEventArgs e)
        {
            string[] lines = tbInputText.Text.Split('\n'); //分行
            string save_str = "";
            foreach (string line in lines)
            {
                string line2 = line.Replace("\r", ""); // 剔除换行
                line2 = line2.Replace("\t", " ");
                while (line2.Contains("  "))
                    line2 = line2.Replace("  ", " ");

                int idx = line2.IndexOf(':');
                if (idx > 0)
                {
                    string clr_name = line2.Substring(0, idx);
                    string[] clrs = line2.Substring(idx + 1).Split(' ');  //分到CMYK数据
                    int C = 0, M = 0, Y = 0, K = 0;
                    // Four parts are needed. Each is cast to a byte for CommonTools.ConvertToRGB,
                    // so 'CLR_4:30 0 30 20' passes C=30, M=0, Y=30, K=20, and each resulting
                    // channel is written as two hex digits.
                    if (clrs.Length >= 4)
                    {
                        int.TryParse(clrs[0], out C);
                        int.TryParse(clrs[1], out M);
                        int.TryParse(clrs[2], out Y);
                        int.TryParse(clrs[3], out K);
                        byte R, G, B;
                        CommonTools.ConvertToRGB((byte)C, (byte)M, (byte)Y, (byte)K, out R, out G, out B);

                        save_str += clr_name + ":" + R.ToString("X2") + G.ToString("X2") + B.ToString("X2") + "\r\n";
                    }
                }
            }
            tbOutputText.Text = save_str;
        }

        private void btnSaveStr_Click(object sender, RoutedEventArgs e)
        {
            // Saves exactly what the output box shows, including any manual edits to it.
            if (tbOutputText.Text == "")
            {
                System.Windows.MessageBox.Show("没有转换信息！");
                return;
            }
            SaveFileDialog sfd = new SaveFileDialog(); //文件保存对话框
            // The program's working files are relative paths, so the dialog must not move the working directory.
            sfd.RestoreDirectory = true;
            sfd.Filter = "色库文件|*.txt;|所有文件|*.*"; //设置文件类型     
            sfd.Title = "请选择保存文件";  //设置文件对话框标题
            if ((bool)sfd.ShowDialog())
            {
                File.WriteAllText(sfd.FileName, tbOutputText.Text);
            }
        }
    }
}
