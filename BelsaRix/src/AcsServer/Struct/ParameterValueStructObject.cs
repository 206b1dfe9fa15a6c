/*
 * Parameter entry that fixes ValueType to "object", used for values whose type is unknown or
 * missing.
 */
namespace BelsaRix.AcsServer.Struct
{
    class ParameterValueStructObject : ParameterValueStruct
    {
        public ParameterValueStructObject(string name, object value)
            : base(name, value, Type_Object)
        {
        }
    }
}
