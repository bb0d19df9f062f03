using System.Runtime.CompilerServices;

namespace CyroTo.Tests;

internal static class TestSetup
{
    /// <summary>Settings, licence storage and autostart entries of every test go to a temp folder, never the user's.</summary>
    [ModuleInitializer]
    internal static void IsolateUserFolders()
    {
        var root = Directory.CreateTempSubdirectory("cyroto-tests-").FullName;
        // A module initializer runs before any test, so the first config load already resolves
        // under this root.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", root);
    }
}
