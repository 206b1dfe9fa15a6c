/*
 * Base class for CWMP RPC messages: it builds outgoing SOAP envelopes and reads incoming ones, and
 * leaves the RPC-specific body fields to subclasses through AddField2Body and ParseBody2Filed.
 * WriteTo builds a fresh SoapMessageModel, declares the namespaces on the root, writes the cwmp ID
 * header and the optional HoldRequests and NoMoreRequests headers, then creates the body element
 * named by MethodName in the current cwmp namespace and lets the subclass fill it. Parse goes the
 * other way. It copies header values into RequestId, HoldReqs and NoMoreReqs, then either hands
 * the matching body element to the subclass or, when MethodName is "Fault", reads the fault code
 * and string into FaultStt. MethodName and the cwmp namespace URI are shared state, so both must
 * be set before Parse or WriteTo; GetRequestName can supply the name from an incoming message.
 */
using System;
using System.IO;
using System.Text;
using System.Xml;
using BelsaRix.AcsServer.Struct;
using System.Web;
using BelsaRix.Modules.Log;
using BelsaRix.Config;
namespace BelsaRix.AcsServer.Model
{
    /// <summary>
    /// 请求类型
    /// </summary>
    public abstract class AbstractMethod
    {
        //在http上开启XML Schema(XMLSchema)
        public const string URN_CWMP1_0 = "urn:dslforum-org:cwmp-1-0";
        //在http上开启XML Schema(XMLSchema1)
        public const string URN_CWMP1_1 = "urn:dslforum-org:cwmp-1-1";
        //xs为前缀代表该标记为XML Schema的元素
        public const string URL_XSD = "http://www.w3.org/2001/XMLSchema";
        //XML schema中特有的属性，为使用一些元素提供基础(命名空间)
        public const string URL_XSI = "http://www.w3.org/2001/XMLSchema-instance";
        //编码模式(命名空间)
        public const string URL_ENCODE = "http://schemas.xmlsoap.org/soap/encoding/";
        //提交SOAP消息(命名空间)
        public const string URL_ENVELOPE = "http://schemas.xmlsoap.org/soap/envelope/";

        //cwmp为前缀代表属性链接路径为urn:dslforum-org:cwmp-1-0
        public const string CWMP = "cwmp";
        //前缀代表属性链接路径http://www.w3.org/2001/XMLSchema
        public const string XSD = "xsd";
        //前缀代表属性链接路径http://www.w3.org/2001/XMLSchema-instance
        public const string XSI = "xsi";
        //前缀表示属性链接路径http://schemas.xmlsoap.org/soap/encoding
        public const string SOAP_ENC = "SOAP-ENC";
        //前缀表示属性链接路径http://schemas.xmlsoap.org/soap/envelope/
        public const string SOAP_ENV = "SOAP-ENV";
        //XML命名空间标识符
        public const string XMLNS = "xmlns";
        //数组类型
        public const string ARRAY_TYPE = "arrayType";
        //错误
        public const string FAULT = "Fault";

        /// <summary>
        /// FaultCode and FaultString are the child element names that ParseFault reads from a
        /// cwmp:Fault detail entry.
        /// </summary>
        public const string FaultCode = "FaultCode";
        public const string FaultString = "FaultString";
        /// <summary>
        /// Header element names. Parse matches them after a literal "cwmp:" prefix, and the
        /// Add...2Header methods write them in the current cwmp namespace.
        /// </summary>
        private const string ID = "ID";
        private const string HoldRequests = "HoldRequests";
        private const string NoMoreRequests = "NoMoreRequests";
        /// <summary>
        /// This attribute is set to "1" on every header element written, in the namespace of the
        /// envelope root.
        /// </summary>
        private const string MustUnderstand = "mustUnderstand";

        /// <summary>
        /// 请求接口
        /// </summary>
        public string MethodName { set; get; }

        /// <summary>
        /// 设置接口数据
        /// 设置发送对象，通过该对象创建SOAP包数据
        /// </summary>
        /// <param name="body">数据包体</param>
        /// <param name="soapMessageModel">SOAP包的描述模型</param>
        protected abstract void AddField2Body(XmlElement body, SoapMessageModel soapMessageModel);

