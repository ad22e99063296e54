// Stand-in of the framework's game host: its frame sync mode and frame rate limits.
using osu.Framework.Bindables;

namespace osu.Framework.Platform
{
    public class GameHost
    {
        private readonly Bindable<int> frameSyncMode;

        public GameHost(int frameSyncMode = 0)
        {
            this.frameSyncMode = new Bindable<int>(frameSyncMode);
        }

        public double MaximumDrawHz { get; set; } = 240;

        public double MaximumUpdateHz { get; set; } = 1000;

        public bool AllowBenchmarkUnlimitedFrames { get; set; }
    }
}
