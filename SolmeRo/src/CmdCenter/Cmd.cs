using System;
using System.Collections.Generic;

namespace SolmeRo.CmdCenter
{
    /// <summary>
    /// Serialized as an element of CmdList through its shared XmlSerializer.
    /// </summary>
    [Serializable]
    public class Cmd
    {
        public string ClassName { get; set; }

        public string MethodName { get; set; }

        public List<object> Params { get; set; }
    }
}
