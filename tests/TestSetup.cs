using System.Runtime.CompilerServices;

namespace Tests
{
    internal static class TestSetup
    {
        /// <summary>
        /// Runs before any test, since these are read once at type start: LivePpCounterPatch's select-pp.json cache
        /// (in a temporary data folder) and the framework's DRARAZO_* switches.
        /// </summary>
        [ModuleInitializer]
        internal static void Initialize()
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory("tests-data-").FullName);
            Environment.SetEnvironmentVariable("DRARAZO_PERF_SOURCE_LOGGING", "1");
            Environment.SetEnvironmentVariable("DRARAZO_UPDATE_PHASE_DIAGNOSTICS", "1");
            Environment.SetEnvironmentVariable("DRARAZO_ATLAS_REGION_ALLOCATOR", "1");
            Environment.SetEnvironmentVariable("DRARAZO_DEFERRED_MIDFRAME_FLUSH", "1");
            Environment.SetEnvironmentVariable("DRARAZO_DEFERRED_MIDFRAME_FLUSH_PERCENT", "95");
        }
    }
}
