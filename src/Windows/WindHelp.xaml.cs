/*
 * Opens a help window; the code behind only loads its markup and adds no behaviour.
 */
using System.Windows;
using System.Windows.Controls;

namespace PaintMagic.Windows
{
    /// <summary>
    /// WindHelp.xaml 的交互逻辑
    /// </summary>
    public partial class WindHelp : Window
    {

        public WindHelp()
        {
            InitializeComponent();
        }
    }
}
