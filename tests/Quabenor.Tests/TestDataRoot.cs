using System.Runtime.CompilerServices;

// The tests share one data root and one catalogue database; run one class at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Quabenor.Tests;

/// <summary>
/// Gives the test run its own data root (LocalApplicationData is XDG_DATA_HOME here), so no test
/// reads or writes the user's Quabenor folder.
/// </summary>
internal static class TestDataRoot
{
    [ModuleInitializer]
    internal static void Initialize() =>
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory("quabenor-tests-").FullName);
}
