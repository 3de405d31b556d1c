/*
 * Runs one background pass that asks the server which scanner configurations apply to this device
 * and, for each one that is due, gets and runs the scanner. For each trace it checks the schedule
 * and time window, then gets the package version hash from the main server or a local server. If
 * that hash is not already cached, it downloads and extracts the zip. It then writes the
 * configuration and a JSON marker, runs ThorScanner.exe and waits for it, and records the run
 * time. The time file and the PublishCached file persist between passes, and they hold the only
 * state shared across traces.
 */
using AppPaths;
using Json;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ProcessHelpers;
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using TextUtils;

namespace SelbeRia.Collections
{
    /// <summary>
    /// Call Collect to start a pass on its own thread. The private helpers never throw to the
    /// caller: they log any exception and return null or false, which the caller treats as "skip
    /// this trace".
    /// </summary>
    public class ThorAnalysisCollector
    {
        /// <summary>
        /// Holds only the thread from the most recent Collect call.
        /// </summary>
        private Thread _collectionThread;
        /// <summary>
        /// The per-trace last-run file ("thorTime") sits in the executing directory. It holds a
        /// JSON object keyed by trace id, each with a LocalLastExecution value.
        /// </summary>
        private string _timeFilePath;
        /// <summary>
        /// Read once at construction, so editing the thorDebug file later has no effect until a new
        /// instance is created.
        /// </summary>
        private bool _isDebugEnabled;
        public ThorAnalysisCollector()
        {
            _timeFilePath = Path.Combine(AppPaths2.GetExecutingDirectory(), "thorTime");
            string debugIndicatorPath = Path.Combine(AppPaths2.GetThorDirectory(), "thorDebug");
            // The flag is set only when thorDebug exists and its trimmed, lower-cased text is
            // exactly "yes", so "YES " also counts, while a missing or empty file leaves debug
            // off.
            _isDebugEnabled = File.Exists(debugIndicatorPath) && File.ReadAllText(debugIndicatorPath).Trim().ToLower() == "yes";

            Console.WriteLine("ThorAnalysisCollector initialized");
        }

        public void Collect()
        {
            // The pass runs on a separate thread so Collect returns at once. Each call starts a
            // new thread and replaces the reference.
            _collectionThread = new System.Threading.Thread(new System.Threading.ThreadStart(ThreadCollection));
            _collectionThread.Name = "ThorAnalysisCollectThread";
            // A background thread does not keep the process alive, so a pass still running at
            // shutdown is cut off.
            _collectionThread.IsBackground = true;
            _collectionThread.Start();
        }

