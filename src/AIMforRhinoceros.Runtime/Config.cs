/*
 * Loads plugin settings at type initialization: `Config` maps the snake_case keys of
 * `config.json`, and the static `Const` copies them into read-only static properties. The first
 * use of any `Const` member runs the static constructor, which builds the web URLs from `UrlType`,
 * the current culture name and the current Unix time in seconds. It then reads the file from the
 * directory of the executing assembly and injects `ViewPath` into the rendering URL. A missing
 * file throws from the static constructor, and on first use this surfaces as a
 * TypeInitializationException that leaves `Const` unusable.
 */
using Newtonsoft.Json;
using System;
using System.IO;

namespace Welrolio.Runtime.Windows
{
    /// <summary>
    /// Keys missing from the JSON leave the matching property null.
    /// </summary>
    public class Config
    {
        [JsonProperty("view_path")]
        public string ViewPath { get; set; }
        [JsonProperty("plugin_name")]
        public string PluginName { get; set; }

        [JsonProperty("module_name")]
        public string ModuleName { get; set; }

        [JsonProperty("plugin_desc")]
        public string PluginDesc { get; set; }

        [JsonProperty("client_version")]
        public string ClientVersion { get; set; }

        [JsonProperty("menu_name")]
        public string MenuName { get; set; }
    }

    public class Const
    {

        /// <summary>
        /// Decides which URL pair `LoadConfig` picks: 0 takes one branch, and any other value the
        /// other.
        /// </summary>
        public static int UrlType = 1;//0su 1Rs
        public static readonly string lang = System.Globalization.CultureInfo.CurrentCulture.Name;
        /// <summary>
        /// Static field initializers run before the static constructor body, so `LoadConfig` always
        /// overwrites this value.
        /// </summary>
        public static string Url = "https://render.example/airender.php?lang=" + lang;
        public static string UrlaiRendering = $"http://127.0.0.1:8600/#/aiRendering?standalone=1";

        /// <summary>
        /// `config.json` is resolved from this directory, not from the working directory.
        /// </summary>
        public static readonly string PluginPath = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);

        public static string ViewPath { get; private set; }
        /// <summary>
        /// 插件名称
        /// </summary>
        public static string PluginName { get; private set; }
        /// <summary>
        /// 插件模块名称
        /// </summary>
        public static string ModuleName { get; private set; }
        /// <summary>
        /// 插件描述
        /// </summary>
        public static string PluginDesc { get; private set; }
        public static string ClientVersion { get; private set; }

        /// <summary>
        /// PluginName "X" with ClientVersion "1.2" gives "X v1.2"; a blank version gives just "X".
        /// </summary>
        public static string WindowTitle =>
            string.IsNullOrWhiteSpace(ClientVersion) ? PluginName : $"{PluginName} v{ClientVersion}";
        /// <summary>
        /// 插件安装菜单位置
        /// </summary>
        public static string MenuName { get; private set; }

        static Const()
        {
            LoadConfig();
        }
        public string GetUrlaiRendering()
        {
            // Called per instance, it builds a fresh URL whose `r` value changes each second.
            string v = DateTimeOffset.Now.ToUnixTimeSeconds().ToString();
            string UrlaiRendering = $"https://render.example/airender.php/air_public/index.html?r="+v+"#/aiRendering?standalone=1";
            return UrlaiRendering;
        }

        private static void LoadConfig()
        {
            // One timestamp is shared by both URLs built below.
            string v = DateTimeOffset.Now.ToUnixTimeSeconds().ToString();

            if (UrlType == 0)
            {
              Url = "https://render.example/airender.php?tv=2.0&r="+ v + "&lang=" + lang;
            }
            else
            {
                Url = "https://www.landing.example/ai_landing_suchina.php?tv=2.0&r="+ v + "&lang=" +lang;
            }

            string configPath = Path.Combine(PluginPath, "config.json");
            Logger.Log(configPath);
            if (File.Exists(configPath))
            {
                var configJson = File.ReadAllText(configPath);
                var config = JsonConvert.DeserializeObject<Config>(configJson);
                ModuleName = config.ModuleName;
                ViewPath = config.ViewPath;
                PluginName = config.PluginName;
                PluginDesc = config.PluginDesc;
                ClientVersion = config.ClientVersion;
                MenuName = config.MenuName;


                if (UrlType == 0)
                {
                    UrlaiRendering = $"https://render.example/air_public/index.html?r="+v+"#/modeling?standalone=1";
                }
                else
                {
                    UrlaiRendering = $"https://www.landing.example/air_public_cn/index.html?r="+ v + "#/modeling?standalone=1";
                }
                // Replaces each "modeling" in the chosen URL, meaning the route fragment, with the
                // configured view path.
                UrlaiRendering = UrlaiRendering.Replace("modeling", ViewPath);
            }
            else
            { 

            throw new FileNotFoundException("配置文件未找到。");

            }
        }
    }
}
