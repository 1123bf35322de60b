using System.Runtime.CompilerServices;

namespace ValtaLio.Tests;

static class TestDataDir
{
    // Every store in the test process keeps its files under AppInfo.DataDir: a fresh folder each run, not the machine's.
    [ModuleInitializer]
    internal static void Init() =>
        Environment.SetEnvironmentVariable("SYVENIA_DATA_DIR", Directory.CreateTempSubdirectory("syvenia-tests-").FullName);
}
