/*
 * xUnit tests that run the 3500 plug-ins against a StandInDevice and check the device state and
 * the UI log afterwards. xUnit builds a new instance for each test, so every test starts with its
 * own device, log and temporary folder. That folder holds a five-byte image named device.upf.
 * Export finds the plug-ins through MEF, while Upgrade constructs the firmware plug-in directly
 * and runs it.
 */
using System.ComponentModel;
using System.ComponentModel.Composition.Hosting;
using Evritor.CommonServices;
using Evritor.UpgradePluginContract;
using Evritor.UpgradeUtility;
using Xunit;

namespace Evritor.EPC3500UpgradePlugin.Tests
{
    public class PluginTests : IDisposable
    {
        private static readonly byte[] Image = { 1, 2, 3, 4, 5 };
        private readonly StandInDevice _device = new StandInDevice { Type = "3504", IP = "127.0.0.1", FWNumeric = 0x341 };
        private readonly UIFirmwareupgradedata _ui = new UIFirmwareupgradedata();
        private readonly DirectoryInfo _folder = Directory.CreateTempSubdirectory();

        public PluginTests()
        {
            // WaitSecond is static and shared by every test. Setting it to zero turns each
            // Thread.Sleep in PollWhile, WaitForDeviceToReset and GetDeviceStatusWithAutoRetries
            // into an immediate return, so restart waits and polls cost nothing.
            UpgradePlugin.WaitSecond = TimeSpan.Zero;
            File.WriteAllBytes(Path.Combine(_folder.FullName, "device.upf"), Image);
        }

        public void Dispose()
        {
            _folder.Delete(true);
        }

        private static T Export<T>()
        {
            // Single throws when no export, or more than one, carries DeviceType "3500", so a
            // duplicate plug-in fails these tests.
            var container = new CompositionContainer(new AssemblyCatalog(typeof(EPC3500BootUpgrade).Assembly));
            return container.GetExports<T, IDictionary<string, object>>().Single(e => Equals(e.Metadata["DeviceType"], "3500")).Value;
        }

        private bool Upgrade(UpgradeOptions options, string file = "device.upf")
        {
            var plugin = new EPC3500FirmwareUpgrade();
            // The DeviceInfo copies the device's own IP, so StandInDevice.Answers matches and
            // every channel reaches the device.
            var data = new FirmwareUpgradeData { DeviceInfo = new DeviceInfo { Type = _device.Type, IP = _device.IP, FWNumeric = _device.FWNumeric } };
            // A default BackgroundWorker has WorkerReportsProgress false, so progress only lands
            // in _ui.Log and Status, never in ReportProgress.
            plugin.Initialise(data, options, new IniFileAvailableFirmwareUpgradeData { DeviceFile = file }, _folder.FullName, _device, new BackgroundWorker(), _ui);
            return plugin.Execute_Upgrade();
        }

        [Fact]
        public void MefFindsBothPluginsByDeviceType()
        {
            Assert.IsType<EPC3500BootUpgrade>(Export<IBootUpgradePlugin>());
            Assert.IsType<EPC3500FirmwareUpgrade>(Export<IFirmwareUpgradePlugin>());
        }

        [Fact]
        public void BootPluginNamesTheDeviceAndSupportsCloningOnly()
        {
            IBootUpgradePlugin boot = Export<IBootUpgradePlugin>();
            boot.Initialise(new FirmwareUpgradeData { DeviceInfo = new DeviceInfo { Type = "3504" } });
            Assert.Equal("3504 Boot Upgrade", boot.UpgradeName);
            boot.Initialise(new FirmwareUpgradeData { DeviceInfo = new DeviceInfo { Type = "" } });
            Assert.Equal("3500 Boot Upgrade", boot.UpgradeName);
            Assert.False(boot.SupportsBootUpgrade);
            Assert.True(boot.SupportsCloning);
            Assert.True(boot.DoesDeviceAlwaysAutomaticallyRetainCommsConfiguration());
        }

        [Fact]
        public void UpgradeBefore4xStepsDownTheBlockSizeRestartsAndSetsThePassword()
        {
            // The limit is below the default of 512, so the transfer passes only once halving
            // brings the block size down to 32. For example, a start of 128 is refused at 128 and
            // 64 and accepted at 32 on the third and last try.
            _device.LargestTftpBlock = 32;
            Assert.True(Upgrade(new UpgradeOptions { DeviceUpgradeRqd = true }));
            Assert.Equal(Image, _device.InstalledImage);
            Assert.Equal(1, _device.RestartCount);
            Assert.Contains(_ui.Log, line => line.StartsWith("Firmware Upgrade Step 2: Rebooting"));
            // Register 129 is absent at first, so ReadRegister gives 0, and the password setup
            // writes 1 there.
            Assert.Equal(1, _device.Registers[129]);
        }

        [Fact]
        public void UpgradeOn4xForcesFirmwareUpgradeMode()
        {
            _device.FWNumeric = 0x401;
            // This run sets DeviceDowngrade and leaves DeviceUpgradeRqd false.
            Assert.True(Upgrade(new UpgradeOptions { DeviceDowngrade = true }));
            Assert.Contains("Firmware Upgrade Step 2: Starting Firmware Upgrade...", _ui.Log);
            Assert.Equal(Image, _device.InstalledImage);
        }

        [Theory]
        [InlineData(true, false, "The status information returned by the device appears corrupt")]
        [InlineData(false, true, "Upgrade unsuccessful - the firmware status is bad")]
        [InlineData(false, false, "Please check your firewall settings")]
        public void FailedTransferRetriesTwiceAndDiagnosesTheStatusJustRead(bool corrupt, bool firmwareBad, string message)
        {
            _device.CorruptStatus = corrupt;
            _device.FirmwareBad = firmwareBad;
            // missing.upf is not in the folder, so DoTFTPUpgrade returns false before any try. The
            // flags choose which diagnosis the log must show.
            Assert.False(Upgrade(new UpgradeOptions { DeviceUpgradeRqd = true }, "missing.upf"));
            Assert.Equal(2, _device.RestartCount);
            Assert.Contains(_ui.Log, line => line.Contains(message));
            Assert.Contains(_ui.Log, line => line.Contains("Try manually power cycling the 3504"));
        }

        [Fact]
        public void ConfigModeRefusedRestartsByHttpReset()
        {
            // Config mode is refused while the HTTP server stays on, so the two restarts can only
            // come through HTTPManager.ResetDevice.
            _device.AcceptsConfigMode = false;
            Assert.False(Upgrade(new UpgradeOptions { DeviceUpgradeRqd = true }));
            Assert.Contains("Firmware Upgrade Step 2: unable to put 3504 into Config Mode", _ui.Log);
            Assert.Equal(2, _device.RestartCount);
        }

        [Fact]
        public void ExceptionEndsTheUpgradeAsFailure()
        {
            // Null options must end as a false result rather than an exception escaping
            // Execute_Upgrade.
            Assert.False(Upgrade(null));
        }
    }
}
