// Stand-in for System.Management.ConnectionOptions, which Mono does not implement (WMI is a
// Windows host). Compiled into the agent; the registry stand-in runs as this process, whatever
// the level.
namespace System.Management
{
    public class ConnectionOptions
    {
        public ImpersonationLevel Impersonation { get; set; }
    }
}
