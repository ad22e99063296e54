using System.Runtime.CompilerServices;

namespace Tests
{
    internal static class TestSetup
    {
        /// <summary>Runs before any test: LivePpCounterPatch reads its select-pp.json cache at type start, so the data folder is a temporary one.</summary>
        [ModuleInitializer]
        internal static void Initialize()
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory("tests-data-").FullName);
        }
    }
}
