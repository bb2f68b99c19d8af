/*
 * Times work with two stopwatches: _total runs across the whole profile, and _step restarts for
 * each named step. Start also starts _total when the constructor did not. Stop logs the step,
 * Message logs the running total, and Finish stops and logs the total. All lines are logged at
 * Debug level.
 */
using System.Diagnostics;

namespace MqUtilsNET
{
    /// <summary>
    /// Times named steps and writes them to the log; Finish writes the total.
    /// </summary>
    public class Profiler
    {
        private readonly Stopwatch _total = new Stopwatch();
        private readonly Stopwatch _step = new Stopwatch();
        private string _stepName;

        public Profiler() : this(true) { }

        public Profiler(bool start)
        {
            if (start)
                _total.Start();
        }

        public void Start(string name)
        {
            _total.Start();
            // Only one step name is kept, so a second Start before Stop replaces it.
            _stepName = name;
            _step.Restart();
        }

        public void Stop()
        {
            _step.Stop();
            MqEventLog.LogInformation("Profiler: " + _stepName + " took " + _step.ElapsedMilliseconds + " ms", MqEventLog.EventLogLevel.Debug);
        }

        public void Message(string message)
        {
            MqEventLog.LogInformation("Profiler: " + message + " at " + _total.ElapsedMilliseconds + " ms", MqEventLog.EventLogLevel.Debug);
        }

        public void Finish()
        {
            _total.Stop();
            MqEventLog.LogInformation("Profiler: total " + _total.ElapsedMilliseconds + " ms", MqEventLog.EventLogLevel.Debug);
        }
    }
}
