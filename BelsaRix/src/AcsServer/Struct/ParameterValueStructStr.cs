/*
 * Parameter entry that fixes ValueType to "string" and takes a string value.
 */
namespace BelsaRix.AcsServer.Struct
{
    class ParameterValueStructStr : ParameterValueStruct
    {
        public ParameterValueStructStr(string name, string value)
            : base(name, value, Type_String)
        {
        }
    }
}
