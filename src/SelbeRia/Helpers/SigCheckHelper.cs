/*
 * Gets signature and hash details for a file by running the external sigcheck64.exe tool, and
 * caches the results in memory and in a JSON file keyed by SHA-256. The cache file is loaded when
 * the type is first used. GetSigcheckResultFromCache hashes the file, with the path-to-hash
 * mapping memoized per process, and looks the hash up in the cache. On a miss it runs the tool,
 * parses its tab-separated header and data lines into the filtered columns, and adds the result
 * under the tool's SHA256 column. It then rewrites the whole cache file. Failures are logged and
 * turn into null or empty results.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Diagnostics;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using SelbeRia;
using FileHashing;

namespace SelbeRia.Helpers
{
    public static class SigCheckHelper
    {
        /// <summary>
        /// Only these output columns are kept. "Date" is also set locally when the result is built,
        /// and the tool's own "Date" column replaces it.
        /// </summary>
        static string[] PROPS_FILTER = new string[] { "Verified", "Publisher", "Product", "Description", "File version", "SHA256", "SHA1", "MD5", "Date", "Company" };
        static string SIGCHECK_CMD = Path.Combine(GlobalSettings.DIR_3RDPARTY, "sigcheck64.exe");
        static string SIGCHECK_CACHE = Path.Combine(GlobalSettings.DIR_CONFIG, "sigcheck", "cache.json");
        /// <summary>
        /// Maps a file path to its computed SHA-256, so each path is hashed once; entries are kept
        /// for the life of the process.
        /// </summary>
        static Dictionary<string, string> SIGCHECK_CACHE_HASH = new Dictionary<string, string>();
        /// <summary>
        /// Static field initializers run in textual order, so SIGCHECK_CACHE is already set when
        /// this load runs.
        /// </summary>
        public static JObject jSigcheckResultCache = loadSigcheckCacheResult(SIGCHECK_CACHE);


        private static JObject loadSigcheckCacheResult(string cachePath)
        {
            JObject loadedCache = new JObject();
            try
            {
                AVLog.Log(LogSource.SigCheck, "loadSigcheckCacheResult" + ", begin to execute", true);

                // A missing file leaves an empty cache; a file whose JSON is not an object makes
                // the "as" cast give null, and lookups then skip the cache.
                if (File.Exists(cachePath))
                    loadedCache = Newtonsoft.Json.JsonConvert.DeserializeObject(File.ReadAllText(cachePath)) as JObject;

                AVLog.Log(LogSource.SigCheck, "loadSigcheckCacheResult" + ", execute successfully!", true);
            }
            catch (Exception ex)
            {
                AVLog.Log(LogSource.SigCheck, "loadSigcheckCacheResult" + ", execute failed!", false);
                AVLog.Log(LogSource.SigCheck, ex.Message ?? "", false);
                AVLog.Log(LogSource.SigCheck, ex.StackTrace ?? "", false);
            }
            return loadedCache;
        }

        private static void saveSigcheckCacheResult()
        {
            try
            {
                AVLog.Log(LogSource.SigCheck, "saveSigcheckCacheResult" + ", begin to execute", true);
                if(!Directory.Exists(Path.GetDirectoryName(SIGCHECK_CACHE)))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(SIGCHECK_CACHE));
                }
                // The whole cache is rewritten on every save, not appended.
                File.WriteAllText(SIGCHECK_CACHE, jSigcheckResultCache.ToString());
                AVLog.Log(LogSource.SigCheck, "saveSigcheckCacheResult" + ", save local Cache to " + SIGCHECK_CACHE + " successfully!", true);
            }
            catch (Exception ex)
            {
                AVLog.Log(LogSource.SigCheck, "saveSigcheckCacheResult" + ", execute failed!", false);
                AVLog.Log(LogSource.SigCheck, ex.Message ?? "", false);
                AVLog.Log(LogSource.SigCheck, ex.StackTrace ?? "", false);
            }
        }


        private static List<String> invokeSigCheck(string path)
        {
            List<String> output = new List<String>();
            try
            {
                AVLog.Log(LogSource.SigCheck, "invokeSigCheck" + ", get signature info for " + path + "...", true);
                ProcessStartInfo start = new ProcessStartInfo(SIGCHECK_CMD);

                // The path is wrapped in quotes so paths with spaces reach the tool as one
                // argument.
                start.Arguments = "-nobanner -h -ct \"" + path + "\"";

                start.UseShellExecute = false;
                start.CreateNoWindow = true;
                start.RedirectStandardOutput = true;

                Process process = Process.Start(start);

                // A tool that has not exited after 5 seconds is stopped, which ends its output;
                // the two lines it prints for one file fit in the pipe while it runs.
                if (!process.WaitForExit(5000))
                    process.Kill();

                // Output is read only after the tool has exited or been killed; each line is also
                // echoed to the console.
                while (!process.StandardOutput.EndOfStream)
                {
                    string line = process.StandardOutput.ReadLine();
                    output.Add(line);
                    Console.WriteLine(line);
                }

                process.Dispose();
                process = null;

                AVLog.Log(LogSource.SigCheck, "invokeSigCheck" + ", con SIGCHECK_CMD into result successfully!", true);
            }
            catch (Exception ex)
            {
                AVLog.Log(LogSource.SigCheck, "invokeSigCheck" + ", execute failed!", false);
                AVLog.Log(LogSource.SigCheck, ex.Message ?? "", false);
                AVLog.Log(LogSource.SigCheck, ex.StackTrace ?? "", false);
            }

            return output;
        }


        private static JObject getSigcheckResult(string path)
        {
            JObject result = null;

            try
            {
                AVLog.Log(LogSource.SigCheck, "getSigcheckResult" + ", begin to execute on : " + path + ".", true);

                List<string> output = invokeSigCheck(path);

                // Created first with the local "Date"; a "Date" column in the output replaces it.
                result = new JObject { { "Date", DateTime.Now } };
                // Expects the header row at index 0 and the data row at index 1; fewer lines, or a
                // data row with fewer fields than headers, throw and are caught below, giving
                // null.
                string[] arrayHeaders = output[0].Split('\t');
                string[] arrayData = output[1].Split('\t');

                for (int i = 0; i < arrayHeaders.Length; i++)
                {
                    if (PROPS_FILTER.Contains(arrayHeaders[i]))
                    {
                        // Quote characters are stripped from each kept value, so a field "Example
                        // Corp" with surrounding quotes is stored without them.
                        result[arrayHeaders[i]] = arrayData[i].Replace("\"", "");
                    }
                }

                output.Clear();
                output = null;

                AVLog.Log(LogSource.SigCheck, "getSigcheckResult" + ", execute successfully.", true);
            }
            catch (Exception ex)
            {
                AVLog.Log(LogSource.SigCheck, "getSigcheckResult" + ", execute failed!", false);
                AVLog.Log(LogSource.SigCheck, ex.Message ?? "", false);
                AVLog.Log(LogSource.SigCheck, ex.StackTrace ?? "", false);
                result = null;
            }

            return result;
        }

        public static JObject GetSigcheckResultFromCache(string filePath)
        {
            JObject result = null;
            try
            {
                AVLog.Log(LogSource.SigCheck, "GetSigcheckResultFromCache" + ", begin to search Signature Cache for \r\n\"" + filePath + "\"", true);
                if (jSigcheckResultCache != null)
                {
                    string fileHash;
                    // TryGetValue leaves fileHash null when the path is not yet mapped.
                    SIGCHECK_CACHE_HASH.TryGetValue(filePath, out fileHash);
                    if (string.IsNullOrEmpty(fileHash))
                    {
                        fileHash = FileHasher.ComputeSha256(filePath);
                        SIGCHECK_CACHE_HASH.Add(filePath, fileHash);
                    }
                    JToken jTkn = jSigcheckResultCache[fileHash];
                    if (jTkn != null && jTkn is JObject)
                    {
                        result = jTkn as JObject;
                    }
                    jTkn = null;
                }
                // Reached on a cache miss or when no cache loaded; the tool is run only in this
                // case.
                if (result == null)
                {
                    result = getSigcheckResult(filePath);
                    if (result != null)
                    {
                        // Stored under the tool's own SHA256 column rather than fileHash, so later
                        // lookups hit only if both strings are equal, case included. JObject.Add
                        // throws on an existing key; the catch below still returns the newly built
                        // result, unsaved.
                        jSigcheckResultCache.Add(result["SHA256"].ToString(), result);
                        saveSigcheckCacheResult();
                    }
                }
                AVLog.Log(LogSource.SigCheck, "GetSigcheckResultFromCache" + ", search Signature Cache successfully!", true);
            }
            catch (Exception ex)
            {
                AVLog.Log(LogSource.SigCheck, "GetSigcheckResultFromCache" + ", execute failed!", false);
                AVLog.Log(LogSource.SigCheck, ex.Message ?? "", false);
                AVLog.Log(LogSource.SigCheck, ex.StackTrace ?? "", false);
            }
            return result;
        }
    }
}
