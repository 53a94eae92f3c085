namespace Welrolio.Runtime.Windows
{
    /// <summary>
    /// AI 渲染作品对象
    /// </summary>
    public class Work
    {
        /// <summary>
        /// 时间戳
        /// </summary>
        public long Ts { get; set; }
    }
}