        public void ThreadCollection()
        {
            // Everything below runs inside one try, so any exception not caught per trace ends the
            // whole pass with a log entry rather than crashing the thread.
            AVLog.Log(LogSource.ThorAnalysisCollector, "ThorAnalysisCollector Collect INIT", false);
            try
            {
                AVLog.Log(LogSource.ThorAnalysisCollector, "Devuelve serviceUrl", true);
                string deviceId = SettingsProvider.GetInstance().GetDeviceGuid();
                AVLog.Log(LogSource.ThorAnalysisCollector, "Device Guid : [" + deviceId + "]", false);
                // Without a device id the server request cannot be built, so the pass stops before
                // any network call.
                if (String.IsNullOrEmpty(deviceId))
                {
                    AVLog.Log(LogSource.ThorAnalysisCollector, "No device identified", false);
                    return;
                }
                AVLog.Log(LogSource.ThorAnalysisCollector, "GetDomainConfigurationTraces", true);
                // The configured server address is the base for every API call and download URL in
                // this pass.
                string baseUrl = SettingsProvider.GetInstance().GetSetting(SettingsValueConstants.ServerAddress);
                JObject request = new JObject();
                request.Add("Action", "GetDomainConfigurationTraces");
                request.Add("device_id", deviceId);

                JArray traces = null;
                // A failed call, a blank result or a result that is not a JSON array all leave
                // traces null, and the check below treats that the same as an empty list.
                ApiResult response = new APIClient(baseUrl).Call(request);
                if (response.Success && !string.IsNullOrWhiteSpace(response.Result))
                {
                    try
                    {
                        traces = JArray.Parse(response.Result);
                    }
                    catch
                    {
                    }
                }

                if (traces == null || traces.Count == 0)
                {
                    AVLog.Log(LogSource.ThorAnalysisCollector, "No traces, work completed", false);
                    return;
                }
                AVLog.Log(LogSource.ThorAnalysisCollector, string.Format("Devueltos {0} registros", traces.Count), false);

                foreach (JToken traceToken in traces)
                {
                    try
                    {
                        JObject traceItem = traceToken as JObject;
                        // A trace is processed only if it is a JSON object whose Success value, as
                        // text, equals "true" (case-sensitive) and whose ItemType is one of the
                        // two configuration trace types. Anything else is skipped silently.
                        if (traceItem != null && traceItem["Success"]?.ToString().Equals("true") == true && 
                            new[] { "DomainConfigurationTrace", "AgentConfigurationTrace" }.Any(e => e.Equals(traceItem["ItemType"]?.ToString())))
                        {
                            // Actualizar intervalo
                            JObject intervalItem = JsonExtensions.GetNestedObject(traceItem, "Item0");
                            // The Item0 PublishedVersion value, possibly null, is passed to the
                            // scheduler as the interval before any other check, so the interval is
                            // updated even when the trace is later skipped.
                            string strInterval = intervalItem == null ? null : JsonExtensions.GetPropertyString(intervalItem, "PublishedVersion");
                            Scheduler.SetThorInterval(strInterval);

                            string idTrace = JsonExtensions.GetPropertyString(traceItem, "ItemId");

                            AVLog.Log(LogSource.ThorAnalysisCollector, "Procesa ID=" + idTrace + "\"", true);
                            // Item0 is read again here, and a missing Item0 skips the trace. The
                            // interval update above has already run with null by then.
                            JObject jItem0 = JsonExtensions.GetNestedObject(traceItem, "Item0");
                            if (jItem0 == null)
                            {
                                AVLog.Log(LogSource.ThorAnalysisCollector, "Excepción al convertir el campo item0 al ID=" + idTrace + "\"", false);
                                continue;
                            }

                            // DOWNLOAD ICSFTHOR
                            if (!isDomainConfigurationActive(idTrace, jItem0["ScheduleActive"]?.ToString(), jItem0["DomainBehaviour"]?.ToString()))
                            {
                                // Reached when the schedule says the last run is too recent or the
                                // current time falls outside the DomainBehaviour window. No
                                // download or run happens, and the time file is left as it was.
                                AVLog.Log(LogSource.ThorAnalysisCollector, "ID=" + idTrace + "; La ejecución del Thor es innecesaria", false);
                                continue;
                            }

                            // Obtener la versión desde la URL
                            request = new JObject();
                            // A second API call asks for the download details of this
                            // configuration, keyed by the same ItemId.
                            request.Add("Action", "GetDownloadURL");
                            request.Add("DomainConfigurationId", JsonExtensions.GetPropertyString(traceItem, "ItemId"));

                            // responseData starts as an empty object, so a failed or unparseable
                            // reply leaves it non-null but without payload or folder. The
                            // validation below then skips the trace.
                            JObject responseData = new JObject();
                            response = new APIClient(baseUrl).Call(request);
                            if (response.Success && !string.IsNullOrWhiteSpace(response.Result))
                            {
                                try
                                {
                                    responseData = JObject.Parse(response.Result);
                                }
                                catch
                                {
                                }
                            }

                            // Validamos el retorno de los datos
                            if (responseData == null || JsonExtensions.GetNestedObject(responseData, "payload") == null || JsonExtensions.GetPropertyString(responseData, "folder") == null)
                            {
                                AVLog.Log(LogSource.ThorAnalysisCollector, "ID=" + idTrace + "; No hay url disponible", false);
                                continue;
                            }
                            // Only the exact string "oldVersion" selects the old folders. A
                            // missing value or any other value selects the latest folders.
                            string version = responseData["payload"]?["dordetoThorVersion"]?.ToString();
                            string localServerUrl = SettingsProvider.GetInstance().GetSetting(SettingsValueConstants.ThorLocalServer);
                            // folder is the key for the remote package and the cache entry.
                            // dordetoThorFolder names the local extraction folder and the
                            // local-server path. Both come from the same version test.
                            string folder = version == "oldVersion" ? SettingsValueConstants.OldThorFolder : SettingsValueConstants.LatestThorFolder;
                            string dordetoThorFolder = version == "oldVersion" ? SettingsValueConstants.OldThorFolder : SettingsValueConstants.LatestThorFolder;
                            string scannerFolder = version == "oldVersion" ? SettingsValueConstants.OldThorScannerFolder : SettingsValueConstants.LatestThorScannerFolder;
                            // The main server is asked first. The local server is tried only when
                            // that yields a blank hash and a local server address is configured.
                            string hash = GetVersionZip(baseUrl, folder);
                            if (TextHelper.IsNullOrBlank(hash) && !TextHelper.IsNullOrBlank(localServerUrl))
                            {
                                hash = GetLocalVersionZip(localServerUrl, dordetoThorFolder);
                            }
                            // Without a hash there is nothing to compare with the cache or pass as
                            // a download version, so the trace is skipped.
                            if (TextHelper.IsNullOrBlank(hash))
                            {
                                AVLog.Log(LogSource.ThorAnalysisCollector, "Hash del zip NO RECUPERADO, omitiendo", false);
                                continue;
                            }

                            // The package is extracted to publish/<thor folder>.
                            // publish/PublishCached is a JSON file, not a folder, mapping each
                            // folder key to the hash last extracted.
                            string pathPublish = Path.Combine(AppPaths2.GetExecutingDirectory(), "publish");
                            string pathPublishCached = Path.Combine(pathPublish, "PublishCached");
                            string pathThorCached = Path.Combine(pathPublish, dordetoThorFolder);
                            // The download happens only when the recorded hash for this folder
                            // differs from the server hash. A missing, blank or unparseable cache
                            // file counts as not cached.
                            if (!IsVersionCached(pathPublishCached, folder, hash))
                            {
                                //Si no esta cacheado borra la carpeta de ejecución de thor completa
                                if (Directory.Exists(pathThorCached))
                                {
                                    // The whole extraction folder is removed first, so extraction
                                    // starts from an empty folder and no file from an older
                                    // version is left behind.
                                    Directory.Delete(pathThorCached, true);
                                }

                                // Download Version
                                string pathFile = DownloadPackageZip(baseUrl, Path.Combine(AppPaths2.GetExecutingDirectory(), "tmp"), folder, hash);
                                // Si no existe el fichero, esta vacio o falla la descarga se vuelve a probar con el local
                                if (TextHelper.IsNullOrBlank(pathFile))
                                    pathFile = DownloadLocalPackageZip(localServerUrl, Path.Combine(AppPaths2.GetExecutingDirectory(), "tmp"), dordetoThorFolder, hash);

                                // A blank path means both the main download and the local fallback
                                // failed. The extraction folder has already been deleted in this
                                // case, and the cache entry is not updated.
                                if (TextHelper.IsNullOrBlank(pathFile))
                                {
                                    AVLog.Log(LogSource.ThorAnalysisCollector, "Descarga del zip NO REALIZADA OMITIENDO", false);
                                    continue;
                                }
                                // Caso de descarga correcta
                                new DirectoryInfo(pathThorCached).Create();

                                // The zip is extracted into the freshly created folder and then
                                // the temporary zip is deleted. An exception here goes to the
                                // per-trace catch, which skips the trace before the cache is
                                // updated.
                                ZipFile.ExtractToDirectory(pathFile, pathThorCached);
                                AVLog.Log(LogSource.ThorAnalysisCollector, "Descarga realizada y extraida en la ruta : " + pathThorCached + "]", false);
                                // Now we can delete zip file
                                File.Delete(pathFile);
                            }
                            // Actualiza la versión de Cache para comparación Local
                            UpdateCachedVersion(pathPublishCached, folder, hash);
                            // The cache now records this hash whether the package was just
                            // extracted or reused. Leftover Post-Configuration* files in the
                            // extraction folder are removed next. If that fails, it is only logged
                            // and the run continues.
                            try
                            {
                                //Limpia todos los ficheros de intercambio de configuración y postconfiguración
                                foreach (FileInfo file in new DirectoryInfo(pathThorCached).GetFiles("Post-Configuration*").ToList())
                                {
                                    file.Delete();
                                }
                            }
                            catch (Exception e)
                            {
                                AVLog.Log(LogSource.ThorAnalysisCollector, "No se pudieron borrar los ficheros de post-configuración", false);
                                AVLog.Log(LogSource.ThorAnalysisCollector, e.Message ?? "", false);
                                AVLog.Log(LogSource.ThorAnalysisCollector, e.StackTrace ?? "", false);
                            }

                            // Creates the trigger for thor
                            try
                            {
                                // The configuration file arrives base64-encoded in Item0File. A
                                // missing value or invalid base64 throws here, and the catch skips
                                // the trace.
                                byte[] data = Convert.FromBase64String(JsonExtensions.GetPropertyString(responseData, "Item0File"));
                                // Item0FilePath comes from the server and is combined with the
                                // extraction folder. The containment check rejects rooted paths or
                                // ".." segments that would place the file outside that folder.
                                string configFilePath = Path.Combine(pathThorCached, JsonExtensions.GetPropertyString(responseData, "Item0FilePath"));
                                if (!IsInsideFolder(pathThorCached, configFilePath))
                                {
                                    throw new IOException("La ruta del fichero de configuración queda fuera de la carpeta de Thor");
                                }
                                File.WriteAllBytes(configFilePath, data);
                            }
                            catch (Exception e)
                            {
                                AVLog.Log(LogSource.ThorAnalysisCollector, "No se pudo extraer el icfConfig.xml en la ruta " + pathThorCached + ", se omite la ejecución", false);
                                AVLog.Log(LogSource.ThorAnalysisCollector, e.Message ?? "", false);
                                AVLog.Log(LogSource.ThorAnalysisCollector, e.StackTrace ?? "", false);
                                // The scanner is never started without its configuration file, so
                                // this trace ends here and its run time is not recorded.
                                continue;
                            }

                            // The executable, marker and result paths are all under the Thor
                            // directory from AppPaths2, not under the publish extraction folder.
                            // The marker's ic_ip field points the scanner at the extracted scanner
                            // folder.
                            string pathExecutable = Path.Combine(AppPaths2.GetThorDirectory(), "ThorScanner.exe");
                            string pathMarker = Path.Combine(AppPaths2.GetThorDirectory(), "dordetoConfig.xml");
                            string oldMarker = Path.Combine(AppPaths2.GetThorDirectory(), "callConfig");
                            string pathResult = Path.Combine(AppPaths2.GetThorDirectory(), "callResult");
                            AVLog.Log(LogSource.ThorAnalysisCollector, "CMD EXECUTABLE:" + pathExecutable, true);
                            AVLog.Log(LogSource.ThorAnalysisCollector, "PATH EXECUTABLE:" + pathMarker, true);

                            ProcessStartInfo info = new ProcessStartInfo(pathExecutable);

                            // The previous marker, old-style config and result files are deleted
                            // before the new run, so any result file read afterwards comes from
                            // this run.
                            if (File.Exists(pathMarker))
                                File.Delete(pathMarker); // Delete the old xml

                            // Delete old files
                            if (File.Exists(oldMarker))
                                File.Delete(oldMarker);

                            if (File.Exists(pathResult))
                                File.Delete(pathResult);

                            AVLog.Log(LogSource.ThorAnalysisCollector, "RUTA CONFIG ANTIGUO : " + oldMarker, true);

                            // Create pathMarker
                            JObject config = new JObject();
                            // The scanner's configuration copies the schedule fields straight from
                            // the trace. GetPropertyString may yield null for missing fields, and
                            // those are written as JSON nulls.
                            config.Add("DomainConfigurationId", traceItem["ItemId"]);
                            config.Add("DomainBehaviour", JsonExtensions.GetPropertyString(traceItem, "DomainBehaviour"));
                            config.Add("ScheduleActive", JsonExtensions.GetPropertyString(traceItem, "ScheduleActive"));
                            config.Add("ScheduleExecutionDays", JsonExtensions.GetPropertyString(traceItem, "ScheduleExecutionDays"));
                            config.Add("ScheduleExecutionTime", JsonExtensions.GetPropertyString(traceItem, "ScheduleExecutionTime"));
                            // ScheduleRepetition gets the whole Item0 object, the same object
                            // whose PublishedVersion set the interval.
                            config.Add("ScheduleRepetition", JsonExtensions.GetNestedObject(traceItem, "Item0"));

                            JObject payload = new JObject();
                            payload.Add("type", "ThorAnalysis");
                            payload.Add("device_ip", DeviceInfo.GetInstance().GetIPAddress());
                            // Despite the key names, ic_ip carries the scanner folder path inside
                            // the extraction folder, and dicom_ip carries the result file path.
                            payload.Add("ic_ip", Path.Combine(pathThorCached, scannerFolder));
                            payload.Add("dicom_ip", pathResult);
                            payload.Add("previous_config", oldMarker);
                            payload.Add("debug", SettingsProvider.GetInstance().GetSetting(SettingsValueConstants.ServiceDebugEnabled));
                            payload.Add("ConfigurationJson", config);
                            payload.Add("ExecutionTrace", "execution-trace.log");

                            // The marker is written as single-line JSON and replaces the file
                            // deleted above. Its path is the only argument the scanner receives.
                            File.WriteAllText(pathMarker, payload.ToString(Formatting.None));

                            AVLog.Log(LogSource.ThorAnalysisCollector, "RUTA CONFIG NUEVO", true);
                            AVLog.Log(LogSource.ThorAnalysisCollector, "RUTA FICHERO RESPUESTA", true);
                            // The path is quoted so a directory with spaces is passed as one
                            // argument.
                            info.Arguments = "\"" + pathMarker + "\"";
                            info.UseShellExecute = false;
                            info.CreateNoWindow = true;

                            // Access to the executable and marker is granted just before the
                            // start, after both files are in place.
                            FileAccessHelper.GrantAccess(pathExecutable, pathMarker);

                            // WaitForExit blocks this thread until the scanner ends, so traces run
                            // one after another and never overlap.
                            Process process = Process.Start(info);
                            process.WaitForExit();
                            AVLog.Log(LogSource.ThorAnalysisCollector, "Finaliza la ejecución de la aplicación", true);
                            
                            // The result file is read only in debug mode. Otherwise its content is
                            // left on disk and not examined.
                            if (_isDebugEnabled)
                            {
                                if (File.Exists(pathResult))
                                {
                                    string thorResult = File.ReadAllText(pathResult);
                                    AVLog.Log(LogSource.ThorAnalysisCollector, "### Respuesta del proceso ###", true);
                                    AVLog.Log(LogSource.ThorAnalysisCollector, "Horario del Thor: " + thorResult, true);
                                }
                            }

                            // Dispose
                            process.Dispose();

                            // Release
                            payload = null;
                            config = null;

                            // The run time is recorded only after the scanner has exited. The next
                            // pass measures the Daily or Weekly interval from this moment.
                            setTimeFile(idTrace);
                            traceItem = null;
                        }
                    }
                    catch (Exception e)
                    {
                        // Any exception inside one trace is logged here and the loop moves on to
                        // the next trace, so one bad entry does not stop the rest.
                        AVLog.Log(LogSource.ThorAnalysisCollector, "El Agente devolvió una trace incorrecta", false);
                        AVLog.Log(LogSource.ThorAnalysisCollector, e.Message ?? "", false);
                        AVLog.Log(LogSource.ThorAnalysisCollector, e.StackTrace ?? "", false);
                    }
                }

                // traces is always non-null here because the empty case returned earlier. Clearing
                // it only releases the items before the pass ends.
                if (traces != null)
                {
                    traces.Clear();
                    traces = null;
                }

                response = null;
                request = null;
            }
            catch (Exception e)
            {
                // Reached for failures outside the per-trace loop, such as errors from the
                // settings provider or the first API call.
                AVLog.Log(LogSource.ThorAnalysisCollector, "Excepción al interpretar el conjunto de traces recibidas", false);
                AVLog.Log(LogSource.ThorAnalysisCollector, e.Message ?? "", false);
                AVLog.Log(LogSource.ThorAnalysisCollector, e.StackTrace ?? "", false);
            }

            // Logged on every path that reaches the end, including after an exception, but not
            // after the early returns for a missing device id or an empty trace list.
            AVLog.Log(LogSource.ThorAnalysisCollector, "ThorAnalysisCollector Collect END", false);
        }

