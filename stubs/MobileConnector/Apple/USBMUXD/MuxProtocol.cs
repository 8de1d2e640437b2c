// Part of the replacement of MobileConnector; not the maker's code. The usbmuxd stand-in compiles this file in too.
// usbmuxd's plist messages (a 16-byte little-endian header, then an XML plist) and lockdown's (a 4-byte big-endian length, then an XML plist).
using Claunia.PropertyList;
using System;
using System.Buffers.Binary;
using System.IO;
using System.Net;
using System.Text;

namespace MobileConnector.Apple.USBMUXD
{
    internal static class MuxProtocol
    {
        /// <summary>
        /// The lockdown service's port on a device.
        /// </summary>
        public const ushort LockdownPort = 62078;

        /// <summary>
        /// Where usbmuxd listens: 127.0.0.1:27015, as Apple Mobile Device Service does on Windows, or USBMUXD_SOCKET_ADDRESS.
        /// </summary>
        public static IPEndPoint Endpoint()
        {
            return IPEndPoint.Parse(Environment.GetEnvironmentVariable("USBMUXD_SOCKET_ADDRESS") ?? "127.0.0.1:27015");
        }

        /// <summary>
        /// A port in network byte order, as Connect carries it.
        /// </summary>
        public static int NetworkOrder(ushort port)
        {
            return (ushort)IPAddress.HostToNetworkOrder((short)port);
        }

        /// <summary>
        /// Writes a usbmuxd message with the given tag.
        /// </summary>
        public static void WriteMux(Stream stream, NSDictionary message, uint tag)
        {
            var body = Encoding.UTF8.GetBytes(message.ToXmlPropertyList());
            var header = new byte[16];
            BinaryPrimitives.WriteUInt32LittleEndian(header, (uint)(header.Length + body.Length));
            BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(4), 1);
            BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(8), 8);
            BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(12), tag);
            stream.Write(header);
            stream.Write(body);
        }

        /// <summary>
        /// Reads a usbmuxd message and its tag.
        /// </summary>
        public static NSDictionary ReadMux(Stream stream, out uint tag)
        {
            var header = new byte[16];
            stream.ReadExactly(header);
            tag = BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(12));
            return ReadPlist(stream, BinaryPrimitives.ReadUInt32LittleEndian(header) - (uint)header.Length);
        }

        /// <summary>
        /// Writes a lockdown message.
        /// </summary>
        public static void WriteLockdown(Stream stream, NSDictionary message)
        {
            var body = Encoding.UTF8.GetBytes(message.ToXmlPropertyList());
            var header = new byte[4];
            BinaryPrimitives.WriteUInt32BigEndian(header, (uint)body.Length);
            stream.Write(header);
            stream.Write(body);
        }

        /// <summary>
        /// Reads a lockdown message.
        /// </summary>
        public static NSDictionary ReadLockdown(Stream stream)
        {
            var header = new byte[4];
            stream.ReadExactly(header);
            return ReadPlist(stream, BinaryPrimitives.ReadUInt32BigEndian(header));
        }

        private static NSDictionary ReadPlist(Stream stream, uint length)
        {
            var body = new byte[length];
            stream.ReadExactly(body);
            return (NSDictionary)PropertyListParser.Parse(body);
        }
    }
}
