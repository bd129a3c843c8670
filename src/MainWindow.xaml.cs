/*
 * Builds the window, loads JsonConfig and passes this window to the ucBmpToDigital and
 * ucSvgToDigital controls; the two menu handlers open WindRegist and WindHelp as modal dialogs.
 */
using PaintMagic.Windows;
using System.Windows;

namespace PaintMagic
{
    /// <summary>
    /// MainWindow.xaml 的交互逻辑
    /// </summary>
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
            JsonConfig.InitConfig();
            ucBmpToDigital.InitConfig(this);
            ucSvgToDigital.InitConfig(this);
        }

        private void miRegist_Click(object sender, RoutedEventArgs e)
        {
            WindRegist windRegist = new WindRegist();
            // Owner is set before ShowDialog so the dialog stays above this window, which remains
            // disabled until the dialog closes.
            windRegist.Owner = this;
            windRegist.ShowDialog();
        }

        private void miHelp_Click(object sender, RoutedEventArgs e)
        {
            WindHelp windHelp = new WindHelp();
            windHelp.Owner = this;
            windHelp.ShowDialog();
        }
    }
}
