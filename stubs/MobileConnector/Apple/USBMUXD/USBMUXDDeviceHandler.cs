// Replacement of MobileConnector's USBMUXDDeviceHandler, written from Mobile Device Manager's calls; not the maker's code.
using MobileConnector.Apple.Enums;

namespace MobileConnector.Apple.USBMUXD
{
    /// <summary>
    /// A device as usbmuxd lists it.
    /// </summary>
    public class USBMUXDDeviceHandler
    {
        /// <summary>
        /// usbmuxd's number for the device, used to connect to it.
        /// </summary>
        public int DeviceID { get; internal set; }

        /// <summary>
        /// The unique device identifier (UDID).
        /// </summary>
        public string SerialNumber { get; internal set; } = string.Empty;

        /// <summary>
        /// The device's name, from its lockdown service.
        /// </summary>
        public string DeviceName { get; internal set; } = string.Empty;

        /// <summary>
        /// Whether usbmuxd reaches the device by USB or by the network.
        /// </summary>
        public ConnectionMedium ConnectionType { get; internal set; }
    }
}
