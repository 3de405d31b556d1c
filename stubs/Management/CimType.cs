// Stand-in for System.Management.CimType, which Mono does not implement (WMI is a Windows host).
// Compiled into the agent; only the types the registry helper checks, and None for a value set
// by the caller.
namespace System.Management
{
    public enum CimType
    {
        None,
        String,
        UInt8,
        UInt32
    }
}
