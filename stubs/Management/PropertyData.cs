// Stand-in for System.Management.PropertyData, which Mono does not implement (WMI is a Windows
// host). Compiled into the agent; one parameter of a method call: its value and CIM type.
namespace System.Management
{
    public class PropertyData
    {
        public PropertyData(object value, CimType type, bool isArray)
        {
            Value = value;
            Type = type;
            IsArray = isArray;
        }

        public object Value { get; }

        public CimType Type { get; }

        public bool IsArray { get; }
    }
}
