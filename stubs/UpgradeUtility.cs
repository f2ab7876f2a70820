// Stand-in for the host's Evritor.UpgradeUtility assembly, which is not available here: the upgrade
// settings and the three channels to the instrument (Modbus/OPC, TFTP, HTTP), each working on a
// StandInDevice instead of the network. A call reaches the device only when its IP matches and it
// is responding.
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Evritor.CommonServices;
using Evritor.UpgradePluginContract;

namespace Evritor.UpgradeUtility
{
    public class UpgradeOptions
    {
        public bool DeviceUpgradeRqd { get; set; }
        public bool DeviceDowngrade { get; set; }
    }

    public class IniFileAvailableFirmwareUpgradeData
    {
        public string DeviceFile { get; set; }
    }

    public class UIFirmwareupgradedata
    {
        public string Status { get; set; }
        public List<string> Log { get; } = new List<string>();
    }

    public class EurombusOPCService
    {
        private readonly StandInDevice _device;

        public EurombusOPCService(StandInDevice device)
        {
            _device = device;
        }

        public bool IsDeviceResponding(FirmwareUpgradeData item)
        {
            return _device.Answers(item.DeviceInfo.IP);
        }

        public bool PutTheDeviceIntoConfigMode(FirmwareUpgradeData item)
        {
            if (!IsDeviceResponding(item) || !_device.AcceptsConfigMode)
            {
                return false;
            }

            _device.Mode = DeviceMode.Config;
            return true;
        }

        /// <summary>
        /// Leaving config mode restarts the device.
        /// </summary>
        public void ExitConfigMode(FirmwareUpgradeData item)
        {
            if (IsDeviceResponding(item) && (_device.Mode == DeviceMode.Config))
            {
                _device.Restart();
            }
        }

        public void EnableHTTPServer(FirmwareUpgradeData item, bool enable)
        {
            if (IsDeviceResponding(item) && (_device.Mode == DeviceMode.Config))
            {
                _device.HttpServerOn = enable;
            }
        }

        /// <summary>
        /// Firmware upgrade mode installs the downloaded image, then the device restarts.
        /// </summary>
        public void PutTheDeviceinFirmwareUpgradeMode(FirmwareUpgradeData item, bool force)
        {
            if (IsDeviceResponding(item))
            {
                _device.Mode = DeviceMode.FirmwareUpgrade;
                _device.Restart();
            }
        }

        /// <summary>
        /// Returns null when the device does not answer.
        /// </summary>
        public int? ReadRegister(FirmwareUpgradeData item, int address)
        {
            if (!IsDeviceResponding(item))
            {
                return null;
            }

            return _device.Registers.GetValueOrDefault(address);
        }

        public bool WriteRegister(FirmwareUpgradeData item, int address, int value)
        {
            if (!IsDeviceResponding(item))
            {
                return false;
            }

            _device.Registers[address] = value;
            return true;
        }

        public void ReadDeviceInfo(FirmwareUpgradeData item)
        {
            item.DeviceInfo = new DeviceInfo { Type = _device.Type, IP = _device.IP, FWNumeric = _device.FWNumeric };
        }
    }

    public class TFTPManager
    {
        private readonly StandInDevice _device;

        public TFTPManager(StandInDevice device)
        {
            _device = device;
        }

        /// <summary>
        /// Sends extractPath/fileName to the device, which takes it only in config mode and only in
        /// blocks no larger than its limit; up to 3 tries, halving the block size between tries
        /// when asked to.
        /// </summary>
        public bool DoTFTPUpgrade(string extractPath, string remoteFile, string ip, string fileName, EurombusOPCService opcService, FirmwareUpgradeData item, int blockSize, bool reduceBlockSizeOnRetry)
        {
            string path = Path.Combine(extractPath, fileName);
            if (!File.Exists(path))
            {
                return false;
            }

            byte[] image = File.ReadAllBytes(path);
            for (int attempt = 0; attempt < 3; attempt++)
            {
                if (_device.Answers(ip) && (_device.Mode == DeviceMode.Config) && (blockSize <= _device.LargestTftpBlock))
                {
                    _device.DownloadedImage = image;
                    return true;
                }

                if (reduceBlockSizeOnRetry)
                {
                    blockSize /= 2;
                }
            }

            return false;
        }
    }

    public class HTTPManager
    {
        private readonly StandInDevice _device;

        public HTTPManager(StandInDevice device)
        {
            _device = device;
        }

        private bool ServerAnswers(string ip)
        {
            return _device.Answers(ip) && _device.HttpServerOn;
        }

        /// <summary>
        /// Returns null when the device's HTTP server does not answer after the given number of
        /// tries, one WaitSecond apart.
        /// </summary>
        public DeviceStatus GetDeviceStatusWithAutoRetries(string ip, int retries)
        {
            for (int attempt = 1; attempt <= retries; attempt++)
            {
                if (ServerAnswers(ip))
                {
                    return new DeviceStatus { Mode = _device.Mode, FirmwareBad = _device.FirmwareBad, Corrupt = _device.CorruptStatus };
                }

                if (attempt < retries)
                {
                    Thread.Sleep(UpgradePlugin.WaitSecond);
                }
            }

            return null;
        }

        public void ResetDevice(string ip)
        {
            if (ServerAnswers(ip))
            {
                _device.Restart();
            }
        }

        public bool IsHTTPDeviceStatusValid(DeviceStatus status)
        {
            return (status != null) && !status.Corrupt;
        }

        public bool IsHTTPDeviceStatusReturningInvalidData(DeviceStatus status)
        {
            return (status != null) && status.Corrupt;
        }

        public bool IsTheFirmwareBad(DeviceStatus status, string component, string ip)
        {
            return status.FirmwareBad;
        }

        public bool IsDeviceInFUPMode(DeviceStatus status, string ip, int retries)
        {
            return status.Mode == DeviceMode.FirmwareUpgrade;
        }

        public bool IsDeviceInConfigMode(DeviceStatus status, string ip, int retries)
        {
            return status.Mode == DeviceMode.Config;
        }
    }
}
