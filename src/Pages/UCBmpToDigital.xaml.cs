/*
 * Hosts the image-to-numbered-painting workflow and drives one PaintTask through its steps: pick
 * an image, build a colour board, render the reduced-colour image, trace it to tmp.svg, then build
 * the numbered digital.svg. Each step button calls CheckTaskState first. That method validates the
 * input boxes and moves task_step back when a setting has changed. It then runs any earlier steps
 * still missing by calling their button handlers with null arguments, which recurse back into it.
 * The handlers share current_task, the two file flags that unlock the export menu items, and the
 * pan and zoom state that keeps every tab's view aligned. InitConfig must run before the menu
 * handlers, because it sets the dialog owner.
 */
using Microsoft.Win32;
using PaintMagic.Windows;
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.Xml.Linq;

namespace PaintMagic.Pages
{
    public partial class UCBmpToDigital : UserControl
    {
        /// <summary>
        /// Assigned only in InitConfig. Used as the owner of the modal colour-group and
        /// colour-export windows.
        /// </summary>
        public MainWindow WindMain;

        /// <summary>
        /// Set once tmp.svg has been written. It gates the vector and bitmap exports of the traced
        /// image, and no shown code clears it.
        /// </summary>
        bool has_tmp_file = false;
        /// <summary>
        /// Set once digital.svg has been written. It gates both digital exports.
        /// </summary>
        bool has_digital_file = false;

        /// <summary>
        /// Holds the pipeline position (task_step), the settings used to build it, and every buffer
        /// the steps produce. It is replaced nowhere here, so picking a new image reuses this same
        /// object.
        /// </summary>
        private PaintTask current_task = new PaintTask();

        private const double ZoomIncrement = 0.1;   // 鼠标滚轮缩放比例
        /// <summary>
        /// lastMousePosition and in_press together drive drag panning: a press records the start
        /// point, and each move pans by the difference from the last position.
        /// </summary>
        private Point lastMousePosition = new Point(0, 0);
        bool in_press = false;
        /// <summary>
        /// The element whose zoom and pan were last shown. Tab switches copy its transform onto the
        /// newly shown element. It stays null until an image is loaded or the first tab has been
        /// laid out.
        /// </summary>
        FrameworkElement? last_element = null;

        public UCBmpToDigital()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Fills the boxes from the saved configuration. Only the number colour and the two
        /// opacities get defaults when their stored value is empty. The other boxes may stay blank,
        /// and CheckTaskState will refuse them later.
        /// </summary>
        public void InitConfig(Window windMain)
        {
            tbClrCount.Text = JsonConfig.GetValue("CLR_COUNT");
            tbExportCm.Text = JsonConfig.GetValue("EXP_SIZE");
            tbQuality.Text = JsonConfig.GetValue("QUALITY");
            cbMatchClrGroup.IsChecked = (JsonConfig.GetValue("MATCH_CLR") == "1");
            cbColorOrigin.IsChecked = (JsonConfig.GetValue("ORIGIN_CLR") == "1");

            tbNumberColor.Text = JsonConfig.GetValue("NUMBER_CLR");
            if (tbNumberColor.Text == "")
            { tbNumberColor.Text = "#000000"; }

            tbNumberOpacity.Text = JsonConfig.GetValue("NUMBER_OPACITY");
            if (tbNumberOpacity.Text == "")
            { tbNumberOpacity.Text = "1.0"; }

            tbTransparency.Text = JsonConfig.GetValue("FILL_OPACITY");
            if (tbTransparency.Text == "")
            { tbTransparency.Text = "0.3"; }


            WindMain = (MainWindow)windMain;
        }

