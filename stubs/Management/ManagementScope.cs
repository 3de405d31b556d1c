// Stand-in for System.Management.ManagementScope, which Mono does not implement (WMI is a Windows
// host). Compiled into the agent; every scope is this machine, so connecting always succeeds.
namespace System.Management
{
    public class ManagementScope
    {
        public ManagementScope(string path, ConnectionOptions options)
        {
        }

        public bool IsConnected { get; private set; }

        public void Connect()
        {
            IsConnected = true;
        }
    }
}
