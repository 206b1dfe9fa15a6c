/*
 * Parameter entry that fixes ValueType to "boolean" and takes its value as a bool.
 */
namespace BelsaRix.AcsServer.Struct
{
    class ParameterValueStructBoolean : ParameterValueStruct
    {
        public ParameterValueStructBoolean(string name, bool value)
            : base(name, value, Type_Boolean)
        {
        }
    }
}