        /// <summary>
        /// 解析数据包
        /// 解析SOAP包创建对应的方法映射模型
        /// </summary>
        /// <param name="body">数据包体</param>
        /// <param name="soapMessageModel">SOAP包的描述模型</param>
        protected abstract void ParseBody2Filed(XmlElement body, SoapMessageModel soapMessageModel);

        /// <summary>
        /// When false, the HoldRequests header is never written, even if HoldReqs is true; this
        /// flag gates nothing else.
        /// </summary>
        public bool Acs2CpeEnv { get; set; }

        /// <summary>
        /// A NoMoreRequests header is written only when this is true; Parse sets it from the
        /// incoming header.
        /// </summary>
        public bool NoMoreReqs { get; set; }

        public bool HoldReqs { get; set; }

        public bool Required { get; set; }

        /// <summary>
        /// Only ParseFault sets this, so it stays null for a message that is not a fault.
        /// </summary>
        public FaultStruct FaultStt { get; private set; }

        /// <summary>
        /// Parse fills this from the incoming cwmp:ID header, and WriteTo always writes it into the
        /// ID header, even when it is empty.
        /// </summary>
        public string RequestId { get; set; }

        /// <summary>
        /// Chains to the bool constructor with true, so HoldRequests can be written unless a
        /// subclass turns Acs2CpeEnv off afterwards.
        /// </summary>
        public AbstractMethod()
            : this(true)
        {
        }

        // cwmp version
        private string _urnCwmpVersion = null;


        public AbstractMethod(bool acs2CpeEnv)
        {
            IniModel(acs2CpeEnv);
        }

        /// <summary>
        /// Sets the defaults: both request flags off, empty name and ID, and the cwmp 1.0 URN,
        /// which SetUrnCwmpVersion can replace later.
        /// </summary>
        private void IniModel(bool acs2CpeEnv)
        {
            Acs2CpeEnv = acs2CpeEnv;
            NoMoreReqs = false;
            HoldReqs = false;
            Required = true;
            MethodName = "";
            RequestId = "";
            _urnCwmpVersion = URN_CWMP1_0;
        }

        protected void AddFaultDetail2Body(XmlElement detailEntry, SoapMessageModel soapMessageModel)
        {
        }

        protected void ParseFaultDetail(XmlNodeList detail)
        {
        }

        /// <summary>
        /// GetRequestElement throws when FaultCode is missing, and Int32.Parse throws when it is
        /// not numeric. The cwmp:Fault element is then passed to the subclass parser with a null
        /// model, so an override reached this way must not use the model.
        /// </summary>
        protected void ParseFault(XmlElement detailEntry)
        {
            FaultStt = new FaultStruct(Int32.Parse(GetRequestElement(detailEntry, FaultCode)),
                GetRequestElement(detailEntry, FaultString));
            ParseBody2Filed(detailEntry, null);
        }
        /// <summary>
        /// 解析请求(从客户端点来的请求)
        /// cwmp版本1.0将使用名称标记
        /// cwmp版本1.1将使用cwmp命名空间的URN
        /// </summary>
        /// <param name="soapMessageModel"></param>
        public void Parse(SoapMessageModel soapMessageModel)
        {
            // Header fields are optional; when no header is present, the three properties keep
            // their current values.
            if (soapMessageModel.SoapHeader != null && soapMessageModel.SoapHeader.HasChildNodes)
            {
                XmlNodeList list = soapMessageModel.SoapHeader.ChildNodes;
                foreach (XmlNode node in list)
                {
                    // Matching uses the qualified name, so a header element is recognised only
                    // when it carries the literal "cwmp" prefix.
                    if (node.Name.StartsWith("cwmp:" + ID))
                    {
                        RequestId = node.InnerText;
                    }
                    if (node.Name.StartsWith("cwmp:" + HoldRequests))
                    {
                        String elem = node.InnerText;
                        HoldReqs = Boolean.Parse(elem);
                    }
                    if (node.Name.StartsWith("cwmp:" + NoMoreRequests))
                    {
                        String elem = node.InnerText;
                        // Devices send xsd:boolean "1" or "0", which Boolean.Parse rejects.
                        NoMoreReqs = XmlConvert.ToBoolean(elem);
                    }
                }
            }
            // The RPC element is looked up as a direct child of the body named "cwmp:" plus
            // MethodName, for example "cwmp:Inform"; the lookup gives null when there is no such
            // child.
            XmlElement soapBody = GetRequestChildElement(soapMessageModel.SoapBody,
                "cwmp:" + MethodName);
            // IsFault reads MethodName, so MethodName must already be "Fault" (as GetRequestName
            // returns) for the fault branch to run.
            if (!IsFault())
            {
                ParseBody2Filed(soapBody, soapMessageModel);
            }
            else
            {
                XmlElement fault = GetFaultElement(soapMessageModel);
                ParseFault(fault);
            }
        }

