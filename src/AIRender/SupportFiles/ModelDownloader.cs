/*
 * Writes model data to local files for import: one method follows HTTP redirects by hand,
 * validating each hop with ModelDownloadPolicy, and streams the body to disk under a byte cap
 * while a progress window updates; another decodes a base64 payload in chunks; a third writes OBJ,
 * MTL and a PNG texture with staged progress. Errors inside their try blocks become a message box
 * and a false result rather than an exception. SaveBase64Async and SaveObjAsync do all their work
 * synchronously and return an already completed task.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Forms;

namespace Welrolio.Runtime.Windows
{
    /// <summary>
    /// 模型下载类
    /// </summary>
    public class ModelDownloader
    {
        /// <summary>
        /// Allows up to 5 followed redirects, so at most 6 requests; if the sixth response is still
        /// a redirect, the download fails as too many redirects.
        /// </summary>
        private const int MaximumRedirects = 5;

        /// <summary>
        /// 异步下载模型并显示进度条
        /// </summary>
        /// <param name="url">URL</param>
        /// <param name="localFilePath">本地路径</param>
        /// <returns>成功或失败</returns>
        public static async Task<bool> DownloadModelWithProgressAsync(string url, string localFilePath)
        {
            // 检查 URL 和路径是否为空
            if (string.IsNullOrEmpty(url))
            {
                // Missing arguments are reported with a WPF message box before any window is
                // created.
                System.Windows.MessageBox.Show("下载失败: URL 不能为空", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }

            if (string.IsNullOrEmpty(localFilePath))
            {
                System.Windows.MessageBox.Show("下载失败: 本地保存路径不能为空", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }

            string directoryPath = System.IO.Path.GetDirectoryName(localFilePath);
            if (!Directory.Exists(directoryPath))
            {
                Directory.CreateDirectory(directoryPath);
            }

            // A non-modal top-most window shows progress; it is closed on both the success and
            // failure paths.
            var progressForm = new System.Windows.Forms.Form
            {
                Text = "下载进度",
                Width = 400,
                Height = 100,
                FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog,
                StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen,
                MaximizeBox = false,
                MinimizeBox = false,
                TopMost = true // 设置窗口总在最上层
            };

            var progressBar = new System.Windows.Forms.ProgressBar
            {
                Dock = System.Windows.Forms.DockStyle.Top,
                Minimum = 0,
                Maximum = 100,
                Value = 0
            };

            var label = new System.Windows.Forms.Label
            {
                Dock = System.Windows.Forms.DockStyle.Bottom,
                TextAlign = System.Drawing.ContentAlignment.MiddleCenter,
                Text = "0%"
            };

            progressForm.Controls.Add(progressBar);
            progressForm.Controls.Add(label);
            progressForm.Show();
            
            try
            {
                // Automatic redirects are off so every hop, not just the first URL, passes
                // ModelDownloadPolicy.ValidateAsync; cookies are neither sent nor stored.
                using var handler = new HttpClientHandler
                {
                    AllowAutoRedirect = false,
                    UseCookies = false
                };
                using var httpClient = new HttpClient(handler)
                {
                    Timeout = TimeSpan.FromMinutes(5) // 设置超时为 5 分钟
                };

                HttpResponseMessage response = null;
                try
                {
                    var currentUri = new Uri(url);
                    for (int redirect = 0; redirect <= MaximumRedirects; redirect++)
                    {
                        await ModelDownloadPolicy.ValidateAsync(currentUri);
                        // ResponseHeadersRead returns once headers arrive, so the body is streamed
                        // rather than buffered and the size limits apply while reading.
                        response = await httpClient.GetAsync(currentUri, HttpCompletionOption.ResponseHeadersRead);
                        int statusCode = (int)response.StatusCode;
                        // Any non-3xx status, or a 3xx without Location, ends the loop; a 3xx kept
                        // this way then fails EnsureSuccessStatusCode, which accepts only 2xx.
                        if (statusCode < 300 || statusCode > 399 || response.Headers.Location == null)
                        {
                            break;
                        }

                        // A relative Location is resolved against the current URI; the redirect
                        // response is disposed and cleared so the null check below can detect an
                        // exhausted loop.
                        var nextUri = new Uri(currentUri, response.Headers.Location);
                        response.Dispose();
                        response = null;
                        currentUri = nextUri;
                    }

                    if (response == null)
                    {
                        throw new HttpRequestException("模型下载重定向次数过多。");
                    }
                    response.EnsureSuccessStatusCode();
                    // Without a Content-Length header totalBytes is -1, so the early size check
                    // passes and the progress bar stays at 0%.
                    long totalBytes = response.Content.Headers.ContentLength.GetValueOrDefault(-1L);
                    if (totalBytes > BridgePayloadPolicy.MaximumDownloadedModelBytes)
                    {
                        throw new InvalidOperationException("模型文件超过 512 MiB 上限。");
                    }
                    using var contentStream = await response.Content.ReadAsStreamAsync();
                    using var fileStream = new FileStream(localFilePath, FileMode.Create, FileAccess.Write);

                    byte[] buffer = new byte[8192];
                    long totalBytesRead = 0;
                    int bytesRead;

                    while ((bytesRead = await contentStream.ReadAsync(buffer, 0, buffer.Length)) > 0)
                    {
                        totalBytesRead += bytesRead;
                        // The running count enforces the cap even when Content-Length is missing
                        // or understated; the partly written file is left for the caller to
                        // remove, as ImportFileAsync does.
                        if (totalBytesRead > BridgePayloadPolicy.MaximumDownloadedModelBytes)
                        {
                            throw new InvalidOperationException("模型文件超过 512 MiB 上限。");
                        }
                        await fileStream.WriteAsync(buffer, 0, bytesRead);

                        // 更新进度条
                        if (totalBytes > 0)
                        {
                            // Percentage of bytes read, e.g. 4096 of 8192 gives 50; it is clamped
                            // for the bar in case more bytes arrive than the header announced,
                            // while the label shows the raw value.
                            int progress = (int)((double)totalBytesRead / totalBytes * 100);
                            progressBar.Value = Math.Min(progress, 100);
                            label.Text = $"{progress}%";
                            progressForm.Refresh();
                        }
                    }
                }
                finally
                {
                    response?.Dispose();
                }
                progressForm.Close();
                return true;
            }
            catch (Exception ex)
            {
                // Any exception from validation, the request, the size checks or writing ends here
                // with the window closed and false returned.
                progressForm.Close();
                System.Windows.Forms.MessageBox.Show($"Download failed: {ex.Message}", "错误", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
                return false;
            }
        }
        /// <summary>
        /// 将base64数据写入本地文件
        /// </summary>
        /// <param name="base64String">base64数据</param>
        /// <param name="localFilePath">本地路径</param>
        /// <returns></returns>
        public static Task<bool> SaveBase64Async(string base64String, string localFilePath)
        {
            try
            {
                // Any file already at the path is removed before writing.
                if (File.Exists(localFilePath))
                {
                    File.Delete(localFilePath);
                    Console.WriteLine("文件已删除。");
                }

                // GetBase64PayloadSegment checks the payload against MaximumBridgeModelBytes and
                // returns the source string with an offset and length, which WriteBase64ToFile
                // decodes piece by piece.
                WriteBase64ToFile(
                    BridgePayloadPolicy.GetBase64PayloadSegment(base64String, BridgePayloadPolicy.MaximumBridgeModelBytes),
                    localFilePath);
                Logger.Log("减面模型已保存！");
                return Task.FromResult(true);
            }
            catch (Exception ex)
            {
                System.Windows.Forms.MessageBox.Show($"减面 Download failed: {ex.Message}", "错误", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
                return Task.FromResult(false);
            }
        }

        public static Task<bool> SaveObjAsync(string obj, string mtl, string base64String, string model_name, string objFilePath)
        {
            // obj and mtl text must both be present; base64String is validated later inside the
            // try.
            if(obj==null||mtl==null)
            {
                System.Windows.Forms.MessageBox.Show("Data anomalies!", "错误", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
                return Task.FromResult(false);
            }
            var progressForm = new System.Windows.Forms.Form
            {
                Text = "下载进度",
                Width = 400,
                Height = 100,
                FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog,
                StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen,
                MaximizeBox = false,
                MinimizeBox = false,
                TopMost = true // 设置窗口总在最上层
            };

            var progressBar = new System.Windows.Forms.ProgressBar
            {
                Dock = System.Windows.Forms.DockStyle.Top,
                Minimum = 0,
                Maximum = 100,
                Value = 0
            };

            var label = new System.Windows.Forms.Label
            {
                Dock = System.Windows.Forms.DockStyle.Bottom,
                TextAlign = System.Drawing.ContentAlignment.MiddleCenter,
                Text = "0%"
            };

            progressForm.Controls.Add(progressBar);
            progressForm.Controls.Add(label);
            progressForm.Show();
            // The MTL and PNG go into a folder named by model_name under the temp directory with
            // the fixed names model.mtl and model.png, while the OBJ goes to objFilePath.
            string mtlFilePath = System.IO.Path.Combine(System.IO.Path.GetTempPath(), model_name, "model.mtl");
            string imgFilePath = System.IO.Path.Combine(System.IO.Path.GetTempPath(), model_name, "model.png");
            Directory.CreateDirectory(System.IO.Path.Combine(System.IO.Path.GetTempPath(), model_name));
            // Progress moves in fixed steps of 10, 30, 80 and 99 after each stage rather than by
            // bytes written.
            int _progress = 10;
            progressBar.Value = _progress;
            label.Text = $"{_progress}%";
            progressForm.Refresh();
            try
            {
                // The texture is size-checked, decoded and checked for PNG dimensions before
                // anything is written, so a bad image stops the method before the MTL and OBJ
                // files.
                byte[] pngBytes = Convert.FromBase64String(
                    BridgePayloadPolicy.GetBase64Payload(base64String, BridgePayloadPolicy.MaximumImageBytes));
                BridgePayloadPolicy.ValidateImageDimensions(pngBytes, "png");
                File.WriteAllBytes(imgFilePath, pngBytes);
                _progress = 30;
                progressBar.Value = _progress;
                label.Text = $"{_progress}%";
                progressForm.Refresh();
                
                File.WriteAllText(mtlFilePath, mtl);
                _progress = 80;
                progressBar.Value = _progress;
                label.Text = $"{_progress}%";
                progressForm.Refresh();
                
                File.WriteAllText(objFilePath, obj);
                _progress = 99;
                progressBar.Value = _progress;
                label.Text = $"{_progress}%";
                progressForm.Refresh();
                progressForm.Close();
                Logger.Log("减面模型已保存！");
                return Task.FromResult(true);
            }
            catch (Exception ex)
            {
                progressForm.Close();
                System.Windows.Forms.MessageBox.Show($"减面 Download failed: {ex.Message}", "错误", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
                return Task.FromResult(false);
            }
        }

        private static void WriteBase64ToFile(BridgePayloadPolicy.Base64PayloadSegment payload, string path)
        {
            using var outputStream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None);
            // 32768 is a multiple of 4, so each chunk holds whole base64 groups and decodes on its
            // own; e.g. 70000 characters become chunks of 32768, 32768 and 4464, giving 24576,
            // 24576 and 3348 bytes.
            const int InputChunkCharacters = 32768;
            for (int offset = 0; offset < payload.Length; offset += InputChunkCharacters)
            {
                int count = Math.Min(InputChunkCharacters, payload.Length - offset);
                // Chunks are cut relative to payload.Offset within payload.Source, so only the
                // segment's own characters are decoded.
                byte[] chunk = Convert.FromBase64String(payload.Source.Substring(payload.Offset + offset, count));
                outputStream.Write(chunk, 0, chunk.Length);
            }
        }
    }
}
