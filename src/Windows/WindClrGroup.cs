/*
 * Manages the colour library shown in the grid. On first render it loads the stored colours
 * through Connetion.GetColors into dtColors. Export writes that table out as text lines of
 * code:RRGGBB. Import parses such a file into a fresh table, which replaces dtColors, and passes
 * the raw file text to Connetion.SaveColor. Each row also carries a brush for display and CMYK
 * values from CommonTools.ConvertToCMYK, and the help button opens WindClrGroupHelp, which builds
 * files in the same text format.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Windows;
using System.Windows.Media;
using System.Windows.Controls;
using System.IO;
using Microsoft.Win32;

namespace PaintMagic.Windows
{
    /// <summary>
    /// WindClrGroup.xaml 的交互逻辑
    /// </summary>
    public partial class WindClrGroup : Window
    {
        /// <summary>
        /// Backs the grid; a successful import swaps in a new table, so handlers must read this
        /// field rather than keep a reference to an older table.
        /// </summary>
        DataTable dtColors = new DataTable();
        public WindClrGroup()
        {
            InitializeComponent();

            // Every Rows.Add in this class passes its values by position, so this column order
            // (index, code, R, G, B, brush, C, M, Y, K) must match those object arrays.
            dtColors.Columns.Add("IDX", typeof(int)); //1
            dtColors.Columns.Add("CLR_CODE");       //2
            dtColors.Columns.Add("CLR_R", typeof(int));     //3
            dtColors.Columns.Add("CLR_G", typeof(int));     //4
            dtColors.Columns.Add("CLR_B", typeof(int));     //5
            dtColors.Columns.Add("CLR_VIEW", typeof(SolidColorBrush));     //6
            dtColors.Columns.Add("CLR_C", typeof(int));     //7
            dtColors.Columns.Add("CLR_M", typeof(int));     //8
            dtColors.Columns.Add("CLR_Y", typeof(int));     //9
            dtColors.Columns.Add("CLR_K", typeof(int));     //10

        }


        private void btnExp_Click(object sender, RoutedEventArgs e)
        {
            if (dtColors.Rows.Count == 0)
            {
                System.Windows.MessageBox.Show("没有色库信息！");
                return;
            }
            SaveFileDialog sfd = new SaveFileDialog(); //文件保存对话框
            // The program's working files are relative paths, so the dialog must not move the working directory.
            sfd.RestoreDirectory = true;
            sfd.Filter = "色库文件|*.txt;|所有文件|*.*"; //设置文件类型     
            sfd.Title = "请选择保存文件";  //设置文件对话框标题
            if ((bool)sfd.ShowDialog())
            {
                string save_str = "";
                // Each row becomes one line: R=10, G=128, B=255 gives hex A, 80 and FF, padded to
                // 0A80FF, so code CLR_1 is written as CLR_1:0A80FF, the same form the import reads
                // back.
                foreach(DataRow dr in dtColors.Rows)
                {
                    int R = int.Parse(dr["CLR_R"].ToString());
                    int G = int.Parse(dr["CLR_G"].ToString());
                    int B = int.Parse(dr["CLR_B"].ToString());
                    save_str += dr["CLR_CODE"].ToString()+":" +
                        R.ToString("X").PadLeft(2,'0')+G.ToString("X").PadLeft(2,'0') +B.ToString("X").PadLeft(2,'0')+"\r\n";
                }
                File.WriteAllText(sfd.FileName, save_str);
            }
        }

        private void btnImp_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog ofd = new OpenFileDialog();
            ofd.RestoreDirectory = true;
            ofd.Filter = "色库文件|*.txt;|所有文件|*.*"; //设置文件类型     
            ofd.Title = "请选择色库配置文件";  //设置文件对话框标题
            if ((bool)ofd.ShowDialog())
            {
                // Rows are built in a clone with the same columns, so a failed parse leaves the
                // displayed table as it was.
                DataTable dtTemp = dtColors.Clone();
                int idx = 0;
                string clr_code;
                int R, G, B;
                byte C, M, Y, K;
                string context = File.ReadAllText(ofd.FileName);
                string[] lines = context.Split('\n');
                foreach (string line in lines)
                {
                    string line2 = line.TrimEnd('\r'); //去掉尾部的换行符
                    // Whitespace-only lines are skipped; any other line without a ':' or with
                    // fewer than six hex digits fails the import, as SaveColor refuses it too.
                    if (line.Trim() == "")   //空行不处理
                        continue;
                    // Full-width colons are turned into ASCII ones and all spaces and tabs are
                    // removed, so a line like 'CLR 1 : FF 80 00' becomes CLR1:FF8000.
                    line2 = line2.Replace("：", ":");
                    line2 = line2.Replace(" ", "");
                    line2 = line2.Replace("\t", "");
                    string[] vals = line2.Split(':');
                    // Returning here drops the rows already parsed into dtTemp, because the table
                    // is only adopted after the loop.
                    if (vals.Length < 2 || vals[1].Length < 6)
                    {
                        System.Windows.MessageBox.Show("没有解析到正确的色库数据。");
                        return;
                    }
                    clr_code = vals[0];
                    // Only the text between the first colon and any second colon is used, and only
                    // its first six characters: FF8000 gives R=255, G=128, B=0.
                    string rgb = vals[1];
                    R = Convert.ToInt32(rgb.Substring(0, 2), 16); //转换成十进制
                    G = Convert.ToInt32(rgb.Substring(2, 2), 16);
                    B = Convert.ToInt32(rgb.Substring(4, 2), 16);
                    // Numbering restarts at 1 for each import and counts only the lines that were
                    // accepted.
                    idx++;
                    Color clr = System.Windows.Media.Color.FromRgb((byte)R, (byte)G, (byte)B);
                    CommonTools.ConvertToCMYK((byte)R, (byte)G, (byte)B, out C, out M, out Y, out K);  //转换为4位CMYK
                    dtTemp.Rows.Add(new object[] {idx, clr_code, R, G, B,new SolidColorBrush(clr), C, M, Y, K });

                }
                // A file holding only blank lines yields no rows and gets the same message as a
                // parse error.
                if (dtTemp.Rows.Count > 0)
                {
                    // The grid and dtColors switch to the new table before saving, so they show
                    // the imported colours even when SaveColor then reports an error. The text
                    // saved is the whole original file, not the normalised rows.
                    dgClrGroup.DataContext = dtTemp;
                    dtColors = dtTemp;
                    //导入并保存色库
                    int err= Connetion.SaveColor(context);
                    if (err != Connetion.enum_ret_success)
                    {
                        System.Windows.MessageBox.Show("保存色库失败！" + err);
                        return;
                    }
                }
                else
                {
                    System.Windows.MessageBox.Show("没有解析到正确的色库数据。");
                }


            }
        }

        private void btnHelp_Click(object sender, RoutedEventArgs e)
        {
            WindClrGroupHelp wh = new WindClrGroupHelp();
            wh.Owner = this;
            wh.ShowDialog();
        }

        private void Window_ContentRendered(object sender, EventArgs e)
        {
            //加载色库
            List<ColorGroup> ClrGroup = new List<ColorGroup>();
            // On failure the grid is left without a data source.
            if (Connetion.GetColors(ClrGroup)!=Connetion.enum_ret_success)
            {
                return;
            }
            // Rows are appended to the existing dtColors and numbered from 1, in the order
            // GetColors filled the list.
            int idx = 0;
            foreach (ColorGroup cg in ClrGroup)
            {
                idx++;
                Color clr = System.Windows.Media.Color.FromRgb((byte)cg.R, (byte)cg.G, (byte)cg.B);
                byte C, M, Y, K;
                CommonTools.ConvertToCMYK((byte)cg.R, (byte)cg.G, (byte)cg.B, out C, out M, out Y, out K);
                dtColors.Rows.Add(new object[] {idx, cg.tag, cg.R, cg.G, cg.B,new SolidColorBrush(clr), C, M, Y, K });
            }
            dgClrGroup.DataContext = dtColors;
        }
    }
}
