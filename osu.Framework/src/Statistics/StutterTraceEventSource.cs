/*
 * Publishes stutter-analysis events through the single EventSource instance, Log. Frame and
 * DrawCounters write fixed payloads of per-frame values, Marker and Phase use the generic
 * WriteEvent overloads, and Operation records a timed span. Measure hands out an OperationScope
 * struct that captures a start timestamp and the thread's allocated-byte count; on Dispose it
 * emits Operation only when the span lasted at least one millisecond. Every writer checks
 * IsEnabled first, so with no listener attached the calls return without building a payload.
 */
#nullable enable

using System;
using System.Diagnostics;
using System.Diagnostics.Tracing;

namespace osu.Framework.Statistics
{
    /// <summary>
    /// Low-overhead ETW/EventPipe markers for runtime and stutter analysis.
    /// </summary>
    [EventSource(Name = PROVIDER_NAME)]
    public sealed class StutterTraceEventSource : EventSource
    {
        /// <summary>
        /// Also used as the name in the EventSource attribute, so a listener or trace session
        /// enables these events by this provider name.
        /// </summary>
        public const string PROVIDER_NAME = "Drarazo-Stutter";

        /// <summary>
        /// The only instance; the private constructor below keeps callers from creating another
        /// source with the same provider name.
        /// </summary>
        public static readonly StutterTraceEventSource Log = new StutterTraceEventSource();

        private StutterTraceEventSource()
        {
        }

        /// <summary>
        /// The ID passed to WriteEventCore must equal this attribute's ID, and the EventData
        /// entries must follow the parameter order, because the event's manifest is built from this
        /// signature.
        /// </summary>
        [Event(1, Level = EventLevel.Informational)]
        public unsafe void Frame(string threadName, long frameIndex, long startTicks, long schedulerEndTicks, long workEndTicks, long endTicks)
        {
            if (!IsEnabled())
                return;

            // Pinning keeps the string's characters at a fixed address until WriteEventCore has
            // read them; the size counts one extra char for the terminating null, so a 6-char name
            // is 14 bytes.
            fixed (char* threadNamePtr = threadName)
            {
                var data = stackalloc EventData[6];
                data[0] = new EventData
                {
                    DataPointer = (IntPtr)threadNamePtr,
                    Size = (threadName.Length + 1) * sizeof(char)
                };
                data[1] = new EventData { DataPointer = (IntPtr)(&frameIndex), Size = sizeof(long) };
                data[2] = new EventData { DataPointer = (IntPtr)(&startTicks), Size = sizeof(long) };
                data[3] = new EventData { DataPointer = (IntPtr)(&schedulerEndTicks), Size = sizeof(long) };
                data[4] = new EventData { DataPointer = (IntPtr)(&workEndTicks), Size = sizeof(long) };
                data[5] = new EventData { DataPointer = (IntPtr)(&endTicks), Size = sizeof(long) };

                WriteEventCore(1, 6, data);
            }
        }

        [Event(4, Level = EventLevel.Informational)]
        public unsafe void DrawCounters(long frameIndex, long textureUploads, long pipelineCreates, long drawCalls, long swapMicroseconds)
        {
            if (!IsEnabled())
                return;

            var data = stackalloc EventData[5];
            data[0] = new EventData { DataPointer = (IntPtr)(&frameIndex), Size = sizeof(long) };
            data[1] = new EventData { DataPointer = (IntPtr)(&textureUploads), Size = sizeof(long) };
            data[2] = new EventData { DataPointer = (IntPtr)(&pipelineCreates), Size = sizeof(long) };
            data[3] = new EventData { DataPointer = (IntPtr)(&drawCalls), Size = sizeof(long) };
            data[4] = new EventData { DataPointer = (IntPtr)(&swapMicroseconds), Size = sizeof(long) };

            WriteEventCore(4, 5, data);
        }

        /// <summary>
        /// A struct, so a using block over Measure allocates nothing on the heap; a default
        /// instance has a null source, and its Dispose does nothing.
        /// </summary>
        public readonly struct OperationScope : IDisposable
        {
            private readonly StutterTraceEventSource? source;
            private readonly string name;
            private readonly long start;
            private readonly long allocated;
            private readonly long value;

            internal OperationScope(StutterTraceEventSource? source, string name, long value)
            {
                this.source = source;
                this.name = name;
                this.value = value;
                // The byte count is per thread, so the scope must be disposed on the thread that
                // created it for the difference to be meaningful.
                allocated = GC.GetAllocatedBytesForCurrentThread();
                start = Stopwatch.GetTimestamp();
            }

            public void Dispose()
            {
                if (source == null)
                    return;

                long end = Stopwatch.GetTimestamp();
                // Stopwatch.Frequency / 1000 is one millisecond in ticks: at 10,000,000 ticks per
                // second the cut-off is 10,000 ticks, so a 0.5 ms span emits nothing.
                if (end - start >= Stopwatch.Frequency / 1000)
                    source.Operation(name, start, end, GC.GetAllocatedBytesForCurrentThread() - allocated, value);
            }
        }

        /// <summary>
        /// NonEvent keeps EventSource from treating this public method as an event; when disabled
        /// it returns the default scope, so no timestamp or byte count is read.
        /// </summary>
        [NonEvent]
        public OperationScope Measure(string name, long value = -1)
        {
            if (!IsEnabled())
                return default;

            return new OperationScope(this, name, value);
        }

        [Event(5, Level = EventLevel.Informational)]
        public unsafe void Operation(string name, long startTicks, long endTicks, long allocatedBytes, long value)
        {
            if (!IsEnabled())
                return;

            fixed (char* namePtr = name)
            {
                var data = stackalloc EventData[5];
                data[0] = new EventData { DataPointer = (IntPtr)namePtr, Size = (name.Length + 1) * sizeof(char) };
                data[1] = new EventData { DataPointer = (IntPtr)(&startTicks), Size = sizeof(long) };
                data[2] = new EventData { DataPointer = (IntPtr)(&endTicks), Size = sizeof(long) };
                data[3] = new EventData { DataPointer = (IntPtr)(&allocatedBytes), Size = sizeof(long) };
                data[4] = new EventData { DataPointer = (IntPtr)(&value), Size = sizeof(long) };

                WriteEventCore(5, 5, data);
            }
        }

        [Event(2, Level = EventLevel.Informational)]
        public void Marker(string name, string detail, long stopwatchTicks)
        {
            if (IsEnabled())
                WriteEvent(2, name, detail, stopwatchTicks);
        }

        [Event(3, Level = EventLevel.Informational)]
        public void Phase(string name, long id, bool beginning, long stopwatchTicks)
        {
            if (IsEnabled())
                WriteEvent(3, name, id, beginning, stopwatchTicks);
        }
    }
}
