// Stand-in for System.Diagnostics.Eventing.Reader.EventLogNotFoundException, which Mono's
// framework lacks. Compiled into the agent; only what the agent's code uses.
namespace System.Diagnostics.Eventing.Reader
{
    public class EventLogNotFoundException : EventLogException
    {
    }
}
