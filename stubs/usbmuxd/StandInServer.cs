// A plain stand-in for Apple Mobile Device Service (usbmuxd) and the iPhones and iPads behind it; not Apple's code.
// It answers ListDevices and Connect and, after a Connect to port 62078, a device's lockdown GetValue and SetValue,
// from values that it keeps in memory. It has no TLS, pairing or other device services.
using Claunia.PropertyList;
using MobileConnector.Apple.USBMUXD;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace Usbmuxd
{
    /// <summary>
    /// Serves usbmuxd's protocol for the devices that it is given.
    /// </summary>
    public class StandInServer
    {
        private readonly TcpListener _listener;

        private readonly List<(int DeviceID, string Serial, string Medium)> _entries = new();

        private readonly Dictionary<string, Dictionary<string, NSObject>> _values = new();

        /// <summary>
        /// Creates the stand-in.
        /// </summary>
        /// <param name="endpoint">Where it listens.</param>
        /// <param name="devices">One a device: SERIAL,NAME,USB or SERIAL,NAME,Network.</param>
        public StandInServer(IPEndPoint endpoint, IEnumerable<string> devices)
        {
            _listener = new TcpListener(endpoint);
            foreach (var device in devices)
            {
                var parts = device.Split(',');
                _entries.Add((_entries.Count + 1, parts[0], parts[2]));
                _values.TryAdd(parts[0], new Dictionary<string, NSObject>
                {
                    ["/DeviceName"] = new NSString(parts[1]),
                    ["com.apple.mobile.wireless_lockdown/EnableWifiConnections"] = new NSNumber(false)
                });
            }
        }

        /// <summary>
        /// The port that it listens on.
        /// </summary>
        public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

        /// <summary>
        /// Starts listening, and serves each connection on its own.
        /// </summary>
        public void Start()
        {
            _listener.Start();
            _ = Task.Run(async () =>
            {
                while (true)
                {
                    var client = await _listener.AcceptTcpClientAsync();
                    _ = Task.Run(() => Serve(client));
                }
            });
        }

        /// <summary>
        /// Stops listening.
        /// </summary>
        public void Stop()
        {
            _listener.Stop();
        }

        private void Serve(TcpClient client)
        {
            using (client)
            {
                try
                {
                    var stream = client.GetStream();
                    while (true)
                    {
                        var request = MuxProtocol.ReadMux(stream, out var tag);
                        if (request["MessageType"].ToString() == "ListDevices")
                        {
                            var list = new NSArray(_entries.Select(e => (NSObject)new NSDictionary
                            {
                                { "DeviceID", e.DeviceID },
                                { "MessageType", "Attached" },
                                { "Properties", new NSDictionary { { "DeviceID", e.DeviceID }, { "SerialNumber", e.Serial }, { "ConnectionType", e.Medium } } }
                            }).ToArray());
                            MuxProtocol.WriteMux(stream, new NSDictionary { { "DeviceList", list } }, tag);
                            Console.WriteLine($"ListDevices: {_entries.Count} device(s)");
                            continue;
                        }

                        var deviceID = ((NSNumber)request["DeviceID"]).ToInt();
                        var entry = _entries.FirstOrDefault(e => e.DeviceID == deviceID);
                        var good = entry.Serial != null && ((NSNumber)request["PortNumber"]).ToInt() == MuxProtocol.NetworkOrder(MuxProtocol.LockdownPort);
                        MuxProtocol.WriteMux(stream, new NSDictionary { { "MessageType", "Result" }, { "Number", good ? 0 : 3 } }, tag);
                        Console.WriteLine($"Connect to device {deviceID}: {(good ? "connected" : "refused")}");
                        if (good)
                            ServeLockdown(stream, entry.Serial!);
                        return;
                    }
                }
                catch
                {
                    // the client closed the connection, or asked what the stand-in does not serve
                }
            }
        }

        private void ServeLockdown(Stream stream, string serial)
        {
            var values = _values[serial];
            while (true)
            {
                var request = MuxProtocol.ReadLockdown(stream);
                var name = request["Request"].ToString();
                var key = $"{request.ObjectForKey("Domain")}/{request["Key"]}";
                var answer = new NSDictionary { { "Request", name } };
                lock (values)
                {
                    if (name == "SetValue")
                        values[key] = request["Value"];
                    else if (values.TryGetValue(key, out var value))
                        answer.Add("Value", value);
                    else
                        answer.Add("Error", "MissingValue");
                }
                MuxProtocol.WriteLockdown(stream, answer);
                Console.WriteLine($"{serial}: {name} {key} {(name == "SetValue" ? request["Value"] : answer.ObjectForKey("Value") ?? answer["Error"])}");
            }
        }
    }
}
