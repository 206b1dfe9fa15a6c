/*
 * Client for a remote XML-RPC service whose method names are the "redirect.*" constants.
 * InvokeRpcMethod builds an XmlClient request document. XmlRpcMethodExecute POSTs it with a Basic
 * Authorization header and buffers the reply into a MemoryStream. ParseResponseInfo deserializes
 * that stream with XML-RPC.NET's XmlRpcResponseDeserializer into an FdpsResponse of a boolean and
 * a message. Network or parse failures come back as null rather than as exceptions.
 */
using CookComputing.XmlRpc;
using BelsaRix.Utils;
using System;
using System.Collections.Generic;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;

namespace BelsaRix.Modules.Rpc
{
    public class FdpsClient : XmlRpcClient
    {
        private string _username = null;
        private string _password = null;

        public const string REGISTER_DEVICE = "redirect.registerDevice";
        public const string DEREGISTER_DEVICE = "redirect.deRegisterDevice";
        public const string ADD_DEVICE_LIST = "redirect.registerDevices";
        public const string DELETE_DEVICE_LIST = "redirect.deRegisterDevices";
        public const string LIST_DEVICE = "redirect.listDevices";
        public const string LIST_SERVER_DEVICE = "redirect.listDevicesByServer";
        public const string CHECK_DEVICE = "redirect.checkDevice";
        public const string EDIT_DEVICE = "redirect.editDevice";

        public const string ADD_SERVER = "redirect.addServer";
        public const string ADD_MATERIAL_SERVER = "redirect.addMaterialServer";
        public const string DELETE_SERVER = "redirect.deleteServer";
        public const string GET_SERVER = "redirect.getServer";
        public const string LIST_SERVER = "redirect.listServers";
        public const string CHECK_SERVER = "redirect.checkServer";

        public const string ADD_ACCOUNT = "redirect.addAccount";
        public const string DELETE_ACCOUNT = "redirect.deleteAccount";
        public const string GET_ACCOUNT = "redirect.getAccount";
        public const string LIST_ACCOUNT = "redirect.listAccounts";
        public const string CHECK_ACCOUNT = "redirect.checkAccount";

        public FdpsClient(string username, string password, string serverUrl) : base(serverUrl)
        {
            _username = username;
            _password = password;
        }

        /// <summary>
        /// Returns null for a non-absolute ServerUrl or a model without a document. An exception
        /// while sending or receiving is swallowed; the method then returns null unless the buffer
        /// had already been created.
        /// </summary>
        protected override object XmlRpcMethodExecute(XmlModel model)
        {
            Uri serverUri;
            if (!System.Uri.TryCreate(ServerUrl, UriKind.Absolute, out serverUri))
                return null;
            if (model == null || model.Document == null)
                return null;

            System.IO.MemoryStream stream = null;
            HttpWebRequest request = (HttpWebRequest)HttpWebRequest.Create(serverUri);
            request.Method = "POST";
            request.ContentType = "text/xml";
            request.Headers.Add("Authorization", "Basic " + GetAuthorization());
            // The 3000 ms timeout covers GetRequestStream and GetResponse.
            request.Timeout = 3000;
            try
            {
                string str = model.GetXmlString(model.Document);
                byte[] bytes = Encoding.UTF8.GetBytes(str);
                System.IO.Stream requestStream = request.GetRequestStream();
                requestStream.Write(bytes, 0, bytes.Length);

                HttpWebResponse response = (HttpWebResponse)request.GetResponse();
                stream = new System.IO.MemoryStream();
                response.GetResponseStream().CopyTo(stream);
                // Rewinds so the deserializer reads the reply from its start.
                stream.Position = 0;

                response.Dispose();
                request.Abort();
            }
            catch
            {
                
            }
            return stream;
        }
        /// <summary>
        /// 检查FDPS服务是否可用
        /// </summary>
        /// <returns></returns>
        public bool FdpsCheck()
        {
            // Any parseable reply counts as available, even one whose Value is false. The call
            // passes a fixed dummy argument to checkDevice.
            FdpsResponse response = InvokeRpcMethod(CHECK_DEVICE,             
                new List<object>() {"FdpsCheckTest"});
            if (response != null)
                return true;
            else
                return false;
        }

        public FdpsResponse InvokeRpcMethod(string method, List<object> args)
        {
            XmlClient xmlClient = new XmlClient();
            xmlClient.SetMethodName(method);
            xmlClient.AddParams(args);
            return ParseResponseInfo(XmlRpcMethodExecute(xmlClient));
        }     

        /// <summary>
        /// Expects retVal to be an array of at least two items: [0] becomes Value and [1] becomes
        /// Message. Strings and primitives are converted directly; other values such as structs or
        /// arrays are serialized to JSON. With fewer items, the result keeps Value false and
        /// Message null. Deserialization errors, or a retVal that is not object[], give null.
        /// </summary>
        private FdpsResponse ParseResponseInfo(object obj)
        {
            if (obj != null)
            {
                try
                {
                    System.IO.Stream stream = obj as System.IO.Stream;
                    FdpsResponse fdpsResp = new FdpsResponse();

                    XmlRpcResponse xmlRpcResponse = new XmlRpcResponseDeserializer().DeserializeResponse(stream, typeof(object));
                    object[] retObjs = (object[])xmlRpcResponse?.retVal;
                    if (retObjs != null && retObjs.Length >= 2)
                    {
                        fdpsResp.Value = Convert.ToBoolean(retObjs[0]);
                        if (retObjs[1].GetType() == typeof(string) || retObjs[1].GetType().IsPrimitive)
                        {
                            fdpsResp.Message = Convert.ToString(retObjs[1]);
                        }
                        else
                        {
                            fdpsResp.Message = new JavaScriptSerializer().Serialize(retObjs[1]);
                        }
                    }
                    return fdpsResp;
                }
                catch
                {
                }
            }
            return null;
        }

        /// <summary>
        /// Returns null when either credential is blank. Otherwise it returns the Base64 of
        /// "username:" followed by Encrypt.MD5 applied twice to the password.
        /// </summary>
        private string GetAuthorization()
        {
            if (_username == null || _username.Trim() == string.Empty
                || _password == null || _password.Trim() == string.Empty)
                return null;
            string userName = _username;
            string psw = Encrypt.MD5(Encrypt.MD5(_password));
            string result = Convert.ToBase64String(Encoding.UTF8.GetBytes(string.Format("{0}:{1}", userName, psw)));
            return result;
        }
    }

    /// <summary>
    /// Value is the first element of the RPC result and Message is the second.
    /// </summary>
    public class FdpsResponse
    {
        public bool Value { get; set; }
        public string Message { get; set; }
    }
}
