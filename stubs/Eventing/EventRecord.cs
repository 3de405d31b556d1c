// Stand-in for System.Diagnostics.Eventing.Reader.EventRecord, which Mono's framework lacks.
// Compiled into the agent; only the member the agent's code uses: one event as its XML.
namespace System.Diagnostics.Eventing.Reader
{
    public abstract class EventRecord
    {
        public abstract string ToXml();
    }
}