        /// <summary>
        /// Each call builds a new SoapMessageModel, so only this object's properties carry over
        /// between writes.
        /// </summary>
        public void WriteTo(HttpResponseBase response)
        {
            SoapMessageModel soapMessageModel = new SoapMessageModel();
            AddAllSoap(soapMessageModel);
            soapMessageModel.WriteTo(response);
        }

        /// <summary>
        /// Order matters. Namespace declarations go on the root first, then the header elements,
        /// then the body element. The body element is appended before AddField2Body runs, so
        /// subclasses fill an element that is already in the tree.
        /// </summary>
        private void AddAllSoap(SoapMessageModel soapMessageModel)
        {
            AddNameSpaceDeclaretion(soapMessageModel);
            AddIdElement2Header(soapMessageModel, RequestId);
            // HoldRequests is written only when Acs2CpeEnv and HoldReqs are both true; a false
            // value is never written.
            if (Acs2CpeEnv)
            {
                if (HoldReqs)
                {
                    AddHoldReqsElement2Header(soapMessageModel, HoldReqs);
                }
            }
            if (NoMoreReqs)
            {
                AddNoMoreReqsElement2Header(soapMessageModel, NoMoreReqs);
            }
            // Example: MethodName "GetParameterValues" with the 1.1 URN gives a
            // cwmp:GetParameterValues element in urn:dslforum-org:cwmp-1-1.
            XmlElement soapBody = soapMessageModel.CreateElementNS(MethodName,
                CWMP, _urnCwmpVersion);
            soapMessageModel.SoapBody.AppendChild(soapBody);
            AddField2Body(soapBody, soapMessageModel);
        }

        public string GetUrnCwmpVersion()
        {
            return _urnCwmpVersion;
        }

        /// <summary>
        /// Any value other than the exact 1.0 URN, null included, selects 1.1. Call this before
        /// WriteTo or Parse, because the namespace declaration, the header and body elements, and
        /// the GetRequestChildElement2 and GetHeaderElement lookups all read the field.
        /// </summary>
        public void SetUrnCwmpVersion(string urnCwmpVersion)
        {
            if (URN_CWMP1_0 == urnCwmpVersion)
            {
                _urnCwmpVersion = URN_CWMP1_0;
            }
            else
            { // urnCwmpVersion equals URN_CWMP1_1
                _urnCwmpVersion = URN_CWMP1_1;
            }
        }

        /// <summary>
        /// 判断是否是错误信息
        /// MethodName设置为Fault为错误信息
        /// </summary>
        /// <returns></returns>
        public bool IsFault()
        {
            // The comparison with "Fault" is exact and case-sensitive.
            return MethodName.Equals(FAULT);
        }

