/*
 * Parameter entry that fixes ValueType to "unsignedInt" and holds the value in a long.
 */
namespace BelsaRix.AcsServer.Struct
{
    class ParameterValueStructUnsignedInt : ParameterValueStruct
    {
        public ParameterValueStructUnsignedInt(string name, long value)
            : base(name, value, Type_UnsignedInt)
        {
        }
    }
}
