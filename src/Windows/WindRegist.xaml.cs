/*
 * Handles registration. It builds a user code by encrypting the entered name, phone number and a
 * network adapter address with AesEncryption.EncryptDefault, stores the name and phone through
 * JsonConfig, and checks an entered licence with Connetion.QueryLicence. Licence state lives in
 * Connetion's static fields: the window reads them on render and updates them after a successful
 * check. licence_kind decides whether an expiry date or a remaining count is shown.
 */
using System;
using System.Net.NetworkInformation;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;

namespace PaintMagic.Windows
{
    /// <summary>
    /// WindRegist.xaml 的交互逻辑
    /// </summary>
    public partial class WindRegist : Window
    {
        public WindRegist()
        {
            InitializeComponent();
        }

        private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            // The shell opens the link, and marking the event handled stops the window from
            // navigating by itself.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
            e.Handled = true;
        }

        /// <summary>
        /// 获取MAC地址
        /// </summary>
        private string GetMacAddr()
        {
            // Returns, as Base64, the address of the first interface in enumeration order that is
            // up and has a non-empty physical address; a six-byte address becomes eight
            // characters. An empty string means no interface qualified.
            foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.OperationalStatus == OperationalStatus.Up &&
                   nic.GetPhysicalAddress().GetAddressBytes().Length != 0)
                {
                    return Convert.ToBase64String(nic.GetPhysicalAddress().GetAddressBytes());
                }
            }
            return "";
        }

        /// <summary>
        /// 创建用户识别码
        /// </summary>
        private void btnCreateUserCode_Click(object sender, RoutedEventArgs e)
        {
            string user_name = tbUserName.Text;
            string user_phone = tbPhoneNumber.Text;
            // The name must be 1 to 16 characters, each a letter or digit, with a Chinese
            // character counting as one. The phone must be 11 digits, starting with 1 and then 3
            // to 9.
            string NamePattern = @"^[\p{L}\p{N}\u4e00-\u9fa5]{1,16}$"; //用户名正则式，一个汉字相当于一个字母大小
            string PhonePattern = @"^1[3-9]\d{9}$"; //手机号码正则式验证
            if(! Regex.IsMatch(user_name, NamePattern))
            {
                MessageBox.Show("请输入正确的名称，最多16位汉字字母或数字！");
                return;
            }
            if (!Regex.IsMatch(user_phone, PhonePattern))
            {
                MessageBox.Show("请输入正确的电话号码！");
                return;
            }
            string mac_addr = GetMacAddr();
            if (mac_addr=="")
            {
                MessageBox.Show("生成识别码失败！");
                return;
            }

            // The three fields are joined with newlines before encryption. Only the name and phone
            // are saved to the config, so the code is shown but not stored here.
            string usercode = AesEncryption.EncryptDefault(user_name + "\n" + user_phone + "\n" + mac_addr);
            tbUserNumber.Text = usercode;

            JsonConfig.SetValue("USER_NAME", user_name );
            JsonConfig.SetValue("USER_PHONE", user_phone );
            JsonConfig.SaveConfig();

        }

        private void Window_ContentRendered(object sender, EventArgs e)
        {            
            tbUserName.Text = JsonConfig.GetValue("USER_NAME");
            tbPhoneNumber.Text = JsonConfig.GetValue("USER_PHONE");
            tbUserNumber.Text = Connetion.usr_code_;
            tbLicenseNumber.Text = Connetion.licence_code_;
            // An empty licence code means not registered, and the status and panels are left
            // unchanged.
            if (Connetion.licence_code_ != "")  //已经注册
            {
                tbRegistState.Text = "已验证";
                if (Connetion.licence_kind == 0)
                {
                    tbLicenseDate.Text = Connetion.licence_date.ToString();
                    spDate.Visibility = Visibility.Visible;
                    spTimes.Visibility = Visibility.Collapsed;
                }
                else
                {
                    tbLicenseTimes.Text = Connetion.licence_times.ToString();
                    spDate.Visibility = Visibility.Collapsed;
                    spTimes.Visibility = Visibility.Visible;
                }
            }
        }

        /// <summary>
        /// 认证验证
        /// </summary>
        private void btnGetLicence_Click(object sender, RoutedEventArgs e)
        {
            if (tbUserNumber.Text == "")
            {
                MessageBox.Show("请点击生成用户识别码！");
                return;
            }
            if (tbLicenseNumber.Text == "")
            {
                MessageBox.Show("请获取并输入授权序列号！");
                return;
            }
            int err=Connetion.QueryLicence(tbUserNumber.Text, tbLicenseNumber.Text);
            // Error 1 means the server could not be reached and closes the window. Other non-zero
            // codes are shown and reset the status and date. A result of 0 copies both codes into
            // Connetion, so this window shows them the next time it opens.
            if (err == 1) //服务器通讯错误
            {
                MessageBox.Show("服务器连接失败，请检查网络状况！");
                this.Close();
                return;
            }
            else if (err != 0)
            {
                MessageBox.Show("验证失败！" + err);
                tbRegistState.Text = "未验证";                
                tbLicenseDate.Text = "";

            }
            else  
            {
                Connetion.usr_code_ = tbUserNumber.Text;
                Connetion.licence_code_ = tbLicenseNumber.Text;
                tbRegistState.Text = "已验证";
                if (Connetion.licence_kind == 0)
                {
                    tbLicenseDate.Text = Connetion.licence_date.ToString();
                    spDate.Visibility = Visibility.Visible;
                    spTimes.Visibility = Visibility.Collapsed;
                }
                else
                {
                    tbLicenseTimes.Text = Connetion.licence_times.ToString();
                    spDate.Visibility = Visibility.Collapsed;
                    spTimes.Visibility = Visibility.Visible;
                }
            }
        }
    }
}
