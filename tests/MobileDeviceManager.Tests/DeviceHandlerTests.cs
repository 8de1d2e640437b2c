using MobileConnector.Apple.Enums;
using MobileConnector.Helpers;
using MobileDeviceManager.Models;
using System;
using System.IO;
using System.Linq;
using System.Net;
using Usbmuxd;
using Xunit;

namespace MobileDeviceManager.Tests
{
    /// <summary>
    /// The jobs of DeviceHandler, through AppleHelper and the usbmuxd stand-in. One class, so that the tests that
    /// point USBMUXD_SOCKET_ADDRESS at their own stand-in run one at a time.
    /// </summary>
    public class DeviceHandlerTests
    {
        private static StandInServer StartStandIn(params string[] devices)
        {
            // Port 0 lets the operating system pick a free port, so the tests do not clash with a
            // real usbmuxd on 27015.
            var server = new StandInServer(new IPEndPoint(IPAddress.Loopback, 0), devices);
            server.Start();
            // Port is read only after Start, since the listener holds its chosen port only once
            // bound.
            Environment.SetEnvironmentVariable("USBMUXD_SOCKET_ADDRESS", $"127.0.0.1:{server.Port}");
            return server;
        }

        [Fact]
        public void AutoEnableWifi_TurnsOnWifiConnectionsOfADeviceOnUsb()
        {
            var server = StartStandIn("00008030-001A2B3C4D5E6F70,Test iPhone,USB", "00008101-000A1B2C3D4E5F60,Test iPad,Network");
            try
            {
                var helper = new AppleHelper(null);
                var devices = helper.TryListDevices();
                var usb = Assert.Single(devices, x => x.ConnectionType == ConnectionMedium.USB);
                var network = Assert.Single(devices, x => x.ConnectionType == ConnectionMedium.Network);
                Assert.Equal(("Test iPhone", "Test iPad"), (usb.DeviceName, network.DeviceName));

                var device = new DeviceHandler() { UDID = usb.SerialNumber };
                Assert.False(device.CheckIfWifiEnabled(usb, helper));
                device.TryEnableWifiConnections(usb, helper);
                Assert.True(device.CheckIfWifiEnabled(usb, helper));
                Assert.False(new DeviceHandler().CheckIfWifiEnabled(network, helper));
            }
            finally
            {
                server.Stop();
            }
        }

        [Fact]
        public void CheckIfTrusted_FollowsThePairRecord()
        {
            var folder = Path.Combine("C:", "ProgramData", "Apple", "Lockdown");
            var device = new DeviceHandler() { UDID = "00008030-00112233445566EE" };
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, device.UDID + ".plist"), "<plist/>");
            device.CheckIfTrusted();
            Assert.True(device.Trusted);

            File.Delete(Path.Combine(folder, device.UDID + ".plist"));
            device.CheckIfTrusted();
            Assert.False(device.Trusted);
        }

        [Fact]
        public void WhenTheServiceStopsAnswering_NothingIsListedAndWifiReadsOff()
        {
            var server = StartStandIn("00008030-001A2B3C4D5E6F70,Test iPhone,USB");
            var helper = new AppleHelper(null);
            var usb = helper.TryListDevices().Single();
            // With the listener stopped, each later connection fails and the helper's catch blocks
            // return false or an empty list.
            server.Stop();

            var device = new DeviceHandler() { UDID = usb.SerialNumber };
            device.TryEnableWifiConnections(usb, helper);
            Assert.False(device.CheckIfWifiEnabled(usb, helper));
            Assert.Empty(helper.TryListDevices());
        }
    }
}
