using System;
using System.Collections.Generic;
using System.Threading;
using LevitonDecoraDriver.Models;

namespace LevitonDecoraDriver
{
    /// <summary>
    /// Polls the residence's devices on its own thread and raises DeviceStateChanged for each
    /// device whose power, brightness, speed or connection differs from the baseline, or that the
    /// baseline does not hold.
    /// </summary>
    public class LevitonPollingService
    {
        private readonly LevitonApiClient _api;
        private readonly Action<string> _log;
        private readonly Dictionary<string, LevitonIotSwitch> _baseline = new Dictionary<string, LevitonIotSwitch>();
        private readonly object _baselineLock = new object();
        private readonly ManualResetEvent _stopSignal = new ManualResetEvent(false);
        private Thread _thread;

        public event Action<LevitonIotSwitch> DeviceStateChanged;

        public LevitonPollingService(LevitonApiClient api, Action<string> log)
        {
            _api = api;
            _log = log;
        }

        /// <summary>Replaces the baseline the next poll compares against.</summary>
        public void SetBaseline(IEnumerable<LevitonIotSwitch> devices)
        {
            lock (_baselineLock)
            {
                _baseline.Clear();
                foreach (var device in devices)
                    _baseline[device.Id] = device;
            }
        }

        public void Start(string residenceId, int intervalSeconds)
        {
            _stopSignal.Reset();
            _thread = new Thread(() => Run(residenceId, TimeSpan.FromSeconds(intervalSeconds)))
            {
                IsBackground = true,
                Name = "LevitonPolling"
            };
            _thread.Start();
        }

        /// <summary>Signals the poll thread and waits for it to end.</summary>
        public void Stop()
        {
            _stopSignal.Set();
            var thread = _thread;
            if (thread != null && thread != Thread.CurrentThread)
                thread.Join();
        }

        /// <summary>Signals the poll thread and returns at once.</summary>
        public void StopNonBlocking()
        {
            _stopSignal.Set();
        }

        private void Run(string residenceId, TimeSpan interval)
        {
            // A failed poll is logged; the next one still runs.
            while (!_stopSignal.WaitOne(interval))
            {
                try { Poll(residenceId); }
                catch (Exception ex) { _log?.Invoke("[LevitonPoll] Poll failed: " + ex.Message); }
            }
        }

        private void Poll(string residenceId)
        {
            foreach (var device in _api.GetDevices(residenceId))
            {
                if (_stopSignal.WaitOne(0))
                    return;
                if (string.IsNullOrEmpty(device.Id))
                    continue;

                lock (_baselineLock)
                {
                    if (_baseline.TryGetValue(device.Id, out var known) && !HasChanged(known, device))
                        continue;
                    _baseline[device.Id] = device;
                }
                DeviceStateChanged?.Invoke(device);
            }
        }

        private static bool HasChanged(LevitonIotSwitch known, LevitonIotSwitch polled)
        {
            return known.Power != polled.Power
                || known.Brightness != polled.Brightness
                || known.Speed != polled.Speed
                || known.IsConnected != polled.IsConnected;
        }
    }
}
