// The host's part: it plays the game and the framework around the five parts, calls every job and prints what came back.

namespace Example
{
    public static class Program
    {
        public static void Main()
        {
            // Set before LivePpCounterPatch is first touched: it reads its select-pp.json cache at type start.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory("example-data-").FullName);
            Part001.SetEnvironment();

            Part001.Run();
            Part002.Run();
            Part003.RunPureJobs();
            Part003.RunHooks();
            Part003.RunServerJobs();
            Part005.Run();
        }

        public static void Print(string job, string what, object? result)
        {
            Console.WriteLine($"{job}: {what} -> {result ?? "null"}");
        }
    }
}
