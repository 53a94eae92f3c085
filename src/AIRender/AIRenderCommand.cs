/*
 * Registers the Rhino command that opens a new, non-modal AI render window bound to the document
 * it runs with.
 */
using Rhino;
using Rhino.Commands;

namespace Welrolio.Runtime.Windows
{
    /// <summary>
    /// 打开 AI 渲染窗口的 Rhino 命令
    /// </summary>
    public class AIRenderCommand : Command
    {
        public override string EnglishName => Const.ModuleName;

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            new AIRenderWindow(doc).Show();
            return Result.Success;
        }
    }
}
