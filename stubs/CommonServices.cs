// Stand-in for the host's Evritor.CommonServices assembly, which is not available here: only the
// members that the 3500 plug-ins and the stand-in contract use.
using System;

namespace Evritor.CommonServices
{
    public class DeviceInfo
    {
        public string Type { get; set; } = "";
        public string IP { get; set; } = "";
        public int FWNumeric { get; set; }
    }

    public class FirmwareUpgradeData
    {
        public DeviceInfo DeviceInfo { get; set; }
    }

    public enum DeviceMode
    {
        Normal,
        Config,
        FirmwareUpgrade
    }

    /// <summary>
    /// The status that the device's HTTP server returns.
    /// </summary>
    public class DeviceStatus
    {
        public DeviceMode Mode { get; set; }
        public bool FirmwareBad { get; set; }
        public bool Corrupt { get; set; }
    }

    public static class LogManager
    {
        public static void WriteMessage(string message)
        {
            Console.Error.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + message);
        }

        public static void WriteErrorLog(string source, string method, Exception exception)
        {
            WriteMessage(source + " " + method + ": " + exception);
        }
    }
}
