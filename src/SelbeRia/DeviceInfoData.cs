using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace SelbeRia
{
    /// <summary>
    /// One snapshot of this device's details, handed to DeviceInfo.SetData.
    /// </summary>
    public class DeviceInfoData
    {
        public string Hostname { get; set; }
        public string IP { get; set; }
        public string MACAddress { get; set; }
        public JArray MACList { get; set; }
        public string OS { get; set; }
        public string UserName { get; set; }
        public string ExternalIp { get; set; }
        public List<int> Ports { get; set; }
    }
}
