using BelsaRix.AcsServer.Struct;
using System.Xml;

namespace BelsaRix.AcsServer.Model
{
    /// <summary>
    /// Writes parameter values on the device: a ParameterList of ParameterValueStruct followed by
    /// the ParameterKey the device stores once the values are applied.
    /// </summary>
    public class SetParameterValues : AbstractMethod
    {
        private const string PARAMETER_KEY = "ParameterKey";

        public ParameterList M_ParameterList { get; private set; }

        public string ParameterKey { get; set; }

        public SetParameterValues()
        {
            MethodName = "SetParameterValues";
            M_ParameterList = new ParameterList();
            ParameterKey = "";
        }

        protected override void AddField2Body(XmlElement body, SoapMessageModel soapMessageModel)
        {
            M_ParameterList.AddThisToBody(body, soapMessageModel);
            body.AppendChild(soapMessageModel.CreateElement(PARAMETER_KEY, ParameterKey));
        }

        /// <summary>
        /// A missing ParameterKey is read as empty.
        /// </summary>
        protected override void ParseBody2Filed(XmlElement body, SoapMessageModel soapMessageModel)
        {
            M_ParameterList.ParseBodyOfThis(body, soapMessageModel);
            ParameterKey = GetChildText(body, PARAMETER_KEY);
        }
    }
}
