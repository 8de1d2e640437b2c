// Replacement of MobileConnector's ConnectionMedium, written from Mobile Device Manager's calls; not the maker's code.
namespace MobileConnector.Apple.Enums
{
    /// <summary>
    /// How usbmuxd reaches a device, as its ConnectionType names it.
    /// </summary>
    public enum ConnectionMedium
    {
        USB,
        Network
    }
}
