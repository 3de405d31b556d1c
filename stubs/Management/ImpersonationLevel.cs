// Stand-in for System.Management.ImpersonationLevel, which Mono does not implement (WMI is a
// Windows host). Compiled into the agent; only the level the agent's code asks for.
namespace System.Management
{
    public enum ImpersonationLevel
    {
        Impersonate
    }
}