        /// <summary>
        /// Also called by CheckTaskState with null arguments when no image is loaded. Cancelling
        /// the dialog leaves task_step unchanged, which makes that caller return false.
        /// </summary>
        private void btnSelect_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog openFileDialog = new OpenFileDialog();
            // The working files are relative paths, so the dialog must not move the working directory.
            openFileDialog.RestoreDirectory = true;
            openFileDialog.Filter = "图像文件|*.jpg;*.jpeg;*.png;*.bmp;|所有文件|*.*";
            openFileDialog.Title = "请选择一张图片";
            if (openFileDialog.ShowDialog() == true)
            {
                // 显示原图
                string file_name = openFileDialog.FileName;
                BitmapImage bitmapImage = new BitmapImage(new Uri(file_name));
                imOrigin.Width = bitmapImage.Width;
                imOrigin.Height = bitmapImage.Height;
                imOrigin.Source = bitmapImage;
                current_task.SelectImage(file_name);
                tbMain.SelectedIndex = 0;

                // Assumes each tab's content is a Canvas whose first child carries a
                // TransformGroup with a ScaleTransform at index 0 and a TranslateTransform at
                // index 1. The zoom, pan and tab-sync handlers rely on the same layout.
                Canvas origin_cnvas = (tbMain.Items[0] as TabItem).Content as Canvas;
                FrameworkElement? activeElement = origin_cnvas.Children[0] as FrameworkElement;
                ScaleTransform currentScale = (((activeElement.RenderTransform as TransformGroup).Children[0]) as ScaleTransform)!;
                TranslateTransform currentTrans = (((activeElement.RenderTransform as TransformGroup).Children[1]) as TranslateTransform)!;

                double scaleX = origin_cnvas.ActualWidth / bitmapImage.Width;
                double scaleY = origin_cnvas.ActualHeight / bitmapImage.Height;

                // Takes the smaller of the two ratios so the whole image fits. For example, a
                // 800x600 canvas with a 1600x900 image gives 0.5 and 0.667, so the scale is 0.5
                // and the image fills the width.
                double scale = (scaleX > scaleY) ? scaleY : scaleX;

                currentScale.ScaleX = scale;
                currentScale.ScaleY = scale;
                // Clears any pan left over from the previous image, so the new image starts at the
                // canvas origin.
                currentTrans.X = 0;
                currentTrans.Y = 0;

                // Records this element so the next tab switch copies this fit onto the other
                // views.
                last_element = activeElement;
            }
        }
 
