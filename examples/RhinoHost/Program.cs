using System;
using System.Windows;
using Rhino;
using Welrolio.Runtime.Windows;

namespace RhinoHost
{
    /// <summary>
    /// Does Rhino's part: loads the plug-in and its command, then runs the AI Render command.
    /// </summary>
    public static class Program
    {
        [STAThread]
        public static void Main()
        {
            var app = new Application();
            new AIRenderPlugIn();
            new AIRenderCommand();
            RhinoApp.RunScript(Const.ModuleName, true);
            app.Run();
        }
    }
}
