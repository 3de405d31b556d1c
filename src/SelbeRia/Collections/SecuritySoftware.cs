/*
 * Runs a background collection of security-software checks: it asks the server for a list of check
 * items, then for each item writes a config file, runs Runner.exe on it and uploads each
 * per-script JSON result it finds. Collect starts ThreadCollection on a background thread, which
 * does all the work in sequence and catches its own exceptions so none escape the thread. Each
 * check item runs inside its own try block, so a failing item is logged and the loop moves on to
 * the next. All items reuse the same config, output and scripts-folder paths in the app directory,
 * which is why old files are deleted before each Runner run. ResolveScriptJsonPath maps a script
 * name to its result file and rejects names that resolve outside the scripts folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SelbeRia.Collections
{
    /// <summary>
    /// 安全软件采集类 - 基于ScriptRunner的实现
    /// 负责从服务器获取安全软件检查列表,通过Runner执行脚本并上传结果
    /// </summary>
    public class SecuritySoftware
    {
        /// <summary>
        /// 执行线程
        /// </summary>
        private Thread securitySoftwareThread;

        /// <summary>
        /// 构造函数
        /// </summary>
        public SecuritySoftware()
        {
            System.Console.WriteLine("SecuritySoftware Module Loading...");
        }

        /// <summary>
        /// 启动安全软件采集线程
        /// </summary>
        public void Collect()
        {
            // Each call creates a new thread and overwrites this field with it. Marking it as
            // background lets the process exit without waiting for a collection to finish.
            this.securitySoftwareThread = new Thread(this.ThreadCollection);
            this.securitySoftwareThread.Name = "SecuritySoftware.ThreadCollection";
            this.securitySoftwareThread.IsBackground = true;
            this.securitySoftwareThread.Start();
        }

        /// <summary>
        /// 安全软件采集线程
        /// </summary>
        public void ThreadCollection()
        {
            AVLog.Log(LogSource.SecuritySoftware, "安全软件采集线程启动", false);
            try
            {
                AVLog.Log(LogSource.SecuritySoftware, "[步骤1] 获取设备ID", true);
                string deviceId = SettingsProvider.GetInstance().GetDeviceGuid();
                AVLog.Log(LogSource.SecuritySoftware, "设备ID: " + deviceId, false);
                // A null or empty device ID ends the run before any server request is made.
                if (string.IsNullOrEmpty(deviceId))
                {
                    AVLog.Log(LogSource.SecuritySoftware, "错误: 无法获取设备ID，采集终止", false);
                    return;
                }

                // ========== 第一步: 从服务器获取支持的安全软件检查ID列表 ==========
                string serverURL = SettingsProvider.GetInstance().GetSetting("RESTFulAPIOnServer");

                JObject getCheckIdsPacket = new JObject();
                getCheckIdsPacket.Add("Operation", "GetSecuritySoftwareCheckIds");
                getCheckIdsPacket.Add("DeviceId", deviceId);
                getCheckIdsPacket.Add("ComputerName", Environment.MachineName);
                getCheckIdsPacket.Add("CollectionType", "SecuritySoftware");
                // OSArch is always sent as an empty string in this request.
                getCheckIdsPacket.Add("OSArch", "");

                JArray checkIdList = null;
                ApiResult getIdsResult = new APIClient(serverURL).Call(getCheckIdsPacket);

                // Both conditions must hold: a failed call or a blank body leaves checkIdList
                // null. A body that is not a JSON array makes JArray.Parse throw; the empty catch
                // swallows that and also leaves the list null.
                if (getIdsResult.Success && !string.IsNullOrWhiteSpace(getIdsResult.Result))
                {
                    try
                    {
                        AVLog.Log(LogSource.SecuritySoftware, "成功获取检查ID列表: " + getIdsResult.Result, true);
                        checkIdList = JArray.Parse(getIdsResult.Result);
                    }
                    catch
                    {
                    }
                }

                // A null list and an empty list both end the run here, after logging, without
                // touching any files.
                if (checkIdList == null || checkIdList.Count == 0)
                {
                    AVLog.Log(LogSource.SecuritySoftware, "未获取到需要集合的安全软件类型,集合终止", false);
                    return;
                }

                AVLog.Log(LogSource.SecuritySoftware, string.Format("需要集合 {0} 个安全软件项", checkIdList.Count), true);

                // ========== 第二步: 准备执行目录和脚本路径 ==========
                string runnerPath = Path.Combine(AppPaths.AppPaths2.GetAppDirectory(), "Runner.exe");
                // These four paths are the same for every check item, so each item's run
                // overwrites the files left by the previous one.
                string configPath = Path.Combine(AppPaths.AppPaths2.GetAppDirectory(), "SecurityScript.json");
                string scriptsDir = Path.Combine(AppPaths.AppPaths2.GetAppDirectory(), "SecurityScript");
                string outputJsonPath = Path.Combine(AppPaths.AppPaths2.GetAppDirectory(), "SecurityScriptResult.json");

                AVLog.Log(LogSource.SecuritySoftware, "Runner路径: " + runnerPath, true);
                AVLog.Log(LogSource.SecuritySoftware, "配置文件路径: " + configPath, true);
                AVLog.Log(LogSource.SecuritySoftware, "脚本文件夹: " + scriptsDir, true);

                // ========== 循环处理每个检查ID (每个检查ID 1个独立流程) ==========
                foreach (JToken checkItem in checkIdList)
                {
                    try
                    {
                        // Array entries that are not JSON objects, such as plain strings or
                        // numbers, are skipped without logging.
                        JObject checkObj = checkItem as JObject;
                        if (checkObj == null) continue;

                        JObject intervalSource = Json.JsonExtensions.GetNestedObject(checkObj, "CheckType");
                        // The interval is passed on once per item. It is null when the item has no
                        // CheckType object.
                        Scheduler.SetSecuritySoftwareInterval(intervalSource == null ? null : Json.JsonExtensions.GetPropertyString(intervalSource, "AgentCheckInterval"));
                        string softwareType = Json.JsonExtensions.GetPropertyString(checkObj, "SecuritySoftwareType");
                        AVLog.Log(LogSource.SecuritySoftware, "========== 处理安全软件: " + softwareType + " ==========", true);

                        // 从CheckType中提取脚本名称数组（Script字段是ScriptName数组）
                        List<string> scriptNames = new List<string>();
                        JObject checkType = Json.JsonExtensions.GetNestedObject(checkObj, "CheckType");
                        if (checkType != null)
                        {
                            // scriptArray starts as an empty array, so if Script is not an array
                            // the loop adds nothing. scriptNames then stays empty and the item
                            // fails at the else branch below.
                            JArray scriptArray = new JArray();
                            if (checkType["Script"].Type == JTokenType.Array)
                                scriptArray = checkType["Script"] as JArray;
                            if (scriptArray != null)
                            {
                                foreach (JToken scriptItem in scriptArray)
                                {
                                    // Each Script element must have a ScriptName property. Its
                                    // string form becomes the base name of that script's result
                                    // file.
                                    scriptNames.Add(scriptItem["ScriptName"].ToString());
                                }
                            }

                            // Cleanup happens before the Runner starts, so any config, output or
                            // per-script JSON found afterwards was written during this item's run.
                            // Without it, results from an earlier item or an earlier pass could be
                            // uploaded again.
                            if (scriptNames.Count > 0)
                            {
                                // 2.1 清理之前的中间文件
                                if (File.Exists(configPath))
                                    File.Delete(configPath);
                                if (File.Exists(outputJsonPath))
                                    File.Delete(outputJsonPath);

                                // 2.2 删除每个Script之前的JSON结果文件
                                foreach (string scriptName in scriptNames)
                                {
                                    // A name that resolves outside the scripts folder is skipped
                                    // here. It is skipped again when results are read, so no file
                                    // outside that folder is deleted or read.
                                    string scriptJsonPath = ResolveScriptJsonPath(scriptsDir, scriptName);
                                    if (scriptJsonPath == null)
                                    {
                                        AVLog.Log(LogSource.SecuritySoftware, "脚本名称超出脚本文件夹范围，已跳过: " + scriptName, false);
                                        continue;
                                    }
                                    if (File.Exists(scriptJsonPath))
                                        File.Delete(scriptJsonPath);
                                }

                                // 2.3 构建Runner配置文件（SecurityScript.json）结构
                                JObject runnerConfig = new JObject();
                                runnerConfig.Add("Script", "");
                                // The whole check item is embedded as compact JSON text, so the
                                // Runner receives the full CheckType, including its Script list.
                                runnerConfig.Add("Packet", checkObj.ToString(Formatting.None)); // 原始检查数据
                                runnerConfig.Add("ConfigPath", scriptsDir); // 脚本文件夹
                                runnerConfig.Add("DeviceId", deviceId);     // 设备ID
                                runnerConfig.Add("CollectionType", "SecuritySoftware"); // 集合类型标识
                                runnerConfig.Add("OutputJson", outputJsonPath); // 输出结果路径
                                // The config file must be written before the Runner starts,
                                // because its path is the Runner's only argument.
                                File.WriteAllText(configPath, runnerConfig.ToString(Formatting.None));
                                AVLog.Log(LogSource.SecuritySoftware, "[2.3] 成功生成SecurityScript.json配置文件", true);

                                // 2.4 通过Runner执行
                                AVLog.Log(LogSource.SecuritySoftware, "[2.4] 开始通过Runner.exe执行安全软件检查...", true);
                                ProcessStartInfo startInfo = new ProcessStartInfo(runnerPath);
                                // The path is wrapped in quotes so that a directory containing
                                // spaces still arrives as a single argument.
                                startInfo.Arguments = "\"" + configPath + "\"";  // 将JSON路径作为参数传递
                                startInfo.UseShellExecute = false;
                                startInfo.CreateNoWindow = true;
                                ProcessHelpers.FileAccessHelper.PrepareFileAccess(runnerPath, configPath);
                                Process runnerProcess = Process.Start(startInfo);
                                // The thread blocks here until the Runner exits, with no timeout.
                                // The result files are read only after this returns.
                                runnerProcess.WaitForExit();
                                AVLog.Log(LogSource.SecuritySoftware, "[2.4] Runner执行完成", true);

                                // 2.5 读取Runner输出JSON并发送到API

                                foreach (string scriptName in scriptNames)
                                {
                                    // Result files are matched to script names, not to OutputJson.
                                    // A script whose file is missing is passed over silently.
                                    string scriptJsonPath = ResolveScriptJsonPath(scriptsDir, scriptName);
                                    if (scriptJsonPath != null && File.Exists(scriptJsonPath))
                                    {
                                        string scriptJsonContent = File.ReadAllText(scriptJsonPath);
                                        JObject itemResult = null;
                                        // Content that is not valid JSON leaves itemResult null
                                        // and leads to the failure log below. The success log on
                                        // the next line is written in either case.
                                        try { itemResult = JObject.Parse(scriptJsonContent); } catch (Exception) { }
                                        AVLog.Log(LogSource.SecuritySoftware, "成功读取Runner输出JSON: " + scriptJsonPath, true);
                                        if (itemResult != null)
                                        {
                                            // 构建API请求包
                                            itemResult["DeviceId"] = deviceId;
                                            JObject uploadPacket = new JObject();
                                            uploadPacket.Add("Operation", "SubmitSecuritySoftwareReport");
                                            uploadPacket.Add("Data", itemResult);

                                            // A new client is created for each upload, with the
                                            // server URL read again from settings.
                                            ApiResult uploadResult = new APIClient(SettingsProvider.GetInstance().GetSetting("RESTFulAPIOnServer")).Call(uploadPacket);
                                            if (!uploadResult.Success)
                                            {
                                                AVLog.Log(LogSource.SecuritySoftware, "⚠ API调用失败", false);
                                                // On failure, the logged detail falls back to Raw
                                                // only when Result is null.
                                                AVLog.Log(LogSource.SecuritySoftware, "  错误详情: " + (uploadResult.Result ?? uploadResult.Raw), false);
                                            }
                                            else
                                            {
                                                // The value logged as checkId is the script name,
                                                // not an ID from the server's list.
                                                AVLog.Log(LogSource.SecuritySoftware, "✓ 结果上传成功! checkId=" + scriptName, false);
                                            }
                                            uploadResult = null;
                                            uploadPacket = null;
                                        }
                                        else
                                        {
                                            AVLog.Log(LogSource.SecuritySoftware, "✗ Runner输出JSON为null，解析失败", false);
                                        }
                                        itemResult = null;
                                    }
                                }
                                // The process object is released only after all result files have
                                // been read.
                                runnerProcess.Dispose();
                                runnerProcess = null;
                                runnerConfig = null;
                            }
                            else
                            {
                                // This throw and the one for a missing CheckType both go to the
                                // per-item catch. That catch logs the error, and the loop
                                // continues with the next check item.
                                throw new Exception("未找到可执行的ScriptName " + softwareType);
                            }
                            // The cleared array is the one taken from checkType, so this also
                            // empties the Script property held in checkObj.
                            scriptArray.Clear();
                            scriptArray = null;
                        }
                        else
                        {
                            throw new Exception("未找到CheckType" + softwareType);
                        }
                        checkType = null;
                        scriptNames.Clear();
                        scriptNames = null;
                        checkObj = null;
                    }
                    catch (Exception ex)
                    {
                        // Message and StackTrace are logged as separate entries. The
                        // null-coalescing keeps null values from being passed to the logger.
                        AVLog.Log(LogSource.SecuritySoftware, "处理安全软件时发生错误", false);
                        AVLog.Log(LogSource.SecuritySoftware, ex.Message ?? "", false);
                        AVLog.Log(LogSource.SecuritySoftware, ex.StackTrace ?? "", false);
                    }
                }
                if (checkIdList != null)
                {
                    // The list is cleared only after every item has been processed.
                    checkIdList.Clear();
                    checkIdList = null;
                }
                getIdsResult = null;
                getCheckIdsPacket = null;
            }
            catch (Exception ex)
            {
                // The outer catch handles failures outside the per-item loop, such as an exception
                // from settings lookup, the first API call, or path building.
                AVLog.Log(LogSource.SecuritySoftware, "采集过程发生异常", false);
                AVLog.Log(LogSource.SecuritySoftware, ex.Message ?? "", false);
                AVLog.Log(LogSource.SecuritySoftware, ex.StackTrace ?? "", false);
            }

            // The end-of-run entry is written on every path except the two early returns above.
            AVLog.Log(LogSource.SecuritySoftware, "安全软件采集线程结束(基于ScriptRunner)", true);
        }

        /// <summary>
        /// 获取脚本结果JSON文件路径，路径不在脚本文件夹内时返回null
        /// </summary>
        private static string ResolveScriptJsonPath(string scriptsDir, string scriptName)
        {
            // The trailing separator is trimmed and then added back, so a base of
            // C:\App\SecurityScript becomes C:\App\SecurityScript\. A sibling folder such as
            // C:\App\SecurityScriptX therefore does not pass the prefix test.
            string baseDir = Path.GetFullPath(scriptsDir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            // For example, the name Av gives C:\App\SecurityScript\Av.json, which is accepted. The
            // name ..\x normalizes to C:\App\x.json and fails the check below. A rooted name
            // replaces scriptsDir entirely in Path.Combine, so it fails too unless it points
            // inside the folder.
            string fullPath = Path.GetFullPath(Path.Combine(scriptsDir, scriptName + ".json"));
            // The comparison ignores case, so a path that differs from the base folder only in
            // letter case is still accepted.
            if (!fullPath.StartsWith(baseDir, StringComparison.OrdinalIgnoreCase))
                return null;
            return fullPath;
        }
    }
}