        /* Function:  CheckTaskState
        *  This function checks if the task state is valid.
        * @param:   step      the expecte step for this task
        * @return:  true      the task can run to given step
        */
        private bool CheckTaskState(PaintTask.Task_Step step)
        {
            // A blank or non-numeric box reads as -1, which the range checks below refuse.
            int req_clr_count = int.TryParse(tbClrCount.Text, out int clr_count) ? clr_count : -1;
            double req_export_cm = double.TryParse(tbExportCm.Text, out double export_cm) ? export_cm : -1;
            int req_quality = int.TryParse(tbQuality.Text, out int quality) ? quality : -1;
            bool req_match_clr = cbMatchClrGroup.IsChecked!.Value;
            bool req_digital_clr_org = cbColorOrigin.IsChecked!.Value;
            string req_digital_clr = tbNumberColor.Text;
            double req_digital_opacity = double.TryParse(tbNumberOpacity.Text, out double digital_opacity) ? digital_opacity : -1;
            double req_fill_opacity = double.TryParse(tbTransparency.Text, out double fill_opacity) ? fill_opacity : -1;

            // The licence test runs before the range checks. It also unticks the box, so the next
            // attempt passes this test.
            if(Connetion.licence_code_=="" && req_match_clr)
            {
                MessageBox.Show("试用版不支持色库匹配操作！");
                cbMatchClrGroup.IsChecked = false;
                return false;
            }

            // Every numeric box that failed to parse holds -1 here, so these range tests also
            // catch blank input. The order decides which message the user sees first.
            if (req_clr_count < 2 || req_clr_count > 96)
            {
                MessageBox.Show("颜色范围超出2~96的范围！");
                return false;
            }

            if (req_digital_opacity < 0 || req_digital_opacity > 1.0)
            {
                MessageBox.Show("色号不透明度范围不能超出0~1！");
                return false;
            }

            if (req_fill_opacity < 0 || req_fill_opacity > 1.0)
            {
                MessageBox.Show("色块不透明度范围不能超出0~1！");
                return false;
            }

            if (Connetion.licence_code_ == "" && req_clr_count>24)
            {
                MessageBox.Show("试用版颜色最多24个，请注册正式版可扩展到96个！");
                return false;
            }

            if (req_export_cm < 5 || req_export_cm > 300)
            {
                MessageBox.Show("尺寸范围超出5~300cm的范围！");
                return false;
            }

            if (req_quality < 3 || req_quality > 9)
            {
                MessageBox.Show("精度级别超出3~9的范围！");
                return false;
            }

            // Changing the colour count, export size or colour-group matching sends the task back
            // to just after file selection. The colour board and everything after it will then be
            // rebuilt.
            if ((req_clr_count != current_task.clr_count) && (current_task.task_step > PaintTask.Task_Step.TASK_INIT))
            { current_task.task_step = PaintTask.Task_Step.TASK_SELECT_FILE; }

            if ((req_export_cm != current_task.export_cm) && (current_task.task_step > PaintTask.Task_Step.TASK_INIT))
            { current_task.task_step = PaintTask.Task_Step.TASK_SELECT_FILE; }

            if ((req_match_clr != current_task.match_group) && (current_task.task_step > PaintTask.Task_Step.TASK_INIT))
            {
                current_task.task_step = PaintTask.Task_Step.TASK_SELECT_FILE;
            }

            // A quality change only rolls back to the colour-board step, keeping the board. The
            // new quality is stored on the task at once, unlike the settings above.
            if ((req_quality != current_task.quality) && (current_task.task_step > PaintTask.Task_Step.TASK_SELECT_FILE))
            { current_task.task_step = PaintTask.Task_Step.TASK_CLR_BOARD; current_task.quality = req_quality; }

            // Number colour, number opacity and fill opacity only affect the digital step. They
            // roll back to TASK_IMG_TRACE, and only when the task has already gone past the SLIC
            // step.
            if ((req_digital_clr_org != current_task.digital_clr_org) ||(req_digital_clr != current_task.digital_clr) || (req_digital_opacity != current_task.digital_opacity) || (req_fill_opacity != current_task.fill_opacity))
            {
                if (current_task.task_step > PaintTask.Task_Step.TASK_IMG_SLIC)
                {
                    { current_task.task_step = PaintTask.Task_Step.TASK_IMG_TRACE; }
                }
            }

            // Runs the missing steps in order until the requested step is reached. It relies on
            // the ordering of the Task_Step values. For example, from TASK_SELECT_FILE a request
            // for TASK_IMG_TRACE calls the colour-board, SLIC and trace handlers in turn. Each of
            // those calls back into this method with its own step.
            while (current_task.task_step < step)
            {
                PaintTask.Task_Step old_step = current_task.task_step;
                switch (current_task.task_step)
                {
                    case PaintTask.Task_Step.TASK_INIT:
                        btnSelect_Click(null!, null!);
                        break;
                    case PaintTask.Task_Step.TASK_SELECT_FILE:
                        btnClrBoard_Click(null!, null!);
                        break;
                    case PaintTask.Task_Step.TASK_CLR_BOARD:
                        btnSlic_Click(null!, null!);
                        break;
                    case PaintTask.Task_Step.TASK_IMG_SLIC:
                        btnPath_Click(null!, null!);
                        break;
                    case PaintTask.Task_Step.TASK_IMG_TRACE:
                        btnDigital_Click(null!, null!);
                        break;
                }

                // 执行没有成功，退出程序
                if (old_step == current_task.task_step)
                {
                    return false;
                }
            }

            // Settings are persisted only after every required step has run. A refused or failed
            // run leaves the saved configuration untouched.
            JsonConfig.SetValue("CLR_COUNT", req_clr_count.ToString());
            JsonConfig.SetValue("EXP_SIZE", req_export_cm.ToString());
            JsonConfig.SetValue("QUALITY", req_quality.ToString());
            JsonConfig.SetValue("MATCH_CLR", (req_match_clr ? "1" : "0"));
            JsonConfig.SetValue("ORIGIN_CLR", (req_digital_clr_org ? "1" : "0"));
            JsonConfig.SetValue("NUMBER_CLR", req_digital_clr);
            JsonConfig.SetValue("NUMBER_OPACITY", req_digital_opacity.ToString());
            JsonConfig.SetValue("FILL_OPACITY", req_fill_opacity.ToString());
            JsonConfig.SaveConfig();
            return true;
        }

