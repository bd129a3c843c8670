/*
 * Keeps string settings in a dictionary loaded from Config.json in the current directory.
 * InitConfig must run first, and it writes a file of defaults when none exists. SetValue changes
 * only memory, and SaveConfig writes the whole dictionary back.
 */
using System.Collections.Generic;
using System.IO;

namespace PaintMagic
{
    internal class JsonConfig
    {
        static private Dictionary<string,string> dicConfigs=new Dictionary<string, string>();
        static string config_file_name = "Config.json";
        static public bool InitConfig()
        {
            if (File.Exists(config_file_name))//Config file exists
            {
                string raw = File.ReadAllText(config_file_name);
                // An existing file replaces the dictionary wholesale, so keys it lacks get no
                // defaults and GetValue returns "" for them.
                dicConfigs = Newtonsoft.Json.JsonConvert.DeserializeObject<Dictionary<string,string>>(raw);
            }
            else//没有配置文件
            {
                dicConfigs.Clear();
                dicConfigs.Add("CLR_COUNT","24");
                dicConfigs.Add("EXP_SIZE","40"); 
                dicConfigs.Add("QUALITY", "5");
                dicConfigs.Add("MATCH_CLR","0");
                dicConfigs.Add("ORIGIN_CLR", "0");
                dicConfigs.Add("NUMBER_CLR","#000000");
                dicConfigs.Add("NUMBER_OPACITY", "1.0");
                dicConfigs.Add("FILL_OPACITY", "0.3");
                string save_info=Newtonsoft.Json.JsonConvert.SerializeObject(dicConfigs);
                File.WriteAllText(config_file_name, save_info);
            }
            return true;
        }
        /// <summary>
        /// A missing key returns an empty string rather than throwing.
        /// </summary>
        static public string GetValue(string key)
        {
            if(dicConfigs.ContainsKey(key))
                return dicConfigs[key];
            return "";
        }
        /// <summary>
        /// Adds or overwrites the value in memory. Nothing reaches disk until SaveConfig.
        /// </summary>
        static public void SetValue(string key,string value)
        {
            if (dicConfigs.ContainsKey(key))
            {
                dicConfigs[key] = value;
                return;
            }
            dicConfigs.Add(key, value);
        }
        static public void SaveConfig()
        {
            string save_info = Newtonsoft.Json.JsonConvert.SerializeObject(dicConfigs);
            File.WriteAllText(config_file_name, save_info);
        }
    }
}
