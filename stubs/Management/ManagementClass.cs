// Stand-in for System.Management.ManagementClass, which Mono does not implement (WMI is a Windows
// host). Compiled into the agent; it serves only the StdRegProv registry methods the agent calls,
// done on Mono's own registry. hDefKey is the hive handle, whose values are RegistryHive's. A
// missing key or value gives a null out value.
using Microsoft.Win32;

namespace System.Management
{
    public class ManagementClass : ManagementObject
    {
        private readonly string _className;

        /// <summary>
        /// Only the path's class name is kept, and scope and options are ignored, whereas the real
        /// class uses them to reach WMI.
        /// </summary>
        public ManagementClass(ManagementScope scope, ManagementPath path, object options)
        {
            _className = path.Path;
        }

        /// <summary>
        /// This always returns an empty object, whereas the real class returns one that holds the
        /// method's in-parameters.
        /// </summary>
        public ManagementBaseObject GetMethodParameters(string methodName)
        {
            return new ManagementBaseObject();
        }

        public ManagementBaseObject InvokeMethod(string methodName, ManagementBaseObject inParameters, object options)
        {
            if (_className != "StdRegProv")
            {
                // Any class other than StdRegProv throws here, whereas the real class would run
                // the method through WMI.
                throw new NotSupportedException("The WMI class " + _className + " is not served by the stand-in");
            }

            ManagementBaseObject outParameters = new ManagementBaseObject();

            using (RegistryKey hive = RegistryKey.OpenBaseKey((RegistryHive)unchecked((int)(uint)inParameters["hDefKey"]), RegistryView.Default))
            {
                string subKeyName = (string)inParameters["sSubKeyName"];

                if (methodName == "CreateKey")
                {
                    hive.CreateSubKey(subKeyName).Dispose();
                    return outParameters;
                }

                using (RegistryKey key = hive.OpenSubKey(subKeyName, methodName == "SetStringValue"))
                {
                    switch (methodName)
                    {
                        case "EnumKey":
                            outParameters.Properties["sNames"] = new PropertyData(key?.GetSubKeyNames(), CimType.String, true);
                            break;
                        case "EnumValues":
                            outParameters.Properties["sNames"] = new PropertyData(key?.GetValueNames(), CimType.String, true);
                            break;
                        case "GetStringValue":
                            outParameters.Properties["sValue"] = new PropertyData(key?.GetValue((string)inParameters["sValueName"]) as string, CimType.String, false);
                            break;
                        case "GetDWORDValue":
                            object dword = key?.GetValue((string)inParameters["sValueName"]);
                            outParameters.Properties["uValue"] = new PropertyData(dword is int ? (object)unchecked((uint)(int)dword) : null, CimType.UInt32, false);
                            break;
                        case "GetBinaryValue":
                            outParameters.Properties["uValue"] = new PropertyData(key?.GetValue((string)inParameters["sValueName"]) as byte[], CimType.UInt8, true);
                            break;
                        case "SetStringValue":
                            key?.SetValue((string)inParameters["sValueName"], (string)inParameters["sValue"], RegistryValueKind.String);
                            break;
                        default:
                            throw new NotSupportedException("StdRegProv." + methodName + " is not served by the stand-in");
                    }
                }
            }

            return outParameters;
        }
    }
}
