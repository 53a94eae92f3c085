/*
 * Holds two mutable static string fields, both starting empty, shared across the process.
 */
namespace Welrolio.Runtime.Windows
{
    /// <summary>
    /// 存放全局常量
    /// </summary>
    class ConstAttribute
    {

        public static string personalDataDir = "";

        public static string mUserToken = "";
    }
}
