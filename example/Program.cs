// Example host: does the upgrade utility's part. Finds the plug-ins with MEF in the folder it runs
// from, picks them by DeviceType "3500" and runs them on a StandInDevice.
using System.ComponentModel;
using System.ComponentModel.Composition.Hosting;
using Evritor.CommonServices;
using Evritor.UpgradePluginContract;
using Evritor.UpgradeUtility;

if (args.Length < 1)
{
    Console.Error.WriteLine("usage: dotnet run --project example -- <firmware file> [device type] [firmware number in hex]");
    return 1;
}

string file = Path.GetFullPath(args[0]);
string type = args.Length > 1 ? args[1] : "3504";
int firmware = args.Length > 2 ? Convert.ToInt32(args[2], 16) : 0x341;

using var container = new CompositionContainer(new DirectoryCatalog(AppContext.BaseDirectory));
T Pick<T>() => container.GetExports<T, IDictionary<string, object>>().Single(e => Equals(e.Metadata["DeviceType"], "3500")).Value;
IBootUpgradePlugin boot = Pick<IBootUpgradePlugin>();
IFirmwareUpgradePlugin upgrade = Pick<IFirmwareUpgradePlugin>();

var data = new FirmwareUpgradeData { DeviceInfo = new DeviceInfo { Type = type, IP = "127.0.0.1", FWNumeric = firmware } };
var device = new StandInDevice { Type = type, IP = "127.0.0.1", FWNumeric = firmware };
boot.Initialise(data);
Console.WriteLine("Upgrade name: " + boot.UpgradeName);
Console.WriteLine("Boot upgrade supported: " + boot.SupportsBootUpgrade);
Console.WriteLine("Cloning supported: " + boot.SupportsCloning);
Console.WriteLine("Comms configuration retained: " + boot.DoesDeviceAlwaysAutomaticallyRetainCommsConfiguration());

var worker = new BackgroundWorker { WorkerReportsProgress = true };
upgrade.Initialise(data, new UpgradeOptions { DeviceUpgradeRqd = true }, new IniFileAvailableFirmwareUpgradeData { DeviceFile = Path.GetFileName(file) }, Path.GetDirectoryName(file), device, worker, new UIFirmwareupgradedata());
Console.WriteLine("Upgrading " + upgrade.UpgradeName + " (each restart waits 50 s)");

// Progress reports and the result are handled in order on the worker's thread.
SynchronizationContext.SetSynchronizationContext(new InlineContext());
bool succeeded = false;
using var done = new ManualResetEventSlim();
worker.ProgressChanged += (sender, e) => Console.WriteLine($"{e.ProgressPercentage,3} % {e.UserState}");
worker.DoWork += (sender, e) => e.Result = upgrade.Execute_Upgrade();
worker.RunWorkerCompleted += (sender, e) =>
{
    succeeded = e.Error == null && (bool)e.Result;
    done.Set();
};
worker.RunWorkerAsync();
done.Wait();

Console.WriteLine("Firmware upgrade " + (succeeded ? "succeeded" : "failed"));
Console.WriteLine("Device restarts: " + device.RestartCount);
Console.WriteLine("Installed image: " + (device.InstalledImage?.Length ?? 0) + " bytes");
return succeeded ? 0 : 1;

/// <summary>
/// Runs what the worker posts at once, on the thread that posts it.
/// </summary>
class InlineContext : SynchronizationContext
{
    public override void Post(SendOrPostCallback callback, object state) => callback(state);
}
