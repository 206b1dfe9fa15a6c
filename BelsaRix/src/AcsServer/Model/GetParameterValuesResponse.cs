/*
 * Carries a device's parameter values; the ParameterList struct does all serialization and parsing
 * of its own element.
 */
using BelsaRix.AcsServer.Struct;
using System.ComponentModel.DataAnnotations.Schema;
using System.Xml;

namespace BelsaRix.AcsServer.Model
{
    public class GetParameterValuesResponse : AbstractMethod
    {
        public ParameterList M_ParameterList { get; private set; }


        public GetParameterValuesResponse()
        {
            MethodName = "GetParameterValuesResponse";
            M_ParameterList = new ParameterList();
        }

        protected override void AddField2Body(XmlElement body, SoapMessageModel soapMessageModel)
        {
            M_ParameterList.AddThisToBody(body, soapMessageModel);
        }

        protected override void ParseBody2Filed(XmlElement body, SoapMessageModel soapMessageModel)
        {
            M_ParameterList.ParseBodyOfThis(body, soapMessageModel);
        }
    }
}
