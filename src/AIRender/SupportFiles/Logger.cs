using System.IO;

namespace Welrolio.Runtime.Windows
{
    /// <summary>
    /// Intentionally silent: diagnostics must never write adjacent to the module.
    /// </summary>
    public static class Logger
    {
        /// <summary>
        /// This computes a path beside the assembly but writes nothing, so every Log call is a
        /// no-op.
        /// </summary>
        public static void Log(string message)
        {
            string logPath = Path.Combine(
            Path.GetDirectoryName(typeof(Logger).Assembly.Location), "log.log");
        }
    }
}