        /// <summary>
        /// 获取错误信息
        /// </summary>
        /// <param name="soapMessageModel">信息结构体</param>
        /// <returns>错误信息指针</returns>
        protected static XmlElement GetFaultElement(SoapMessageModel soapMessageModel)
        {

            // The body's qualified name picks the fault prefix: "SOAP-ENV:Body" leads to
            // "SOAP-ENV:Fault", and any other body name, such as "soapenv:Body", leads to
            // "soap:Fault". The search then follows Fault, detail and cwmp:Fault, each a direct
            // child of the one before.
            string faultPefix = (soapMessageModel.SoapBody.Name.IndexOf(SOAP_ENV) >= 0) ? SOAP_ENV : "soap";
            XmlElement fault = GetRequestChildElement(soapMessageModel.SoapBody, faultPefix + ":Fault");
            XmlElement detail = GetRequestChildElement(fault, "detail");
            XmlElement detailEntry = GetRequestChildElement(detail, "cwmp:Fault");
            return detailEntry;
        }

        /// <summary>
        /// 添加头节点信息
        /// </summary>
        /// <param name="soapMessageModel">信息结构体</param>
        private void AddNameSpaceDeclaretion(SoapMessageModel soapMessageModel)
        {
            //SOAP_ENV
            soapMessageModel.RootNode.SetAttribute(BelsaRix.AcsServer.Model.AbstractMethod.XMLNS + ":" + SOAP_ENV, URL_ENVELOPE);
            //SOAP_ENC
            soapMessageModel.RootNode.SetAttribute(BelsaRix.AcsServer.Model.AbstractMethod.XMLNS + ":" + SOAP_ENC, URL_ENCODE);
            //XSD
            soapMessageModel.RootNode.SetAttribute(BelsaRix.AcsServer.Model.AbstractMethod.XMLNS + ":" + XSD, URL_XSD);
            //XSI
            soapMessageModel.RootNode.SetAttribute(BelsaRix.AcsServer.Model.AbstractMethod.XMLNS + ":" + XSI, URL_XSI);
            //CMWP
            soapMessageModel.RootNode.SetAttribute(BelsaRix.AcsServer.Model.AbstractMethod.XMLNS + ":" + CWMP, _urnCwmpVersion);
        }

        /// <summary>
        /// Writes the ID header in the current cwmp namespace with mustUnderstand="1"; WriteTo adds
        /// it on every call.
        /// </summary>
        private void AddIdElement2Header(SoapMessageModel soapMessageModel,
            string idValue)
        {
            XmlElement soapHeaderElement = soapMessageModel.CreateElementNS(
                ID, CWMP, _urnCwmpVersion);
            soapHeaderElement.InnerText = idValue;
            soapHeaderElement.SetAttribute(MustUnderstand,
                soapMessageModel.RootNode.NamespaceURI, "1");
            soapMessageModel.SoapHeader.AppendChild(soapHeaderElement);
        }

        private void AddHoldReqsElement2Header(SoapMessageModel soapMessageModel,
            bool request)
        {
            XmlElement soapHeaderElement = soapMessageModel.CreateElementNS(
                HoldRequests, CWMP, _urnCwmpVersion);
            // The boolean is written as the text "1" or "0".
            soapHeaderElement.InnerText = request ? "1" : "0";
            soapHeaderElement.SetAttribute(MustUnderstand, soapMessageModel.RootNode.NamespaceURI, "1");
            soapMessageModel.SoapHeader.AppendChild(soapHeaderElement);
        }

        private void AddNoMoreReqsElement2Header(SoapMessageModel soapMessageModel,
            bool noMoreReqs)
        {
            XmlElement soapHeaderElement = soapMessageModel.CreateElementNS(
                NoMoreRequests, CWMP, _urnCwmpVersion);
            soapHeaderElement.InnerText = noMoreReqs ? "1" : "0";
            soapHeaderElement.SetAttribute(MustUnderstand, soapMessageModel.RootNode.NamespaceURI, "1");
            soapMessageModel.SoapHeader.AppendChild(soapHeaderElement);
        }

        /// <summary>
        /// 获取Xml信息长度
        /// </summary>
        /// <param name="soapMessageModel">信息结构体</param>
        /// <returns>返回信息长度</returns>
        public static int GetMsgLength(SoapMessageModel soapMessageModel)
        {
            // Any exception while building the stream gives a length of 0.
            int result = 0;
            try
            {
                MemoryStream stream = GetMsg2OutStream(soapMessageModel);
                result = stream.ToArray().Length;
            }
            catch
            { 
            }
            return result;
        }
        /// <summary>
        /// 获取xml信息
        /// </summary>
        /// <param name="soapMessageModel">信息结构体</param>
        /// <returns>返回获取的xml文件流</returns>
        private static MemoryStream GetMsg2OutStream(SoapMessageModel soapMessageModel)
        {
            MemoryStream outStream = new MemoryStream();
            return outStream;
        }

