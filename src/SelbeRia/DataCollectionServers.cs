/*
 * Rotates the current server through a list that is rebuilt from settings on each call. The list's
 * first entry is a single setting value, followed by the comma-separated entries of another
 * setting. ChangeCurrentServer picks the entry after the current one and stores it in expanded
 * form via ChangeServer, which fills in missing parts from a slash-separated setting.
 * CurrentServer, AvailableServers and LastServerChangedTime are shared static state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Logging;
using Strings;

namespace SelbeRia
{

    public static class DataCollectionServers
    {
        /// <summary>
        /// Empty until the first call, which seeds it from a setting before the list is scanned.
        /// </summary>
        public static string CurrentServer = "";
        public static List<string> AvailableServers = new List<string>();
        /// <summary>
        /// Null until a switch happens, then the local time of the latest switch.
        /// </summary>
        public static DateTime? LastServerChangedTime;
        public static int ServerCheckIntervalMinutes = 60;

        public static void ChangeCurrentServer()
        {
            Logger.Info(StringTable.Get(1397950319 ^ 1144187239 ^ 392293896), true);
            try
            {
                string server = SettingsProvider.GetInstance().GetSetting(StringTable.Get(unchecked(1160805527 + 1013671586) ^ -2120490069));

                if (!string.IsNullOrEmpty(server))
                {
                    Logger.Info(StringTable.Get(1669017238 ^ 1669017174) + server + StringTable.Get(1692403991 ^ 1692403765), true);

                    // Because the list is cleared and refilled on every call, the first entry is
                    // always present, so the index used below is always within range.
                    AvailableServers.Clear();
                    AvailableServers.Add(SettingsProvider.GetInstance().GetSetting(StringTable.Get(1498116112 ^ 1498116408)));
                    // Entries are not trimmed here; ChangeServer trims them during expansion.
                    AvailableServers.AddRange(server.Split(',').ToList());
                    CurrentServer = String.IsNullOrEmpty(CurrentServer) ? SettingsProvider.GetInstance().GetSetting(StringTable.Get(-326026778 ^ -326027058)) : CurrentServer;

                    Logger.Info(StringTable.Get(-209413110 ^ -209412808) + string.Join(StringTable.Get(-895786620 ^ -895786956), AvailableServers) + StringTable.Get(~1319048655 ^ -1319048430), false);


                    // CurrentServer holds an entry's expanded address, so each entry is matched by
                    // its expansion too. Scanning starts at the entry after the current one.
                    int currentServerIndex = AvailableServers.FindIndex(o => o == CurrentServer || ChangeServer(o) == CurrentServer) + 1;

                    // Start over from the default server if the current one is not listed or is the last one
                    if (currentServerIndex == AvailableServers.Count) { currentServerIndex = 0; }

                    // Worked example: with list [A, B, C] and CurrentServer equal to B's
                    // expansion, FindIndex gives 1, so the index is 2 and C is tried; if C is
                    // current, the index 3 equals Count and wraps to 0.
                    Logger.Info(StringTable.Get(476862399 ^ 1124369611 ^ 1600705218) + AvailableServers.ElementAt(currentServerIndex) + StringTable.Get(-581463989 ^ -581463703), false);

                    // An entry equal to the current server or an empty entry is skipped. If no
                    // entry qualifies, CurrentServer and LastServerChangedTime stay unchanged.
                    for (int i = currentServerIndex; i < AvailableServers.Count; i++)
                    {
                        if (!CurrentServer.Equals(AvailableServers[i]) && !String.IsNullOrEmpty(AvailableServers[i]))
                        {
                            CurrentServer = AvailableServers[i];

                            // Storing the expanded form keeps CurrentServer comparable with
                            // ChangeServer's output on the next call.
                            CurrentServer = ChangeServer(CurrentServer);

                            LastServerChangedTime = DateTime.Now;
                            break;
                        }
                    }

                    Logger.Info(StringTable.Get(-1903544596 ^ -1903545120) + CurrentServer + StringTable.Get(-393383538 ^ -393383764), false);
                }
                else
                {
                    Logger.Info(StringTable.Get(unchecked(-(-1411617613)) ^ 1411617065), false);
                }

            }
            catch (Exception e)
            {
                // Failures are only logged, so the list may already be rebuilt while CurrentServer
                // is unchanged.
                Logger.Info(StringTable.Get(341598576 >> 4 ^ 21349747), false);
                Logger.Info(StringTable.Get(-1953875836 ^ -1953875126) + e.Message, false);
                Logger.Info(StringTable.Get(256495484 ^ 256494770) + e.StackTrace, false);
            }

        }

        private static string ChangeServer(string oldServer)
        {
            string newServer = oldServer.Trim();
            try
            {
                // Parts 0, 3 and 4 of this slash-separated setting are used, so a value with fewer
                // than five parts throws below and triggers the fallback.
                string[] serverURL = SettingsProvider.GetInstance().GetSetting(StringTable.Get(637467511 ^ 637467231)).Split('/');
                // just server name
                if (!newServer.StartsWith(StringTable.Get(1612260914 >> 4 ^ 100766111)))
                {
                    // An entry without the expected prefix is given part 0 and a fixed separator
                    // in front.
                    newServer = serverURL[0] + StringTable.Get(-1223543566 ^ -1223544582) + newServer;
                }

                // no tenant name
                if (!newServer.Contains(StringTable.Get(~1370877764 ^ -1370876757)))
                {
                    // An entry without the marker is given parts 3 and 4 as a suffix.
                    newServer += StringTable.Get(-(-1611001705) ^ 1611000643) + serverURL[3] + StringTable.Get(1353743166 + -309040768 ^ 1044701332) + serverURL[4];
                }
            }
            catch (Exception e)
            {
                // On any failure the caller receives this setting's value instead of the entry.
                newServer = SettingsProvider.GetInstance().GetSetting(StringTable.Get(-1664265534 ^ -1664265238));

                Logger.Info(StringTable.Get(129978585 ^ 2139202288 ^ 2017392153), false);
                Logger.Info(StringTable.Get(476862399 ^ 1124369611 ^ 1600706548) + e.Message, false);
                Logger.Info(StringTable.Get(-581463989 ^ -581462837) + e.StackTrace, false);
            }
            return newServer;
        }
    }
}
