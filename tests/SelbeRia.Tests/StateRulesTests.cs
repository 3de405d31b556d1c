/*
 * Checks rules that keep state between calls: the Scheduler's static interval setters and the
 * report built by the DeviceInfo singleton. ClearDeviceInfo resets the singleton by reflection, so
 * each report test starts from a fresh instance instead of from data set by another test. Report
 * always goes through GetInstance and GetData and parses the returned string as JSON.
 */
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using AppPaths;
using Newtonsoft.Json.Linq;
using Xunit;

namespace SelbeRia.Tests
{
    public class StateRulesTests
    {
        static void ClearDeviceInfo()
        {
            // Nulling the private static field deviceInfo lets the next GetInstance start over;
            // the helper depends on that exact field name.
            typeof(DeviceInfo).GetField("deviceInfo", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
        }

        static JObject Report()
        {
            return JObject.Parse(DeviceInfo.GetInstance().GetData());
        }

        [Fact]
        public void InventoryIntervalOnlyRisesWhileOtherIntervalsTakeAnyNumber()
        {
            TestEnvironment.WriteSettings(null);
            // Each interval is read back from this instance by field name after the static setters
            // run.
            Scheduler scheduler = new Scheduler();

            // The inventory interval only rises, so 20 then 5 leaves 20. A non-numeric value is
            // ignored, and the separate inventory interval stays at 10.
            Scheduler.SetInventoryInterval("20");
            Scheduler.SetInventoryInterval("5");
            Assert.Equal(20, TestEnvironment.Interval(scheduler, "_inventoryAutorunsCollectInterval"));
            Scheduler.SetInventoryInterval("soon");
            Assert.Equal(20, TestEnvironment.Interval(scheduler, "_inventoryAutorunsCollectInterval"));
            Assert.Equal(10, TestEnvironment.Interval(scheduler, "_inventoryCollectInterval"));

            // The autoruns interval takes any number, so 20 then 5 gives 5. Text or null resets it
            // to 10 instead of keeping the last value.
            Scheduler.SetAutorunsInterval("20");
            Scheduler.SetAutorunsInterval("5");
            Assert.Equal(5, TestEnvironment.Interval(scheduler, "_autorunsCollectInterval"));
            Scheduler.SetAutorunsInterval("soon");
            Assert.Equal(10, TestEnvironment.Interval(scheduler, "_autorunsCollectInterval"));
            Scheduler.SetAutorunsInterval("5");
            Scheduler.SetAutorunsInterval(null);
            Assert.Equal(10, TestEnvironment.Interval(scheduler, "_autorunsCollectInterval"));
        }

        [Fact]
        public void DeviceReportHasPlaceholdersBeforeDataAndTagsFromTheTagsFile()
        {
            // tags.txt in the install folder feeds the report's tags; it is deleted at the start
            // and again in finally so no other test sees it.
            string tags = Path.Combine(AppPaths2.GetInstallFolder(), "tags.txt");
            ClearDeviceInfo();
            TestEnvironment.WriteSettings(null, "device_guid", "abc");
            try
            {
                File.Delete(tags);
                JObject report = Report();
                // Before any SetData, every text field reports "-", macaddresses is JSON null and
                // ports is an empty array, while guid already comes from settings.
                foreach (string key in new[] { "hostname", "ip", "macaddress", "os", "user_name", "external_ip" })
                {
                    Assert.Equal("-", (string)report[key]);
                }
                Assert.Equal(JTokenType.Null, report["macaddresses"].Type);
                Assert.Empty((JArray)report["ports"]);
                Assert.Equal("abc", (string)report["guid"]);
                Assert.Equal("None", (string)report["tags"]);


                // Tag text is trimmed and lower-cased, so "  Blue Team \n" becomes "blue team",
                // and a file holding only whitespace falls back to "None".
                File.WriteAllText(tags, "  Blue Team \n");
                Assert.Equal("blue team", (string)Report()["tags"]);
                File.WriteAllText(tags, " \n\t");
                Assert.Equal("None", (string)Report()["tags"]);
            }
            finally
            {
                File.Delete(tags);
            }
        }

        [Fact]
        public void DeviceReportShowsTheLastNonNullData()
        {
            ClearDeviceInfo();
            try
            {
                DeviceInfo info = DeviceInfo.GetInstance();
                info.SetData(new DeviceInfoData { Hostname = "h", IP = "10.0.0.1", Ports = new List<int> { 80, 443 }, MACList = new JArray("aa-bb") });
                // A null SetData is expected to keep the earlier data instead of wiping it, so the
                // report still shows host h, its IP and its ports.
                info.SetData(null);

                JObject report = Report();
                Assert.Equal("h", (string)report["hostname"]);
                Assert.Equal("10.0.0.1", (string)report["ip"]);
                // The OS was never set, so it keeps the "-" placeholder.
                Assert.Equal("-", (string)report["os"]);
                Assert.Equal(new JArray("aa-bb"), report["macaddresses"], JToken.EqualityComparer);
                Assert.Equal("10.0.0.1", info.GetIPAddress());
                Assert.Equal(new[] { 80, 443 }, report["ports"].ToObject<int[]>());
            }
            finally
            {
                // Cleared again so later tests do not see host h.
                ClearDeviceInfo();
            }
        }
    }
}
