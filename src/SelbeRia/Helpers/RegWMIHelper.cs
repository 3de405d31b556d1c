/*
 * Reads and writes the local machine's registry through the WMI StdRegProv class instead of the
 * Microsoft.Win32 registry API. Every public method repeats the same sequence on its own: build
 * impersonating connection options, connect to the root\default namespace on the local host, bind
 * StdRegProv, fill the inputs of one provider method, invoke it and read its outputs. No
 * connection or state is shared between calls, so the methods can be called in any order. When the
 * scope reports it is not connected, the readers return an empty list, null or 0 instead of a
 * result.
 */
using System;
using System.Collections.Generic;
using System.Management;

namespace SelbeRia.Helpers
{
    public static class RegWMIHelper
    {
        /// <summary>
        /// Lists the names of the direct subkeys of path under the hive identified by root, using
        /// StdRegProv.EnumKey. The in modifier passes root as a read-only reference, which for a
        /// uint makes no difference to callers. The result is an empty list, not null, when the
        /// scope is not connected or the provider returns no name array.
        /// </summary>
        public static List<string> GetRegKeys(in UInt32 root, String path)
        {
            ConnectionOptions options = new ConnectionOptions();
            // Impersonate makes the provider act with the caller's identity, so access to each key
            // follows the calling account's registry permissions.
            options.Impersonation = ImpersonationLevel.Impersonate;
            // The leading dot addresses the local machine, and root\default is the namespace where
            // StdRegProv is registered.
            ManagementScope scope = new ManagementScope("\\\\.\\root\\default", options);
            scope.Connect();
            // StdRegProv methods are invoked on the class itself through ManagementClass, not on
            // an instance.
            ManagementPath p = new ManagementPath("StdRegProv");
            List<string> keys = new List<string>();
            if (scope.IsConnected)
            {
                using (ManagementClass registry = new ManagementClass(scope, p, null))
                {
                    using (ManagementBaseObject inParams = registry.GetMethodParameters("EnumKey"))
                    {
                        // hDefKey takes the hive identifier and sSubKeyName the key path below
                        // that hive.
                        inParams["hDefKey"] = root;
                        inParams["sSubKeyName"] = path;
                        using (ManagementBaseObject outParams = registry.InvokeMethod("EnumKey", inParams, null))
                        {
                            // The as cast yields null instead of throwing when sNames is absent or
                            // of another type, and the check below relies on that null.
                            string[] arrKeyName = outParams.Properties["sNames"].Value as string[];
                            if (arrKeyName != null)
                            {
                                foreach (String value in arrKeyName)
                                {
                                    keys.Add(value);
                                }
                            }
                        }
                    }
                }
            }

            return keys;
        }

        /// <summary>
        /// Reads a string value using GetStringValue. It returns null when not connected, when
        /// there is no output object, or when sValue is missing or not a CIM string, so a null
        /// result does not say which of these happened.
        /// </summary>
        public static string GetRegStringValue(uint root, string path, string valueName)
        {
            string value = null;

            ConnectionOptions options = new ConnectionOptions();
            options.Impersonation = ImpersonationLevel.Impersonate;
            ManagementScope scope = new ManagementScope(@"\\.\root\default", options);
            scope.Connect();
            ManagementPath p = new ManagementPath("StdRegProv");

            if (scope.IsConnected)
            {
                using (ManagementClass registry = new ManagementClass(scope, p, null))
                {
                    using (ManagementBaseObject inParams = registry.GetMethodParameters("GetStringValue"))
                    {
                        inParams.SetPropertyValue("hDefKey", root);
                        inParams.SetPropertyValue("sSubKeyName", path);
                        inParams.SetPropertyValue("sValueName", valueName);

                        using (ManagementBaseObject outParams = registry.InvokeMethod("GetStringValue", inParams, null))
                        {
                            // The conditions are evaluated left to right, so the property lookups
                            // only run once outParams is known to be non-null.
                            if (outParams != null && outParams.Properties["sValue"].Value != null && outParams.Properties["sValue"].Type == CimType.String)
                            {
                                value = outParams.Properties["sValue"].Value as string;
                            }
                        }
                    }
                }
            }

            return value;
        }

        /// <summary>
        /// Creates keyPath under root using CreateKey. Nothing is read from the call: the empty
        /// using block only disposes the returned output object, so the outcome is not reported to
        /// the caller.
        /// </summary>
        public static void CreateRegKey(uint root, string keyPath)
        {
            ConnectionOptions options = new ConnectionOptions();
            options.Impersonation = ImpersonationLevel.Impersonate;
            ManagementScope scope = new ManagementScope(@"\\.\root\default", options);
            scope.Connect();
            ManagementPath p = new ManagementPath("StdRegProv");

            if (scope.IsConnected)
            {
                using (ManagementClass registry = new ManagementClass(scope, p, null))
                {
                    using (ManagementBaseObject inParams = registry.GetMethodParameters("CreateKey"))
                    {
                        inParams.SetPropertyValue("hDefKey", root);
                        inParams.SetPropertyValue("sSubKeyName", keyPath);

                        using (registry.InvokeMethod("CreateKey", inParams, null))
                        {

                        }
                    }
                }
            }
        }

