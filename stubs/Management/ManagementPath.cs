// Stand-in for System.Management.ManagementPath, which Mono does not implement (WMI is a Windows
// host). Compiled into the agent; it holds the class name that ManagementClass serves.
namespace System.Management
{
    public class ManagementPath
    {
        public ManagementPath(string path)
        {
            Path = path;
        }

        public string Path { get; }
    }
}
