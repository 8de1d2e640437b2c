/*
 * Finds connected devices and keeps a UI-bound list of them up to date, together with a
 * timestamped log. Discovery comes from two sources: a timed loop that asks the helper for its
 * device list, and a WMI device-change watcher that scans PnP entities for matching USB IDs. Both
 * feed HandleDevice. HandleDevice merges each device with any existing entry, checks trust, and
 * refreshes name and Wi-Fi state. Collection changes and log lines are marshalled to the
 * dispatcher because scans run off the UI thread.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MobileConnector.Apple;
using MobileConnector.Apple.Enums;
using MobileConnector.Apple.USBMUXD;
using MobileConnector.Helpers;
using MobileDeviceManager.Models;
using SharedUtilities;
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Management;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace MobileDeviceManager.ViewModels
{
    partial class DeviceManagerVM : ObservableObject
    {
        [ObservableProperty]
        ObservableCollection<DeviceHandler> _devices;

        [ObservableProperty]
        ObservableCollection<string> _infoLines = new ObservableCollection<string>();

        /// <summary>
        /// Built with the synchronization context of the thread that constructs the view model.
        /// </summary>
        AppleHelper _helper;


        /// <summary>
        /// Holds the token source of the most recently started scan loop, so StopAutoScan cancels
        /// only that loop.
        /// </summary>
        CancellationTokenSource _cts;

        ManagementEventWatcher _usbConnectWatcher;

        [ObservableProperty]
        bool _autoScan = true;

        [ObservableProperty]
        bool _autoEnableWifi = true;

        [ObservableProperty]
        int _scanIntervalSeconds = 10;

        public DeviceManagerVM()
        {
            LogInfo("Device manager started");

            _devices = new ObservableCollection<DeviceHandler>();

            _helper = new AppleHelper(SynchronizationContext.Current);

            // Each matching event leads to a full PnP entity scan; the event's own data is not
            // inspected.
            _usbConnectWatcher = new ManagementEventWatcher(new WqlEventQuery("SELECT * FROM Win32_DeviceChangeEvent WHERE EventType = 2"));
            _usbConnectWatcher.Start();
            _usbConnectWatcher.EventArrived += _usbConnectWatcher_EventArrived;

            // Setting the field directly does not raise OnAutoScanChanged, so the first loop is
            // started explicitly.
            if (_autoScan)
                StartAutoScan();

        }

        private async void _usbConnectWatcher_EventArrived(object sender, EventArrivedEventArgs e)
        {
            var searcher = new ManagementObjectSearcher("SELECT * FROM Win32_PnPEntity");
            foreach (var obj in searcher.Get())
            {
                var deviceID = obj["DeviceID"] as string;
                if (deviceID == null)
                    continue;
                // Matches device IDs with vendor 05AC and takes everything after the final
                // backslash as the serial.
                var match = Regex.Match(deviceID, @"^USB\\VID_05AC&PID_.+\\(.+)$");
                if (!match.Success)
                {
                    continue;
                }
                string? udid = match.Groups[1].Value;
                if (string.IsNullOrEmpty(udid))
                {
                    continue;
                }
                switch (udid.Length)
                {
                    // A 24-character serial becomes the first 8 characters, a hyphen, then the
                    // remaining 16, giving 25 characters.
                    case 24:
                        udid = udid.Substring(0, 8) + "-" + udid.Substring(8, udid.Length - 8);
                        break;
                    // 40-character serials are only lowercased; every other length is skipped.
                    case 40:
                        udid = udid.ToLower();
                        break;
                    default:
                        continue;
                }


                var device = new DeviceHandler() { UDID = udid };
                await HandleDevice(device);
            }
        }
        void LogInfo(string message)
        {
            if (string.IsNullOrEmpty(message))
                return;
            // Posted without waiting, so a line may appear after the caller has moved on; empty
            // messages are dropped.
            Application.Current.Dispatcher.InvokeAsync(() => InfoLines.Add($"{DateTime.Now}: {message}"));
        }

        private async void StartAutoScan()
        {
            // Each loop captures its own token source, so replacing _cts later does not affect an
            // already running loop's check.
            var cts = new CancellationTokenSource();
            _cts = cts;
            await Task.Run(async () =>
            {
                while (!cts.Token.IsCancellationRequested)
                {
                    await ScanForDevices();
                    try
                    {
                        // With the default 10 seconds this waits 10000 ms. Cancellation ends the
                        // wait early, and the loop exits.
                        await Task.Delay(ScanIntervalSeconds * 1000, cts.Token); // Wait for the scan interval unless canceled
                    }
                    catch (TaskCanceledException)
                    {
                        break; // Exit loop when canceled
                    }
                }
            }, cts.Token);
        }

        private void StopAutoScan()
        {
            _cts?.Cancel();
        }

        [RelayCommand]
        async Task ScanForDevices()
        {
            LogInfo("Scanning for available devices");

            foreach (var muxDevice in _helper.TryListDevices())
            {
                var device = new DeviceHandler() { UDID = muxDevice.SerialNumber };
                await HandleDevice(device);
            }
            // Any known device not currently listed over USB is marked as not Wi-Fi enabled,
            // because Wi-Fi state is only read over USB.
            foreach (var device in Devices)
            {
                USBMUXDDeviceHandler? lookup = _helper.TryListDevices().FirstOrDefault(x => x.ConnectionType == ConnectionMedium.USB && x.SerialNumber == device.UDID);
                if (lookup == null)
                    device.WifiEnabled = false;
            }

        }


        async Task HandleDevice(DeviceHandler device)
        {
            if (DesignerProperties.GetIsInDesignMode(new DependencyObject()))
                return;
            if (device == null || string.IsNullOrEmpty(device.UDID))
                return;
            // Reusing the instance already in Devices makes the updates below change the bound
            // object rather than a copy.
            var existing = Devices.FirstOrDefault(x => x.UDID == device.UDID);
            if (existing != null)
                device = existing;

            device.CheckIfTrusted();

            // Untrusted devices are logged and never added to Devices.
            if (!device.Trusted)
            {
                LogInfo($"Device '{device.UDID}' ({device.Name}) is not trusted (paired), please reconnect via USB and accept trust prompt");
                return;
            }

            foreach (var muxDevice in _helper.TryListDevices())
            {
                // A device can appear more than once in the list, for example over USB and over
                // the network, so every matching entry is applied.
                if (muxDevice.SerialNumber == device.UDID)
                {
                    device.Name = muxDevice.DeviceName;

                    if (AutoEnableWifi)
                        device.TryEnableWifiConnections(muxDevice, _helper);

                    if (muxDevice.ConnectionType == ConnectionMedium.USB)
                    {
                        device.WifiEnabled = device.CheckIfWifiEnabled(muxDevice, _helper);
                    }
                }
            }

            if (!Devices.Any(x => x.UDID == device.UDID))
            {
                LogInfo($"Discovered device '{device.UDID}'");
                // Added through the dispatcher because Devices is bound to the UI and this may run
                // on a worker or WMI thread.
                await Application.Current.Dispatcher.InvokeAsync(() => Devices.Add(device));
            }
        }
    }
}
