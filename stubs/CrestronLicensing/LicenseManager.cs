// Replacement for the licensing library (outside code that can't be had here), written from the
// driver's calls. The trial starts at the first Initialize and its start is stored under StoragePath,
// so a restart does not renew it; it lasts TrialDurationHours. The licence server is not reachable
// from this source: CheckNow stands for it and it refuses every check. No offline key is accepted,
// because the vendor's key material is not part of this source. Nothing here licenses the driver.
using System;
using System.Globalization;
using System.IO;
using System.Threading;

namespace CrestronLicensing
{
    public enum LicenseState { Trial, TrialExpired }

    public sealed class LicenseConfig
    {
        public string DriverId { get; set; }
        public string DriverVersion { get; set; }
        public string ProcessorMac { get; set; }
        public string ApiBaseUrl { get; set; }
        public string RsaPublicKeyXml { get; set; }
        public string OfflineKeySecret { get; set; }
        public string StoragePath { get; set; }
        public int TrialDurationHours { get; set; }
        public int CloudCheckIntervalHours { get; set; }
        public Action<string> Logger { get; set; }
        public Func<TelemetryInfo> TelemetryProvider { get; set; }
    }

    public sealed class TelemetryInfo
    {
        public string ProcessorModel { get; set; }
        public string FirmwareVersion { get; set; }
        public string OsVersion { get; set; }
        public long UptimeSeconds { get; set; }
        public int ConfiguredEntities { get; set; }
        public string Timezone { get; set; }
    }

    public sealed class LicenseChangedEventArgs : EventArgs
    {
        public LicenseChangedEventArgs(LicenseState state, bool isLicensed, string message)
        {
            State = state;
            IsLicensed = isLicensed;
            Message = message;
        }

        public LicenseState State { get; }
        public bool IsLicensed { get; }
        public string Message { get; }
    }

    public sealed class LicenseManager : IDisposable
    {
        private const string TrialStartFileName = "trial-start";

        private readonly LicenseConfig _config;
        private readonly object _lock = new object();
        private DateTime _trialEndUtc = DateTime.MinValue;
        private LicenseState _reportedState = LicenseState.TrialExpired;
        private string _message = "Licensing not initialized.";
        private Timer _trialEndTimer;

        public LicenseManager(LicenseConfig config) { _config = config; }

        public event EventHandler<LicenseChangedEventArgs> LicenseChanged;

        public LicenseState State => DateTime.UtcNow < _trialEndUtc ? LicenseState.Trial : LicenseState.TrialExpired;
        public bool IsLicensed => State == LicenseState.Trial;
        public string StatusMessage => _message;

        /// <summary>Starts the trial on the first run, else reads its stored start.</summary>
        public void Initialize()
        {
            Directory.CreateDirectory(_config.StoragePath);
            var path = Path.Combine(_config.StoragePath, TrialStartFileName);
            if (!File.Exists(path))
            {
                File.WriteAllText(path, DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture));
                Log("Trial started.");
            }

            // A start that does not parse, or lies in the future, counts as a trial that has ended.
            if (DateTime.TryParse(File.ReadAllText(path).Trim(), CultureInfo.InvariantCulture,
                    DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var startUtc)
                && startUtc <= DateTime.UtcNow)
                _trialEndUtc = startUtc.AddHours(_config.TrialDurationHours);

            var remaining = GetTrialRemainingTime();
            if (remaining > TimeSpan.Zero)
                _trialEndTimer = new Timer(_ => Report(null), null, remaining, Timeout.InfiniteTimeSpan);
            Report(null);
        }

        public TimeSpan GetTrialRemainingTime()
        {
            var remaining = _trialEndUtc - DateTime.UtcNow;
            return remaining > TimeSpan.Zero ? remaining : TimeSpan.Zero;
        }

        /// <summary>Asks the licence server, which refuses every check.</summary>
        public void CheckNow()
        {
            var telemetry = _config.TelemetryProvider?.Invoke();
            Log($"Licence check for {_config.DriverId} {_config.DriverVersion} on {_config.ProcessorMac} " +
                $"({telemetry?.ProcessorModel}, {telemetry?.ConfiguredEntities} entities): refused by the licence server.");
            Report("The licence server refused the check: no licence is held for this processor.");
        }

        public void ApplyOfflineKey(string key)
        {
            Log("Offline key rejected.");
            Report("Offline key rejected: it is not valid for this processor.");
        }

        public void ClearOfflineKey()
        {
            Log("Offline key cleared.");
            Report(null);
        }

        public void Dispose() => _trialEndTimer?.Dispose();

        /// <summary>Sets the status message (null: the state's own) and raises LicenseChanged when state or message changed.</summary>
        private void Report(string message)
        {
            LicenseChangedEventArgs changed = null;
            lock (_lock)
            {
                var state = State;
                message = message ?? (state == LicenseState.Trial
                    ? $"Trial active until {_trialEndUtc:yyyy-MM-dd HH:mm} UTC."
                    : "Trial expired: control is disabled until the driver is licensed.");
                if (state != _reportedState || message != _message)
                    changed = new LicenseChangedEventArgs(state, state == LicenseState.Trial, message);
                _reportedState = state;
                _message = message;
            }
            if (changed != null) LicenseChanged?.Invoke(this, changed);
        }

        private void Log(string message) => _config.Logger?.Invoke(message);
    }
}