        /// <summary>
        /// Writes value as a string value named valueName at path using SetStringValue. Like
        /// CreateRegKey, it disposes the output without reading it, so the caller gets no
        /// indication of success.
        /// </summary>
        public static void SetRegStringValue(uint root, string path, string valueName, string value)
        {
            ConnectionOptions options = new ConnectionOptions();
            options.Impersonation = ImpersonationLevel.Impersonate;
            ManagementScope scope = new ManagementScope(@"\\.\root\default", options);
            scope.Connect();
            ManagementPath p = new ManagementPath("StdRegProv");

            if (scope.IsConnected)
            {
                using (ManagementClass registry = new ManagementClass(scope, p, null))
                {
                    using (ManagementBaseObject inParams = registry.GetMethodParameters("SetStringValue"))
                    {
                        inParams.SetPropertyValue("hDefKey", root);
                        inParams.SetPropertyValue("sSubKeyName", path);
                        inParams.SetPropertyValue("sValueName", valueName);
                        inParams.SetPropertyValue("sValue", value);

                        using (registry.InvokeMethod("SetStringValue", inParams, null))
                        {

                        }
                    }
                }
            }
        }

        /// <summary>
        /// Reads a DWORD value using GetDWORDValue and returns it widened to long. It returns 0
        /// when not connected, when the value is missing, or when uValue is not a CIM UInt32, and
        /// callers cannot tell that from a stored 0.
        /// </summary>
        public static long GetRegLongValue(uint root, string path, string valueName)
        {
            long value = 0;

            ConnectionOptions options = new ConnectionOptions();
            options.Impersonation = ImpersonationLevel.Impersonate;
            ManagementScope scope = new ManagementScope(@"\\.\root\default", options);
            scope.Connect();
            ManagementPath p = new ManagementPath("StdRegProv");

            if (scope.IsConnected)
            {
                using (ManagementClass registry = new ManagementClass(scope, p, null))
                {
                    using (ManagementBaseObject inParams = registry.GetMethodParameters("GetDWORDValue"))
                    {
                        inParams.SetPropertyValue("hDefKey", root);
                        inParams.SetPropertyValue("sSubKeyName", path);
                        inParams.SetPropertyValue("sValueName", valueName);

                        using (ManagementBaseObject outParams = registry.InvokeMethod("GetDWORDValue", inParams, null))
                        {
                            if (outParams != null && outParams.Properties["uValue"].Value != null && outParams.Properties["uValue"].Type == CimType.UInt32)
                            {
                                // The unbox has to use uint, the boxed type, because a direct cast
                                // to long would throw. Widening afterwards keeps large values
                                // positive, so a stored 0xFFFFFFFF comes back as 4294967295 rather
                                // than -1.
                                value = (uint)outParams.Properties["uValue"].Value;
                            }
                        }
                    }
                }
            }

            return value;
        }

        /// <summary>
        /// Reads a binary value using GetBinaryValue and returns the provider's uValue byte array.
        /// It returns null when not connected, when the value is missing, or when uValue is not an
        /// array of CIM UInt8.
        /// </summary>
        public static byte[] GetRegBytesValue(uint root, string path, string valueName)
        {
            byte[] value = null;

            ConnectionOptions options = new ConnectionOptions();
            options.Impersonation = ImpersonationLevel.Impersonate;
            ManagementScope scope = new ManagementScope(@"\\.\root\default", options);
            scope.Connect();
            ManagementPath p = new ManagementPath("StdRegProv");

            if (scope.IsConnected)
            {
                using (ManagementClass registry = new ManagementClass(scope, p, null))
                {
                    using (ManagementBaseObject inParams = registry.GetMethodParameters("GetBinaryValue"))
                    {
                        inParams.SetPropertyValue("hDefKey", root);
                        inParams.SetPropertyValue("sSubKeyName", path);
                        inParams.SetPropertyValue("sValueName", valueName);

                        using (ManagementBaseObject outParams = registry.InvokeMethod("GetBinaryValue", inParams, null))
                        {
                            // Requiring both IsArray and UInt8 ensures the byte[] cast below
                            // matches what the provider returned.
                            if (outParams != null && outParams.Properties["uValue"].Value != null && outParams.Properties["uValue"].IsArray && outParams.Properties["uValue"].Type == CimType.UInt8)
                            {
                                value = (byte[])outParams.Properties["uValue"].Value;
                            }
                        }
                    }
                }
            }

            return value;
        }

        /// <summary>
        /// Lists the names of the values stored directly in keyPath using EnumValues. It returns an
        /// empty list when not connected or when the provider reports no names.
        /// </summary>
        public static List<string> GetRegKeyValueNames(uint root, string keyPath)
        {
            List<string> results = new List<string>();

            ConnectionOptions options = new ConnectionOptions();
            options.Impersonation = ImpersonationLevel.Impersonate;
            ManagementScope scope = new ManagementScope(@"\\.\root\default", options);
            scope.Connect();
            ManagementPath p = new ManagementPath("StdRegProv");

            if (scope.IsConnected)
            {
                using (ManagementClass registry = new ManagementClass(scope, p, null))
                {
                    using (ManagementBaseObject inParams = registry.GetMethodParameters("EnumValues"))
                    {
                        inParams.SetPropertyValue("hDefKey", root);
                        inParams.SetPropertyValue("sSubKeyName", keyPath);

                        using (ManagementBaseObject outParams = registry.InvokeMethod("EnumValues", inParams, null))
                        {
                            string[] valueNames = outParams.Properties["sNames"].Value as string[];
                            // Only a non-empty name array is copied; otherwise results stays
                            // empty.
                            if (outParams != null && outParams.Properties["sNames"].IsArray && outParams.Properties["sNames"].Value != null && valueNames != null && valueNames.Length > 0)
                            {
                                foreach (var valueName in valueNames)
                                {
                                    results.Add(valueName);
                                }
                            }
                        }
                    }
                }
            }

            return results;
        }
    }
}