        /// <summary>
        /// 获取Xml信息数据
        /// </summary>
        /// <param name="soapMessageModel">信息结构体</param>
        /// <returns>返回转换成字符串的信息内容</returns>
        public static string GetMsgToString(SoapMessageModel soapMessageModel)
        {
            // Bytes are decoded as ASCII, so a non-ASCII byte becomes '?'; any exception gives an
            // empty string.
            try
            {
                MemoryStream stream = GetMsg2OutStream(soapMessageModel);
                string result = Encoding.ASCII.GetString(stream.ToArray());
                return result;
            }
            catch
            { 
            }
            return "";
        }

        /// <summary>
        /// 获取返回的字段序列,来自搜索
        /// </summary>
        /// <param name="req">请求头</param>
        /// <param name="name">字段名称</param>
        /// <returns>字段序列</returns>
        protected static XmlElement GetRequestChildElement(XmlElement req, String name)
        {
            // Checks only direct children and compares the full qualified name, prefix included,
            // exactly. Returns the first match or null; a null req throws.
            XmlElement result = null;
            XmlNodeList nodeList = req.ChildNodes;
            foreach (var row in nodeList)
            {
                XmlNode node = (XmlNode)row;
                if (node.Name == name && node is XmlElement)
                {
                    result = (XmlElement)node;
                    break;
                }
            }
            return result;
        }

        /// <summary>
        /// 获取返回的字段序列，来源cwmp查询命名空间
        /// </summary>
        /// <param name="req">请求头</param>
        /// <param name="name">字段名称</param>
        /// <returns>字段序列</returns>
        protected XmlElement GetRequestChildElement2(XmlElement req, String name)
        {
            XmlElement result = null;
            // Unlike GetRequestChildElement, this searches all descendants by local name within
            // the current cwmp URN, so the prefix used in the document does not matter. Returns
            // the first element found or null.
            XmlNodeList nodeList = req.GetElementsByTagName(name, _urnCwmpVersion);
            foreach (var row in nodeList)
            {
                XmlNode node = (XmlNode)row;
                if (node is XmlElement)
                {
                    result = (XmlElement)node;
                    break;
                }
            }
            return result;
        }

        /// <summary>
        /// 获取请求信息
        /// </summary>
        /// <param name="req">请求头</param>
        /// <param name="name">字段名称</param>
        /// <returns>返回需要的请求字符串</returns>
        protected static String GetRequestElement(XmlElement req, String name)
        {
            // Throws NullReferenceException when no direct child has that name; GetChildText is
            // the variant that returns "" instead.
            return GetRequestChildElement(req, name).InnerText;
        }

        /// <summary>
        /// The text of the child element with this name; empty when there is none.
        /// </summary>
        protected static string GetChildText(XmlElement parent, string name)
        {
            XmlElement child = GetRequestChildElement(parent, name);
            return child == null ? "" : child.InnerText;
        }

        /// <summary>
        /// 获取属性映射关系
        /// </summary>
        /// <param name="paramAttrElement"></param>
        /// <param name="arrayType"></param>
        /// <param name="arrayLen"></param>
        public static void GetArrayTypeAttribute(XmlElement paramAttrElement,
            string arrayType, int arrayLen)
        {
            // Example: arrayType "ParameterValueStruct" with arrayLen 3 gives
            // xsi:type="SOAP-ENC:Array" and SOAP-ENC:arrayType="cwmp:ParameterValueStruct[3]".
            paramAttrElement.SetAttribute(XSI + ":" + "type", SOAP_ENC + ":Array");
            paramAttrElement.SetAttribute(SOAP_ENC + ":" + ARRAY_TYPE,
                "cwmp:" + arrayType + "[" + arrayLen + "]");
        }

