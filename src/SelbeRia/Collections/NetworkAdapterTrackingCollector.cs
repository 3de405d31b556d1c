/*
 * Lists every network adapter with its name, description, type, status, MAC address and IPv4
 * addresses, and posts the list to the web service. Collect runs ThreadCollection on a background
 * thread, which needs the device GUID and a non-empty policy list before it reads anything. The
 * policies only set the collection interval; the adapter list does not depend on their content.
 * Any exception, including one from a single adapter, ends the run in the outer catch, and nothing
 * is sent.
 */
using System;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace SelbeRia.Collections
{
    /// <summary>
    /// Reports every network adapter with its type, status, MAC address and IPv4 addresses
    /// </summary>
    public class NetworkAdapterTrackingCollector
    {
        /// <summary>
        /// Holds only the latest thread; each Collect starts a new one.
        /// </summary>
        private Thread _thread;

        public NetworkAdapterTrackingCollector()
        {
            Console.WriteLine("Network Adapter Tracking Collection");
        }

        /// <summary>
        /// Run a network adapter collection on a background thread
        /// </summary>
        public void Collect()
        {
            _thread = new Thread(ThreadCollection);
            _thread.Name = "NetworkAdapterTrackingCollector";
            _thread.IsBackground = true;
            _thread.Start();
        }

        public void ThreadCollection()
        {
            AVLog.Log(LogSource.NetworkAdapterTrackingCollector, "Starting network adapter collection", false);
            try
            {
                string guid = SettingsProvider.GetInstance().GetDeviceGuid();

                if (String.IsNullOrEmpty(guid))
                {
                    AVLog.Log(LogSource.NetworkAdapterTrackingCollector, "No guid...Giving up", false);
                    return;
                }

                JArray policies = APIClient.GetConfiguration("GetNetworkAdapterConfig", guid);

                if (policies == null || policies.Count == 0)
                {
                    AVLog.Log(LogSource.NetworkAdapterTrackingCollector, "No network adapter configuration", false);
                    return;
                }

                // The interval is set once per object policy, in array order; entries that are not
                // objects are skipped.
                foreach (JToken policy in policies)
                {
                    JObject o = policy as JObject;

                    if (o != null)
                    {
                        Scheduler.SetNetworkAdapterInterval(o.GetString("interval"));
                    }
                }

                JArray adapters = new JArray();

                // No status or type filter is applied, so adapters that are down and the loopback
                // adapter are reported too.
                foreach (NetworkInterface adapter in NetworkInterface.GetAllNetworkInterfaces())
                {
                    JArray ipv4 = new JArray();

                    foreach (UnicastIPAddressInformation address in adapter.GetIPProperties().UnicastAddresses)
                    {
                        // Only InterNetwork addresses are kept. An adapter with only IPv6
                        // addresses gets an empty IPv4 array.
                        if (address.Address.AddressFamily == AddressFamily.InterNetwork)
                        {
                            ipv4.Add(address.Address.ToString());
                        }
                    }

                    // Type and Status are sent as enum member names such as Ethernet and Up. The
                    // MAC is PhysicalAddress text: hex digits with no separators.
                    adapters.Add(new JObject()
                    {
                        { "Name", adapter.Name },
                        { "Description", adapter.Description },
                        { "Type", adapter.NetworkInterfaceType.ToString() },
                        { "Status", adapter.OperationalStatus.ToString() },
                        { "MACAddress", adapter.GetPhysicalAddress().ToString() },
                        { "IPv4", ipv4 }
                    });
                }

                ApiResult res = new APIClient(SettingsProvider.GetInstance().GetSetting("APIRoot")).Call(new JObject()
                {
                    { "Command", "SubmitNetworkAdapters" },
                    { "GUID", guid },
                    { "deviceName", Environment.MachineName },
                    { "Adapters", adapters }
                });

                // On failure the server's Result text is logged, or Raw when Result is null.
                AVLog.Log(LogSource.NetworkAdapterTrackingCollector, res.Success ? $"Successfully sent {adapters.Count} adapters" : "Failed sending network adapters to webservice: " + (res.Result ?? res.Raw), false);
            }
            catch (Exception ex)
            {
                AVLog.Log(LogSource.NetworkAdapterTrackingCollector, "Parent try catch", false);
                AVLog.Log(LogSource.NetworkAdapterTrackingCollector, ex.Message ?? "", false);
                AVLog.Log(LogSource.NetworkAdapterTrackingCollector, ex.StackTrace ?? "", false);
            }
            AVLog.Log(LogSource.NetworkAdapterTrackingCollector, "Finished network adapter collection", false);
        }
    }
}
