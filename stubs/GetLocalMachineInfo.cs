// Stand-in for the PC manager's machine-info module, which can't be had here: a small working
// replacement that reads CPU, memory, temperature and network figures from WMI and .NET. The
// warranty dates and the pending driver and software counts come from the PC manager's service,
// which is not here either, so the dates stay empty and the counts are 0.
using System;
using System.Linq;
using System.Net.NetworkInformation;
using System.Text;

namespace SmartHome
{
    public class GetLocalMachineInfo
    {
        public delegate void NetStateChangedCallback(bool state);

        private long lastSent;
        private long lastReceived;
        private DateTime lastRead = DateTime.MinValue;

        /// <summary>
        /// Calls back at once with the current network state, then on each change.
        /// </summary>
        public void RegisterNetStateChangedCallback(NetStateChangedCallback callback)
        {
            callback(NetworkInterface.GetIsNetworkAvailable());
            NetworkChange.NetworkAvailabilityChanged += (sender, e) => callback(e.IsAvailable);
        }

        /// <summary>
        /// Per cent of CPU in use.
        /// </summary>
        public int GetCPUUsage()
        {
            return (int)ToLong(SystemInfo.QueryWmi("root\\cimv2", "Win32_Processor", "LoadPercentage"));
        }

        /// <summary>
        /// Per cent of physical memory in use.
        /// </summary>
        public int GetMemoryRation()
        {
            long total = ToLong(SystemInfo.QueryWmi("root\\cimv2", "Win32_OperatingSystem", "TotalVisibleMemorySize"));
            long free = ToLong(SystemInfo.QueryWmi("root\\cimv2", "Win32_OperatingSystem", "FreePhysicalMemory"));
            return total > 0 ? (int)((total - free) * 100 / total) : 0;
        }

        /// <summary>
        /// CPU temperature in °C from the thermal zone, which WMI gives in tenths of a kelvin.
        /// </summary>
        public int GetCPUTher()
        {
            long tenthsKelvin = ToLong(SystemInfo.QueryWmi("root\\WMI", "MSAcpi_ThermalZoneTemperature", "CurrentTemperature"));
            return tenthsKelvin > 0 ? (int)(tenthsKelvin / 10 - 273) : 0;
        }

        /// <summary>
        /// Bytes per second sent and received over the adapters that are up, since the last call;
        /// 0 on the first call.
        /// </summary>
        public void GetNetWorkSpeed(out long up, out long down)
        {
            up = 0;
            down = 0;
            try
            {
                IPv4InterfaceStatistics[] stats = NetworkInterface.GetAllNetworkInterfaces()
                    .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                    .Select(n => n.GetIPv4Statistics()).ToArray();
                long sent = stats.Sum(s => s.BytesSent);
                long received = stats.Sum(s => s.BytesReceived);
                DateTime now = DateTime.Now;
                double seconds = (now - lastRead).TotalSeconds;
                if (lastRead != DateTime.MinValue && seconds > 0)
                {
                    up = Math.Max(0, (long)((sent - lastSent) / seconds));
                    down = Math.Max(0, (long)((received - lastReceived) / seconds));
                }
                lastSent = sent;
                lastReceived = received;
                lastRead = now;
            }
            catch (Exception e)
            {
                LogHelper.Info(e.Message);
            }
        }

        public void GetWarrantyInfo(StringBuilder start, StringBuilder end)
        {
        }

        public int GetUpdateDriver()
        {
            return 0;
        }

        public int GetUpdateSoftware()
        {
            return 0;
        }

        private static long ToLong(string value)
        {
            long number;
            return long.TryParse(value, out number) ? number : 0;
        }
    }
}
