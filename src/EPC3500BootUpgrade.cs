using System;
using System.ComponentModel.Composition;
using System.Linq;
using Evritor.UpgradePluginContract;
using Evritor.CommonServices;

namespace Evritor.EPC3500UpgradePlugin
{
    /// <summary>
    /// MEF exports this class as the boot-upgrade plug-in for device type "3500"; the host selects
    /// plug-ins by this metadata value, so it has to match the firmware plug-in's export.
    /// </summary>
    [Export(typeof(IBootUpgradePlugin))]
    [ExportMetadata("DeviceType", "3500")]
    public class EPC3500BootUpgrade : IBootUpgradePlugin
    {
        protected override bool DeviceSupports_Cloning()
        {
            return true;
        }

        protected override bool DeviceSupports_BootUpgrade()
        {
            // Boot upgrade is reported as unsupported for this device, but cloning is supported.
            return false;
        }

        protected override string GetDeviceName()
        {
            // The reported device type wins over the fixed name, but an empty Type falls back to
            // "3500". A null Type also passes this check and is returned as it is.
            if ((_firmwareUpgradeDeviceInfo != null) && (_firmwareUpgradeDeviceInfo.DeviceInfo != null) && (_firmwareUpgradeDeviceInfo.DeviceInfo.Type != string.Empty))
            {
                return _firmwareUpgradeDeviceInfo.DeviceInfo.Type;
            }

            return "3500";
        }

        protected override string GetUpgradeName()
        {
            return GetDeviceName() + " Boot Upgrade";
        }

        protected override bool DoesDeviceSupportCommsConfigPassword()
        {
            return true;
        }

        /// <summary>
        /// Returning false means a device with a DHCP self-assigned link-local address is not
        /// switched to a static IP before the upgrade.
        /// </summary>
        protected override bool DHCP_SelfAssigned_LinkLocal_Address_Handling_DoesDeviceSupportOrRequireSwitchingtoStaticIP()
        {
            return false;
        }

        public override bool DoesDeviceAlwaysAutomaticallyRetainCommsConfiguration()
        {
            return true;
        }

        /// <summary>
        /// This returns the memory address used to read/write whether the comms config password is required on the 3500
        /// The 2200/2400 series Controllers uses a different address from the 3500/nanodac, so we will use this.
        /// </summary>
        protected override int GetCommsPasswordSetAddress()
        {
            // Register address 129 holds the comms config password flag for this device family;
            // other families use a different address.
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
            // Returning true makes the caller keep polling after entering config mode, because the
            // device is slow to answer after power-up.
            return true;
        }
    }
}
