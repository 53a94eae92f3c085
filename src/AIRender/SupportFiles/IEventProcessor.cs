namespace Welrolio.Runtime.Windows
{
    /// <summary>
    /// 宿主（Rhino）事件处理接口，由插件窗口实现
    /// </summary>
    public interface IEventProcessor
    {
        /// <summary>
        /// 截取当前视图，返回不带 data URI 头的 PNG base64
        /// </summary>
        string GetScreenshotBase64(int w, int h);

        /// <summary>
        /// 宿主程序版本
        /// </summary>
        string GetVersion();

        void Close();

        /// <summary>
        /// 保存对话框，返回所选路径，取消时返回 ""
        /// </summary>
        string GetFileDialog(string name, string ext);

        /// <summary>
        /// 将模型文件导入宿主
        /// </summary>
        void ImportModel(string path);
    }
}
