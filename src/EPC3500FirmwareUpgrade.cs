using System;
using System.Linq;
using System.ComponentModel.Composition;
using System.ComponentModel;
using Evritor.UpgradePluginContract;
using Evritor.CommonServices;
using Evritor.UpgradeUtility;

namespace Evritor.EPC3500UpgradePlugin
{
    #region C# DLL Stuff
    /// <summary>
    /// Exported for device type "3500", the same key used by the boot-upgrade plug-in.
    /// </summary>
    [Export(typeof(IFirmwareUpgradePlugin))]
    [ExportMetadata("DeviceType", "3500")]
    public class EPC3500FirmwareUpgrade : IFirmwareUpgradePlugin
    {
        protected override string GetDeviceName()
        {
            if ((_firmwareUpgradeDeviceInfo != null) && (_firmwareUpgradeDeviceInfo.DeviceInfo != null) && (_firmwareUpgradeDeviceInfo.DeviceInfo.Type != String.Empty))
            {
                return _firmwareUpgradeDeviceInfo.DeviceInfo.Type;
            }

            return "3500";
        }

        protected override string GetUpgradeName()
        {
            return GetDeviceName() + " Firmware";
        }

        protected override bool DoesDeviceSupportCommsConfigPassword()
        {
            return true;
        }

        protected override bool DHCP_SelfAssigned_LinkLocal_Address_Handling_DoesDeviceSupportOrRequireSwitchingtoStaticIP()
        {
            return false;
        }

        public override bool DoesDeviceAlwaysAutomaticallyRetainCommsConfiguration()
        {
            return true;
        }

        protected override int GetMinimumDeviceRebootTimeInSeconds()
        {
            // The caller waits at least 50 seconds after a reboot before it expects the device to
            // answer again.
            return 50;
        }

        protected override int GetDefaultTFTPBlockSize()
        {
            //The block size won't work on all references, to make the firmware upgrade more reliable,
            //do a smaller TFTP MSS (Maximum Segment Size) - 
            //The larger this is, the faster the upgrade, but may not work for some references.
            return 64;
            
        }

        protected override bool GetReduceTFTPBlockSizeOnRetry()
        {
            // On a retry the TFTP transfer may step down from the default block size.
            return true;
        }

        protected bool GetFirmwareUpgradeRequiresFUAfterTFTPDownload()
        {
            //Hopefully all new or updated references have the fix for this bug where the Firmware upgrade does not start automatically.
            //What it looks like is if a Super-dongle is inserted when its updating - if the super dongle is inserted after its booted
            //to indicate the firmware has been uploaded using TFTP then the firmware upgrade does not start.

            //On 3504, first launched with version 03.41, the behaviour has been seen to be intermittent - sometimes this problem seen
            //sometimes not !!!
            //The real fix will be in the firmware code to check for the change of state that the super dongle is inserted properly.

            //See Mantis Issue 16060 - Automatic transition to FU Mode after successful TFTP Firmware Upgrade Download not happening on NG

            //At the moment the easiest way to workaround this is just to force the instrument to do the upgrade, and issue same command to
            //force the firmware upgrade.

            // The fix has been implemented for 4.x series firmware to earlier firmware versions such as 03.41 is not done as not really
            // the right thing to do at the moment, unless there is demand, so these references will have this bug, and actions will need
            // to be taken to force firmware upgrade via support until such time as problem happens frequently enough for us to be
            // motivated to do the work.

            if ((_firmwareUpgradeDeviceInfo.DeviceInfo.FWNumeric & 0xFF0) >= 0x400)
            {
                //An explicit Firmware upgrade is required after the TFTP Download:
                return true;
            }

            //An explicit Firmware upgrade is not required after the TFTP Download:
            return false;
        }

        /// <summary>
        /// This returns the memory address used to read/write whether the comms config password is required on the 3500
        /// The 2200/2400 series Controllers uses a different address from the 3500/nanodac, so we will use this.
        /// </summary>
        protected override int GetCommsPasswordSetAddress()
        {
            return 129;
        }

        /// <summary>
        /// This tells us whether we need to keep polling the device to find out if it supports comms config password or not
        /// after it has been promoted to config mode.
        /// 
        /// On 3500, as it takes quite a few seconds after powering on to respond, we need to do this
        /// </summary>
        protected override bool KeepWaitingUntilInstrumentRespondsWithWhetherCommsPasswordIsSet()
        {
            return true;
        }

