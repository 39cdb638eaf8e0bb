/*
 * Times named sections of work. Each start restarts a named stopwatch, and each stop adds the last
 * interval to a running total and, when given a context, also logs that interval under the name.
 * Log prints the totals and then the logs. All state lives in three static dictionaries shared by
 * every caller. The define on the first line keeps this file's own call to Init in the static
 * constructor, while calls in other files are kept only where TIMER is defined for them.
 */
#define TIMER

using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace PHP.ControlFlow.Framework.Utils
{
    /// <summary>
    /// Named stopwatches that accumulate elapsed times. Calls are compiled only when the TIMER symbol is defined.
    /// </summary>
    public static class MeasureTime
    {
        private const string SymbolName = "TIMER";

        private static IDictionary<string, Stopwatch> stopwatches;
        private static IDictionary<string, long> globalCounters;
        private static IDictionary<string, StringBuilder> results;

        static MeasureTime()
        {
            Init();
        }

        [Conditional(SymbolName)]
        public static void StartStopwatch(string name, string context = null)
        {
            Stopwatch stopwatch;
            // Only the first start of a name registers it. The per-context log is created by the
            // first start or stop that passes a context.
            if (!stopwatches.TryGetValue(name, out stopwatch))
            {
                stopwatch = stopwatches[name] = new Stopwatch();
                globalCounters[name] = 0;
                if (context != null)
                {
                    results[name] = new StringBuilder();
                }
            }

            // Restart zeroes the elapsed time, so each stop measures only the interval since the
            // latest start.
            stopwatch.Restart();
        }

        [Conditional(SymbolName)]
        public static void StopStopwatch(string name, string context = null)
        {
            // A name that was never started has no stopwatch, and this lookup throws.
            // ElapsedMilliseconds is truncated, so intervals of 40 ms and 60 ms add up to 100, but
            // an interval under 1 ms adds 0.
            stopwatches[name].Stop();
            globalCounters[name] += stopwatches[name].ElapsedMilliseconds;
            if (context != null)
            {
                if (!results.ContainsKey(name)) results[name] = new StringBuilder();
                results[name].AppendFormat("{0}: {1}ms\n", context, stopwatches[name].ElapsedMilliseconds);
            }
        }

        [Conditional(SymbolName)]
        public static void Log(TextWriter writer)
        {
            writer.WriteLine();
            writer.WriteLine("Global counters: ");
            foreach (var counter in globalCounters)
            {
                writer.WriteLine("{0}:{1}ms", counter.Key, counter.Value);
            }

            writer.WriteLine();
            writer.WriteLine("-----");
            writer.WriteLine("Full list of timers: ");
            writer.WriteLine();
            foreach (var counter in globalCounters)
            {
                // Only names that received a context log appear in the full list.
                if (results.ContainsKey(counter.Key))
                {
                    writer.WriteLine("{0} (total: {1}ms)", counter.Key, counter.Value);
                    writer.WriteLine(results[counter.Key]);
                }
            }
        }

        [Conditional(SymbolName)]
        private static void Init()
        {
            stopwatches = new Dictionary<string, Stopwatch>();
            globalCounters = new Dictionary<string, long>();
            results = new Dictionary<string, StringBuilder>();
        }
    }
}
