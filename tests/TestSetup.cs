using System.Runtime.CompilerServices;
using Xunit;

// Api, AppSettings and SecureStore keep static state, so tests run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Bralalin.Windows.Tests;

internal static class TestSetup
{
    /// <summary>
    /// Runs before anything touches AppSettings: its folder (LocalApplicationData on Linux follows
    /// XDG_DATA_HOME) becomes a fresh temporary one, so the tests never see a real user's data.
    /// </summary>
    [ModuleInitializer]
    internal static void FreshDataFolder()
    {
        var dir = Path.Combine(Path.GetTempPath(), "bralalin-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", dir);
        AppDomain.CurrentDomain.ProcessExit += (_, _) => { try { Directory.Delete(dir, true); } catch (IOException) { } };
    }
}
