// Stand-in for the Crestron SDK (the host, not rebuilt): timers, the processor's MAC address and
// environment, answered from this machine.
using System;
using System.Linq;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Threading;

namespace Crestron.SimplSharp
{
    public delegate void CTimerCallbackFunction(object userSpecific);

    /// <summary>Runs its callback on a timer thread after dueTime ms, then every period ms when given.</summary>
    public sealed class CTimer
    {
        private readonly Timer _timer;

        public CTimer(CTimerCallbackFunction callback, object userSpecific, long dueTime)
            : this(callback, userSpecific, dueTime, Timeout.Infinite) { }

        public CTimer(CTimerCallbackFunction callback, object userSpecific, long dueTime, long repeatPeriod)
        {
            _timer = new Timer(state => callback(state), userSpecific, dueTime, repeatPeriod);
        }

        public void Stop() => _timer.Dispose();
    }

    public static class CrestronEthernetHelper
    {
        public enum ETHERNET_PARAMETER_TO_GET { GET_MAC_ADDRESS }

        /// <summary>This machine's MAC address (the first running interface that has one), as aa:bb:cc:dd:ee:ff.</summary>
        public static string GetEthernetParameter(ETHERNET_PARAMETER_TO_GET parameter, short adapterId)
        {
            var address = NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .OrderBy(n => n.OperationalStatus == OperationalStatus.Up ? 0 : 1)
                .Select(n => n.GetPhysicalAddress().GetAddressBytes())
                .FirstOrDefault(bytes => bytes.Length == 6 && bytes.Any(b => b != 0));
            return address == null ? string.Empty : string.Join(":", address.Select(b => b.ToString("x2")));
        }
    }

    public enum eDevicePlatform { Appliance, Server }

    public sealed class OSVersionInfo
    {
        public string Firmware => RuntimeInformation.OSDescription;
        public Version Version => Environment.OSVersion.Version;
    }

    public static class CrestronEnvironment
    {
        /// <summary>Not a control processor: this stand-in reports the server platform.</summary>
        public static eDevicePlatform DevicePlatform => eDevicePlatform.Server;

        public static OSVersionInfo OSVersion { get; } = new OSVersionInfo();
    }
}
