namespace BelsaRix.AcsServer.Model
{
    /// <summary>
    /// One SetParameterValuesFault entry of a CWMP Fault: the parameter that could not be set
    /// and why.
    /// </summary>
    public class SetParameterValueFault
    {
        public string ParameterName { get; set; }

        /// <summary>
        /// The CWMP code as text, e.g. "9007".
        /// </summary>
        public string FaultCode { get; set; }

        public string FaultString { get; set; }

        public SetParameterValueFault()
            : this("", "", "")
        {
        }

        public SetParameterValueFault(string parameterName, string faultCode, string faultString)
        {
            ParameterName = parameterName;
            FaultCode = faultCode;
            FaultString = faultString;
        }
    }
}