        public override bool Execute_Upgrade()
        {
            try
            {
                string logAndStatus = string.Empty;
                bool deviceFirmwareUpgradeSuccess = false;

                // The loop makes at most three attempts and stops at the first success. Attempts 0
                // and 1 restart the device before the next try. Attempt 2 only asks for a manual
                // power cycle.
                for (int retryCount = 0; ((retryCount < 3) && (!deviceFirmwareUpgradeSuccess)); retryCount++)
                {
                    //New to this version - check if a device upgrade is required if the system firmware is incorrect.
                    if (_upgradeOptions.DeviceUpgradeRqd || _upgradeOptions.DeviceDowngrade)
                    {
                        deviceFirmwareUpgradeSuccess = Perform_Device_Firmware_Upgrade(_iniFileAvailableFirmwareUpgradeData.DeviceFile, _firmwareUpgradeDeviceInfo, _backgroundWorker, _uiFirmwareUpgradeData);
                    }

                    if (!deviceFirmwareUpgradeSuccess)
                    {
                        if (retryCount < 2)
                        {
                            if (retryCount < 1)
                            {
                                logAndStatus = "Firmware Upgrade Step 2: Restarting " + this.GetDeviceName() + " and trying again";
                            }
                            else
                            {
                                logAndStatus = "Firmware Upgrade Step 2: Restarting " + this.GetDeviceName() + " and retrying again using a different process";
                            }

                            UpdateLogInfoAndProgressInfo(logAndStatus, logAndStatus, 40);
                            LogManager.WriteMessage(logAndStatus);

                            // A restart through config mode is preferred here. Entering and then
                            // exiting config mode reboots the device, and WaitForDeviceToReset
                            // blocks until it comes back.
                            if (_eurombusOPCService.PutTheDeviceIntoConfigMode(_firmwareUpgradeDeviceInfo))
                            {
                                _eurombusOPCService.ExitConfigMode(_firmwareUpgradeDeviceInfo);
                                WaitForDeviceToReset("Firmware Upgrade Step 2", 41);
                            }
                            else
                            {
                                //Forcibly reset the device using a HTTP Command to initiate the reset - this will mean CRC errors and bad data is less likely to get into the message
                                //(which may happen with Eurombus command to reset - its async).
                                ResetDeviceUsingHTTPAndWait("Firmware Upgrade Step 2", 41);
                            }
                        }
                        else
                        {
                            // The third failure makes no further reset. The loop ends after this,
                            // and the method reports failure.
                            logAndStatus = "Firmware Upgrade Step 2: Try manually power cycling the " + this.GetDeviceName() + " and trying again";
                            UpdateLogInfoAndProgressInfo(logAndStatus, logAndStatus, 52);
                            LogManager.WriteMessage(logAndStatus);
                        }
                    }
                }

                return deviceFirmwareUpgradeSuccess;
            }
            catch (Exception ex)
            {
                // Any exception ends all retries and is reported as a failed upgrade rather than
                // passed to the host.
                LogManager.WriteErrorLog(GetUpgradeName(), "Execute_Upgrade", ex);
                return false;
            }

        }

