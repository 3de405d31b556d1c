/*
 * Holds one shared snapshot of device details and turns it into a JSON string, adding a device
 * GUID from the settings and tags read from a file. GetInstance hands out a single lazily created
 * object, but the snapshot sits in a static field that SetData fills. Until SetData has run,
 * GetData writes "-" for most string fields and the getters return null. GetData builds the JSON
 * object and calls GetTags for the tags value.
 */
using System;
using System.Net.NetworkInformation;
using System.Linq;
using Newtonsoft.Json.Linq;
using System.IO;

namespace SelbeRia
{
    public class DeviceInfo
    {
        private static DeviceInfo instance = null;
        private static DeviceInfoData deviceInfo = null;

        public static DeviceInfo GetInstance()
        {
            if (instance == null)
            {
                instance = new DeviceInfo();
            }
            return instance;
        }

        public void SetData(DeviceInfoData newData)
        {
            // A null argument is ignored, so the previous snapshot stays in place rather than
            // being cleared.
            if (newData != null)
            {
                deviceInfo = newData;
            }
        }

        // Get device info
        public string GetData()
        {
            AVLog.Log(LogSource.DeviceInfoCollector, "collected", true);

            var body = new JObject();
            // If any step throws, the catch only logs it and the partly filled body is still
            // returned, so later keys such as "tags" or "ports" may be missing.
            try
            {
                body.Add("hostname", deviceInfo?.Hostname ?? "-");
                body.Add("ip", deviceInfo?.IP ?? "-");
                // Unlike the neighbouring fields, the MAC list has no "-" fallback.
                body.Add("macaddresses", deviceInfo?.MACList);
                body.Add("macaddress", deviceInfo?.MACAddress ?? "-");
                body.Add("os", deviceInfo?.OS ?? "-");
                body.Add("user_name", deviceInfo?.UserName ?? "-");
                body.Add("external_ip", deviceInfo?.ExternalIp ?? "-");
                body.Add("guid", SettingsProvider.GetInstance().GetDeviceGuid());
                body.Add("tags", GetTags());

                // Ports are copied one by one into a JArray, so a missing or empty port list still
                // yields "ports": [].
                JArray allPorts = new JArray();
                if (deviceInfo != null && deviceInfo.Ports != null && deviceInfo.Ports.Count > 0)
                {
                    foreach(int port in deviceInfo.Ports)
                    {
                        allPorts.Add(port);
                    }
                }
                body.Add("ports", allPorts);
                allPorts = null;
                AVLog.Log(LogSource.DeviceInfoCollector, "DeviceInfo::body:" + body.ToString(Newtonsoft.Json.Formatting.None) + ".", true);
            }
            catch (Exception ex)
            {
                AVLog.Log(LogSource.DeviceInfoCollector, "DeviceInfo::exception GetData", false);
                Logging.Logger.SendLog(ex.Message, false);
                Logging.Logger.SendLog(ex.StackTrace, false);
            }
            
            // Uses the default indented formatting, unlike the compact form written to the log
            // above.
            return body.ToString();
        }

        private string GetTags()
        {
            // If anything outside the inner try throws, such as resolving the install folder, this
            // stays null and "tags" gets a null value.
            string strVal = null;
            try
            {
                // Read tags from the file
                string filePath = Path.Combine(AppPaths.AppPaths2.GetInstallFolder(), "tags.txt");

                string tagsText = null;

                try
                {
                    // A missing or unreadable file is swallowed here, which leaves tagsText null
                    // so the "None" branch applies.
                    tagsText = File.ReadAllText(filePath);
                }
                catch { }

                if (!string.IsNullOrWhiteSpace(tagsText))
                {
                    // For example, "  Office,VIP \n" becomes "office,vip".
                    strVal = tagsText.Trim().ToLower();
                }
                else
                {
                    strVal = "None";
                }
            }
            catch(Exception ex)
            {
                AVLog.Log(LogSource.DeviceInfoCollector, "DeviceInfo::exception GetTags", false);
                Logging.Logger.SendLog(ex.Message, false);
                Logging.Logger.SendLog(ex.StackTrace, false);
            }
            return strVal;
        }

        /// <summary>
        /// These getters read the shared snapshot directly and return null when no snapshot was
        /// set; unlike GetData they never substitute "-".
        /// </summary>
        public string GetIPAddress()
        {
            string strVal = null;
            
            if(deviceInfo != null)
            {
                strVal = deviceInfo.IP;
            }
            return strVal;
        }

        public string GetMACAddress()
        {
            string strVal = null;

            if (deviceInfo != null)
            {
                strVal = deviceInfo.MACAddress;
            }
            return strVal;
        }

        public string GetExternalIPAddress()
        {
            string strVal = null;

            if (deviceInfo != null)
            {
                strVal = deviceInfo.ExternalIp;
            }
            return strVal;
        }

        public string GetHostname()
        {
            string strVal = null;

            if (deviceInfo != null)
            {
                strVal = deviceInfo.Hostname;
            }
            return strVal;
        }
    }
}
