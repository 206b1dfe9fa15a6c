/*
 * Parameter entry that fixes ValueType to "int"; the int value is stored unchanged.
 */
namespace BelsaRix.AcsServer.Struct
{
    class ParameterValueStructInt : ParameterValueStruct
    {
        public ParameterValueStructInt(string name, int value)
            : base(name, value, Type_Int)
        {
        }
    }
}
