/*
 * Gathers the host name, OS version, user name, every adapter's MAC address, one primary IPv4
 * address with its MAC, and the listening TCP ports. The data is stored in the DeviceInfo
 * singleton, and DeviceInfo's own serialized form is then written to deviceinfo.json in the
 * offload collection folder, replacing any earlier file. Any exception is only logged, and the
 * method returns normally.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using AppPaths;
using Newtonsoft.Json.Linq;

namespace SelbeRia
{
    /// <summary>
    /// Reads this device's details into DeviceInfo and puts its report into the offload
    /// collection. The device cannot learn its external address by itself, so that stays unset.
    /// </summary>
    public class DeviceInfoCollector
    {
        public DeviceInfoCollector()
        {
            Console.WriteLine("DeviceInfoCollector::constructor()");
        }

        public void Collect()
        {
            try
            {
                DeviceInfoData data = new DeviceInfoData();
                data.Hostname = Dns.GetHostName();
                data.OS = Environment.OSVersion.VersionString;
                data.UserName = Environment.UserName;
                data.MACList = new JArray();

                foreach (NetworkInterface adapter in NetworkInterface.GetAllNetworkInterfaces())
                {
                    // The string is hex digits with no separators, for example "001122AABBCC". An
                    // adapter with no physical address, typically loopback, gives an empty string
                    // and is not listed.
                    string mac = adapter.GetPhysicalAddress().ToString();
                    if (!string.IsNullOrEmpty(mac))
                    {
                        data.MACList.Add(mac);
                    }

                    // The first adapter that is up and has an IPv4 address gives the IP and MAC.
                    if (data.IP == null && adapter.OperationalStatus == OperationalStatus.Up && adapter.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                    {
                        UnicastIPAddressInformation address = adapter.GetIPProperties().UnicastAddresses
                            .FirstOrDefault(a => a.Address.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(a.Address));
                        if (address != null)
                        {
                            data.IP = address.Address.ToString();
                            data.MACAddress = mac;
                        }
                    }
                }

                // Listeners are returned for both IPv4 and IPv6, so Distinct keeps a port used on
                // both once, and the ports are sorted ascending.
                data.Ports = IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners().Select(e => e.Port).Distinct().OrderBy(p => p).ToList();

                DeviceInfo.GetInstance().SetData(data);
                Directory.CreateDirectory(AppPaths2.GetOffloadCollectionPath());
                // The file content comes from DeviceInfo.GetData after SetData, not from the local
                // data object.
                File.WriteAllText(Path.Combine(AppPaths2.GetOffloadCollectionPath(), "deviceinfo.json"), DeviceInfo.GetInstance().GetData());
                AVLog.Log(LogSource.DeviceInfoCollector, "Device info collected", false);
            }
            catch (Exception ex)
            {
                AVLog.Log(LogSource.DeviceInfoCollector, "Exception collecting device info", false);
                AVLog.Log(LogSource.DeviceInfoCollector, ex.Message ?? "", false);
                AVLog.Log(LogSource.DeviceInfoCollector, ex.StackTrace ?? "", false);
            }
        }
    }
}
