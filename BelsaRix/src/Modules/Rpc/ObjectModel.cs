/*
 * Builds XML-RPC request documents. XmlModel owns an XmlDocument and offers helpers to create
 * elements in it and render it as text. XmlClient creates the methodCall/methodName/params
 * skeleton and appends each argument as a param/value element. It picks the inner tag through
 * XmlRpcType. XmlRpcClient is the abstract base whose XmlRpcMethodExecute sends such a model to
 * ServerUrl. Elements must come from the same Document they are appended to, which is why all
 * creation goes through CreateElement.
 */
using BelsaRix.Utils;
using System;
using System.Collections.Generic;
using System.Text;
using System.Xml;

namespace BelsaRix.Modules.Rpc
{
    /// <summary>
    /// Xml Rpc数据模型
    /// </summary>
    public abstract class XmlModel
    {
        public XmlDocument Document
        {
            get;
            protected set;
        }

        public XmlModel() 
        { 
        }

        /// <summary>
        /// 将XmlDocument转成字符串形式返回
        /// </summary>
        public string GetXmlString(XmlDocument document)
        {
            // The document's own declaration keeps encoding="utf-8" in the output text.
            if (document == null)
                return null;
            System.IO.MemoryStream stream = new System.IO.MemoryStream();
            XmlTextWriter writer = new XmlTextWriter(stream, null);
            writer.Formatting = Formatting.Indented;    //有层次缩进，美观
            document.Save(writer);
            System.IO.StreamReader sr = new System.IO.StreamReader(stream, Encoding.UTF8);
            // Rewinding is required; without it ReadToEnd starts at the end of the stream and
            // returns an empty string.
            stream.Position = 0;
            string xmlStr = sr.ReadToEnd();
            sr.Close();
            stream.Close();             //释放资源
            return xmlStr;
        }

        /// <summary>
        /// 创建XmlElement
        /// </summary>
        public XmlElement CreateElement(string nodeName, string nodeValue)
        {
            XmlElement element = CreateElement(nodeName);
            try
            {
                // A null or empty value leaves the element empty, for example <string/>.
                if(nodeValue != null && nodeValue.Length > 0)
                    element.InnerText = nodeValue;
            }
            catch { }
            return element;
        }
        /// <summary>
        /// 创建XmlElement
        /// </summary>
        public XmlElement CreateElement(string nodeName)
        {            
            // Document must be set before this is called; XmlClient sets it in its constructor.
            XmlElement element = Document.CreateElement(nodeName);
            return element;
        }
    }

    /// <summary>
    /// Xml Rpc 请求数据类型
    /// </summary>
    public class XmlClient: XmlModel
    {
        public XmlElement MethodName
        {
            get;
            private set;
        }

        public XmlElement Parameters
        {
            get;
            private set;
        }

        public XmlClient() 
        { 
            // Produces <?xml version="1.0"
            // encoding="utf-8"?><methodCall><methodName/><params/></methodCall>. MethodName and
            // Parameters keep references so later calls can fill them in place.
            XmlDocument document = new XmlDocument();
            XmlDeclaration xmldecl = document.CreateXmlDeclaration("1.0", "utf-8", null);
            document.AppendChild(xmldecl);
            XmlElement methodCall = document.CreateElement("methodCall");
            document.AppendChild(methodCall);
            MethodName = document.CreateElement("methodName");
            Parameters = document.CreateElement("params");
            methodCall.AppendChild(MethodName);
            methodCall.AppendChild(Parameters);
            Document = document;
        }
        /// <summary>
        /// 为XmlDocument标签添加参数
        /// </summary>
        /// <param name="values">参数</param>
        public void AddParams(List<object> values)
        {
            // Each value becomes <param><value>…</value></param>, in list order.
            if (values == null || values.Count == 0)
                return;
            foreach (object val in values)
            {
                XmlElement paramElem = CreateElement("param");
                XmlElement valElem = CreateValueElement(val);

                paramElem.AppendChild(valElem);
                Parameters.AppendChild(paramElem);
            }
        }
        
        /// <summary>
        /// Works recursively for arrays. Example: new int[]{1,2} gives
        /// &lt;value&gt;&lt;array&gt;&lt;data&gt;&lt;value&gt;&lt;int&gt;1&lt;/int&gt;&lt;/value&gt;&lt;value&gt;&lt;int&gt;2&lt;/int&gt;&lt;/value&gt;&lt;/data&gt;&lt;/array&gt;&lt;/value&gt;.
        /// </summary>
        private XmlElement CreateValueElement(object obj)
        {
            XmlElement valueElem = CreateElement("value");
            string type = (new XmlRpcType()).GetXmlRpcTag(obj);
            // Nil covers null and every type XmlRpcType does not map, such as enums, float, char
            // or class instances. These are written as <nil/>, and their value is dropped.
            if (type == XmlRpcType.Type_Nil)
            {
                var nilElem = CreateElement(type);
                valueElem.AppendChild(nilElem);
                return valueElem;
            }

            if (type == XmlRpcType.Type_Array)
            {
                System.Array arr = (System.Array)obj;
                var elemA = CreateElement("array");
                var elemD = CreateElement("data");

                foreach (object temp in arr)
                {
                    var subValueElem = CreateValueElement(temp);
                    elemD.AppendChild(subValueElem);
                }
                elemA.AppendChild(elemD);
                valueElem.AppendChild(elemA);
                return valueElem;
            }
            else if (type == XmlRpcType.Type_Struct)
            {
                // Structs, which include decimal and Guid, produce an empty <value/> with no
                // members.
                return valueElem;
            }

            // obj is non-null here, because null maps to Nil above.
            string valueStr = obj.ToString();
            //base64为字节数组，要转成base64字符串
            if (type == XmlRpcType.Type_Base64)
                valueStr = Convert.ToBase64String((byte[])obj);
            //布尔值为true/false， 要转成1/0
            if (type == XmlRpcType.Type_Boolean)
                valueStr = Convert.ToBoolean(obj) == true ? "1" : "0";
            // The value is converted to UTC first; for example, 08:00 local at UTC+8 is written as
            // "…T00:00:00Z".
            if (type == XmlRpcType.Type_DateTime)
            {
                DateTime time = Convert.ToDateTime(obj);
                time = time.ToUniversalTime();
                valueStr = time.ToString("yyyy-MM-ddTHH:mm:ssZ");
            }
            XmlElement elem = CreateElement(type, valueStr);

            valueElem.AppendChild(elem);
            return valueElem;
        }        

        /// <summary>
        /// 设置方法名
        /// </summary>
        /// <param name="method"></param>
        public void SetMethodName(string method)
        {
            // Overwrites any earlier method name.
            MethodName.InnerText = method;
        }
    }

    /// <summary>
    /// XmlRpc客户端，封装Xmlrpc请求时的方法定义和参数
    /// </summary>
    public abstract class XmlRpcClient
    {
        public string ServerUrl
        {
            get;
            protected set;
        }

        public XmlRpcClient(string url) 
        {
            // Stored as given; FdpsClient checks it is an absolute URI before each request.
            ServerUrl = url;
        }

        /// <summary>
        /// 发起Http请求，获取返回值
        /// </summary>
        /// <returns></returns>
        protected abstract object XmlRpcMethodExecute(XmlModel methodXml);
    }
}
