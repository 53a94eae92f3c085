/*
 * Exposes host methods that page script calls through the WebView2 bridge, and answers by running
 * script that calls window.vueFunc with a route and a callback name. Arguments arrive as JSON
 * strings parsed with Newtonsoft.Json, and snapshots, work pages and version data go back as
 * serialized JSON literals embedded in that script. Saved works, clipboard images and history
 * pages all live under ConstAttribute.personalDataDir, which getPersonalDataDir recomputes on
 * construction, login and logout, so every file operation follows whichever account is current.
 * Model import first downloads or decodes into a temporary file, then hands it to the event
 * processor, then deletes it.
 */
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using Newtonsoft.Json;

using System;
using System.Collections.Specialized;
using System.Threading.Tasks;
using System.Net.Http;
using System.Windows.Threading;
using System.Windows;
using Newtonsoft.Json.Linq;
using System.Runtime.InteropServices;

namespace Welrolio.Runtime.Windows
{
    /// <summary>
    /// js交互类
    /// </summary>
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    public class JavascriptFunctionInterop
    {
        /// <summary>
        /// Extension of every saved work file; saveWork and delWork both build names as the
        /// timestamp plus this suffix, so the two must stay in step.
        /// </summary>
        public const string WORK_FILE_EXT = ".sawj";//文件后缀
        /// <summary>
        /// Sets up the anonymous data directory before any bridge call can arrive, since the work
        /// methods read ConstAttribute.personalDataDir directly.
        /// </summary>
        public JavascriptFunctionInterop(WebView2 webView2, IEventProcessor eventProcessor)
        {
            _webView2 = webView2;
            _eventProcessor = eventProcessor;
            getPersonalDataDir("tmp");
        }
        /// <summary>
        /// 截屏
        /// </summary>
        /// <param name="data"></param>
        public void getModelSnapshot(string data)
        {
            Logger.Log("----getModelSnapshot--------");
            // The payload must be a JSON object with integer w and h; a missing key makes the int
            // cast throw, and a non-object payload makes the JObject cast throw.
            var _data = (JObject)JsonConvert.DeserializeObject(data);
            var _w = _data.GetValue("w");
            Logger.Log((string)_w);
            Logger.Log("***************************");
            int w = (int)_data.GetValue("w");
            int h = (int)_data.GetValue("h");
            // Dimensions are checked before the event processor renders, so out-of-range sizes
            // fail here without producing a screenshot.
            BridgePayloadPolicy.ValidateSnapshotDimensions(w, h);
            string img = _eventProcessor.GetScreenshotBase64(w, h);
            //发送给前端
            var _model = new JObject();
            // The raw base64 from the processor is wrapped as a PNG data URI so the page can use
            // it directly as an image source.
            _model.Add(new JProperty("img", "data:image/png;base64," + img));
            // Serializing the JObject yields a JSON literal that is valid script, e.g.
            // {"img":"data:image/png;base64,..."}, which is passed to the setSnapshotImage handler
            // on the ViewPath route.
            string script = string.Format("var _works_data={0};window.vueFunc('/{1}','setSnapshotImage',_works_data);", JsonConvert.SerializeObject(_model), Const.ViewPath);
            ExecuteScript(script);
        }
        /// <summary>
        /// 前端加载完成后调用
        /// </summary>
        /// <param name="data"></param>
        public void on_ready(string data)
        {
            Logger.Log("----on_ready--------");
            Logger.Log(Const.lang);
            var jsonObj = (JObject)JsonConvert.DeserializeObject(data);
            Logger.Log("***************************");
            // Both w and h must be present as integers; a missing key makes the cast throw before
            // anything is sent to the page.
            var _w = (int)jsonObj.GetValue("w");
            var _h = (int)jsonObj.GetValue("h");
            string clientVersion = Const.ClientVersion;
            string appVersion = _eventProcessor.GetVersion();
            string _plat = Environment.OSVersion.ToString();
            string _lang = Const.lang;
            Logger.Log(appVersion);
            var _model = new JObject();
            _model.Add(new JProperty("clientVersion", clientVersion));
            _model.Add(new JProperty("appVersion", appVersion));
            _model.Add(new JProperty("platform", _plat));
            _model.Add(new JProperty("language", _lang));
            //设置用户token
            string script_t = JsonConvert.SerializeObject(ConstAttribute.mUserToken);
            // Within one script, setToken on the root route runs before onReadyCallback on the
            // view route.
            string script = $"window.vueFunc('/','setToken',{script_t});" + string.Format("window.vueFunc('/{0}', 'onReadyCallback',{1})", Const.ViewPath, JsonConvert.SerializeObject(_model));
            ExecuteScript(script);
            // After the ready reply, the first page of saved works is pushed without the page
            // asking for it.
            uiCallbackGetHistoryWorks();
        }
        /// <summary>
        /// 从本地查找作品
        /// </summary>
        public void uiCallbackGetHistoryWorks()
        {
            Logger.Log("==========uiCallbackGetHistoryWorks===========");
            // Always reads page 1 with 10 items from the current data directory.
            BridgePayloadPolicy.WorkPage page = BridgePayloadPolicy.ReadWorkPage(ConstAttribute.personalDataDir, 1, 10);
            Logger.Log(page.Works.Count.ToString());
            // Nothing is sent when the directory holds no works, so setHistoryWorks is never
            // called with an empty list.
            if (page.Works.Count > 0)
            {
                string script = string.Format("var _data={0};window.vueFunc('/{1}','setHistoryWorks',_data);", JsonConvert.SerializeObject(page.Works), Const.ViewPath);
                ExecuteScript(script);
            }
        }
        /// <summary>
        /// Delegates shutdown to the event processor; onUserLogout calls this after pointing the
        /// view back at the entry URL.
        /// </summary>
        public void Close()
        {
            _eventProcessor.Close();
        }
        /// <summary>
        /// 前端获取本地作品
        /// </summary>
        /// <param name="data"></param>
        public void getWorks(string data)
        {
            Logger.Log("----getWorks--------");
            var _data = (JObject)JsonConvert.DeserializeObject(data);
            Logger.Log(data);
            Logger.Log("***************************");
            // page and pageSize are passed as given to ReadWorkPage; the reply echoes the
            // requested page alongside max_page and total so the page can render pagination.
            int page = (int)_data.GetValue("page");
            int pageSize = (int)_data.GetValue("pageSize");
            BridgePayloadPolicy.WorkPage workPage = BridgePayloadPolicy.ReadWorkPage(ConstAttribute.personalDataDir, page, pageSize);
            Logger.Log(workPage.Works.Count.ToString());
            var _model = new JObject();
            _model.Add(new JProperty("works", workPage.Works));
            _model.Add(new JProperty("max_page", workPage.MaximumPage));
            _model.Add(new JProperty("page", page));
            _model.Add(new JProperty("total", workPage.Total));
            string script = string.Format("var _works_data={0};window.vueFunc('/{1}','getWorksCallback',_works_data);", JsonConvert.SerializeObject(_model), Const.ViewPath);
            ExecuteScript(script);
        }
        /// <summary>
        /// 复制图片至剪切板
        /// </summary>
        /// <param name="data"></param>
        public void copyToClipboard(string data)
        {
            Logger.Log("----copyToClipboard--------");
            // Format N gives 32 hex digits without hyphens, a fresh file name for each copy.
            string imgName = Guid.NewGuid().ToString("N");
            string tempDir = ConstAttribute.personalDataDir;
            // base64ToImage appends the extension chosen from the data URI header and writes into
            // the personal data directory; the file stays there because the clipboard refers to it
            // by path.
            string tempFilePath = base64ToImage(data, tempDir, imgName);
            var files = new StringCollection();
            files.Add(tempFilePath);
            // The clipboard receives a file-drop list holding the single path, not bitmap data.
            System.Windows.Clipboard.SetFileDropList(files);
        }
        /// <summary>
        /// 退出登录时在主窗口打开网页url，其它链接在浏览器中打开。
        /// </summary>
        /// <param name="data"></param>
        public void openInMainWindow(string data)
        {
            Logger.Log("----openInMainWindow--------");
            Logger.Log(data);
            var _data = (JObject)JsonConvert.DeserializeObject(data);
            var type = (string)_data.GetValue("type");
            var _url = (string)_data.GetValue("url");
            // Only the "logout" type stays inside the WebView; any other type is treated as an
            // external link.
            if (type == "logout")
            {
                //退出登录到匿名账户
                ConstAttribute.mUserToken = "";
                getPersonalDataDir("tmp");
                // Logout navigation happens only for trusted URIs; otherwise the state is still
                // reset but the view stays where it is.
                if(TrustedOriginPolicy.IsTrustedUri(_url))
                {
                    _webView2.CoreWebView2.Navigate(_url);
                }
            }
            else if(TrustedOriginPolicy.IsSafeExternalUri(_url))
            {
                try
                {
                    // Shell execution hands the URL to the system's default handler; a failure is
                    // logged and the call returns normally.
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(_url) { UseShellExecute = true });
                }
                catch (Exception _ex)
                {
                    Logger.Log("外部链接打开失败：" + _ex.Message);
                }
            }
        }
        //////////////////////////////////////////////工具方法////////////////////////
        /// <summary>
        /// 将base64图片数据写入本地
        /// </summary>
        /// <param name="base64Str"></param>
        /// <returns></returns>
        string base64ToImage(string base64Str, string path, string imgName)
        {
            // A null string gives -1 and a leading comma gives 0, so both fall into the
            // missing-header error; e.g. "data:image/png;base64,AAAA" has its comma at index 21.
            int headerEnd = base64Str?.IndexOf(',') ?? -1;
            if (headerEnd <= 0)
            {
                throw new FormatException("图片数据缺少有效的 data URI 头。");
            }

            // Only the exact PNG, JPEG or JPG base64 headers are accepted, ignoring case; the
            // chosen extension names the file, not the destination path's own extension.
            string mimeType = base64Str.Substring(0, headerEnd);
            string ext;
            if (mimeType.Equals("data:image/png;base64", StringComparison.OrdinalIgnoreCase))
            {
                ext = "png";
            }
            else if (mimeType.Equals("data:image/jpeg;base64", StringComparison.OrdinalIgnoreCase)
                || mimeType.Equals("data:image/jpg;base64", StringComparison.OrdinalIgnoreCase))
            {
                ext = "jpg";
            }
            else
            {
                throw new FormatException("只允许 PNG 或 JPEG 图片数据。");
            }

            // The part after the comma is size-checked against MaximumImageBytes before decoding,
            // and the decoded bytes are checked for dimensions before any file is written.
            byte[] imageBytes = Convert.FromBase64String(BridgePayloadPolicy.GetBase64Payload(
                base64Str.Substring(headerEnd + 1), BridgePayloadPolicy.MaximumImageBytes));
            BridgePayloadPolicy.ValidateImageDimensions(imageBytes, ext);
            // With an empty imgName the caller's path is used unchanged, as saveImgToLocaldisk
            // does with the dialog result; otherwise the name and extension are joined onto the
            // directory.
            string imgPath = string.IsNullOrEmpty(imgName) ? path : System.IO.Path.Combine(path, imgName + "." + ext);
            // The memory stream stays open around the Image because GDI+ needs the source stream
            // for the whole lifetime of an Image created from it.
            using (var stream = new System.IO.MemoryStream(imageBytes, writable: false))
            using (var img = System.Drawing.Image.FromStream(stream))
            {
                img.Save(imgPath);
            }
            return imgPath;
        }