        /// <summary>
        /// Returns true only when candidate resolves to a path under baseFolder. Paths are compared
        /// ordinal and ignoring case.
        /// </summary>
        private static bool IsInsideFolder(string baseFolder, string candidate)
        {
            // A separator is appended after trimming trailing ones, so with base "C:\p\thor" the
            // root is "C:\p\thor\". Then "C:\p\thor2\x" does not match, while "C:\p\thor\cfg.xml"
            // does.
            string root = Path.GetFullPath(baseFolder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string full = Path.GetFullPath(candidate);
            return full.StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Decides whether a trace is due. First it checks the interval since the last recorded
        /// run, and then the optional DomainBehaviour window. Any parse failure makes the result
        /// false.
        /// </summary>
        private bool isDomainConfigurationActive(string idTrace, string scheduleActive, string domainBehaviour)
        {
            bool isActive = false;
            try
            {
                AVLog.Log(LogSource.ThorAnalysisCollector, "Comparación de la fecha límite con respecto a la anterior ejecución: " + scheduleActive + "\"", false);
                string lastExecutionDate = getLastExecutionTimeFromFile(idTrace);
                AVLog.Log(LogSource.ThorAnalysisCollector, "La fecha límite es : " + lastExecutionDate + "\"", false);
                // With no schedule type or no recorded run, the trace is due at once, so a trace's
                // first run is never held back by the interval check.
                if (!TextHelper.IsNullOrBlank(scheduleActive) && !TextHelper.IsNullOrBlank(lastExecutionDate))
                {
                    // An unparseable date throws here. The outer catch logs it and returns false,
                    // so that trace is not run until the time file is fixed.
                    DateTime lastExecutionTime = DateTime.Parse(lastExecutionDate);

                    if (scheduleActive.Equals("Daily"))
                    {
                        // Daily and Test both need more than 24 hours. For example, a last run 30
                        // hours ago gives true and one 20 hours ago gives false.
                        isActive = DateTime.Now > lastExecutionTime.AddDays(1);
                    }
                    else if (scheduleActive.Equals("Weekly"))
                    {
                        // Weekly needs more than seven days since the last run.
                        isActive = DateTime.Now > lastExecutionTime.AddDays(7);
                    }
                    else if (scheduleActive.Equals("Test"))
                    {
                        isActive = DateTime.Now > lastExecutionTime.AddDays(1);
                    }
                    else
                    {
                        // Any other schedule value counts as due on every pass.
                        isActive = true;
                    }
                }
                else
                {
                    isActive = true;
                }

                AVLog.Log(LogSource.ThorAnalysisCollector, "Está el proceso activo : " + isActive, false);

                if (isActive)
                {
                    // A blank DomainBehaviour means no window, so the interval result stands.
                    if (!TextHelper.IsNullOrBlank(domainBehaviour))
                    {
                        try
                        {
                            // The lookbehind splits only at a hyphen that directly follows a dot
                            // and three digits. So in
                            // "yyyy-MM-ddTHH:mm:ss.fff-yyyy-MM-ddTHH:mm:ss.fff" the date hyphens
                            // stay, and only the separator between the two timestamps splits.
                            string[] parts = Regex.Split(domainBehaviour, @"(?<=\.\d{3})-");

                            if (parts.Length == 2)
                            {
                                // Both halves must match the millisecond format exactly, using the
                                // invariant culture. Any mismatch throws and the catch sets the
                                // result to false.
                                DateTime start = DateTime.ParseExact(parts[0], "yyyy-MM-ddTHH:mm:ss.fff", System.Globalization.CultureInfo.InvariantCulture);
                                DateTime end = DateTime.ParseExact(parts[1], "yyyy-MM-ddTHH:mm:ss.fff", System.Globalization.CultureInfo.InvariantCulture);

                                // The window is inclusive at both ends and compared with local
                                // time.
                                isActive = DateTime.Now >= start && DateTime.Now <= end;
                            }
                            else
                            {
                                // Zero or several separators give a part count other than two, and
                                // the result becomes false through the catch below.
                                throw new Exception("No puede haber mas de un inicio o fin");
                            }
                        }
                        catch (Exception e)
                        {
                            isActive = false;
                            AVLog.Log(LogSource.ThorAnalysisCollector, "No tiene el formato correcto o el día está fuera de rango (domainBehaviour) = " + domainBehaviour + "\"", false);
                            AVLog.Log(LogSource.ThorAnalysisCollector, e.Message ?? "", false);
                            AVLog.Log(LogSource.ThorAnalysisCollector, e.StackTrace ?? "", false);
                        }
                    }
                    AVLog.Log(LogSource.ThorAnalysisCollector, "Horario dentro del rango : " + isActive, false);
                }
            }
            catch (Exception e)
            {
                AVLog.Log(LogSource.ThorAnalysisCollector, "Excepción al interpretar la anterior fecha", false);
                AVLog.Log(LogSource.ThorAnalysisCollector, e.Message ?? "", false);
                AVLog.Log(LogSource.ThorAnalysisCollector, e.StackTrace ?? "", false);
            }
            return isActive;
        }

        /// <summary>
        /// Returns the last run time of a trace, converted to UTC and formatted with DateTimeExt,
        /// or null when there is no file, no entry or no LocalLastExecution value.
        /// </summary>
        private string getLastExecutionTimeFromFile(string traceId)
        {
            string executionDate = null;
            try
            {
                if (File.Exists(_timeFilePath))
                {
                    // The file is parsed fresh on every call. If it does not hold a JSON object,
                    // the as-cast yields null, the indexer throws, and the catch returns null.
                    JToken token = (JsonConvert.DeserializeObject(File.ReadAllText(_timeFilePath)) as JObject)[traceId];
                    if (token != null)
                    {
                        JToken dateToken = token["LocalLastExecution"];
                        // The cast to DateTime needs the stored value to be a date token, which
                        // Json.NET produces by default for ISO-like date strings. Other values
                        // throw and end in null.
                        executionDate = dateToken != null ? DateTimeExt.ToJSONTime(((DateTime)dateToken).ToUniversalTime()) : executionDate;
                    }
                    token = null;
                }
            }
            catch (Exception ex)
            {
                AVLog.Log(LogSource.ThorAnalysisCollector, "Excepción al leer la fecha del registro", false);
                AVLog.Log(LogSource.ThorAnalysisCollector, ex.Message ?? "", false);
                AVLog.Log(LogSource.ThorAnalysisCollector, ex.StackTrace ?? "", false);
            }
            return executionDate;
        }

        /// <summary>
        /// Records the current UTC time as this trace's LocalLastExecution, either by creating the
        /// time file or by updating it in place.
        /// </summary>
        private void setTimeFile(string traceId)
        {
            try
            {
                string currentTime = DateTimeExt.ToJSONTime(DateTime.Now.ToUniversalTime());

                if (!File.Exists(_timeFilePath))
                {
                    // The executing directory is created before the first write in case it is
                    // missing.
                    Directory.CreateDirectory(AppPaths2.GetExecutingDirectory());
                    JObject entry = new JObject()
                    {
                        { "LocalLastExecution", currentTime }
                    };
                    JObject root = new JObject()
                    {
                        { traceId, entry }
                    };
                    File.WriteAllText(_timeFilePath, root.ToString());
                    entry = null;
                    root = null;
                }
                else
                {
                    // If the existing file is not a JSON object, root is null, the next line
                    // throws, and only a log entry results. The run time is then not recorded.
                    JObject root = JsonConvert.DeserializeObject(File.ReadAllText(_timeFilePath)) as JObject;
                    JToken token = root[traceId];
                    if (token != null)
                    {
                        JToken dateToken = token["LocalLastExecution"];
                        // An entry that exists without a LocalLastExecution field is left
                        // unchanged, although the file is still rewritten.
                        if (dateToken != null)
                        {
                            dateToken.Replace(currentTime);
                        }
                    }
                    else
                    {
                        JObject entry = new JObject()
                        {
                            { "LocalLastExecution", currentTime }
                        };
                        root.Add(traceId, entry);
                        entry = null;
                    }
                    // The whole file is rewritten, which keeps the entries of all other traces.
                    File.WriteAllText(_timeFilePath, root.ToString());
                    root = null;
                    token = null;
                }
            }
            catch (Exception ex)
            {
                AVLog.Log(LogSource.ThorAnalysisCollector, "Excepción al crear/editar datos del registro", false);
                AVLog.Log(LogSource.ThorAnalysisCollector, ex.Message ?? "", false);
                AVLog.Log(LogSource.ThorAnalysisCollector, ex.StackTrace ?? "", false);
            }
        }

        /// <summary>
        /// Asks the main server for the current package hash of a folder. It returns the "version"
        /// field of the JSON reply, or null on any failure.
        /// </summary>
        private string GetVersionZip(string server, string folder)
        {
            string hash = null;
            try
            {
                AVLog.Log(LogSource.ThorAnalysisCollector, "Retrieving version of zip thor", true);
                // Configurar la URL con folder
                Uri frontUri = new Uri(server);
                String download = frontUri.Scheme + Uri.SchemeDelimiter + frontUri.Authority + "/api/app-download/downloadthorzip/" + folder;
                AVLog.Log(LogSource.ThorAnalysisCollector, "Url: " + download + "\"", true);
                JObject payload = null;
                String data = APIClient.DownloadString(download);
                if (!string.IsNullOrWhiteSpace(data))
                {
                    try
                    {
                        AVLog.Log(LogSource.ThorAnalysisCollector, "Respuesta json: " + data + "\"", true);
                        payload = JObject.Parse(data);
                    }
                    catch
                    {
                    }
                }
                // When the reply is empty or not JSON, payload is still null and this lookup
                // throws. The catch then returns null, as for a network error.
                hash = payload["version"]?.ToString();
                payload = null;
                AVLog.Log(LogSource.ThorAnalysisCollector, "Version del zip : [" + hash + "]", false);
            }
            catch (Exception e)
            {
                AVLog.Log(LogSource.ThorAnalysisCollector, "Error al recuperar la version del zip", false);
                AVLog.Log(LogSource.ThorAnalysisCollector, e.Message ?? "", false);
                AVLog.Log(LogSource.ThorAnalysisCollector, e.StackTrace ?? "", false);
                hash = null;
            }
            return hash;
        }

        /// <summary>
        /// The local server returns the hash as the raw response body, not JSON. The address is
        /// used as given, with the path appended directly.
        /// </summary>
        private string GetLocalVersionZip(string ServerURL, string folder)
        {
            string hash = null;
            try
            {
                AVLog.Log(LogSource.ThorAnalysisCollector, "Retrieving local version of zip thor", true);
                string url = ServerURL + "/api/app-download/downloadthorzip/" + folder + "/version";
                AVLog.Log(LogSource.ThorAnalysisCollector, "Url: " + url + "\"", true);
                hash = APIClient.DownloadString(url);
                AVLog.Log(LogSource.ThorAnalysisCollector, "Version del zip local : " + hash + "\"", false);
            }
            catch (Exception e)
            {
                AVLog.Log(LogSource.ThorAnalysisCollector, "Error al recuperar la version del zip", false);
                AVLog.Log(LogSource.ThorAnalysisCollector, e.Message ?? "", false);
                AVLog.Log(LogSource.ThorAnalysisCollector, e.StackTrace ?? "", false);
                hash = null;
            }
            return hash;
        }

        /// <summary>
        /// Returns true only when the PublishCached JSON file exists and its entry for folder
        /// equals hash exactly.
        /// </summary>
        private bool IsVersionCached(string pathPublishCached, string folder, string hash)
        {
            bool verification = false;
            try
            {
                if (File.Exists(pathPublishCached))
                {
                    string original = File.ReadAllText(pathPublishCached);
                    JObject payload = null;
                    if (!TextHelper.IsNullOrBlank(original))
                    {
                        try
                        {
                            payload = JObject.Parse(original);
                        }
                        catch
                        {
                        }
                    }
                    // A blank or unparseable cache file leaves payload null, so this throws and
                    // the catch returns false, which forces a download.
                    verification = payload[folder]?.ToString() == hash;
                    payload = null;
                }
            }
            catch (Exception e)
            {
                AVLog.Log(LogSource.ThorAnalysisCollector, "Error al leer el archivo local", false);
                AVLog.Log(LogSource.ThorAnalysisCollector, e.Message ?? "", false);
                AVLog.Log(LogSource.ThorAnalysisCollector, e.StackTrace ?? "", false);
                verification = false;
            }
            return verification;
        }

        /// <summary>
        /// Downloads the package for folder at the given hash from the main server into
        /// localFolder/package.zip. It returns that path, or null on failure or empty content.
        /// </summary>
        private string DownloadPackageZip(string ServerURL, string localFolder, string folder, string hash)
        {
            string localFile = null;
            try
            {
                AVLog.Log(LogSource.ThorAnalysisCollector, "Downloading package.zip", true);
                // Configurar la URL con folder y version
                Uri frontUri = new Uri(ServerURL);
                string urldownload = frontUri.Scheme + Uri.SchemeDelimiter + frontUri.Authority;
                // As in GetVersionZip, only scheme and authority are kept, and the hash goes into
                // the version query parameter.
                string download = urldownload + "/api/app-download/downloadthorzip/" + folder + "/package.zip?version=" + hash;

                AVLog.Log(LogSource.ThorAnalysisCollector, "Downloading from " + download + "\"", true);

                // Realizar la solicitud GET
                byte[] content = APIClient.DownloadBytes(download);
                if (content != null && content.Length > 0)
                {
                    // The file name is fixed, so each download overwrites the previous package.zip
                    // in that folder.
                    localFile = Path.Combine(localFolder, "package.zip");
                    // Guardar el contenido descargado en un archivo
                    File.WriteAllBytes(Path.Combine(localFolder, "package.zip"), content);
                }
                else
                {
                    AVLog.Log(LogSource.ThorAnalysisCollector, "URL no existe en el repositorio", false);
                }
                AVLog.Log(LogSource.ThorAnalysisCollector, "URL descargada : [" + localFile + "]", false);
            }
            catch (Exception e)
            {
                AVLog.Log(LogSource.ThorAnalysisCollector, "Error al descargar el archivo package.zip", false);
                AVLog.Log(LogSource.ThorAnalysisCollector, e.Message ?? "", false);
                AVLog.Log(LogSource.ThorAnalysisCollector, e.StackTrace ?? "", false);
                localFile = null;
            }
            return localFile;
        }

        /// <summary>
        /// This is the local-server counterpart of DownloadPackageZip. It writes to the same
        /// localFolder/package.zip and has the same null-on-failure result.
        /// </summary>
        private string DownloadLocalPackageZip(string ServerURL, string localFolder, string folder, string version)
        {
            string local = null;
            try
            {
                AVLog.Log(LogSource.ThorAnalysisCollector, "Downloading local package.zip", true);
                // Configurar la URL con folder y version
                string url = ServerURL + "/api/app-download/downloadthorzip/" + folder + "/" + folder.ToLower() + ".zip?version=" + version;

                AVLog.Log(LogSource.ThorAnalysisCollector, "Downloading from " + url + "\"", true);
                byte[] response = APIClient.DownloadBytes(url);
                if (response != null && response.Length > 0)
                {
                    local = Path.Combine(localFolder, "package.zip");
                    // Guardar el contenido descargado en un archivo
                    File.WriteAllBytes(Path.Combine(localFolder, "package.zip"), response);
                }
                else
                {
                    AVLog.Log(LogSource.ThorAnalysisCollector, "Fallo al descargar el fichero", false);
                }
                AVLog.Log(LogSource.ThorAnalysisCollector, "URL descargada : [" + local + "]", false);
            }
            catch (Exception e)
            {
                AVLog.Log(LogSource.ThorAnalysisCollector, "Error al descargar el archivo package.zip", false);
                AVLog.Log(LogSource.ThorAnalysisCollector, e.Message ?? "", false);
                AVLog.Log(LogSource.ThorAnalysisCollector, e.StackTrace ?? "", false);
                local = null;
            }
            return local;
        }

        /// <summary>
        /// Stores version under folder in the PublishCached JSON file and keeps the other folders'
        /// entries. A missing file and its directory are created.
        /// </summary>
        private void UpdateCachedVersion(string localFile, string folder, string version)
        {
            try
            {
                if (!File.Exists(localFile))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(localFile));
                    JObject payload = new JObject { { folder, version } };
                    File.WriteAllText(localFile, payload.ToString());
                    payload = null;
                }
                else
                {
                    string original = File.ReadAllText(localFile);
                    // If the existing content is blank or not valid JSON, this empty object
                    // replaces it. The rewrite then drops every other cached entry, so those
                    // folders are downloaded again.
                    JObject payload = new JObject();
                    if (!TextHelper.IsNullOrBlank(original))
                    {
                        try
                        {
                            payload = JObject.Parse(original);
                        }
                        catch
                        {
                        }
                    }
                    payload[folder] = version;
                    File.WriteAllText(localFile, payload.ToString());
                    payload = null;
                }
            }
            catch (Exception e)
            {
                AVLog.Log(LogSource.ThorAnalysisCollector, "Error al actualizar el archivo local", false);
                AVLog.Log(LogSource.ThorAnalysisCollector, e.Message ?? "", false);
                AVLog.Log(LogSource.ThorAnalysisCollector, e.StackTrace ?? "", false);
            }
        }
    }
}
