using CommunityToolkit.Mvvm.ComponentModel;
using SharedUtilities;
using System.IO;

namespace MobileDeviceManager.Models
{
    internal partial class DeviceHandler : ObservableObject
    {
        /// <summary>
        /// The unique device identifier.
        /// </summary>
        [ObservableProperty]
        private string _UDID = "Unknown";

        /// <summary>
        /// The name of the device.
        /// </summary>
        [ObservableProperty]
        private string _name = "Unknown";

        /// <summary>
        /// Whether the device is paired with the host machine.
        /// </summary>
        [ObservableProperty]
        private bool _trusted;

        /// <summary>
        /// Whether the device has WiFi connections enabled.
        /// </summary>
        [ObservableProperty]
        private bool _wifiEnabled;

        /// <summary>
        /// Check if the device is trusted by checking for the existence of a plist file.
        /// </summary>
        public void CheckIfTrusted()
        {
            // Any exception leaves Trusted at its previous value rather than resetting it to
            // false.
            try
            {
                // Trusted depends only on whether a plist named after the UDID exists, so a UDID
                // still at its "Unknown" default looks for Unknown.plist.
                if (File.Exists(Path.Combine("C:", "ProgramData", "Apple", "Lockdown", UDID + ".plist")))
                {
                    Trusted = true;
                    return;
                }

                Trusted = false;
            }
            catch
            {
                //ignored
            }
        }

        /// <summary>
        /// Check if the device has WiFi connections enabled.
        /// </summary>
        /// <param name="muxDevice">The MUX device instance.</param>
        /// <param name="helper">The Apple helper instance.</param>
        /// <returns>TRUE if WiFi connections are enabled, false otherwise.</returns>
        public bool CheckIfWifiEnabled(MobileConnector.Apple.USBMUXD.USBMUXDDeviceHandler muxDevice, MobileConnector.Helpers.AppleHelper helper)
        {
            // A failed query counts as disabled; only a successful read of true returns true.
            if (helper.TryQueryInfoDomain<bool>("com.apple.mobile.wireless_lockdown", "EnableWifiConnections", muxDevice, out var val) && val)
                return true;

            return false;
        }

        /// <summary>
        /// Try to enable WiFi connections if they are disabled.
        /// </summary>
        /// <param name="muxDevice">The MUX device instance.</param>
        /// <param name="helper">The Apple helper instance.</param>
        public void TryEnableWifiConnections(MobileConnector.Apple.USBMUXD.USBMUXDDeviceHandler muxDevice, MobileConnector.Helpers.AppleHelper helper)
        {
            // A null helper skips the query and the enable attempt entirely.
            if (helper == null)
                return;

            // Enabling is attempted both when the value reads false and when it cannot be read at
            // all.
            if (!helper.TryQueryInfoDomain<bool>("com.apple.mobile.wireless_lockdown", "EnableWifiConnections", muxDevice, out var wifiSyncEnabled) || !wifiSyncEnabled)
            {
                helper.TryEnableWifiBackups(muxDevice);
                // The service restarts only in this branch, so a device already enabled causes no
                // restart.
                Utilities.TryRestartAppleMobileDeviceService();
            }
        }
    }
}
