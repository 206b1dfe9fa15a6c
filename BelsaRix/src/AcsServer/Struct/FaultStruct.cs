/*
 * Holds a fault code and message, where code 0 means no fault. SetFault, also used by the
 * two-argument constructor, turns any non-positive code into 0 with an empty message.
 */
namespace BelsaRix.AcsServer.Struct
{
    public class FaultStruct
    {
        // 错误码
        public int FaultCode { get; private set; }

        // 对应上一个argument的错误信息描述
        public string FaultString { get; private set; }

        public FaultStruct()
        {
            FaultCode = 0;
            FaultString = "";
        }

        public FaultStruct(int faultCode, string faultString) {
            SetFault(faultCode, faultString);
        }

        public void SetFault(int faultCode, string faultString)
        {
            // Example: SetFault(-1, "x") stores 0 and "", so the text is dropped.
            if (faultCode <= 0)
            {
                FaultCode = 0;
                FaultString = "";
            }
            else
            {
                FaultCode = faultCode;
                FaultString = faultString;
            }
        }
    }
}
