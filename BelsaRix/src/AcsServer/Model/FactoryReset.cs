/*
 * Models the FactoryReset RPC, which takes no arguments: the body written is an empty
 * cwmp:FactoryReset element, and parsing reads nothing.
 */
using System.Xml;
namespace BelsaRix.AcsServer.Model
{
    public class FactoryReset:AbstractMethod
    {
        /// <summary>
        /// 添加向设备发送恢复出厂设置指令结构体
        /// </summary>
        public FactoryReset()
        {
            MethodName = "FactoryReset";
        }

        protected override void AddField2Body(XmlElement body, SoapMessageModel soapMessageModel)
        {
            //无需添加body信息
        }

        protected override void ParseBody2Filed(XmlElement body, SoapMessageModel soapMessageModel)
        {
            
        }
    }
}
