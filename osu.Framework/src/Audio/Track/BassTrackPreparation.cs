using System;
using System.Threading;
using System.Threading.Tasks;

namespace osu.Framework.Audio.Track
{
    /// <summary>
    /// Bridges BASS track preparation and explicit audio-device changes.
    /// Preparation uses shared access so existing streams and BASS operations remain concurrent;
    /// only device initialisation/free/update operations require exclusive access.
    /// </summary>
    internal static class BassTrackPreparation
    {
        /// <summary>
        /// The exclusive scheduler runs one preparation at a time.
        /// </summary>
        private static readonly ConcurrentExclusiveSchedulerPair scheduler =
            new ConcurrentExclusiveSchedulerPair(TaskScheduler.Default, 1);

        private static readonly ReaderWriterLockSlim deviceLifetime =
            new ReaderWriterLockSlim();

        /// <summary>
        /// The read lock lets preparation run alongside other readers but never during a device
        /// change.
        /// </summary>
        public static Task Run(Action action)
        {
            return Task.Factory.StartNew(() =>
            {
                deviceLifetime.EnterReadLock();
                try
                {
                    action();
                }
                finally
                {
                    deviceLifetime.ExitReadLock();
                }
            }, CancellationToken.None, TaskCreationOptions.HideScheduler, scheduler.ExclusiveScheduler);
        }

        /// <summary>
        /// Blocks until running preparations release their read locks, then runs the action alone.
        /// It must not be called from inside Run, since the lock does not allow recursion.
        /// </summary>
        public static bool ChangeDevice(Func<bool> action)
        {
            deviceLifetime.EnterWriteLock();
            try
            {
                return action();
            }
            finally
            {
                deviceLifetime.ExitWriteLock();
            }
        }
    }
}
