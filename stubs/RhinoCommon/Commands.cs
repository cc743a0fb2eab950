// Stand-in for RhinoCommon (Rhino 8): Rhino.Commands and Rhino.PlugIns.
//
// Host hooks:
//   PlugIn.Load(plugIn, out error)  what Rhino does on load: OnLoad, then one instance of every Command class in the
//                                   plug-in's assembly (each command registers itself when constructed)
//   PlugIn.Shutdown(plugIn)         OnShutdown
//   new SomeCommand()               registers that command for RhinoApp.RunScript and Command.LookupCommandId
//   Command.BeginCommand / EndCommand are raised around every run; EndCommand carries the Result.
using System.Reflection;

namespace Rhino.Commands
{
    public enum Result { Success, Cancel, Nothing, Failure }
    public enum RunMode { Interactive, Scripted }

    public class CommandEventArgs : EventArgs
    {
        internal CommandEventArgs(string name, RhinoDoc doc, Result result) { CommandEnglishName = name; Document = doc; CommandResult = result; }
        public string CommandEnglishName { get; }
        public RhinoDoc Document { get; }
        public Result CommandResult { get; }
    }

    public abstract class Command
    {
        private static readonly List<Command> _registered = new();
        protected Command() { lock (_registered) _registered.Add(this); }
        public abstract string EnglishName { get; }
        protected abstract Result RunCommand(RhinoDoc doc, RunMode mode);
        public static event EventHandler<CommandEventArgs>? BeginCommand;
        public static event EventHandler<CommandEventArgs>? EndCommand;

        private static Command? Find(string name)
        {
            lock (_registered) return _registered.LastOrDefault(c => string.Equals(c.EnglishName, name, StringComparison.OrdinalIgnoreCase));
        }
        public static Guid LookupCommandId(string name, bool searchForEnglishName) => Find(name)?.GetType().GUID ?? Guid.Empty;

        // Runs on the active document. As in Rhino, an exception in a command is reported and the command fails.
        internal static bool Run(string name, RunMode mode)
        {
            var cmd = Find(name);
            var doc = RhinoDoc.ActiveDoc;
            if (cmd == null || doc == null) return false;
            BeginCommand?.Invoke(cmd, new CommandEventArgs(cmd.EnglishName, doc, Result.Success));
            Result result;
            try { result = cmd.RunCommand(doc, mode); }
            catch (Exception ex)
            {
                RhinoApp.WriteLine($"Command {cmd.EnglishName} failed: {ex}");
                result = Result.Failure;
            }
            EndCommand?.Invoke(cmd, new CommandEventArgs(cmd.EnglishName, doc, result));
            return true;
        }
    }
}

namespace Rhino.PlugIns
{
    public enum LoadReturnCode { Success }

    public abstract class PlugIn
    {
        private static readonly List<PlugIn> _loaded = new();
        public PersistentSettings Settings { get; } = new();
        protected virtual LoadReturnCode OnLoad(ref string errorMessage) => LoadReturnCode.Success;
        protected virtual void OnShutdown() { }
        public static bool LoadPlugIn(Guid pluginId) => _loaded.Any(p => p.GetType().GUID == pluginId);

        public static LoadReturnCode Load(PlugIn plugIn, out string errorMessage)
        {
            errorMessage = string.Empty;
            var rc = plugIn.OnLoad(ref errorMessage);
            if (rc != LoadReturnCode.Success) return rc;
            _loaded.Add(plugIn);
            Type?[] types;
            try { types = plugIn.GetType().Assembly.GetTypes(); }
            catch (ReflectionTypeLoadException ex) { types = ex.Types; }
            foreach (var t in types)
            {
                if (t == null || t.IsAbstract || !typeof(Commands.Command).IsAssignableFrom(t) || t.GetConstructor(Type.EmptyTypes) == null) continue;
                try { Activator.CreateInstance(t); }
                catch (Exception ex) { RhinoApp.WriteLine($"Command {t.Name} could not be created: {ex.InnerException?.Message ?? ex.Message}"); }
            }
            return rc;
        }

        public static void Shutdown(PlugIn plugIn)
        {
            if (_loaded.Remove(plugIn)) plugIn.OnShutdown();
        }
    }
}
