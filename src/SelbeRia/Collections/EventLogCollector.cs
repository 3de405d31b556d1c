/*
 * Runs event log collections, each described by a configuration fetched from the web service, by
 * starting an external collector process once per configuration. Collect starts ThreadCollection
 * on a background thread. That thread gets the device GUID, asks GetCollectionConfiguration for a
 * JSON array of collections, and for each valid one writes an argument file and waits for the
 * process to exit. The debug switch read by the constructor adds logging of the collector's error
 * file and makes PushResults write a copy of each upload to disk. PushResults, GetListLastTime,
 * SetLastTime and BuildXPathQuery share the history file and produce queries and uploads, but
 * ThreadCollection does not call them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using AppPaths;
using Json;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SelbeRia.Collections
{
    /// <summary>
    /// Collects additional event log entries from the local machine
    /// </summary>
    public class EventLogCollector
    {
        #region Private Members

        private Thread _thread;
        private static EventLogCollector _instance;
        /// <summary>
        /// Path of the JSON history file, shaped as { key: { "LL": time } }, which GetListLastTime
        /// reads and SetLastTime writes.
        /// </summary>
        string _eventHistoryFile;
        /// <summary>
        /// Set once in the constructor; it gates the error file dump in ThreadCollection and the
        /// on-disk copy of uploads in PushResults.
        /// </summary>
        bool _debugEnabled = false;
        /// <summary>
        /// Milliseconds subtracted from the current time by GetListLastTime; it starts at 0 and
        /// nothing in this class assigns it again.
        /// </summary>
        int _timeZoneOffset = 0;

        #endregion

        #region Constructors

        public EventLogCollector()
        {
            _eventHistoryFile = System.IO.Path.Combine(AppPaths2.AppDataPath(), "eventHistory.json");
            string debugSwitchFile = System.IO.Path.Combine(AppPaths2.DebugPath(),"eldbg" );
            // Debug is on only when the switch file exists and its text, trimmed and lower-cased,
            // is exactly "y", so "Y" followed by a newline counts but "yes" does not.
            _debugEnabled = File.Exists(debugSwitchFile) && (File.ReadAllText(debugSwitchFile).Trim().ToLower() == "y");
            Console.WriteLine("Event Log Collection Debug");
        }

        #endregion

        /// <summary>
        /// Run an event log collection on a background thread
        /// </summary>
        public void Collect()
        {
            // Each call makes a new thread and replaces the one held in _thread, and it returns at
            // once without waiting for the collection.
            _thread = new Thread(ThreadCollection);
            _thread.Name = "EventLogCollector";
            _thread.IsBackground = true;
            _thread.Start();
        }

        /// <summary>
        /// Public, so it can also run synchronously on the caller's thread. Every exception is
        /// caught and logged here, so nothing escapes to the thread that runs it.
        /// </summary>
        public void ThreadCollection()
        {
            AVLog.Log(LogSource.EventLogCollector, "Starting event log collection", false);
            try
            {
                AVLog.Log(LogSource.EventLogCollector, "Cleaning up..", true);

                string guid = SettingsProvider.GetInstance().GetDeviceGuid();

                AVLog.Log(LogSource.EventLogCollector, "guid -->" + guid + "<--", false);

                // Without a device GUID the configuration request cannot be made, so the run ends
                // before any file is touched.
                if (String.IsNullOrEmpty(guid))
                {
                    AVLog.Log(LogSource.EventLogCollector, "No guid...Giving up", false);
                    return;
                }

                // Null comes back when the call fails, when the result is blank, or when the
                // result is not a JSON array, so these cases all end up in the "No collections"
                // branch below.
                JArray collections = GetCollectionConfiguration(guid);

                if (collections == null || collections.Count == 0)
                {
                    AVLog.Log(LogSource.EventLogCollector, "No collections to perform", false);
                    return;
                }

                AVLog.Log(LogSource.EventLogCollector, $"{collections.Count} collection(s) to perform", false);

                // The EventLog folder under app data is deleted with its contents once per run,
                // before the first collection, not before each one.
                var temporaryPath = System.IO.Path.Combine(AppPaths2.AppDataPath(), "EventLog");
                if (Directory.Exists(temporaryPath))
                {
                    Directory.Delete(temporaryPath, true);
                }

                foreach (JToken jobj in collections)
                {
                    try
                    {
                        // Array items that are not objects are skipped silently, with no log line
                        // and no exception.
                        JObject o = jobj as JObject;

                        if (o != null)
                        {
                            // The rid value is used only in log lines and in the
                            // invalid-configuration message.
                            string rid = JsonExtensions.GetPropertyString(o, "id");
                            AVLog.Log(LogSource.EventLogCollector, "Rid---->" + rid + "<-----", true);
                            JObject configuration = JsonExtensions.GetNestedObject(o, "configuration");
                            // A configuration is accepted only when its "id" member is a JSON
                            // array. Anything else falls through to a plain Exception, which the
                            // per-item handler logs before the remaining collections run.
                            if (configuration != null && configuration["id"] != null && configuration["id"].Type == JTokenType.Array)
                            {
                                //We have our configuration
                                var exePath = System.IO.Path.Combine(AppPaths2.DebugPath(), "DORDETOEventLogS.EXE");
                                // These names are fixed and live in the debug folder, so every
                                // collection in the loop reuses the same argument, output and
                                // error files. After the loop only the last collection's files
                                // remain.
                                var argFile = System.IO.Path.Combine(AppPaths2.DebugPath(), "EventLogConfig.json");
                                var outputFile = System.IO.Path.Combine(AppPaths2.DebugPath(), "eventoutput.json");
                                var outputerrorFile = System.IO.Path.Combine(AppPaths2.DebugPath(), "eventlogout.txt");
                                AVLog.Log(LogSource.EventLogCollector, "OS Path -->" + exePath, true);
                                AVLog.Log(LogSource.EventLogCollector, "Args File -->" + argFile, true);
                                ProcessStartInfo psi = new ProcessStartInfo(exePath);

                                //always remove any answer and configuration files from previous execution
                                if (File.Exists(argFile))
                                {
                                    File.Delete(argFile);
                                }

                                if (File.Exists(outputFile))
                                {
                                    File.Delete(outputFile);
                                }

                                if (File.Exists(outputerrorFile))
                                {
                                    File.Delete(outputerrorFile);
                                }

                                AVLog.Log(LogSource.EventLogCollector, "Output File -->" + outputFile, true);

                                // The collector reads all of its instructions from this object.
                                // The configuration object is embedded as it came from the
                                // service, and the token is read fresh from settings for each
                                // collection.
                                JObject args = new JObject()
                                {
                                    { "Id", "EventLog" },
                                    { "OutputFile", outputFile },
                                    { "Token", SettingsProvider.GetInstance().GetSetting("SecurityToken") },
                                    { "OutputLogFile",outputerrorFile },
                                    { "AddDevConsole",true },
                                    { "Configuration", configuration }
                                };

                                // Written as a single line with Formatting.None. It must be on
                                // disk before the file access call and the process start that
                                // follow.
                                File.WriteAllText(argFile, args.ToString(Formatting.None));

                                AVLog.Log(LogSource.EventLogCollector, "Wrote json args", true);

                                AVLog.Log(LogSource.EventLogCollector, "Starting collection", true);

                                // The path is wrapped in double quotes so that a debug folder
                                // containing spaces is still passed as one argument.
                                psi.Arguments = "-i \"" + argFile + "\"";
                                psi.UseShellExecute = false;
                                psi.CreateNoWindow = true;

                                // File access is set on the executable and the argument file after
                                // the file is written and before the process starts.
                                ProcessHelpers.FileAccessHelper.SetFileAccess(exePath, argFile);

                                Process p = Process.Start(psi);
                                // This blocks the worker thread until the collector exits, so
                                // collections run one at a time in array order. The exit code is
                                // not read, and "Finished collection" is logged for any exit.
                                p.WaitForExit();
                                p.Dispose();

                                AVLog.Log(LogSource.EventLogCollector, "Finished collection", false);

                                // The collector's own error log is copied into this log only in
                                // debug mode, and only if the collector created the file.
                                if (_debugEnabled && File.Exists(outputerrorFile))
                                {
                                    string errorString = File.ReadAllText(outputerrorFile);
                                    AVLog.Log(LogSource.EventLogCollector, "ERROR FILE CONTENTS", true);
                                    AVLog.Log(LogSource.EventLogCollector, "********************" + errorString, true);
                                }
                            }
                            else
                            {
                                //We don't have a valid configuration. 
                                throw new Exception("Collection Configuration is not valid. Id is --->" + rid + "<--");
                            }

                            configuration = null;
                        }

                        o = null;
                    }
                    catch (EventLogNotFoundException exnf)
                    {
                        // The more specific handler must come before the general one. Both log the
                        // error and let the loop move on to the next collection.
                        AVLog.Log(LogSource.EventLogCollector, "EventLog selector failed", false);
                        AVLog.Log(LogSource.EventLogCollector, exnf.Message ?? "", false);
                        AVLog.Log(LogSource.EventLogCollector, exnf.StackTrace ?? "", false);
                    }
                    catch (Exception exi)
                    {
                        AVLog.Log(LogSource.EventLogCollector, exi.Message ?? "", false);
                        AVLog.Log(LogSource.EventLogCollector, exi.StackTrace ?? "", false);
                    }
                }

                if (collections != null)
                {
                    collections.Clear();
                    collections = null;
                }
            }
            catch (Exception exs)
            {
                // This handler catches failures outside the per-item loop, such as the settings
                // lookup or the directory delete, and ends the run; the "Finished" line below is
                // still logged.
                AVLog.Log(LogSource.EventLogCollector, "Parent try catch", false);
                AVLog.Log(LogSource.EventLogCollector, exs.Message ?? "", false);
                AVLog.Log(LogSource.EventLogCollector, exs.StackTrace ?? "", false);
            }
            AVLog.Log(LogSource.EventLogCollector, "Finished event log collection", false);
        }

        /// <summary>
        /// Retrieve the collection configuration from the web service
        /// </summary>
        private JArray GetCollectionConfiguration(string guid)
        {
            JArray data = null;

            try
            {
                AVLog.Log(LogSource.EventLogCollector, "Retrieving Event Log config...", true);

                APIClient client = new APIClient(SettingsProvider.GetInstance().GetSetting("APIRoot"));

                JObject cmd_add = new JObject()
                            {
                                { "Command", "GetEventLogCollectorConfig" },
                                { "GUID", guid },
                                { "deviceName", Environment.MachineName },
                                {"DeviceType","Windows" },
                                { "Source", "Agent" }
                            };


                ApiResult res = client.Call(cmd_add);

                if (res.Success && !string.IsNullOrWhiteSpace(res.Result))
                {
                    try
                    {
                        // JArray.Parse throws on a JSON object or invalid text. The empty catch
                        // leaves data null, so the caller treats such a reply as having no
                        // collections.
                        data = JArray.Parse(res.Result);                        
                    }
                    catch
                    {
                        //Ignore too
                    }
                }

                cmd_add = null;

                AVLog.Log(LogSource.EventLogCollector, "Retrieved", true);
            }
            catch (Exception ex)
            {
                AVLog.Log(LogSource.EventLogCollector, "Exception in retrieving EventLog config", false);
                AVLog.Log(LogSource.EventLogCollector, ex.Message ?? "", false);
                AVLog.Log(LogSource.EventLogCollector, ex.StackTrace ?? "", false);
            }

            return data;
        }

        /// <summary>
        /// Ship results to the webservice
        /// </summary>
        private int PushResults(List<EventRecord> records, JObject conf, string rid)
        {
            int res;
            try
            {
                JArray events = new JArray();

                foreach (var e in records)
                {
                    // Null entries in the list are skipped, so the "Successfully sent" count
                    // below, which uses records.Count, can be higher than the number of events
                    // posted.
                    if (e != null)
                    {
                        //The event has XML, you'll need to convert it
                        XDocument xDoc = XDocument.Parse(e.ToXml());
                        JObject json = (JObject)JsonConvert.DeserializeObject(JsonConvert.SerializeXNode(xDoc));
                        events.Add(json["Event"]);
                    }
                }

                JObject cmd_add = new JObject()
                            {
                                { "Command", "CollectEventLogFromDictionary" },
                                { "Events", events },
                                { "Configuration", conf },
                                { "Id", "EventLog" }
                            };

                if (_debugEnabled)
                {
                    try
                    {
                        //Give us a chance to remove old results based just on the presence of a directory
                        if (Directory.Exists(System.IO.Path.Combine(AppPaths2.AppDataPath(), "EventLogs")))
                        {
                            Directory.Delete(System.IO.Path.Combine(AppPaths2.AppDataPath(), "EventLogs"), true);
                        }

                        //It shouldn't exist already
                        Directory.CreateDirectory(System.IO.Path.Combine(AppPaths2.AppDataPath(), "EventLogs"));

                        JsonSerializerSettings jsonSerializerSettings = new JsonSerializerSettings();
                        jsonSerializerSettings.ReferenceLoopHandling = ReferenceLoopHandling.Ignore;
                        string json = JsonConvert.SerializeObject(cmd_add, Newtonsoft.Json.Formatting.None, jsonSerializerSettings);

                        // The file name is rid, then the local time as yyyyMMddHHmmss, then
                        // "-results.json", for example "abc-" followed by 14 digits and
                        // "-results.json" when rid is "abc".
                        File.WriteAllText(System.IO.Path.Combine(AppPaths2.AppDataPath(), "EventLogs", rid + "-" + DateTime.Now.ToString("yyyyMMddHHmmss") + "-results.json"), json);
                    }
                    catch (System.Exception ex)
                    {
                        AVLog.Log(LogSource.EventLogCollector, "Exception at dev console", false);
                        AVLog.Log(LogSource.EventLogCollector, ex.Message ?? "", false);
                        AVLog.Log(LogSource.EventLogCollector, ex.StackTrace ?? "", false);
                    }
                }

                APIClient client = new APIClient(SettingsProvider.GetInstance().GetSetting("APIRoot"));

                ApiResult apiResult = client.Call(cmd_add);

                if (!apiResult.Success)
                {
                    res = -1;
                    AVLog.Log(LogSource.EventLogCollector, "Failed sending collection events to webservice", false);
                    // When the API gives no Result text, the raw response is logged instead.
                    AVLog.Log(LogSource.EventLogCollector, "reasons: " + (apiResult.Result ?? apiResult.Raw), false);
                }
                else
                {
                    res = 1;
                    AVLog.Log(LogSource.EventLogCollector, $"Successfully sent {records.Count} events", false);
                }

                apiResult = null;
                cmd_add = null;
                events.Clear();
                events = null;
                // The caller's list is emptied only when no exception occurred. If serialization
                // or the call throws, the list keeps its records.
                records.Clear();
                records = null;
            }
            catch (Exception ex)
            {
                res = -1;
                AVLog.Log(LogSource.EventLogCollector, "Failed sending/serializing collection events:", false);
                AVLog.Log(LogSource.EventLogCollector, ex.Message ?? "", false);
                AVLog.Log(LogSource.EventLogCollector, ex.StackTrace ?? "", false);
            }

            return res;
        }

        /// <summary>
        /// Builds the event query from the last time searched for the given key
        /// </summary>
        private string GetListLastTime(string key)
        {
            string fallBack;

            // With _timeZoneOffset at 0 this is simply the current local time; a value of 3600000
            // would move the fallback start back one hour.
            var now = DateTime.Now.AddMilliseconds(-1 * _timeZoneOffset);

            // Because the start is "now", a key with no history gets no events that were logged
            // before this call.
            fallBack = $"*[System[(Level=1 or Level=0 or Level=2 or Level=3 or (EventID >= 0 and EventID <= 1000)) and TimeCreated[@SystemTime>='{ DateTimeExt.ToJSONTime(now.ToUniversalTime())}']]]";

            string val = fallBack;

            try
            {
                if (File.Exists(_eventHistoryFile))
                {
                    // If the file does not hold a JSON object, the cast gives null and the indexer
                    // throws. The catch below logs it and returns the fallback query. The same
                    // happens with an unreadable LL value in the cast further down.
                    JToken entry = (JsonConvert.DeserializeObject(File.ReadAllText(_eventHistoryFile)) as JObject)[key];

                    if (entry != null)
                    {
                        JToken lastTime = entry["LL"];
                        if (lastTime != null)
                        {
                            // The strict ">" means an event stamped exactly at the saved time does
                            // not match again.
                            val = "*[System[TimeCreated[@SystemTime>'" + DateTimeExt.ToJSONTime(((DateTime)lastTime).ToUniversalTime()) + "']]]";
                        }
                        else
                        {
                            val = fallBack;
                        }
                    }

                    entry = null;
                }
            }
            catch (Exception ex)
            {
                AVLog.Log(LogSource.EventLogCollector, "Get LL had exception", false);
                AVLog.Log(LogSource.EventLogCollector, ex.Message ?? "", false);
                AVLog.Log(LogSource.EventLogCollector, ex.StackTrace ?? "", false);
            }

            return val;
        }

        /// <summary>
        /// Sets/Persists the last datetime searched
        /// </summary>
        private void SetLastTime(string key)
        {
            try
            {
                string val = DateTimeExt.ToJSONTime(DateTime.Now.ToUniversalTime());

                if (!File.Exists(_eventHistoryFile))
                {
                    Directory.CreateDirectory(AppPaths2.AppDataPath());
                    JObject newEntry = new JObject() { { "LL", val } };
                    JObject history = new JObject() { { key, newEntry } };
                    File.WriteAllText(_eventHistoryFile, history.ToString());
                    newEntry = null;
                    history = null;
                }
                else
                {
                    JObject history = JsonConvert.DeserializeObject(File.ReadAllText(_eventHistoryFile)) as JObject;
                    JToken entry = history[key];

                    // If the key exists but has no "LL" property, nothing is changed, yet the file
                    // is still rewritten.
                    if (entry != null)
                    {
                        JToken lastTime = entry["LL"];
                        if (lastTime != null)
                        {
                            lastTime.Replace(val);
                        }
                    }
                    else
                    {
                        JObject newEntry = new JObject() { { "LL", val } };
                        history.Add(key, newEntry);
                        newEntry = null;
                    }

                    File.WriteAllText(_eventHistoryFile, history.ToString());
                    history = null;
                    entry = null;
                }
            }
            catch (Exception ex)
            {
                AVLog.Log(LogSource.EventLogCollector, "Exception setting ll date", false);
                AVLog.Log(LogSource.EventLogCollector, ex.Message ?? "", false);
                AVLog.Log(LogSource.EventLogCollector, ex.StackTrace ?? "", false);
            }
        }


        /// <summary>
        /// Builds a text filter from the object's properties, skipping "$jsonapi". The separator
        /// "&amp;" plus a newline goes before every entry after the first, each non-object entry
        /// ends with a carriage return and newline, and "LastKnown" gets the LL argument in single
        /// quotes. For example, {"A":1,"B":"x"} gives A=1, a line break, &amp;, a line break,
        /// B="x", then a line break.
        /// </summary>
        private string BuildXPathQuery(JObject source, string LL = "")
        {
            // Build Details Filter
            string query = "";
            int entryNumber = 1;

            try
            {
                foreach (KeyValuePair<string, JToken> kv in source)
                {
                    if (kv.Key != "$jsonapi")
                    {
                        if (entryNumber != 1)
                        {
                            query += "&\n";
                        }

                        if (kv.Value.Type.ToString() != "Object")
                        {
                            query += kv.Key + "=";
                            if (kv.Key == "LastKnown")
                            {
                                // A null LL leaves "LastKnown=" with no value. The empty default
                                // gives LastKnown=''.
                                query += LL != null ? "'" + LL + "'" : "";
                            }
                        }

                        // Process an object
                        if (kv.Value is JObject)
                        {
                            // Nested objects get no "key=" prefix and no trailing line break. The
                            // recursive call restarts entry numbering and passes no LL, so a
                            // nested LastKnown becomes ''.
                            query += BuildXPathQuery(kv.Value as JObject);
                        }
                        // Process an array (in xml a repeating item needs to be contcatenated together)
                        else if (kv.Value.Type.ToString() == "Array")
                        {
                            query += "(";
                            // Brackets are stripped and the text is split on commas. For example,
                            // "Level":[1,2] gives Level=(Level=1 or Level=2), because "Level=" was
                            // already written before the parenthesis. String items keep their
                            // double quotes.
                            string[] arr = kv.Value.ToString(Newtonsoft.Json.Formatting.None).Replace("]", "").Replace("[", "").Split(',');
                            for (int i = 0; i < arr.Length; i++)
                            {
                                query = query + kv.Key + "=" + arr[i];
                                if (i < arr.Length - 1) { query += ( " or "); }
                            }

                            query += ")";
                        }
                        // Just add the value
                        else if (kv.Key != "LastKnown")
                        {
                            // "key=" was already appended above. The value is written as JSON, so
                            // strings keep their double quotes, as array items do; LastKnown has
                            // already been given LL.
                            query += kv.Value.ToString(Newtonsoft.Json.Formatting.None);
                        }

                        // Extra Newlines for readability
                        if (kv.Value.Type.ToString() != "Object") { 
                            query += "\r\n"; 
                        }

                        // Iterate String
                        entryNumber++;

                    }
                }
            }
            catch (Exception ex)
            {
                // On an exception the text built up to that point is returned, not an empty
                // string.
                AVLog.Log(LogSource.EventLogCollector, "Error building xpath", false);
                AVLog.Log(LogSource.EventLogCollector, ex.Message ?? "", false);
                AVLog.Log(LogSource.EventLogCollector, ex.StackTrace ?? "", false);
            }
            
            return query;
        }
    }
}
