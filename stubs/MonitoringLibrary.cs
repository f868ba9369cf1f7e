// Stand-in for the Intel overclocking SDK's monitoring library, which this machine lacks:
// the simulated sensors read what the caller sets per monitor id.
using System.Collections.Concurrent;

namespace Intel.Overclocking.SDK.Monitoring
{
    public interface IMonitoringLibrary
    {
        bool InitializeCheck();

        bool IsRunning();

        void Start();

        bool MonitorIsReady(uint id);

        decimal GetValue(uint id);

        int GetActivePollingPeriod();

        void UpdatePollingPeriod(int pollingPeriod);
    }

    public class MonitoringLibrary : IMonitoringLibrary
    {
        public static MonitoringLibrary Instance { get; } = new MonitoringLibrary();

        readonly ConcurrentDictionary<uint, decimal> _readings = new ConcurrentDictionary<uint, decimal>();
        volatile bool _running;
        int _pollingPeriod = 1000;

        public void SetValue(uint id, decimal value) { _readings[id] = value; }

        public bool InitializeCheck() { return true; }

        public bool IsRunning() { return _running; }

        public void Start() { _running = true; }

        public bool MonitorIsReady(uint id) { return _running && _readings.ContainsKey(id); }

        public decimal GetValue(uint id) { return _readings[id]; }

        public int GetActivePollingPeriod() { return _pollingPeriod; }

        public void UpdatePollingPeriod(int pollingPeriod) { _pollingPeriod = pollingPeriod; }
    }
}
