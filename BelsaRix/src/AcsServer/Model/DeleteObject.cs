/*
 * Models the DeleteObject RPC, writing and reading an ObjectName and a ParameterKey element in the
 * cwmp:DeleteObject body. Acs2CpeEnv is off, so HoldRequests is never sent.
 */
using System.Xml;
namespace BelsaRix.AcsServer.Model
{
    /// <summary>
    /// DeleteObject RPC. It carries the object path and a ParameterKey (held in CommandKey).
    /// </summary>
    public class DeleteObject:AbstractMethod
    {
        private const string OBJECT_NAME = "ObjectName";
        /// <summary>
        /// Changing this string changes the element name both written and expected on the wire.
        /// </summary>
        private const string COMMAND_KEY = "ParameterKey";

        public string CommandKey { set; get; }
        public string ObjectName { set; get; }

        public DeleteObject()
        {
            MethodName = "DeleteObject";
            ObjectName = "";
            CommandKey = "";
            Acs2CpeEnv = false;
        }

        public DeleteObject(string objectName, string commandKey)
        {
            CommandKey = commandKey;
            ObjectName = objectName;
            MethodName = "DeleteObject";
            Acs2CpeEnv = false;
        }

        /// <summary>
        /// ObjectName is appended before the key, and that order is the order in the message.
        /// </summary>
        protected override void AddField2Body(XmlElement body, SoapMessageModel soapMessageModel)
        {
            XmlElement objectName = soapMessageModel.CreateElement(OBJECT_NAME);
            objectName.InnerText = ObjectName;
            XmlElement commandKey = soapMessageModel.CreateElement(COMMAND_KEY, CommandKey);
            commandKey.InnerText = CommandKey;
            body.AppendChild(objectName);
            body.AppendChild(commandKey);
        }

        /// <summary>
        /// A missing ObjectName or ParameterKey child makes the InnerText access throw
        /// NullReferenceException.
        /// </summary>
        protected override void ParseBody2Filed(XmlElement body, SoapMessageModel soapMessageModel)
        {
            ObjectName = GetRequestChildElement(body, OBJECT_NAME).InnerText;
            CommandKey = GetRequestChildElement(body, COMMAND_KEY).InnerText;
        }
    }
}