        /// <summary>
        /// 发送Header文件信息
        /// </summary>
        /// <param name="soapHeader">soap对象</param>
        /// <param name="name">名称</param>
        /// <returns>返回查询到的信息</returns>
        protected String GetHeaderElement(XmlElement soapHeader, String name)
        {
            // Takes the first descendant with that local name in the current cwmp namespace.
            // Item(0) is null when there is none, and the InnerText access then throws.
            return soapHeader.GetElementsByTagName(name, _urnCwmpVersion).Item(0).InnerText;
        }

        /// <summary>
        /// 获取数组的数目
        /// </summary>
        /// <param name="soapMessageModel">信息结构体</param>
        /// <param name="e">请求信息</param>
        /// <returns>返回数组数目</returns>
        protected static int GetArrayCount(SoapMessageModel soapMessageModel, XmlElement e)
        {
            return 0;
        }

        /// <summary>
        /// 获取请求信息
        /// </summary>
        /// <param name="soapMessageModel">信息结构体</param>
        /// <returns>返回请求的信息</returns>
        public static XmlElement GetRequest(SoapMessageModel soapMessageModel)
        {
            // A null model or a null body makes the ChildNodes access throw. The catch logs which
            // of the two was null, adding the document XML when the body is missing, and returns
            // null.
            XmlElement result = null;
            XmlNodeList nodes = null;
            try
            {
                nodes = soapMessageModel.SoapBody.ChildNodes;
            }
            catch
            {
                //接受错误时这里开始报错
                if (soapMessageModel == null)
                {
                    Logger.Trace("AbstractMethodDebug", "AbstractMethod GetRequest 001, soapMessageModel is null", false, LogType.WARN);
                }
                else if (soapMessageModel.SoapBody == null)
                {
                    string doc = null;
                    try
                    {
                        doc = soapMessageModel.Document.OuterXml;
                    }
                    catch (System.Exception exp)
                    {
                        Logger.Trace("AbstractMethodDebug", "Get SOAP Message Document Outer XML Fail, Error: " + exp.Message + System.Environment.NewLine + "［InnerException］" + exp.InnerException + System.Environment.NewLine + "［Source］" + exp.Source + System.Environment.NewLine + "［TargetSite］" + exp.TargetSite + System.Environment.NewLine + "［StackTrace］" + exp.StackTrace, false, LogType.WARN);
                    }

                    Logger.Trace("AbstractMethodDebug", "AbstractMethod GetRequest 002, soapMessageModel.SoapBody is null, soapMessageModel Document detail: " + doc, false, LogType.WARN);
                }
                return null;
            }
            // There is no break, so the last element child of the body wins. Text and whitespace
            // nodes are skipped, and a body with no element child gives null.
            foreach (var row in nodes)
            {
                XmlNode node = (XmlNode)row;
                if (node.NodeType == XmlNodeType.Element)
                {
                    result = (XmlElement)node;
                }
            }

            return result;
        }

        /// <summary>
        /// 获取请求名称
        /// 如果不是错误返回请求名称
        /// 如果是错误返回错误类型
        /// </summary>
        /// <param name="soapMessageModel">信息结构体</param>
        /// <returns>请求名称或错误类型</returns>
        public static String GetRequestName(SoapMessageModel soapMessageModel)
        {
            XmlElement request = GetRequest(soapMessageModel);
            if (request == null)
                return null;
            string name = request.Name;
            // Example: "cwmp:Inform" becomes "Inform". Any other name is reported as "Fault" when
            // GetFaultElement finds a cwmp:Fault entry.
            if (name.StartsWith("cwmp:"))   // name spaces in CWMP version 1.1
            {
                name = name.Substring(5);
            }
            else    // for CWMP version 1.0
            {
                XmlElement fault = GetFaultElement(soapMessageModel);
                if (fault != null)
                {
                    name = AbstractMethod.FAULT;
                }
                else
                {
                    // A SOAP fault without a cwmp:Fault detail entry is no CWMP message.
                    return null;
                }
            }
            return name;
        }
    }
}
