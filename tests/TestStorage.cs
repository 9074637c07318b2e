using System.Runtime.CompilerServices;

namespace BelvaTra.Tests;

/// <summary>
/// Points the application data folder at a temporary one before any plug-in code
/// reads them, so no test writes into the machine's real AppData.
/// </summary>
internal static class TestStorage
{
    /// <summary>test.runsettings sets HOME to /tmp/belvatra-tests, which holds the documents folder.</summary>
    public static string Home { get; } = Path.Combine("/tmp/belvatra-tests", Guid.NewGuid().ToString("N"));

    [ModuleInitializer]
    public static void Initialize()
    {
        Directory.CreateDirectory(Home);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Home, ".config"));
    }
}
