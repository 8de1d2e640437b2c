/*
 * Turns changes to the auto-scan settings into starting or stopping the background scan loop.
 */
namespace MobileDeviceManager.ViewModels
{
    partial class DeviceManagerVM
    {
        partial void OnAutoScanChanged(bool value)
        {
            if (value)
                StartAutoScan();
            else
                StopAutoScan();
        }
        partial void OnScanIntervalSecondsChanged(int value)
        {
            LogInfo($"Auto scan interval set to {value} second(s)");
            // Stopping and restarting makes a new interval take effect at once, with an immediate
            // scan, instead of after the pending delay.
            StopAutoScan();
            if (AutoScan)
                StartAutoScan();
        }
    }
}
