/*
 * Displays a set of extracted colours. SetClrBuf takes packed RGB bytes, optional per-colour pixel
 * counts and optional library matches, and fills both the grid's table and a fixed-width text
 * summary. Each colour gets CMYK values from CommonTools.ConvertToCMYK and a percentage share of
 * the pixels.
 */
using System.Windows;
using System.Windows.Controls;
using System.Data;
using System.Windows.Media;

//分色提取颜色显示窗口
namespace PaintMagic.Windows
{
    /// <summary>
    /// WindExpClr.xaml 的交互逻辑
    /// </summary>
    public partial class WindExpClr : Window
    {
        DataTable dtColors = new DataTable();
        public WindExpClr()
        {
            InitializeComponent();
            dtColors.Columns.Add("IDX", typeof(int));       //1
            dtColors.Columns.Add("CLR_R", typeof(int));     //3
            dtColors.Columns.Add("CLR_G", typeof(int));     //4
            dtColors.Columns.Add("CLR_B", typeof(int));     //5
            dtColors.Columns.Add("CLR_VIEW", typeof(SolidColorBrush));     //6
            dtColors.Columns.Add("CLR_C", typeof(int));     //7
            dtColors.Columns.Add("CLR_M", typeof(int));     //8
            dtColors.Columns.Add("CLR_Y", typeof(int));     //9
            dtColors.Columns.Add("CLR_K", typeof(int));     //10
            dtColors.Columns.Add("PIX_RATE", typeof(float));     //11
            dtColors.Columns.Add("GROUP_CLR");       //12

            // The grid stays bound to this one table; SetClrBuf clears and refills it rather than
            // replacing it.
            dgClrGroup.DataContext = dtColors;
        }

        /// <summary>
        /// 设置颜色显示
        /// </summary>
        internal void SetClrBuf(byte[] clr_buf, ColorGroup[] new_buf, uint[] plattle_pix_count)
        {
            dtColors.Clear();
            string tbInfoStr = "";
            uint total_pix = 0;
            // clr_buf holds three bytes per colour in R, G, B order, so a length that is not a
            // multiple of three leaves its trailing bytes unused. plattle_pix_count and new_buf
            // are read at the same index as each colour.
            int clr_num = clr_buf.Length / 3;

            if (plattle_pix_count != null)
            {
                for (int i = 0; i < clr_num; i++)
                {
                    total_pix += plattle_pix_count[i];
                }
            }

            for (int i = 0; i < clr_num; i++)
            {
                //panel 显示
                StackPanel sp_item = new StackPanel();
                sp_item.Margin = new Thickness(3);
                sp_item.Orientation = Orientation.Horizontal;
                TextBlock tbIndex = new TextBlock();
                tbIndex.Width = 60;
                tbIndex.Text = "颜色编号：" + (i + 1).ToString();
                TextBlock tbR = new TextBlock();
                tbR.Width = 30;
                tbR.Text = "R:" + clr_buf[i * 3].ToString();
                TextBlock tbG = new TextBlock();
                tbG.Width = 30;
                tbG.Text = "G:" + clr_buf[i * 3 + 1].ToString();
                TextBlock tbB = new TextBlock();
                tbB.Width = 30;
                tbB.Text = "B:" + clr_buf[i * 3 + 2].ToString();
                int R = clr_buf[i * 3];
                int G = clr_buf[i * 3 + 1];
                int B = clr_buf[i * 3 + 2];
                Color clr = System.Windows.Media.Color.FromRgb((byte)R, (byte)G, (byte)B);

                // Without counts, each colour gets an equal share with integer division first: 3
                // colours give 10000/3=3333, then 33.33. With counts, the uint is widened to ulong
                // before the multiplication by 10000 and the result keeps two decimals: 150 of 400
                // pixels gives 1500000/400=3750, then 37.5.
                double pix_rate = 10000 / clr_num / 100d;
                if (plattle_pix_count != null)
                {
                    pix_rate = (ulong)plattle_pix_count[i] * 10000 / total_pix / 100d;
                }


                
                byte C,M,Y,K;
                CommonTools.ConvertToCMYK((byte)R, (byte)G, (byte)B, out C,out M,out Y,out K);
                string tag_name = "";
                // Each summary line pads the index and every value to four characters, so the
                // columns line up in tbInfo.
                tbInfoStr += (i + 1).ToString().PadRight(4,' ')+"RGB:" +R.ToString().PadRight(4,' ') + G.ToString().PadRight(4, ' ') + B.ToString().PadRight(4, ' ');
                tbInfoStr += "CMKY:" + C.ToString().PadRight(4, ' ') + M.ToString().PadRight(4, ' ') + Y.ToString().PadRight(4, ' ') + K.ToString().PadRight(4, ' ');
                // With no library matches, the tag stays empty and the library column is hidden.
                if (new_buf != null)
                {
                    tbInfoStr += "库号:" + new_buf[i].tag;
                    tag_name = new_buf[i].tag;
                }
                else
                {
                    dgtcGroupClr.Visibility = Visibility.Collapsed; //不显示库编号
                }
                tbInfoStr += "\n";

                dtColors.Rows.Add(new object[] { i + 1, R, G, B, new SolidColorBrush(clr), C, M, Y, K, pix_rate, tag_name });

            }
            tbInfo.Text = tbInfoStr;
        }
    }
}
