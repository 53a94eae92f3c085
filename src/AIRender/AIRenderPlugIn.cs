namespace Welrolio.Runtime.Windows
{
    /// <summary>
    /// Rhino 插件入口，程序集中需要一个插件类
    /// </summary>
    public class AIRenderPlugIn : Rhino.PlugIns.PlugIn
    {
    }
}
