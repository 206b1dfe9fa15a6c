/*
 * Models the AddObject RPC: it writes ObjectName and ParameterKey into the cwmp:AddObject body and
 * reads them back from an incoming one. Acs2CpeEnv is turned off, so a HoldRequests header is
 * never written for it.
 */
using System.Xml;
namespace BelsaRix.AcsServer.Model
{
    public class AddObject:AbstractMethod
    {
        private const string OBJECT_NAME = "ObjectName";
        private const string PARAMETER_KEY = "ParameterKey";
        public object Mark { set; get; }
        public string ObjectName { get; set; }
        public string ParameterKey { get; set; }


        /// <summary>
        /// 回信用
        /// </summary>
        public AddObject()
        {
            // Both fields start empty, so a body written without setting them carries empty
            // elements.
            MethodName = "AddObject";
            ObjectName = "";
            ParameterKey = "";
            Acs2CpeEnv = false;
        }

        /// <summary>
        /// 用于CWMP发送请求
        /// </summary>
        /// <param name="objectName"></param>
        /// <param name="commandKey"></param>
        public AddObject(string objectName, string commandKey)
        {
            ParameterKey = commandKey;
            ObjectName = objectName;
            MethodName = "AddObject";
            Acs2CpeEnv = false;
        }

        protected override void AddField2Body(XmlElement body, SoapMessageModel soapMessageModel)
        {
            XmlElement objectName = soapMessageModel.CreateElement(OBJECT_NAME);
            objectName.InnerText = ObjectName;
            XmlElement parameterKey = soapMessageModel.CreateElement(PARAMETER_KEY, ParameterKey);
            parameterKey.InnerText = ParameterKey;
            body.AppendChild(objectName);
            body.AppendChild(parameterKey);

        }

        /// <summary>
        /// Both elements must be present as direct children with these exact unprefixed names; a
        /// missing one makes the InnerText access throw NullReferenceException.
        /// </summary>
        protected override void ParseBody2Filed(XmlElement body, SoapMessageModel soapMessageModel)
        {
            ObjectName = GetRequestChildElement(body, OBJECT_NAME).InnerText;
            ParameterKey = GetRequestChildElement(body, PARAMETER_KEY).InnerText;
        }
    }
}
