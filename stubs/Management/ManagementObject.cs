// Stand-in for System.Management.ManagementObject, which Mono does not implement (WMI is a
// Windows host). Compiled into the agent; what the service query would return.
namespace System.Management
{
    public class ManagementObject : ManagementBaseObject
    {
    }
}
