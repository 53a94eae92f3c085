/*
 * Exception for a failed security check on a model download, carrying a message and optionally the
 * underlying exception that caused it.
 */
using System;

namespace Welrolio.Runtime.Windows
{
    /// <summary>
    /// 模型下载安全校验异常
    /// </summary>
    public sealed class ModelDownloadSecurityException : Exception
    {
        public ModelDownloadSecurityException(string message) : base(message)
        {
        }

        public ModelDownloadSecurityException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
