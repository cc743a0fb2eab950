using System.Runtime.CompilerServices;

namespace NorviLin.Tests;

// Points the plug-in's per-user folders (application data) at a temporary folder for the whole test run.
internal static class TestEnvironment
{
    /// <summary>
    /// The process id keeps concurrent test runs from sharing folders.
    /// </summary>
    public static readonly string Root = Path.Combine(Path.GetTempPath(), "norvilin-tests-" + Environment.ProcessId);

    /// <summary>
    /// Runs before any test code in the assembly, so the services read the redirected folders.
    /// </summary>
    [ModuleInitializer]
    internal static void Init()
    {
        // On Unix, .NET takes LocalApplicationData from XDG_DATA_HOME and ApplicationData from
        // XDG_CONFIG_HOME.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, "local"));
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Root, "roaming"));
    }

    public static string NewFolder()
    {
        var path = Path.Combine(Root, Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(path);
        return path;
    }
}
