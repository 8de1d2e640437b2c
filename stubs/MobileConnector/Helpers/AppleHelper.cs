// Replacement of MobileConnector's AppleHelper, written from Mobile Device Manager's calls; not the maker's code.
// It talks to usbmuxd over TCP and, through it, to each device's lockdown service. It starts no TLS session
// (StartSession): it reads and sets lockdown values in the clear.
using Claunia.PropertyList;
using MobileConnector.Apple.Enums;
using MobileConnector.Apple.USBMUXD;
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Threading;

namespace MobileConnector.Helpers
{
    /// <summary>
    /// Lists the devices that usbmuxd sees, and reads and sets their lockdown values.
    /// </summary>
    public class AppleHelper
    {
        /// <summary>
        /// Creates a helper. This replacement raises no events, so it posts nothing to the context.
        /// </summary>
        /// <param name="context">The context for device events.</param>
        public AppleHelper(SynchronizationContext? context)
        {
        }

        /// <summary>
        /// Lists the devices that usbmuxd sees, each named by its lockdown service.
        /// </summary>
        /// <returns>The devices; empty when usbmuxd does not answer.</returns>
        public List<USBMUXDDeviceHandler> TryListDevices()
        {
            var devices = new List<USBMUXDDeviceHandler>();
            try
            {
                using var client = ConnectToUsbmuxd();
                var stream = client.GetStream();
                MuxProtocol.WriteMux(stream, new NSDictionary { { "MessageType", "ListDevices" } }, 1);
                foreach (NSDictionary entry in (NSArray)MuxProtocol.ReadMux(stream, out _)["DeviceList"])
                {
                    var properties = (NSDictionary)entry["Properties"];
                    devices.Add(new USBMUXDDeviceHandler
                    {
                        DeviceID = ((NSNumber)entry["DeviceID"]).ToInt(),
                        SerialNumber = properties["SerialNumber"].ToString()!,
                        ConnectionType = Enum.Parse<ConnectionMedium>(properties["ConnectionType"].ToString()!)
                    });
                }
            }
            catch
            {
                return new List<USBMUXDDeviceHandler>();
            }

            foreach (var device in devices)
            {
                if (TryQueryInfoDomain<string>(null, "DeviceName", device, out var name))
                    device.DeviceName = name;
            }
            return devices;
        }

        /// <summary>
        /// Reads a value from a device's lockdown service.
        /// </summary>
        /// <param name="domain">The lockdown domain, or null for the device's own values.</param>
        /// <param name="key">The value's key.</param>
        /// <param name="device">The device to ask.</param>
        /// <param name="value">The value, when it is there and of type T.</param>
        /// <returns>TRUE if the device gave a value of type T, false otherwise.</returns>
        public bool TryQueryInfoDomain<T>(string? domain, string key, USBMUXDDeviceHandler device, out T value)
        {
            value = default!;
            var request = new NSDictionary { { "Request", "GetValue" }, { "Key", key } };
            if (domain != null)
                request.Add("Domain", domain);

            if (!TryLockdownRequest(device, request, out var answer) || answer.ObjectForKey("Value")?.ToObject() is not T found)
                return false;

            value = found;
            return true;
        }

        /// <summary>
        /// Turns on a device's Wi-Fi connections (EnableWifiConnections in com.apple.mobile.wireless_lockdown).
        /// </summary>
        /// <param name="device">The device to change.</param>
        /// <returns>TRUE if the device took the value, false otherwise.</returns>
        public bool TryEnableWifiBackups(USBMUXDDeviceHandler device)
        {
            var request = new NSDictionary
            {
                { "Request", "SetValue" },
                { "Domain", "com.apple.mobile.wireless_lockdown" },
                { "Key", "EnableWifiConnections" },
                { "Value", true }
            };
            return TryLockdownRequest(device, request, out _);
        }

        private static bool TryLockdownRequest(USBMUXDDeviceHandler device, NSDictionary request, out NSDictionary answer)
        {
            answer = new NSDictionary();
            try
            {
                using var client = ConnectToUsbmuxd();
                var stream = client.GetStream();
                var connect = new NSDictionary
                {
                    { "MessageType", "Connect" },
                    { "DeviceID", device.DeviceID },
                    { "PortNumber", MuxProtocol.NetworkOrder(MuxProtocol.LockdownPort) }
                };
                MuxProtocol.WriteMux(stream, connect, 1);
                if (((NSNumber)MuxProtocol.ReadMux(stream, out _)["Number"]).ToInt() != 0)
                    return false;

                MuxProtocol.WriteLockdown(stream, request);
                answer = MuxProtocol.ReadLockdown(stream);
                return !answer.ContainsKey("Error");
            }
            catch
            {
                return false;
            }
        }

        private static TcpClient ConnectToUsbmuxd()
        {
            var client = new TcpClient { ReceiveTimeout = 5000, SendTimeout = 5000 };
            client.Connect(MuxProtocol.Endpoint());
            return client;
        }
    }
}