        /// <summary>
        /// Perform the device firmware upgrade
        /// </summary>
        /// <returns></returns>
        protected override bool Perform_Device_Firmware_Upgrade(string firmwarefilename, FirmwareUpgradeData item, BackgroundWorker worker, UIFirmwareupgradedata uiFirmwareData)
        {
            string logAndStatus;
            bool returnValue;

            try
            {
                logAndStatus = "Firmware Upgrade Step 1: Sending Device Upgrade to the " + this.GetDeviceName();
                UpdateLogInfoAndProgressInfo(logAndStatus, logAndStatus, 50);
                LogManager.WriteMessage(logAndStatus);

                // Config mode must be entered before the HTTP server is enabled and the TFTP
                // transfer starts. The device accepts neither outside that mode.
                if (_eurombusOPCService.PutTheDeviceIntoConfigMode(_firmwareUpgradeDeviceInfo))
                {
                    _eurombusOPCService.EnableHTTPServer(_firmwareUpgradeDeviceInfo, true);

                    if (_tftpManager.DoTFTPUpgrade(_firmwareUPFExtractPath, "device", item.DeviceInfo.IP, firmwarefilename, _eurombusOPCService, item, GetDefaultTFTPBlockSize(), GetReduceTFTPBlockSizeOnRetry()))
                    {
                        LogManager.WriteMessage("Firmware Upgrade Step 1: Successfully sent Device Upgrade to the " + this.GetDeviceName());

                        // On 4.x firmware the device does not always start flashing on its own
                        // after the download, so FU mode is forced here. Older firmware reboots by
                        // leaving config mode instead.
                        if (GetFirmwareUpgradeRequiresFUAfterTFTPDownload())
                        {
                            logAndStatus = "Firmware Upgrade Step 2: Starting Firmware Upgrade...";
                            UpdateLogInfoAndProgressInfo(logAndStatus, logAndStatus, 60);
                            LogManager.WriteMessage(logAndStatus);

                            _eurombusOPCService.PutTheDeviceinFirmwareUpgradeMode(item, true);
                        }
                        else
                        {
                            //New to this upgrade as the NG Hack is for 3504, and work differently, 
                            //this has been changed so that even though we are not resetting the device explicitly here, we do wait for the device to boot,
                            //so that we dont do another http request until we KNOW the where it is in its boot sequence.
                            base.ExitConfigModeAndWait(_firmwareUpgradeDeviceInfo, "Firmware Upgrade Step 2: Rebooting", 60);
                        }

                        // If the first password check fails it is tried once more. The second
                        // result is ignored, and the method still reports success.
                        if (!EnsureDeviceCommsConfigPasswordIsSetup("Firmware Upgrade Step 2", 75))
                        {
                            EnsureDeviceCommsConfigPasswordIsSetup("Firmware Upgrade Step 2", 75);
                        }

                        // Success is returned once TFTP succeeds, whatever the password check or
                        // device reload gives.
                        IfDeviceNotAlreadyLoadedCheckConnectivityAndLoadtheDevice("Firmware Upgrade Step 2", 78, true);
                            
                        
                        returnValue = true;
                    }
                    else
                    {
                        logAndStatus = "Firmware Upgrade Step 2: Upgrade unsuccessful - unable to send Device upgrade using TFTP";
                        UpdateLogInfoAndProgressInfo(logAndStatus, logAndStatus, 80);
                        LogManager.WriteMessage(logAndStatus);

                        // After a failed transfer, the device status is read with up to 3 retries
                        // so the failure can be explained to the user.
                        DeviceStatus currentStatus = _httpManager.GetDeviceStatusWithAutoRetries(item.DeviceInfo.IP, 3);

                        if (!_httpManager.IsHTTPDeviceStatusValid(currentStatus))
                        {
                            if (_httpManager.IsHTTPDeviceStatusReturningInvalidData(currentStatus))
                            {
                                logAndStatus = "Firmware Upgrade Step 2:The status information returned by the device appears corrupt.  Please power-cycle the device and try again";
                                UpdateLogInfoAndProgressInfo(logAndStatus, logAndStatus, 100);
                                LogManager.WriteMessage(logAndStatus);
                            }
                            else
                            {
                                logAndStatus = "Firmware Upgrade Step 2:The device is not returning any status information.  Please power-cycle the device and try again";
                                UpdateLogInfoAndProgressInfo(logAndStatus, logAndStatus, 100);
                                LogManager.WriteMessage(logAndStatus);
                            }

                            returnValue = false;
                        }
                        else if (_httpManager.IsTheFirmwareBad(currentStatus, "firmware", item.DeviceInfo.IP))
                        {
                            logAndStatus = "Firmware Upgrade Step 2: Please check your firewall settings for this application to ensure TFTP UDP ports 69 and 70 rule are open for incoming UDP connections";
                            UpdateLogInfoAndProgressInfo(logAndStatus, logAndStatus, 80);
                            LogManager.WriteMessage(logAndStatus);
                            logAndStatus = "Firmware Upgrade Step 2: You may want to also try rebooting your PC and trying again.";
                            UpdateLogInfoAndProgressInfo(logAndStatus, logAndStatus, 80);
                            LogManager.WriteMessage(logAndStatus);

                            logAndStatus = "Firmware Upgrade Step 2: Upgrade unsuccessful - the firmware status is bad";
                            UpdateLogInfoAndProgressInfo(logAndStatus, logAndStatus, 80);
                            LogManager.WriteMessage(logAndStatus);

                            returnValue = false;
                        }
                        else if (_httpManager.IsDeviceInFUPMode(currentStatus, item.DeviceInfo.IP, 3))
                        {
                            logAndStatus = "Firmware Upgrade Step 2: Please check your firewall settings for this application to ensure TFTP UDP ports 69 and 70 rule are open for incoming UDP connections";
                            UpdateLogInfoAndProgressInfo(logAndStatus, logAndStatus, 80);
                            LogManager.WriteMessage(logAndStatus);
                            logAndStatus = "Firmware Upgrade Step 2: You may want to also try rebooting your PC and trying again.";
                            UpdateLogInfoAndProgressInfo(logAndStatus, logAndStatus, 80);
                            LogManager.WriteMessage(logAndStatus);

                            returnValue = false;
                        }
                        else if (_httpManager.IsDeviceInConfigMode(currentStatus, item.DeviceInfo.IP, 3))
                        {
                            logAndStatus = "Firmware Upgrade Step 2: Please check your firewall settings for this application to ensure TFTP UDP ports 69 and 70 rule are open for incoming UDP connections";
                            UpdateLogInfoAndProgressInfo(logAndStatus, logAndStatus, 80);
                            LogManager.WriteMessage(logAndStatus);
                            logAndStatus = "Firmware Upgrade Step 2: You may want to also try rebooting your PC and trying again.";
                            UpdateLogInfoAndProgressInfo(logAndStatus, logAndStatus, 80);
                            LogManager.WriteMessage(logAndStatus);

                            returnValue = false;
                        }
                        else
                        {
                            // A valid status that matches none of these cases fails without any
                            // message.
                            returnValue = false;
                        }
                    }
                }
                else
                {
                    logAndStatus = "Firmware Upgrade Step 2: unable to put " + this.GetDeviceName() + " into Config Mode";
                    UpdateLogInfoAndProgressInfo(logAndStatus, logAndStatus, 80);
                    LogManager.WriteMessage(logAndStatus);

                    returnValue = false;
                }
            }
            catch (Exception ex)
            {
                // Exceptions are logged by message only, with no stack trace, and count as
                // failure. This lets Execute_Upgrade go on to its next retry.
                LogManager.WriteMessage("Exception in Perform_Device_Firmware_Upgrade() function " + ex.Message);
                returnValue = false;
            }

            return returnValue;
        }

        #endregion

    }
}
