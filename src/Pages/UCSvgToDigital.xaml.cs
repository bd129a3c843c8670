/*
 * A WPF control that loads an SVG, shows it in a tab control with mouse pan and zoom, and collects
 * its solid fill colours into a palette panel. It then renders the SVG to pixels and hands them to
 * current_task, which writes digital2.svg for the second tab. Further handlers export the source
 * or that result as BMP or SVG. The flags has_tmp_file and has_digital_file gate the later steps,
 * so a file must be selected before converting, and converting must happen before exporting the
 * result. Each tab is expected to hold a Canvas whose first child has a TransformGroup of a
 * ScaleTransform followed by a TranslateTransform.
 */
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using PaintMagic.Windows;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.Xml.Linq;

namespace PaintMagic.Pages
{
    /// <summary>
    /// UCSvgToDigital.xaml 的交互逻辑
    /// </summary>
    public partial class UCSvgToDigital : UserControl
    {
        /// <summary>
        /// Owner for the modal windows opened from the menu; it is assigned only in InitConfig, so
        /// that must run first.
        /// </summary>
        public MainWindow WindMain;
        /// <summary>
        /// Each wheel notch scales by 1.1 or 0.9, so zooming in then out lands at 0.99, not exactly
        /// back at 1.
        /// </summary>
        private const double ZoomIncrement = 0.1;
        private Point lastMousePosition = new Point(0, 0);
        /// <summary>
        /// Set by the left-button-down handler; panning in the move handler happens only while it
        /// is true.
        /// </summary>
        private bool in_press = false;
        /// <summary>
        /// The element whose scale, offset and size are copied onto the newly selected tab, so
        /// switching tabs keeps the same view.
        /// </summary>
        private FrameworkElement last_element = null;
        /// <summary>
        /// True once an SVG has been loaded by btnSelect_Click; the source export and the
        /// conversion both require it.
        /// </summary>
        private bool has_tmp_file = false;
        /// <summary>
        /// True once the conversion has written digital2.svg; the two result exports require it.
        /// </summary>
        private bool has_digital_file = false;
        private PaintTask current_task = new PaintTask();
        /// <summary>
        /// Flat list of r,g,b byte triples, kept ordered by descending r+g+b; colour i sits at
        /// indices 3i to 3i+2.
        /// </summary>
        private List<byte> all_clrs = new List<byte>();

        public UCSvgToDigital()
        {
            InitializeComponent();
        }


        private void tbMain_MouseWheel(object sender, MouseWheelEventArgs e)
        {
            Point mousePosition = e.GetPosition(tbMain);
            // The translate update keeps the content point under the cursor fixed. With
            // translate.X 0, the mouse at X 100 and zoomDelta 1.1, X becomes -10, and content
            // point 100 maps to 100*1.1-10 = 100. Positions are in tbMain coordinates.
            double zoomDelta = (e.Delta < 0) ? (1 - ZoomIncrement) : (1 + ZoomIncrement);

            // 换到当前图形元素
            FrameworkElement element = (((tbMain.SelectedItem as TabItem).Content as Canvas).Children[0] as FrameworkElement);

            ScaleTransform scale = (ScaleTransform)(element.RenderTransform as TransformGroup).Children[0];
            TranslateTransform translate = (TranslateTransform)(element.RenderTransform as TransformGroup).Children[1];

            scale.ScaleX *= zoomDelta;
            scale.ScaleY *= zoomDelta;

            translate.X = translate.X * zoomDelta - mousePosition.X * (zoomDelta - 1);
            translate.Y = translate.Y * zoomDelta - mousePosition.Y * (zoomDelta - 1);
            e.Handled = true;
        }

        private void tbMain_MouseMove(object sender, MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (e.LeftButton == MouseButtonState.Pressed && in_press)
            { 
                Point mousePosition = e.GetPosition(tbMain);
                // lastMousePosition is updated after every step, so each event adds only the
                // movement since the previous event.
                Vector delta = mousePosition - lastMousePosition;
                TranslateTransform translate = (TranslateTransform)((((tbMain.SelectedItem as TabItem).Content as Canvas).Children[0] as FrameworkElement).RenderTransform as TransformGroup).Children[1];
                translate.X += delta.X;
                translate.Y += delta.Y;

                lastMousePosition = mousePosition;
            }
        }

        private void tbMain_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            lastMousePosition = e.GetPosition(tbMain);
            in_press = true;
            e.Handled = true;
        }

