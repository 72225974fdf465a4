using System.Runtime.CompilerServices;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace VisionExchangeApp.Tests;

static class TestSetup
{
    [ModuleInitializer]
    internal static void Initialize()
    {
        var home = Directory.CreateTempSubdirectory("veapp-home").FullName;
        // .NET gives MyDocuments (where FileSystem keeps the config) only when $HOME/Documents exists.
        Directory.CreateDirectory(Path.Combine(home, "Documents"));
        // Set before any test runs, so config and settings stay inside a throwaway home.
        Environment.SetEnvironmentVariable("HOME", home);
    }
}
