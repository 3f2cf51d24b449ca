/*
 * Times a block of code used in a using statement. Construction resets and starts a stopwatch kept
 * per name in a static table, and Dispose stops it and logs the elapsed time.
 */
using System;

namespace RealTimeModules
{
    public class ProfilerHelper : IDisposable
    {
        private readonly string _name;
        private readonly System.Diagnostics.Stopwatch _stopwatch;

        public ProfilerHelper(string name)
        {
            _name = name;
            if (!Watches.ContainsKey(_name))
                Watches.Add(_name, new System.Diagnostics.Stopwatch());
            // Two live instances with the same name share one stopwatch, so the later one restarts
            // the earlier one's timing.
            _stopwatch = Watches[_name];
            _stopwatch.Reset();
            _stopwatch.Start();
        }

        public void Dispose()
        {
            _stopwatch.Stop();
            DebugHelper.Debug("[Profiler] {0}: {1}", _name, _stopwatch.Elapsed);
        }

        private static readonly System.Collections.Generic.IDictionary<string, System.Diagnostics.Stopwatch> Watches = new System.Collections.Generic.Dictionary<string, System.Diagnostics.Stopwatch>();
    }
}