        /* Function:  RefreshColorBoard
        *  This function creates the color board ui element.
        * @param:   clr_count      color counter
        */
        private void RefreshColorBoard(int clr_count)
        {
            // Rebuilds the board from clr_buf, which holds three bytes (R, G, B) per colour. For
            // example, colour index 2 reads bytes 6, 7 and 8 and is labelled "-3-".
            spColor.Children.Clear();
            for (int i = 0; i < clr_count; ++i)
            {
                // After a render has filled the pixel counts, colours used by no pixel are hidden.
                // Before that, all clr_count colours are shown.
                if ((current_task.plattle_pix_count is not null) && (current_task.plattle_pix_count[i] == 0))
                { continue; }

                StackPanel bar = new StackPanel();
                Border bd = new Border();

                bd.Margin = new Thickness(3);
                bd.Width = 160;
                bd.Height = 30;
                // The palette index is stored in Tag so the click handler knows which entry of
                // clr_buf to overwrite.
                bd.Tag = i;
                bd.PreviewMouseLeftButtonDown += Bd_PreviewMouseLeftButtonDown;

                byte r = current_task.clr_buf[i * 3];
                byte g = current_task.clr_buf[i * 3 + 1];
                byte b = current_task.clr_buf[i * 3 + 2];

                bd.Background = new SolidColorBrush(Color.FromRgb(r, g, b));
                TextBlock tb = new TextBlock();
                tb.Text = $"-{i + 1}- R:{r} G:{g} B:{b}";

                bar.Children.Add(bd);
                bar.Children.Add(tb);
                spColor.Children.Add(bar);
            }
        }

        /// <summary>
        /// Lets the user replace one palette colour. Only the RGB bytes are written back to
        /// clr_buf, and task_step is not touched. Images already rendered stay as they are until a
        /// step is run again.
        /// </summary>
        private void Bd_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            Border bd = (sender as Border)!;
            TextBlock tb = (((bd.Parent as StackPanel)!.Children[1]) as TextBlock)!;
            int idx = int.Parse(bd.Tag.ToString()!);