        private void tbMain_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            in_press = false;
            e.Handled = true;

        }

        private void tbMain_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // On the first call, the first tab's element is remembered only once layout has given
            // it a width, and nothing is synced yet.
            if (last_element == null)
            {
                FrameworkElement _last_element = ((tbMain.Items[0] as TabItem).Content as Canvas).Children[0] as FrameworkElement;
                if (_last_element.ActualWidth > 0)
                {
                    last_element = _last_element;
                }
                return;
            }
            // The newly selected element takes the previous one's size and transform, so both tabs
            // show the picture at the same place and zoom.
            FrameworkElement element = (((tbMain.SelectedItem as TabItem).Content as Canvas).Children[0] as FrameworkElement);
            element.Width = last_element.Width;
            element.Height = last_element.Height;

            ScaleTransform lastScale = (ScaleTransform)(last_element.RenderTransform as TransformGroup).Children[0];
            TranslateTransform lastTranslate = (TranslateTransform)(last_element.RenderTransform as TransformGroup).Children[1];
            ScaleTransform nscale = (ScaleTransform)(element.RenderTransform as TransformGroup).Children[0];
            TranslateTransform ntranslate = (TranslateTransform)(element.RenderTransform as TransformGroup).Children[1];

            nscale.ScaleX = lastScale.ScaleX;
            nscale.ScaleY = lastScale.ScaleY;
            ntranslate.X = lastTranslate.X;
            ntranslate.Y = lastTranslate.Y;

            last_element = element;
        }



        private void miBmpSave_Click(object sender, RoutedEventArgs e)
        {
            if (!has_tmp_file)
            {
                MessageBox.Show("请先选择矢量图！");
                return;
            }
            SaveFileDialog saveFileDialog = new SaveFileDialog();
            // The working files are relative paths, so the dialog must not move the working directory.
            saveFileDialog.RestoreDirectory = true;
            saveFileDialog.Filter = "位图文件|*.bmp;|所有文件|*.*";
            saveFileDialog.Title = "请选择保存文件";


            if (saveFileDialog.ShowDialog() == true)
            {
                SaveSvgAsBmp(svgImage.SVG.Filename, saveFileDialog.FileName);
            }
        }

        /// <summary>
        /// Renders an SVG file at the picture's size, three times over at 300 DPI, into a BMP file.
        /// </summary>
        private void SaveSvgAsBmp(string svg_file, string bmp_file)
        {
            // The element is drawn three times larger and rendered at 300 DPI, so the pixel size
            // is width*3*300/96 = width*900/96. A 200-unit-wide picture gives 1875 pixels. The
            // cast truncates fractions.
            RenderTargetBitmap renderTargetBitmap = new RenderTargetBitmap((int)(svgImage.Width * 900 / 96), (int)(svgImage.Height * 900 / 96), 300, 300, PixelFormats.Pbgra32);

            svgSaveImage.Width = svgImage.Width * 3;
            svgSaveImage.Height = svgImage.Height * 3;
            // The border holding svgSaveImage must be as large, or layout clips the render to it.
            bdSaveImage.Width = svgSaveImage.Width;
            bdSaveImage.Height = svgSaveImage.Height;
            svgSaveImage.SetImage(svg_file);
            // The new image must be laid out and rendered before it can be captured, so queued
            // dispatcher work is allowed to run first.
            UCSvgToDigital.DoEvents(this.Dispatcher);
            renderTargetBitmap.Render(svgSaveImage);

            // FileMode.Create replaces any existing file at the chosen path.
            FileStream fileStream = new FileStream(bmp_file, FileMode.Create);

            BmpBitmapEncoder encoder = new BmpBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(renderTargetBitmap));
            encoder.Save(fileStream);

            fileStream.Close();
            fileStream.Dispose();
            MessageBox.Show("导出完成！");
        }


        /// <summary>
        /// Pushes a nested dispatcher frame. The queued Background-priority callback ends the
        /// frame, so PushFrame returns only after all higher-priority work, such as layout and
        /// render passes, has been processed.
        /// </summary>
        public static void DoEvents(System.Windows.Threading.Dispatcher dispatcher)
        {
            DispatcherFrame frame = new DispatcherFrame();
            dispatcher.BeginInvoke(new Action<object>((obj) =>
            {
                (obj as DispatcherFrame).Continue = false;
            }), DispatcherPriority.Background, frame);
            Dispatcher.PushFrame(frame);
        }


        private void miDigitSvgSave_Click(object sender, RoutedEventArgs e)
        {
            if (!has_digital_file)
            {
                MessageBox.Show("请先转换成数字图！");
                return;
            }
            if (Connetion.licence_code_ == "")
            {
                MessageBox.Show("试用版不支持线稿矢量图导出功能！");
                return;
            }
            SaveFileDialog saveFileDialog = new SaveFileDialog();
            saveFileDialog.RestoreDirectory = true;
            saveFileDialog.Filter = "矢量图文件|*.svg;|所有文件|*.*";
            saveFileDialog.Title = "请选择保存文件";


            if (saveFileDialog.ShowDialog() == true)
            {
                // The result file is read from the working directory by its relative name and
                // overwrites the target.
                System.IO.File.Copy("digital2.svg", saveFileDialog.FileName, true);

                MessageBox.Show("导出完成！");
            }

        }

        private void miDigitalBmpSave_Click(object sender, RoutedEventArgs e)
        {
            if (!has_digital_file)
            {
                MessageBox.Show("请先转换成数字图！");
                return;
            }
            SaveFileDialog saveFileDialog = new SaveFileDialog();
            saveFileDialog.RestoreDirectory = true;
            saveFileDialog.Filter = "位图文件|*.bmp;|所有文件|*.*";
            saveFileDialog.Title = "请选择保存文件";


            if (saveFileDialog.ShowDialog() == true)
            {
                // The size comes from svgImage, so the result is exported at the source picture's
                // dimensions.
                SaveSvgAsBmp("digital2.svg", saveFileDialog.FileName);
            }

        }

        private void miClrGroupManager_Click(object sender, RoutedEventArgs e)
        {
            if (Connetion.licence_code_ == "")
            {
                MessageBox.Show("试用版不支持色库管理功能！");
                return;
            }

            var windClrGroup = new WindClrGroup();
            windClrGroup.Owner = WindMain;
            windClrGroup.ShowDialog();

        }

        private void miExpClrBoard_Click(object sender, RoutedEventArgs e)
        {
            // clr_buf stays null until btnSelect_Click has loaded a file.
            if (current_task.clr_buf == null)
            {
                MessageBox.Show("请先选择矢量图！");
                return;
            }
            var windExpClr = new WindExpClr();
            // Passes the task's colour buffer, its second buffer and its pixel count to the export
            // window.
            windExpClr.SetClrBuf(current_task.clr_buf, current_task.new_buf, current_task.plattle_pix_count);
            windExpClr.Owner = WindMain;
            windExpClr.ShowDialog();
        }

        /// <summary>
        /// Walks the shape tree depth first, adding each distinct #rrggbb fill to all_clrs. A group
        /// is recursed into and its own fill is checked as well.
        /// </summary>
        private void GetAllSolidFill(IList<SVGImage.SVG.Shapes.Shape> elemnts)
        {
            foreach (var s in elemnts)
            {
                if (s is SVGImage.SVG.Shapes.Group)
                {
                    GetAllSolidFill((s as SVGImage.SVG.Shapes.Group).Elements);
                }
                var fill = s.Fill;
                if (fill != null)
                {
                    // Only the first '#' is used, and six characters must follow it. For example,
                    // "#ff8000" has pos 0 and 7 <= 7. Shorter forms such as "#f80" are skipped,
                    // and non-hex digits make Convert.ToByte throw.
                    var color_key = s.Fill.PaintServerKey;
                    if (color_key.Contains('#'))
                    {
                        int pos = color_key.IndexOf('#');
                        if (pos >= 0 && pos + 7 <= color_key.Length)
                        {
                            byte r = Convert.ToByte(color_key.Substring(pos + 1, 2), 16);
                            byte g = Convert.ToByte(color_key.Substring(pos + 3, 2), 16);
                            byte b = Convert.ToByte(color_key.Substring(pos + 5, 2), 16);
                            bool has = false;
                            int rgb_sum = r + g + b;
                            int insert_pos = 0;
                            // Because the list is sorted by descending sum, insert_pos ends just
                            // after the last brighter colour. With sums 600, 300 and 100, a new
                            // sum of 350 goes to index 3. A colour with an equal sum is placed
                            // before existing ones, and a duplicate stops the scan with no insert.
                            for (int j = 0; j < all_clrs.Count; j += 3)
                            {
                                if (r == all_clrs[j] && g == all_clrs[j + 1] && b == all_clrs[j + 2])
                                {
                                    has = true;
                                    break;
                                }
                                if (all_clrs[j] + all_clrs[j + 1] + all_clrs[j + 2] > rgb_sum)
                                {
                                    insert_pos = j + 3;
                                }
                            }
                            if (!has)
                            {
                                all_clrs.Insert(insert_pos, r);
                                all_clrs.Insert(insert_pos + 1, g);
                                all_clrs.Insert(insert_pos + 2, b);
                            }
                        }
                    }
                }


            }
        }

        /// <summary>
        /// clr_count is a number of colours, not bytes, and must not exceed all_clrs.Count/3.
        /// </summary>
        private void RefreshColorBoard(int clr_count)
        {
            spColor.Children.Clear();
            for (int i = 0; i < clr_count; i++)
            {
                StackPanel sp = new StackPanel();
                Border bd = new Border();
                bd.Margin = new Thickness(3);
                bd.Width = 160;
                bd.Height = 30;
                byte r = all_clrs[i * 3];
                byte g = all_clrs[i * 3 + 1];
                byte b = all_clrs[i * 3 + 2];
                bd.Background = new SolidColorBrush(Color.FromRgb(r, g, b));
                TextBlock tb = new TextBlock();
                // Labels are 1-based, so the first colour shows "-1-".
                tb.Text = $"-{i + 1}- R:{r} G:{g} B:{b}";
                sp.Children.Add(bd);
                sp.Children.Add(tb);
                spColor.Children.Add(sp);
            }
        }

        private void btnSelect_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog openFileDialog = new OpenFileDialog();
            openFileDialog.RestoreDirectory = true;
            openFileDialog.Filter = "矢量图文件|*.svg;|所有文件|*.*";
            openFileDialog.Title = "请选择一张图片";


            if (openFileDialog.ShowDialog() == true)
            {
                // A cancelled dialog leaves every field untouched. Otherwise, the palette is
                // rebuilt from scratch before current_task is filled.
                svgImage.SetImage(openFileDialog.FileName);
                var elements = svgImage.SVG.Elements;
                all_clrs.Clear();
                GetAllSolidFill(elements);
                RefreshColorBoard(all_clrs.Count / 3);
                tbMain.SelectedIndex = 0;
                // The viewBox size, when present, overrides the declared size. Both are truncated
                // to int and used as the render size.
                current_task.img_width = (int)svgImage.SVG.Size.Width;
                current_task.img_height = (int)svgImage.SVG.Size.Height;
                if (svgImage.SVG.ViewBox != null)
                {
                    current_task.img_width = (int)svgImage.SVG.ViewBox.Value.Width;
                    current_task.img_height = (int)svgImage.SVG.ViewBox.Value.Height;
                }
                // ToArray takes a snapshot, so later rebuilds of all_clrs do not change the task's
                // buffer until the next load.
                current_task.clr_buf = all_clrs.ToArray();
                current_task.clr_count = all_clrs.Count / 3;
                current_task.svgDocument = XDocument.Load(svgImage.SVG.Filename);
                svgImage.Width = current_task.img_width;
                svgImage.Height = current_task.img_height;

                // The first tab's view is reset to scale 1 and offset 0. It becomes last_element,
                // so switching tabs copies this reset view.
                FrameworkElement element = (((tbMain.Items[0] as TabItem).Content as Canvas).Children[0] as FrameworkElement);
                ScaleTransform scale = (ScaleTransform)(element.RenderTransform as TransformGroup).Children[0];
                TranslateTransform translate = (TranslateTransform)(element.RenderTransform as TransformGroup).Children[1];
                scale.ScaleX = 1.0; scale.ScaleY = 1.0;
                translate.X = 0; translate.Y = 0;
                has_tmp_file = true;
                last_element = element;
            }
        }


        private void btnDigital_Click(object sender, RoutedEventArgs e)
        {
            if (!has_tmp_file)
            {
                // Without a loaded file, the selection dialog opens first, and conversion
                // continues only if a file was chosen.
                btnSelect_Click(null, null);
                if (!has_tmp_file)
                {
                    return;
                }
            }
            bool org_clr = cbColorOrigin.IsChecked.Value;
            string num_clr = tbNumberColor.Text;

            // TryParse uses the current culture; empty or malformed input shows the bitmap page's
            // range message and leaves the conversion undone.
            if (!Double.TryParse(tbNumberOpacity.Text, out double opacity))
            {
                MessageBox.Show("色号不透明度范围不能超出0~1！");
                return;
            }
            if (!Double.TryParse(tbTransparency.Text, out double transparency))
            {
                MessageBox.Show("色块不透明度范围不能超出0~1！");
                return;
            }

            // Pbgra32 uses 4 bytes per pixel, and task_rate multiplies both dimensions. A width of
            // 100 with task_rate 2 gives 800 bytes per row and 800*height*2 bytes in all.
            int stride = current_task.img_width * 4 * current_task.task_rate;
            byte[] pix_buf = new byte[stride * current_task.img_height * current_task.task_rate];

            // The DPI is 96*task_rate, so an element W units wide fills exactly W*task_rate
            // pixels.
            RenderTargetBitmap renderTargetBitmap = new RenderTargetBitmap(current_task.img_width * current_task.task_rate, current_task.img_height * current_task.task_rate, 96 * current_task.task_rate, 96 * current_task.task_rate, PixelFormats.Pbgra32);

            svgSaveImage.Width = current_task.img_width;
            svgSaveImage.Height = current_task.img_height;
            bdSaveImage.Width = current_task.img_width;
            bdSaveImage.Height = current_task.img_height;


            svgSaveImage.SetImage(svgImage.SVG.Filename);
            UCSvgToDigital.DoEvents(this.Dispatcher);
            // Here the border is rendered along with its child, at the image's own size rather
            // than three times larger.
            renderTargetBitmap.Render(bdSaveImage);
            renderTargetBitmap.CopyPixels(pix_buf, stride, 0);


            current_task.digital_clr_org = org_clr;
            current_task.digital_clr = num_clr;
            current_task.digital_opacity = opacity;
            current_task.fill_opacity = transparency;

            // Writes digital2.svg to the working directory. svgDigit and both result exports read
            // that file.
            current_task.GetPixelsDigital2(pix_buf, "digital2.svg");

            svgDigit.SetImage("digital2.svg");
            has_digital_file = true;

            // Switching to the result tab triggers SelectionChanged, which copies the current view
            // onto it.
            tbMain.SelectedIndex = 1;


            JsonConfig.SetValue("ORIGIN_CLR", org_clr ? "1" : "0");
            JsonConfig.SetValue("NUMBER_CLR", num_clr);
            // ToString uses the current culture, matching the TryParse calls that read these
            // values back after InitConfig.
            JsonConfig.SetValue("NUMBER_OPACITY", opacity.ToString());
            JsonConfig.SetValue("FILL_OPACITY", transparency.ToString());
            JsonConfig.SaveConfig();

            // Runs only after a successful conversion and after the settings have been saved.
            Connetion.AppDoOpertation(1);
        }

        private void tbNumberColor_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            System.Windows.Forms.ColorDialog colorDialog = new System.Windows.Forms.ColorDialog();
            if (colorDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                System.Drawing.Color selectedColor = colorDialog.Color;
                tbNumberColor.Foreground = new SolidColorBrush(Color.FromArgb(selectedColor.A, selectedColor.R, selectedColor.G, selectedColor.B));
                // The text is #RRGGBB in upper-case hex, so R 255, G 128, B 0 gives "#FF8000".
                // Alpha is used for the foreground only.
                tbNumberColor.Text = "#" + selectedColor.R.ToString("X2") + selectedColor.G.ToString("X2") + selectedColor.B.ToString("X2");
            }
        }


        /// <summary>
        /// Fills the settings boxes from the saved config, falling back to #000000, 1.0 and 0.3
        /// when a key is empty. It also stores the owner window.
        /// </summary>
        internal void InitConfig(MainWindow mainWindow)
        {
            cbColorOrigin.IsChecked = JsonConfig.GetValue("ORIGIN_CLR") == "1";
            tbNumberColor.Text = JsonConfig.GetValue("NUMBER_CLR");
            if (tbNumberColor.Text == "")
            {
                tbNumberColor.Text = "#000000";
            }
            tbNumberOpacity.Text = JsonConfig.GetValue("NUMBER_OPACITY");
            if (tbNumberOpacity.Text == "")
            {
                tbNumberOpacity.Text = "1.0";
            }
            tbTransparency.Text = JsonConfig.GetValue("FILL_OPACITY");
            if (tbTransparency.Text == "")
            {
                tbTransparency.Text = "0.3";
            }
            this.WindMain = mainWindow;
        }

    }
}
