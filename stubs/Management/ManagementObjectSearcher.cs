// Stand-in for System.Management.ManagementObjectSearcher, which Mono does not implement (WMI is
// a Windows host). Compiled into the agent; no WMI class is queryable here, so Get throws.
using System.Collections;

namespace System.Management
{
    public class ManagementObjectSearcher : IDisposable
    {
        private readonly string _query;

        public ManagementObjectSearcher(string queryString)
        {
            _query = queryString;
        }

        public IEnumerable Get()
        {
            throw new NotSupportedException("WMI queries, such as Win32_Service, are not served by the stand-in: " + _query);
        }

        public void Dispose()
        {
        }
    }
}
