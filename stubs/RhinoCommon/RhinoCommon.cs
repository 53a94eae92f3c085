// A plain stand-in for Rhino's RhinoCommon, the SDK of the host program (Rhinoceros), which no package
// registry serves. It has RhinoCommon's namespaces and signatures, with only the members that this plug-in
// and examples/RhinoHost call; no CAD system or renderer is rebuilt here. On Windows, Rhino's own
// RhinoCommon.dll takes its place.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;

namespace Rhino
{
    public static class RhinoApp
    {
        public static Version Version => typeof(RhinoApp).Assembly.GetName().Version;

        /// <summary>Runs the command whose English name the script names, with the active document.</summary>
        public static bool RunScript(string script, bool echo)
        {
            var command = Commands.Command.Find(script.Trim());
            if (echo) Console.WriteLine(script);
            return command != null && command.Run(RhinoDoc.ActiveDoc, Commands.RunMode.Interactive) == Commands.Result.Success;
        }
    }

    public sealed class RhinoDoc
    {
        public static RhinoDoc ActiveDoc { get; } = new RhinoDoc();

        public DocObjects.Tables.ViewTable Views { get; } = new DocObjects.Tables.ViewTable();

        /// <summary>The host reads the file into the document; the stand-in only checks that it is there.</summary>
        public bool Import(string filePath) => File.Exists(filePath);
    }
}

namespace Rhino.DocObjects.Tables
{
    public sealed class ViewTable
    {
        public Display.RhinoView ActiveView { get; } = new Display.RhinoView();

        public void Redraw()
        {
        }
    }
}

namespace Rhino.Display
{
    public sealed class RhinoView
    {
        /// <summary>A blank bitmap of the asked size: no renderer is rebuilt.</summary>
        public Bitmap CaptureToBitmap(Size size) => new Bitmap(size.Width, size.Height);
    }
}

namespace Rhino.PlugIns
{
    public abstract class PlugIn
    {
    }
}

namespace Rhino.Commands
{
    public enum Result
    {
        Success = 0,
    }

    public enum RunMode
    {
        Interactive = 0,
    }

    public abstract class Command
    {
        private static readonly List<Command> Registered = new List<Command>();

        protected Command()
        {
            Registered.Add(this);
        }

        public abstract string EnglishName { get; }

        protected abstract Result RunCommand(RhinoDoc doc, RunMode mode);

        internal static Command Find(string englishName) =>
            Registered.Find(command => string.Equals(command.EnglishName, englishName, StringComparison.OrdinalIgnoreCase));

        internal Result Run(RhinoDoc doc, RunMode mode) => RunCommand(doc, mode);
    }
}