        /// <summary>
        /// 获得作品数量及分页
        /// </summary>
        /// <param name="data"></param>
        public void getWorksCount(string data)
        {
            Logger.Log("----getWorksCount--------");
            var _data = (JObject)JsonConvert.DeserializeObject(data);
            // Reads page 1 only to obtain total and max_page for the requested page size; the
            // works on that page are not sent.
            int pageSize = (int)_data.GetValue("pageSize");
            BridgePayloadPolicy.WorkPage page = BridgePayloadPolicy.ReadWorkPage(ConstAttribute.personalDataDir, 1, pageSize);
            var _model = new JObject();
            _model.Add(new JProperty("total", page.Total));
            _model.Add(new JProperty("max_page", page.MaximumPage));
            string script = string.Format("var _works_data={0};window.vueFunc('/{1}','setWorksCount',_works_data);", JsonConvert.SerializeObject(_model), Const.ViewPath);
            ExecuteScript(script);
        }
        /// <summary>
        /// 保存作品封面图和模型至本地
        /// </summary>
        /// <param name="data"></param>
        public void saveWork(string data)
        {
            Logger.Log("----saveWork--------");
            // ParseWorkJson returns the parsed object and the payload size used for the capacity
            // check; the original string, not a reserialized copy, is what gets written.
            var _data = BridgePayloadPolicy.ParseWorkJson(data, out long workPayloadBytes);
            Logger.Log(ConstAttribute.personalDataDir);
            Logger.Log("***************************");
            // A missing ts makes the cast throw; zero or negative values skip saving without
            // error.
            long ts = (long)_data.GetValue("ts");
            if(data!=""&&ts>0)
            {
                // The file name is the timestamp plus .sawj, e.g. ts 42 gives 42.sawj, so saving a
                // work with an existing ts replaces that file.
                string filePath = System.IO.Path.Combine(ConstAttribute.personalDataDir, (ts.ToString() + JavascriptFunctionInterop.WORK_FILE_EXT));
                // Directory size and file count limits are checked for the target path and payload
                // size before anything is written.
                BridgePayloadPolicy.ValidateWorkDirectoryCapacity(
                    ConstAttribute.personalDataDir,
                    filePath,
                    workPayloadBytes,
                    BridgePayloadPolicy.MaximumWorkDirectoryBytes,
                    BridgePayloadPolicy.MaximumWorkFileCount);
                BridgePayloadPolicy.WriteWorkFileAtomically(filePath, data);
            }
        }
        /// <summary>
        /// 删除文件
        /// </summary>
        /// <param name="ts"></param>
        public void delWork(long ts)
        {
            // The name is built from a long, so only timestamp-named files in the current data
            // directory can be addressed; a missing file is a no-op.
            string filePath = System.IO.Path.Combine(ConstAttribute.personalDataDir, (ts.ToString() + JavascriptFunctionInterop.WORK_FILE_EXT));
            if(System.IO.File.Exists(filePath))
            {
                System.IO.File.Delete(filePath);
            }
        }
        /// <summary>
        /// 执行js代码
        /// </summary>
        /// <param name="script"></param>
        void ExecuteScript(string script)
        {
            try
            {
                // The dispatcher is the calling thread's, and the returned script task is not
                // awaited, so callers continue before the script finishes and script failures are
                // not reported here.
                Dispatcher.CurrentDispatcher.Invoke(() => _webView2.ExecuteScriptAsync(script));
            }
            catch (Exception _ex)
            {
                
            }
        }
        /// <summary>
        /// 用户登录回调
        /// </summary>
        /// <param name="data"></param>
        public void onUserLogin(string data)
        {
            Logger.Log("----onUserLogin--------");
            Logger.Log("***************************");
            var _data = (JObject)JsonConvert.DeserializeObject(data);
            // The token and uid come from script; a missing uid becomes null, which
            // getPersonalDataDir maps to the tmp directory.
            ConstAttribute.mUserToken = (string)_data.GetValue("token");
            string uid = (string)_data.GetValue("uid");
            getPersonalDataDir(uid);
            Logger.Log(Const.UrlaiRendering + "&_r=" + new Random().Next(9999).ToString());
            // Next(9999) yields 0 to 9998, appended as _r so each reload uses a changed URL; the
            // logged and navigated values come from separate Random instances and can differ.
            // Setting Source still passes through LaunchService's NavigationStarting trust check.
            _webView2.Source = new Uri(Const.UrlaiRendering + "&_r=" + new Random().Next(9999).ToString());
        }
        public void onUserLogout()
        {
            Logger.Log("----onUserLogout--------");
            Logger.Log("***************************");
            // Resets to the anonymous token and directory, returns the view to the entry URL and
            // then closes through the event processor.
            ConstAttribute.mUserToken = "";
            getPersonalDataDir("tmp");
            _webView2.Source = new Uri(Const.Url);
            Close();
        }
        /// <summary>
        /// 获得个人数据目录
        /// </summary>
        /// <param name="uid"></param>
        void getPersonalDataDir(string uid)
        {
            // ALLUSERSPROFILE is preferred, with CommonApplicationData as the fallback when the
            // variable is unset or blank.
            string userdir = System.Environment.GetEnvironmentVariable("ALLUSERSPROFILE");
            if (string.IsNullOrWhiteSpace(userdir))
            {
                userdir = System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData);
            }
            // A null or empty uid maps to tmp, the anonymous account; SelectPersonalDataRoot
            // receives both candidate roots and a flag saying whether the account is anonymous.
            string _uid = string.IsNullOrEmpty(uid) ? "tmp" : uid;
            string localApplicationData = System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData);
            if (string.IsNullOrWhiteSpace(localApplicationData))
            {
                // The temp directory stands in when LocalApplicationData resolves to nothing.
                localApplicationData = System.IO.Path.GetTempPath();
            }
            string dataRoot = SafePathPolicy.SelectPersonalDataRoot(
                userdir,
                localApplicationData,
                _uid.Equals("tmp", StringComparison.Ordinal));
            // Only the AIRender module name is treated as a shared account when the directory is
            // built.
            bool sharedAccount = Const.ModuleName.Equals("AIRender", StringComparison.Ordinal);
            // The result lands in shared static state read by every work, history and clipboard
            // method, so switching accounts redirects all of them at once.
            ConstAttribute.personalDataDir = SafePathPolicy.CreatePersonalDataDirectory(dataRoot, Const.ModuleName, _uid, sharedAccount);
            // CreateDirectory does nothing for an existing directory, so repeated logins with the
            // same uid are harmless.
            System.IO.Directory.CreateDirectory(ConstAttribute.personalDataDir);
        }
        /// <summary>
        /// 保存图片至本地（读取保存对话框）
        /// </summary>
        /// <param name="data"></param>
        public void saveImgToLocaldisk(string data)
        {
            Logger.Log("----saveImgToLocaldisk--------");
            var _data = (JObject)JsonConvert.DeserializeObject(data);
            string img = (string)_data.GetValue("img");
            string name = (string)_data.GetValue("name");
            string ext = (string)_data.GetValue("ext");

            // The dialog is seeded with the name and extension from script; an empty result means
            // nothing is written.
            string imgPath = _eventProcessor.GetFileDialog(name, ext);
            Logger.Log(imgPath);
            if (imgPath != "")
            {
                // Passing an empty imgName makes base64ToImage write to the chosen path as it is.
                this.base64ToImage(img, imgPath, ""); //保存图片
            }
        }
        /// <summary>
        /// 从线上导入模型
        /// </summary>
        /// <param name="data"></param>
        public void importFile(string data)
        {
            // The task is discarded; ImportFileAsync reports its own errors with a log entry and a
            // message box, so the bridge call returns at once.
            _ = ImportFileAsync(data);
        }

        private async Task ImportFileAsync(string data)
        {
            string downloadedPath = null;
            string convertedPath = null;
            try
            {
                var _data = (JObject)JsonConvert.DeserializeObject(data);
                string url = (string)_data.GetValue("url");
                string filetype = (string)_data.GetValue("type");
                string base64 = (string)_data.GetValue("base64");

                // filetype from script sets the extension of the temporary download path, and the
                // directory is created in case it does not exist.
                downloadedPath = SafePathPolicy.CreateTemporaryModelPath(System.IO.Path.GetTempPath(), filetype);
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(downloadedPath));

                bool importReady;
                // Inline base64 takes precedence over url; the decoded model is loaded with
                // SharpGLTF and re-saved as GLB to a second temporary file.
                if (!string.IsNullOrEmpty(base64))
                {
                    importReady = await ModelDownloader.SaveBase64Async(base64, downloadedPath);
                    if (importReady)
                    {
                        var modelRoot = SharpGLTF.Schema2.ModelRoot.Load(downloadedPath);
                        convertedPath = SafePathPolicy.CreateTemporaryModelPath(System.IO.Path.GetTempPath(), "glb");
                        modelRoot.SaveGLB(convertedPath);
                    }
                }
                else
                {
                    // URL imports are handed on without conversion.
                    importReady = await ModelDownloader.DownloadModelWithProgressAsync(url, downloadedPath);
                }

                if (importReady)
                {
                    // The converted GLB is preferred when present. ImportModel must be done with
                    // the file when it returns, because the finally block deletes both temporary
                    // files.
                    _eventProcessor.ImportModel(convertedPath ?? downloadedPath);
                }
                else
                {
                    Logger.Log("模型下载或保存失败。");
                }
            }
            catch (Exception ex)
            {
                Logger.Log("模型导入失败：" + ex.Message);
                System.Windows.Forms.MessageBox.Show("模型导入失败，请检查文件后重试。", "错误", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
            }
            finally
            {
                // Cleanup runs on success, failure and exception alike; paths that were never
                // assigned stay null and are skipped.
                DeleteTemporaryFile(downloadedPath);
                DeleteTemporaryFile(convertedPath);
            }
        }

        /// <summary>
        /// A null, empty or missing path returns at once; only IO and access errors from deleting
        /// are logged and swallowed.
        /// </summary>
        private static void DeleteTemporaryFile(string path)
        {
            if (string.IsNullOrEmpty(path) || !System.IO.File.Exists(path))
            {
                return;
            }

            try
            {
                System.IO.File.Delete(path);
            }
            catch (System.IO.IOException ex)
            {
                Logger.Log("临时模型清理失败：" + ex.Message);
            }
            catch (UnauthorizedAccessException ex)
            {
                Logger.Log("临时模型清理失败：" + ex.Message);
            }
        }
        /// <summary>
        /// Both come from the caller: the view that scripts run in and that gets navigated, and the
        /// processor that renders snapshots, shows dialogs, imports models and closes.
        /// </summary>
        private readonly WebView2 _webView2;
        private readonly IEventProcessor _eventProcessor;
    }

}
