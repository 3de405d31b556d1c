// Stand-in for System.Diagnostics.Eventing.Reader.EventLogException, which Mono's framework
// lacks. Compiled into the agent; only what the agent's code uses.
namespace System.Diagnostics.Eventing.Reader
{
    public class EventLogException : Exception
    {
    }
}
