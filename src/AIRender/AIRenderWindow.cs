/*
 * Hosts a WebView2 in a WPF window and implements IEventProcessor against the Rhino document given
 * at construction. The constructor builds the WebView, makes it the window content and passes it
 * with this window to LaunchService. The methods capture the active view, report the Rhino
 * version, ask for a save path and import a model.
 */
using System;
using System.Drawing.Imaging;
using System.IO;
using System.Windows;
using Microsoft.Web.WebView2.Wpf;
using Rhino;

namespace Welrolio.Runtime.Windows
{
    /// <summary>
    /// AI 渲染窗口：承载 WebView2，并通过 Rhino 实现宿主事件
    /// </summary>
    public class AIRenderWindow : Window, IEventProcessor
    {
        private readonly RhinoDoc _doc;
        private readonly LaunchService _launchService;

        public AIRenderWindow(RhinoDoc doc)
        {
            _doc = doc;
            Title = Const.WindowTitle;
            //WebView2 默认的用户数据目录在 Rhino.exe 旁，不可写
            var webView = new WebView2
            {
                CreationProperties = new CoreWebView2CreationProperties
                {
                    UserDataFolder = Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Welrolio", Const.ModuleName, "WebView2")
                }
            };
            Content = webView;
            // Created last, since it needs both the finished WebView and this window.
            _launchService = new LaunchService(webView, this);
        }

        public string GetScreenshotBase64(int w, int h)
        {
            // Captures the active view at w by h pixels. Both the bitmap and the stream are
            // disposed once the base64 text is built.
            using (var bitmap = _doc.Views.ActiveView.CaptureToBitmap(new System.Drawing.Size(w, h)))
            using (var stream = new MemoryStream())
            {
                bitmap.Save(stream, ImageFormat.Png);
                // ToArray copies the whole buffer regardless of position, so no rewind is needed
                // after Save.
                return Convert.ToBase64String(stream.ToArray());
            }
        }

        public string GetVersion()
        {
            return RhinoApp.Version.ToString();
        }

        public string GetFileDialog(string name, string ext)
        {
            // With ext png the filter reads png (*.png)|*.png. DefaultExt is added when the user
            // types no extension.
            var dialog = new Microsoft.Win32.SaveFileDialog
            {
                FileName = name,
                DefaultExt = ext,
                Filter = $"{ext} (*.{ext})|*.{ext}"
            };
            // ShowDialog returns bool?, so only an explicit true counts. Cancel or close yields
            // "".
            return dialog.ShowDialog(this) == true ? dialog.FileName : "";
        }

        public void ImportModel(string path)
        {
            _doc.Import(path);
            // Redraws the views so the imported objects show.
            _doc.Views.Redraw();
        }
    }
}