            System.Windows.Forms.ColorDialog colorDialog = new System.Windows.Forms.ColorDialog();
            if (colorDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                System.Drawing.Color selectedColor = colorDialog.Color;
                Color wpfColor = Color.FromArgb(selectedColor.A, selectedColor.R, selectedColor.G, selectedColor.B);
                bd.Background = new SolidColorBrush(wpfColor);
                tb.Text = $"-{idx + 1}- R:{selectedColor.R} G:{selectedColor.G} B:{selectedColor.B}";
                current_task.clr_buf[idx * 3] = selectedColor.R;
                current_task.clr_buf[idx * 3 + 1] = selectedColor.G;
                current_task.clr_buf[idx * 3 + 2] = selectedColor.B;
            }
        }

        /* Function:  btnClrBoard_Click
        *  This function creates the color board.
        * @param:   sender      ui element
        * @param:   e           ui event
        */
        private void btnClrBoard_Click(object sender, RoutedEventArgs e)
        {
            // Read only once CheckTaskState has accepted them, so they have parsed by then.
            int.TryParse(tbClrCount.Text, out int req_clr_count);
            bool req_match_clr = cbMatchClrGroup.IsChecked!.Value;
            double.TryParse(tbExportCm.Text, out double req_export_cm);
            int.TryParse(tbQuality.Text, out int req_quality);

            if (!CheckTaskState(PaintTask.Task_Step.TASK_SELECT_FILE))
            { return; }

            // Takes the values read above, before CheckTaskState ran, so they are the same values
            // it just validated.
            current_task.GetClrBoard(req_clr_count, req_export_cm, req_quality, req_match_clr);
            // Cleared so the rebuilt board lists every colour. It also makes the colour-board
            // export refuse until an image has been rendered again.
            current_task.plattle_pix_count = null;
            RefreshColorBoard(req_clr_count);
        }

        /* Function:  CreateBitmapSourceFromRgbArray
        *  This function converts the rgb array to a bitmap image.
        * @return:   Bitmap image
        */
        private BitmapSource CreateBitmapSourceFromRgbArray()
        {
            // Expands the per-pixel palette indices in clr_map, stored row by row, into a 24-bit
            // RGB image.
            int width = current_task.img_width;
            int height = current_task.img_height;

            WriteableBitmap bmp = new WriteableBitmap(width, height, 96, 96, PixelFormats.Rgb24, null);

            byte[] rgbArray = new byte[width * height * 3];

            // For example, in a 4x2 image, pixel 5 with palette index 3 copies clr_buf bytes 9 to
            // 11 into rgbArray bytes 15 to 17.
            for (int i = 0; i < (width * height); ++i)
            {
                int clr_idx = current_task.clr_map[i];
                rgbArray[i * 3] = current_task.clr_buf[clr_idx * 3];
                rgbArray[i * 3 + 1] = current_task.clr_buf[clr_idx * 3 + 1];
                rgbArray[i * 3 + 2] = current_task.clr_buf[clr_idx * 3 + 2];
            }

            // 将RGB数组写入位图的像素数据
            bmp.WritePixels(new Int32Rect(0, 0, width, height), rgbArray, width * 3, 0);
            return bmp;
        }

        /* Function:  btnSlic_Click
        *  This function applies the image slic.
        * @param:   sender      ui element
        * @param:   e           ui event
        */
        private void btnSlic_Click(object sender, RoutedEventArgs e)
        {

            int.TryParse(tbClrCount.Text, out int req_clr_count);
            bool req_match_clr = cbMatchClrGroup.IsChecked!.Value;

            if (!CheckTaskState(PaintTask.Task_Step.TASK_CLR_BOARD))
            { return; }

            // After this call the board is refreshed, so it reflects the task's current pixel
            // counts, and the preview is built from clr_map.
            current_task.SlicImage(15, 11, req_match_clr);
            RefreshColorBoard(req_clr_count);
            imRendering.Source = CreateBitmapSourceFromRgbArray();
            tbMain.SelectedIndex = 1;
        }

        /* Function:  btnPath_Click
        *  This function traces the image.
        * @param:   sender      ui element
        * @param:   e           ui event
        */
        private void btnPath_Click(object sender, RoutedEventArgs e)
        {
            if (!CheckTaskState(PaintTask.Task_Step.TASK_IMG_SLIC))
            { return; }

            // tmp.svg is a relative path, which is why the open dialog restores the working
            // directory. The SVG view, both traced-image exports and the file flag all use this
            // same file.
            current_task.TraceImage();
            svgImage.SetImage("tmp.svg");
            has_tmp_file = true;
            tbMain.SelectedIndex = 2;
        }

        /* Function:  btnDigital_Click
        *  This function creates the digital image.
        * @param:   sender      ui element
        * @param:   e           ui event
        */
        private void btnDigital_Click(object sender, RoutedEventArgs e)
        {
             // 检查当前状态
            if (!CheckTaskState(PaintTask.Task_Step.TASK_IMG_TRACE))
            { return; }

            bool req_digital_clr_org = cbColorOrigin.IsChecked!.Value;
            string req_digital_clr = tbNumberColor.Text;
            // Parse cannot fail here, because CheckTaskState already refused any text that did not
            // parse.
            double req_digital_opacity = double.Parse(tbNumberOpacity.Text);
            double req_fill_opacity = double.Parse(tbTransparency.Text);

            // 执行当前操作
            if (current_task.task_step == PaintTask.Task_Step.TASK_IMG_TRACE)
            {
                // 会员余额校验
                if(current_task.clr_count>24 && Connetion.licence_kind==1 && current_task.pay_state==0 && Connetion.CheckAuth(current_task.file_name)<=0)
                {
                    MessageBox.Show("会员余额不足！");
                    return;
                }

                cvMain.Width = current_task.img_width;
                cvMain.Height = current_task.img_height;
                cvMain.Background = Brushes.Black;
                bdMain.Width = current_task.img_width;
                bdMain.Height = current_task.img_height;

                // 创建图片
                RenderTargetBitmap renderBitmap = new RenderTargetBitmap(current_task.img_width * current_task.task_rate,
                                                                         current_task.img_height * current_task.task_rate,
                                                                         96 * current_task.task_rate,
                                                                         96 * current_task.task_rate,
                                                                         PixelFormats.Pbgra32);

                var paths = current_task.svgDocument.Descendants("path");
                // Four bytes per Pbgra32 pixel. With the example above, the stride is 1600 bytes
                // and the buffer is 320000 bytes.
                int stride = (current_task.img_width * 4) * current_task.task_rate;
                byte[] buffer = new byte[stride * current_task.img_height * current_task.task_rate];

                // 绘制到画板
                cvMain.Children.Clear();
                foreach (var path in paths)
                {
                    // 获取path的属性
                    XAttribute d = path.Attribute("d")!;
                    XAttribute fill = path.Attribute("fill")!;

                    string data = d.Value;
                    string color = fill.Value;

                    // 绘制DOC
                    System.Windows.Shapes.Path newPath = new System.Windows.Shapes.Path();
                    newPath.Data = Geometry.Parse(data);
                    Color wpfColor = (Color)ColorConverter.ConvertFromString(color);
                    newPath.Fill = new SolidColorBrush(wpfColor); // 设置路径的颜色
                    newPath.StrokeThickness = 0; // 设置路径的宽度

                    cvMain.Children.Add(newPath);
                }

                // Lets the dispatcher lay out the newly added paths before they are rendered into
                // the bitmap. Areas no path covers stay black from the canvas background.
                DoEvents(this.Dispatcher);
                // 2. 渲染成数组
                renderBitmap.Render(cvMain);
                renderBitmap.CopyPixels(buffer, stride, 0);

                // The display settings are stored on the task only after the render succeeds.
                // CheckTaskState compares against these values to detect later changes.
                current_task.digital_clr_org = req_digital_clr_org;
                current_task.digital_clr = req_digital_clr;
                current_task.digital_opacity = req_digital_opacity;
                current_task.fill_opacity = req_fill_opacity;
                current_task.GetPixelsDigital2(buffer, "digital.svg");
                svgDigit.SetImage("digital.svg");
                has_digital_file = true;

                Connetion.AppDoOpertation(0);
                if (current_task.clr_count > 24 && Connetion.licence_kind == 1 && current_task.pay_state == 0)
                {
                    MessageBox.Show("剩余次数：" + Connetion.licence_times.ToString());
                    current_task.pay_state = 1;
                }
            }
            tbMain.SelectedIndex = 3;
        }

        /// <summary>
        /// Pushes a nested message loop that exits once the dispatcher reaches the queued
        /// Background-priority item. By then, higher-priority work queued before it, such as layout
        /// and rendering, has run.
        /// </summary>
        public static void DoEvents(Dispatcher dispatcher)
        {
            DispatcherFrame frame = new DispatcherFrame();

            // 将一个方法添加到调度器中，以便在UI线程中运行
            dispatcher.BeginInvoke(new Action<object>((obj) =>
            {
                ((DispatcherFrame)obj).Continue = false;
            }), DispatcherPriority.Background, frame);

            // 启动GUI消息循环，并等待UI线程上的工作完成
            Dispatcher.PushFrame(frame);
        }

        /// <summary>
        /// Zooms the view around the mouse pointer. Each wheel notch multiplies the scale by 1.1 up
        /// or 0.9 down, so ten notches up compound to about 2.59 times.
        /// </summary>
        private void tbMain_MouseWheel(object sender, MouseWheelEventArgs e)
        {
            // 获取鼠标当前位置
            Point mousePosition = e.GetPosition(tbMain);

            // 计算缩放比例
            double scaleFactor = 1 + ZoomIncrement;  // 每次滚动放大或缩小的比例
            if (e.Delta < 0)
            {
                scaleFactor = 1 - ZoomIncrement;
            }

            // 获取选中图像
            Canvas? canvas = ((tbMain.SelectedItem as TabItem)!.Content as Canvas)!;
            FrameworkElement? activeElement = canvas.Children[0] as FrameworkElement;

            // 更新缩放
            ScaleTransform currentScale = (((activeElement.RenderTransform as TransformGroup)!.Children[0]) as ScaleTransform)!;
            TranslateTransform currentTrans = (((activeElement.RenderTransform as TransformGroup)!.Children[1]) as TranslateTransform)!;

            currentScale.ScaleX *= scaleFactor;
            currentScale.ScaleY *= scaleFactor;

            // Keeps the point under the cursor fixed: new offset = old offset × f − x × (f − 1).
            // For example, with offset 0, cursor at 100 and f = 1.1, the offset becomes −10, so a
            // point that showed at 100 still shows at 100.
            currentTrans.X = currentTrans.X * scaleFactor - mousePosition.X * (scaleFactor - 1);
            currentTrans.Y = currentTrans.Y * scaleFactor - mousePosition.Y * (scaleFactor - 1);

            // 防止事件冒泡
            e.Handled = true;
        }

        /// <summary>
        /// Pans only while a press that began on the tab control is held. Updating
        /// lastMousePosition on each move keeps every delta incremental.
        /// </summary>
        private void tbMain_MouseMove(object sender, MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (e.LeftButton == MouseButtonState.Pressed && in_press)
            {
                Point mousePosition = e.GetPosition(tbMain);
                Vector delta = mousePosition - lastMousePosition;

                // 获取选中图像
                Canvas? canvas = ((tbMain.SelectedItem as TabItem)!.Content as Canvas)!;
                FrameworkElement? activeElement = canvas.Children[0] as FrameworkElement;
                TranslateTransform currentTrans = (((activeElement!.RenderTransform as TransformGroup)!.Children[1]) as TranslateTransform)!;

                // 平移视图
                currentTrans.X += delta.X;
                currentTrans.Y += delta.Y;

                lastMousePosition = mousePosition;
            }
        }

        private void tbMain_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            lastMousePosition = e.GetPosition(tbMain);
            in_press = true;
            // Marking the press handled stops it from bubbling further up the tree.
            e.Handled = true;
        }

        private void tbMain_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            in_press = false;
            e.Handled = true;
        }

        /// <summary>
        /// Also fires when code sets SelectedIndex. Until an image is loaded, it only records the
        /// first tab's element, and only once that element has been laid out.
        /// </summary>
        private void tbMain_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (last_element is null)
            {
                FrameworkElement? activeElement = ((tbMain.Items[0] as TabItem)!.Content as Canvas)!.Children[0] as FrameworkElement;
                if (activeElement!.ActualWidth > 0)
                { last_element = activeElement; }
                return;
            }
            // Copies the size, scale and offset of the previously shown element onto the newly
            // shown one, so every tab displays the same region.
            FrameworkElement active_new = ((tbMain.SelectedItem as TabItem)!.Content as Canvas)!.Children[0] as FrameworkElement;
            active_new.Width = last_element!.Width;
            active_new.Height = last_element!.Height;

            ScaleTransform currentScale1 = (((last_element.RenderTransform as TransformGroup)!.Children[0]) as ScaleTransform)!;
            TranslateTransform currentTrans1 = (((last_element.RenderTransform as TransformGroup)!.Children[1]) as TranslateTransform)!;

            ScaleTransform currentScale2 = (((active_new.RenderTransform as TransformGroup)!.Children[0]) as ScaleTransform)!;
            TranslateTransform currentTrans2 = (((active_new.RenderTransform as TransformGroup)!.Children[1]) as TranslateTransform)!;

            currentScale2.ScaleX = currentScale1.ScaleX;
            currentScale2.ScaleY = currentScale1.ScaleY;
            currentTrans2.X = currentTrans1.X;
            currentTrans2.Y = currentTrans1.Y;
            last_element = active_new;
        }

        /// <summary>
        /// Opens the colour-group manager as a modal child of the main window. It requires a
        /// licence code.
        /// </summary>
        private void miClrGroupManager_Click(object sender, RoutedEventArgs e)
        {
            if (Connetion.licence_code_ == "")
            {
                MessageBox.Show("试用版不支持色库管理功能！");
                return;
            }

            WindClrGroup windClrGroup = new WindClrGroup();
            windClrGroup.Owner = WindMain;
            windClrGroup.ShowDialog();
        }

        /// <summary>
        /// Requires pixel counts from a rendered image. It passes the palette, new_buf and those
        /// counts to the export window.
        /// </summary>
        private void miExpClrBoard_Click(object sender, RoutedEventArgs e)
        {
            if (current_task.plattle_pix_count is null)
            {
                MessageBox.Show("请先生成效果图！");
                return;
            }

            WindExpClr windExpClr = new WindExpClr();
            windExpClr.SetClrBuf(current_task.clr_buf, current_task.new_buf,current_task.plattle_pix_count);
            windExpClr.Owner = WindMain;
            windExpClr.ShowDialog();
        }

        /// <summary>
        /// Copies the current tmp.svg over the chosen file, overwriting any existing file.
        /// </summary>
        private void miSvgSave_Click(object sender, RoutedEventArgs e)
        {
            if (!has_tmp_file)
            {
                MessageBox.Show("请先转换成矢量图！");
                return;
            }

            SaveFileDialog saveFileDialog = new SaveFileDialog();
            saveFileDialog.RestoreDirectory = true;
            saveFileDialog.Filter = "矢量图文件|*.svg;|所有文件|*.*";
            saveFileDialog.Title = "请选择保存文件";
            if (saveFileDialog.ShowDialog() == true)
            {
                File.Copy("tmp.svg", saveFileDialog.FileName, true);
                MessageBox.Show("导出完成！");
            }
        }

        private void miBmpSave_Click(object sender, RoutedEventArgs e)
        {
            if (!has_tmp_file)
            {
                MessageBox.Show("请先转换成矢量图！");
                return;
            }

            SaveFileDialog saveFileDialog = new SaveFileDialog();
            saveFileDialog.RestoreDirectory = true;
            saveFileDialog.Filter = "位图文件|*.bmp;|所有文件|*.*";
            saveFileDialog.Title = "请选择保存文件";

            if (saveFileDialog.ShowDialog() == true)
            {
                // 创建图片
                RenderTargetBitmap renderBitmap = new RenderTargetBitmap((current_task.img_width * 900 / 96),
                                                                         (current_task.img_height * 900 / 96),
                                                                         300,
                                                                         300,
                                                                         PixelFormats.Pbgra32);

                svgSaveImage.Width = current_task.img_width * 3;
                svgSaveImage.Height = current_task.img_height * 3;
                svgSaveImage.SetImage("tmp.svg");

                // Lets the SVG view load and lay out at its new size before it is rendered.
                DoEvents(this.Dispatcher);
                // 渲染到位图
                renderBitmap.Render(svgSaveImage);

                // 创建BmpBitmapEncoder
                BmpBitmapEncoder encoder = new BmpBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(renderBitmap));
                FileStream fs = new FileStream(saveFileDialog.FileName, FileMode.Create);
                encoder.Save(fs);
                fs.Close();
                fs.Dispose();
                MessageBox.Show("导出完成！");
            }
        }

        private void miDigitSvgSave_Click(object sender, RoutedEventArgs e)
        {
            if (!has_digital_file)
            {
                MessageBox.Show("请先转换成数字图！");
                return;
            }

            // The digital vector export has an extra licence requirement that the digital bitmap
            // export does not.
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
                File.Copy("digital.svg", saveFileDialog.FileName, true);
                MessageBox.Show("导出完成！");
            }
        }

        /// <summary>
        /// Same 300 DPI, three-times-size render as the traced bitmap export, but drawn from
        /// digital.svg.
        /// </summary>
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
                // 创建图片
                RenderTargetBitmap renderBitmap = new RenderTargetBitmap((current_task.img_width * 900 / 96),
                                                                         (current_task.img_height * 900 / 96),
                                                                         300,
                                                                         300,
                                                                         PixelFormats.Pbgra32);

                svgSaveImage.Width = current_task.img_width * 3;
                svgSaveImage.Height = current_task.img_height * 3;
                svgSaveImage.SetImage("digital.svg");

                DoEvents(this.Dispatcher);
                // 渲染到位图
                renderBitmap.Render(svgSaveImage);

                // 创建BmpBitmapEncoder
                BmpBitmapEncoder encoder = new BmpBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(renderBitmap));
                FileStream fs = new FileStream(saveFileDialog.FileName, FileMode.Create);
                encoder.Save(fs);
                fs.Close();
                fs.Dispose();
                MessageBox.Show("导出完成！");
            }
        }

        /// <summary>
        /// Writes the chosen colour as uppercase "#RRGGBB" and drops the alpha. For example, R 255,
        /// G 128, B 0 gives "#FF8000". Because CheckTaskState compares this text, the next digital
        /// run will redraw with the new colour.
        /// </summary>
        private void tbNumberColor_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            System.Windows.Forms.ColorDialog colorDialog = new System.Windows.Forms.ColorDialog();
            if (colorDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                System.Drawing.Color selectedColor = colorDialog.Color;
                Color wpfColor = Color.FromArgb(selectedColor.A, selectedColor.R, selectedColor.G, selectedColor.B);
                tbNumberColor.Foreground = new SolidColorBrush(wpfColor);
                tbNumberColor.Text = "#" + selectedColor.R.ToString("X2") + selectedColor.G.ToString("X2") + selectedColor.B.ToString("X2");
            }
        }

    }
}
