/*
 * Client for a licence and palette web service. Every request goes through DoTask, which adds user
 * and licence headers, serializes to JSON, AES-encrypts, POSTs [uuid, ciphertext] and decrypts the
 * reply to read its integer "state". QueryLicence creates and sends a fresh session key under the
 * default key and stores the user, licence and uuid used by later calls. Requests made without the
 * default-key flag rely on that session key. Reply states 3–5 make GetClientCode download files.
 * GetColors and SaveColor fill list_current_groups, against which TransferClr matches colours.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Media3D;

namespace PaintMagic
{
    internal class Connetion
    {
        
        /// <summary>
        /// These are reply states, and DoTask also returns them. Values 3, 4 and 5 double as the
        /// file index GetClientCode requests: the main executable, the native library and the
        /// updater. State 7 asks the client to re-license.
        /// </summary>
        public const int enum_ret_success = 0;
        public const int enum_ret_net_error = 1;
        public const int enum_ret_code_error = 2;
        public const int enum_ret_file0_error = 3;
        public const int enum_ret_file1_error = 4;
        public const int enum_ret_file2_error = 5;
        public const int enum_ret_licence_error = 6;
        public const int enum_ret_licence_refresh = 7;
        public const int enum_ret_args_error = 8;
        /// <summary>
        /// Returns 1 for any network, JSON or decryption failure. Otherwise it returns the reply's
        /// state, and recive_map is replaced by the decrypted reply. The lookup of "state" sits
        /// after the try, so a reply without it throws to the caller.
        /// </summary>
        static private int DoTask(string url_tail, Dictionary<string, object> send_map,ref Dictionary<string, object> recive_map, bool use_default_pwd = false, bool redo = false)
        {
            // Headers are added only when absent, and send_map is changed in place, so the repeat
            // after re-licensing sends the headers added on the first pass.
            if (!send_map.ContainsKey("HEADER_USER")) send_map.Add("HEADER_USER", usr_code_);
            if (!send_map.ContainsKey("HEADER_LICENCE")) send_map.Add("HEADER_LICENCE", licence_code_);
            string send_meg = Newtonsoft.Json.JsonConvert.SerializeObject(send_map);
            // On the wire, the body is a JSON array of two strings: the uuid in the clear, then
            // the Encrypt output of the JSON map.
            string senddata = Newtonsoft.Json.JsonConvert.SerializeObject(new List<string>() { uuid, AesEncryption.Encrypt(send_meg, use_default_pwd) });
            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url + url_tail);
                request.Method = "POST";
                request.ContentType = "application/json";
                byte[] dataBytes = Encoding.UTF8.GetBytes(senddata);
                request.ContentLength = dataBytes.Length;
                using (Stream requestStream = request.GetRequestStream())
                {
                    requestStream.Write(dataBytes, 0, dataBytes.Length);
                }
                using HttpWebResponse response = (HttpWebResponse)request.GetResponse();
                using (Stream responseStream = response.GetResponseStream())
                {
                    using (StreamReader reader = new StreamReader(responseStream))
                    {
                        string result = reader.ReadToEnd();
                        // Only the first element of the reply array is used.
                        List<string> list_rcv = Newtonsoft.Json.JsonConvert.DeserializeObject<List<string>>(result);
                        string rcv_dat = "";
                        // If the reply will not decrypt under the chosen key, it is retried under
                        // DefaultKey. If that also fails, the outer catch turns it into a network
                        // error.
                        try
                        {
                            rcv_dat = AesEncryption.Decrypt(list_rcv[0], use_default_pwd);
                        }
                        catch
                        {
                            rcv_dat = AesEncryption.Decrypt(list_rcv[0], true);
                        }
                        recive_map = Newtonsoft.Json.JsonConvert.DeserializeObject<Dictionary<string, object>>(rcv_dat);
                    }
                }
                response.Close();
            }
            catch (Exception)
            {
                return enum_ret_net_error;
            }
            int state = int.Parse(recive_map["state"].ToString());
            // For state 7, QueryLicence refreshes the session key and the task is repeated once.
            // The redo flag stops a second repeat, so the recursion is at most one level deep.
            if (state == enum_ret_licence_refresh)//非法的授权，将重新授权再执行一次
            {
                state = QueryLicence(usr_code_, licence_code_);
                if (state == 0 && !redo)
                {
                    state = DoTask(url_tail, send_map, ref recive_map, use_default_pwd, true);
                }
            }

            return state;
        }
        /// <summary>
        /// Each operation name is appended to this base, e.g. "QueryLicence".
        /// </summary>
        static private string url = "http://app-server.example/app/";
        public static string usr_code_ = "";
        public static string licence_code_ = "";
        /// <summary>
        /// The uuid is sent in the clear with every request and stays empty until a QueryLicence
        /// succeeds.
        /// </summary>
        public static string uuid = "";
        public static int licence_date = 0;
        public static int licence_kind = 0;
        public static int licence_times = 0;
        /// <summary>
        /// This palette cache is shared by GetColors, SaveColor and TransferClr.
        /// </summary>
        internal static List<ColorGroup> list_current_groups = new List<ColorGroup>();

        /// <summary>
        /// licence_code_ is cleared before the request, so this call sends an empty HEADER_LICENCE.
        /// The new session key travels under DefaultKey, along with the MD5 of three local files
        /// (null for a missing one). On success the codes, licence fields and uuid are stored.
        /// </summary>
        internal static int QueryLicence(string usr_code,string licence_code)
        {
            licence_code_ = "";
            AesEncryption.RefreshKey();
            Dictionary<string, object> send_info = new Dictionary<string, object>();
            send_info.Add("USE_CODE", usr_code);
            send_info.Add("LICENCE", licence_code);
            send_info.Add("DEBUG", "0");
            send_info.Add("NEW_KEY", Convert.ToBase64String(AesEncryption.Key));
            send_info.Add("MD5_0", AesEncryption.ComputeMD5Hash("PaintMagic.exe"));
            send_info.Add("MD5_1", AesEncryption.ComputeMD5Hash("DigitalLib.dll"));
            send_info.Add("MD5_2", AesEncryption.ComputeMD5Hash("PaintMagicUp.exe"));
            Dictionary<string, object> recive_info = new Dictionary<string, object>();
            int stat = DoTask("QueryLicence", send_info,ref recive_info,true);
            if (stat == enum_ret_success)
            {
                usr_code_ = usr_code;
                licence_code_ = licence_code;
                licence_date = int.Parse(recive_info["KEY_DATE"].ToString());
                licence_kind = int.Parse(recive_info["KEY_KIND"].ToString());
                licence_times = int.Parse(recive_info["KEY_TIMES"].ToString());
                uuid = recive_info["uuid"].ToString();
            }
            // For state 3, GetClientCode downloads the update, starts the updater and shuts the
            // application down.
            if (stat == enum_ret_file0_error)
            {
                MessageBox.Show("检测到最新版本，点击确定自动更新，并重新打开软件！");
                GetClientCode(stat);
            }
            // For states 4 and 5, the file is fetched and the query repeated recursively. There is
            // no counter, so this continues while the server keeps answering 4 or 5.
            if (stat == enum_ret_file1_error)
            {
                GetClientCode(stat);
                stat=QueryLicence(usr_code,licence_code);
            }
            if(stat == enum_ret_file2_error)
            {
                GetClientCode(stat);
                stat = QueryLicence(usr_code, licence_code);
            }

            // Passes the reply's UUID_KEY and DLL_KEY to the native library for both success and
            // licence error. A missing key throws KeyNotFoundException.
            if (stat == enum_ret_success || stat==enum_ret_licence_error)
                NativeMethods.CheckLicenceKey(recive_info["UUID_KEY"].ToString(), recive_info["DLL_KEY"].ToString());
            return stat;
        }

        /// <summary>
        /// First makes sure the updater executable exists, fetching it with index 5. Then it
        /// fetches the requested file as Base64 FILE_INFO and writes it under the current
        /// directory. Index 3 writes a ".Update" copy of the main executable, starts the updater
        /// and shuts down.
        /// </summary>
        static internal int GetClientCode(int file_idx)
        {
            if (!File.Exists("PaintMagicUp.exe"))
            {
                Dictionary <string, object> send_info_tmp= new Dictionary<string, object>() { { "FILE_IDX", enum_ret_file2_error } };
                Dictionary<string, object> recv_info_tmp = new Dictionary<string, object>();
                int stat_tmp=DoTask("GetClientCode", send_info_tmp, ref recv_info_tmp, true);
                if (stat_tmp!= enum_ret_success)
                {
                    MessageBox.Show("自动更新失败！"+stat_tmp.ToString());
                    // Shutdown does not stop this method, which still returns the failing state.
                    Application.Current.Shutdown();
                    return stat_tmp;
                }
                byte[] tmp = Convert.FromBase64String(recv_info_tmp["FILE_INFO"].ToString());
                File.WriteAllBytes(Environment.CurrentDirectory + "/PaintMagicUp.exe", tmp);
            }
            Dictionary<string, object> send_info = new Dictionary<string, object>() {{"FILE_IDX",file_idx}};
            Dictionary<string, object> recv_info = new Dictionary<string, object>();
            int stat = DoTask("GetClientCode", send_info, ref recv_info, true);
            if (stat == enum_ret_success)
            {
                switch (file_idx)
                {
                    case enum_ret_file0_error:
                        {
                            byte[] raw= Convert.FromBase64String(recv_info["FILE_INFO"].ToString());
                            File.WriteAllBytes(Environment.CurrentDirectory + "/PaintMagic.exe.Update", raw);
                            System.Diagnostics.Process.Start("PaintMagicUp.exe");
                            Application.Current.Shutdown();
                        }
                        break;
                    case enum_ret_file1_error:
                        {
                            byte[] raw_clr = Convert.FromBase64String(recv_info["FILE_INFO"].ToString());
                            File.WriteAllBytes(Environment.CurrentDirectory+"/DigitalLib.dll",raw_clr);
                        }
                        break;
                    case enum_ret_file2_error:
                        {
                            byte[] raw_clr = Convert.FromBase64String(recv_info["FILE_INFO"].ToString());
                            File.WriteAllBytes(Environment.CurrentDirectory + "/PaintMagicUp.exe", raw_clr);
                        }
                        break;
                    default:
                        break;
                }
            }
            return stat;
            
        }

        /// <summary>
        /// Clears the given list and fills it from ALL_CLRS, one "tag:RRGGBB" line each. For
        /// example, "Red: FF0000" loses its space and gives tag "Red" with R=255, G=0, B=0. A
        /// full-width colon is accepted. A malformed line throws, because nothing here catches.
        /// </summary>
        static internal int GetColors(List<ColorGroup> list_groups)
        {
            list_groups.Clear();
            Dictionary<string, object> send_info = new Dictionary<string, object>() { };
            Dictionary<string, object> recive_info = new Dictionary<string, object>();
            int stat = DoTask("GetColors", send_info, ref recive_info);
            if (stat == enum_ret_success)
            {
                string[] all_clrs = recive_info["ALL_CLRS"].ToString().Split('\n');
                foreach (string str in all_clrs)
                {
                    string tmp = str.TrimEnd('\r');
                    // The blank test uses the untrimmed line, so a line holding only spaces or
                    // tabs is skipped.
                    if (str.Trim() == "")
                        continue;
                    tmp = tmp.Replace("：", ":");
                    tmp = tmp.Replace(" ", "");
                    tmp = tmp.Replace("\t", "");
                    string[] seg = tmp.Split(':');
                    string tag = seg[0];
                    string clr = seg[1];
                    int R = Convert.ToInt32(clr.Substring(0, 2), 16);
                    int G = Convert.ToInt32(clr.Substring(2, 2), 16);
                    int B = Convert.ToInt32(clr.Substring(4, 2), 16);
                    list_groups.Add(new ColorGroup() { tag = tag, R = R, G = G, B = B });
                }
                
            }
            // The cache now refers to the caller's list itself, not a copy, even when the request
            // failed and the list is empty.
            list_current_groups=list_groups;
            return stat;
        }
        
        /// <summary>
        /// Parses the text locally with the same rules before sending it. A malformed line or a
        /// repeated tag (Dictionary.Add throws) empties the cache and returns 8 without contacting
        /// the server. The cache is rebuilt before the request, whatever the server replies.
        /// </summary>
        static internal int SaveColor(string clr_info)
        {
            try
            {
                string[] all_clrs = clr_info.Split('\n');
                Dictionary<string, int> dic_tag = new Dictionary<string, int>();
                list_current_groups.Clear();
                foreach (string str in all_clrs)
                {
                    string tmp = str.TrimEnd('\r');
                    if (str.Trim() == "")
                        continue;
                    tmp = tmp.Replace("：", ":");
                    tmp = tmp.Replace(" ", "");
                    tmp = tmp.Replace("\t", "");
                    string[] seg = tmp.Split(':');
                    string tag = seg[0];
                    string clr = seg[1];
                    byte R = Convert.ToByte(clr.Substring(0, 2), 16);
                    byte G = Convert.ToByte(clr.Substring(2, 2), 16);
                    byte B = Convert.ToByte(clr.Substring(4, 2), 16);
                    dic_tag.Add(tag, 0);
                    list_current_groups.Add(new ColorGroup() { tag = tag, R = R, G = G, B = B });
                }
            }
            catch
            {
                list_current_groups.Clear();
                return enum_ret_args_error;
            }
            Dictionary<string, object> send_info = new Dictionary<string, object>() { { "CLRS", clr_info } };
            Dictionary<string, object> recive_info = new Dictionary<string, object>();
            int stat = DoTask("SaveColor", send_info, ref recive_info);
            return stat;
        }

        /// <summary>
        /// For each RGB triple in clr_buf, this picks the nearest cached colour by Euclidean
        /// distance and removes it from the candidates, so each palette entry is used at most once.
        /// Leftover bytes beyond a multiple of three are ignored. With palette black and white and
        /// input (10,10,10),(20,20,20), the first triple takes black (distance about 17.3) and the
        /// second gets white.
        /// </summary>
        static internal int TransferClr(List<ColorGroup> list_groups,byte[] clr_buf)
        {
            
            if (list_current_groups.Count == 0)
            {
                // If the cache is empty, it is loaded once. GetColors clears this same list and
                // assigns it back to the cache.
                GetColors(list_current_groups);
            }
            if (list_current_groups.Count == 0)
                return enum_ret_args_error;
            List<ColorGroup> list_tmp = new List<ColorGroup>(list_current_groups);
            list_groups.Clear();
            for (int i = 0; i < clr_buf.Length / 3; i++)
            {
                // If there are more triples than palette entries, this returns 8, with list_groups
                // already holding the matches made so far.
                if (list_tmp.Count == 0)
                    return enum_ret_args_error;
                ColorGroup tmp_clr = list_tmp[0];
                double error = Math.Sqrt(Math.Pow(tmp_clr.R - clr_buf[3 * i], 2) + Math.Pow(tmp_clr.G  - clr_buf[3 * i+1], 2) + Math.Pow(tmp_clr.B  - clr_buf[3 * i + 2], 2));
                for (int j = 1; j < list_tmp.Count; j++)
                {
                    ColorGroup clr_tmp = list_tmp[j];
                    double error_tmp = Math.Sqrt(Math.Pow(clr_tmp.R - clr_buf[3 * i], 2) + Math.Pow(clr_tmp.G  - clr_buf[3 * i + 1], 2) + Math.Pow(clr_tmp.B  - clr_buf[3 * i + 2], 2));
                    // The strict comparison keeps the earlier entry on ties.
                    if (error_tmp < error)
                    {
                        tmp_clr = clr_tmp;
                        error = error_tmp;
                    }
                }
                list_groups.Add(tmp_clr);
                // ColorGroup does not override Equals, so Remove drops this exact instance.
                list_tmp.Remove(tmp_clr);
            }
            return enum_ret_success;
        }


        /// <summary>
        /// Reports an operation id under the default key and ignores the resulting state.
        /// </summary>
        internal static void AppDoOpertation(int oper_id = 0)
        {
            Dictionary<string, object> send_info = new Dictionary<string, object>() { { "OPERATION", oper_id } };
            Dictionary<string, object> recive_info = new Dictionary<string, object>();
            int stat = DoTask("AppDoOpertation", send_info, ref recive_info,true);
        }

        /// <summary>
        /// On success, this returns the server's "times" value and stores one less in
        /// licence_times; e.g. 5 returns 5 and leaves 4. Any failure returns 0, the same value a
        /// reply of 0 would give.
        /// </summary>
        internal static int CheckAuth(string file_name)
        {
            Dictionary<string, object> send_info = new Dictionary<string, object>() { { "REMARK", file_name } };
            Dictionary<string, object> recive_info = new Dictionary<string, object>();
            int stat = DoTask("CheckAuth", send_info, ref recive_info,true);
            if(stat!=enum_ret_success)
            {
                return enum_ret_success;
            }
            licence_times = int.Parse(recive_info["times"].ToString());
            licence_times = licence_times-1;
            return licence_times + 1;
        }
    }
}
