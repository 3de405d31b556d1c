// Stand-in for System.Management.ManagementBaseObject, which Mono does not implement (WMI is a
// Windows host). Compiled into the agent; a method call's in or out parameters by name. Reading
// a parameter that was never set throws, as WMI does.
using System.Collections.Generic;

namespace System.Management
{
    public class ManagementBaseObject : IDisposable
    {
        public Dictionary<string, PropertyData> Properties { get; } = new Dictionary<string, PropertyData>();

        public object this[string propertyName]
        {
            get { return Properties[propertyName].Value; }
            set { SetPropertyValue(propertyName, value); }
        }

        public void SetPropertyValue(string propertyName, object propertyValue)
        {
            Properties[propertyName] = new PropertyData(propertyValue, CimType.None, propertyValue is Array);
        }

        public void Dispose()
        {
        }
    }
}
