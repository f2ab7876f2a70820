// Stand-in for the host's Evritor.UpgradePluginContract assembly, which is not available here: the
// plug-in base classes with the members the 3500 plug-ins override and call, and the few public
// members the host uses to reach them. The helpers work on the device through the stand-in
// channels in UpgradeUtility.cs.
using System;
using System.ComponentModel;
using System.Threading;
using Evritor.CommonServices;
using Evritor.UpgradeUtility;

namespace Evritor.UpgradePluginContract
{
    public abstract class UpgradePlugin
    {
        /// <summary>
        /// The length of one second of every wait for the device.
        /// </summary>
        public static TimeSpan WaitSecond = TimeSpan.FromSeconds(1);

        protected FirmwareUpgradeData _firmwareUpgradeDeviceInfo;

        public string UpgradeName => GetUpgradeName();

        public void Initialise(FirmwareUpgradeData deviceInfo)
        {
            _firmwareUpgradeDeviceInfo = deviceInfo;
        }

        protected abstract string GetDeviceName();

        protected abstract string GetUpgradeName();

        protected abstract bool DoesDeviceSupportCommsConfigPassword();

        protected abstract bool DHCP_SelfAssigned_LinkLocal_Address_Handling_DoesDeviceSupportOrRequireSwitchingtoStaticIP();

        public abstract bool DoesDeviceAlwaysAutomaticallyRetainCommsConfiguration();

        protected abstract int GetCommsPasswordSetAddress();

        protected abstract bool KeepWaitingUntilInstrumentRespondsWithWhetherCommsPasswordIsSet();
    }

    public abstract class IBootUpgradePlugin : UpgradePlugin
    {
        public bool SupportsCloning => DeviceSupports_Cloning();

        public bool SupportsBootUpgrade => DeviceSupports_BootUpgrade();

        protected abstract bool DeviceSupports_Cloning();

        protected abstract bool DeviceSupports_BootUpgrade();
    }

    public abstract class IFirmwareUpgradePlugin : UpgradePlugin
    {
        protected UpgradeOptions _upgradeOptions;
        protected IniFileAvailableFirmwareUpgradeData _iniFileAvailableFirmwareUpgradeData;
        protected string _firmwareUPFExtractPath;
        protected BackgroundWorker _backgroundWorker;
        protected UIFirmwareupgradedata _uiFirmwareUpgradeData;
        protected EurombusOPCService _eurombusOPCService;
        protected TFTPManager _tftpManager;
        protected HTTPManager _httpManager;

        public void Initialise(FirmwareUpgradeData deviceInfo, UpgradeOptions upgradeOptions, IniFileAvailableFirmwareUpgradeData availableFirmware, string upfExtractPath, StandInDevice device, BackgroundWorker worker, UIFirmwareupgradedata uiData)
        {
            Initialise(deviceInfo);
            _upgradeOptions = upgradeOptions;
            _iniFileAvailableFirmwareUpgradeData = availableFirmware;
            _firmwareUPFExtractPath = upfExtractPath;
            _backgroundWorker = worker;
            _uiFirmwareUpgradeData = uiData;
            _eurombusOPCService = new EurombusOPCService(device);
            _tftpManager = new TFTPManager(device);
            _httpManager = new HTTPManager(device);
        }

        public abstract bool Execute_Upgrade();

        protected abstract bool Perform_Device_Firmware_Upgrade(string firmwarefilename, FirmwareUpgradeData item, BackgroundWorker worker, UIFirmwareupgradedata uiFirmwareData);

        protected abstract int GetMinimumDeviceRebootTimeInSeconds();

        protected abstract int GetDefaultTFTPBlockSize();

        protected abstract bool GetReduceTFTPBlockSizeOnRetry();

        protected void UpdateLogInfoAndProgressInfo(string log, string status, int percent)
        {
            _uiFirmwareUpgradeData.Log.Add(log);
            _uiFirmwareUpgradeData.Status = status;
            if (_backgroundWorker.WorkerReportsProgress)
            {
                _backgroundWorker.ReportProgress(percent, status);
            }
        }

        protected void WaitForDeviceToReset(string step, int percent)
        {
            Report(step + ": Waiting for the " + GetDeviceName() + " to restart", percent);
            Thread.Sleep(GetMinimumDeviceRebootTimeInSeconds() * WaitSecond);
            if (!_eurombusOPCService.IsDeviceResponding(_firmwareUpgradeDeviceInfo))
            {
                Report(step + ": The " + GetDeviceName() + " is not responding after the restart", percent);
            }
        }

        protected void ResetDeviceUsingHTTPAndWait(string step, int percent)
        {
            _httpManager.ResetDevice(_firmwareUpgradeDeviceInfo.DeviceInfo.IP);
            WaitForDeviceToReset(step, percent);
        }

        protected void ExitConfigModeAndWait(FirmwareUpgradeData item, string step, int percent)
        {
            _eurombusOPCService.ExitConfigMode(item);
            WaitForDeviceToReset(step, percent);
        }

        /// <summary>
        /// Sets the comms config password flag where the device supports one and it reads 0, and
        /// returns whether it is set; false when the device never answered.
        /// </summary>
        protected bool EnsureDeviceCommsConfigPasswordIsSetup(string step, int percent)
        {
            if (!DoesDeviceSupportCommsConfigPassword())
            {
                return true;
            }

            int address = GetCommsPasswordSetAddress();
            int? flag = null;
            PollWhile(() => ((flag = _eurombusOPCService.ReadRegister(_firmwareUpgradeDeviceInfo, address)) == null) && KeepWaitingUntilInstrumentRespondsWithWhetherCommsPasswordIsSet());
            bool isSet = (flag != null) && ((flag != 0) || _eurombusOPCService.WriteRegister(_firmwareUpgradeDeviceInfo, address, 1));
            Report(step + (isSet ? ": The comms config password is set up" : ": Unable to set up the comms config password"), percent);
            return isSet;
        }

        protected void IfDeviceNotAlreadyLoadedCheckConnectivityAndLoadtheDevice(string step, int percent, bool waitForDevice)
        {
            bool responding = false;
            PollWhile(() => !(responding = _eurombusOPCService.IsDeviceResponding(_firmwareUpgradeDeviceInfo)) && waitForDevice);
            if (responding)
            {
                _eurombusOPCService.ReadDeviceInfo(_firmwareUpgradeDeviceInfo);
                Report(step + ": Loaded the " + GetDeviceName(), percent);
            }
            else
            {
                Report(step + ": The " + GetDeviceName() + " is not responding", percent);
            }
        }

        /// <summary>
        /// Asks again once a WaitSecond while the device has not answered, at most
        /// GetMinimumDeviceRebootTimeInSeconds() times.
        /// </summary>
        private void PollWhile(Func<bool> notAnswered)
        {
            for (int poll = 0; notAnswered() && (poll < GetMinimumDeviceRebootTimeInSeconds()); poll++)
            {
                Thread.Sleep(WaitSecond);
            }
        }

        private void Report(string logAndStatus, int percent)
        {
            UpdateLogInfoAndProgressInfo(logAndStatus, logAndStatus, percent);
            LogManager.WriteMessage(logAndStatus);
        }
    }
}
