// Stand-in for the 3500 instrument, which is not available here: its state, set by the example
// host and the tests, and read and changed by the stand-in channels in UpgradeUtility.cs.
using System.Collections.Generic;
using Evritor.CommonServices;

namespace Evritor.UpgradeUtility
{
    public class StandInDevice
    {
        public string Type { get; set; } = "";
        public string IP { get; set; } = "";
        public int FWNumeric { get; set; }
        public DeviceMode Mode { get; set; }
        public bool Responding { get; set; } = true;
        public bool AcceptsConfigMode { get; set; } = true;
        public bool HttpServerOn { get; set; } = true;
        public bool FirmwareBad { get; set; }
        public bool CorruptStatus { get; set; }
        public int LargestTftpBlock { get; set; } = 512;
        public byte[] DownloadedImage { get; set; }
        public byte[] InstalledImage { get; set; }
        public int RestartCount { get; private set; }
        public Dictionary<int, int> Registers { get; } = new Dictionary<int, int>();

        public bool Answers(string ip)
        {
            return Responding && (IP == ip);
        }

        /// <summary>
        /// Restarts at once into normal mode, installing a downloaded image.
        /// </summary>
        public void Restart()
        {
            Mode = DeviceMode.Normal;
            if (DownloadedImage != null)
            {
                InstalledImage = DownloadedImage;
                DownloadedImage = null;
            }

            RestartCount++;
        }
    }
}
