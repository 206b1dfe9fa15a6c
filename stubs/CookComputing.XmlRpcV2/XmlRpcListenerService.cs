// Stand-in for XML-RPC.NET's XmlRpcListenerService: an XML-RPC service answered through an
// HttpListenerContext. A subclass marks its public methods with [XmlRpcMethod("name")];
// ProcessRequest reads the POSTed methodCall, finds the method by name, converts the XML-RPC
// parameters to the method's parameter types, calls it on this instance and writes the
// methodResponse. Errors become fault responses with the interoperability fault codes
// (-32700 parse error, -32600 invalid request, -32601 unknown method, -32602 bad parameters,
// -32500 the method threw).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Reflection;
using System.Xml;

namespace CookComputing.XmlRpc
{
    public abstract class XmlRpcListenerService
    {
        public const int FAULT_PARSE = -32700;
        public const int FAULT_INVALID_REQUEST = -32600;
        public const int FAULT_UNKNOWN_METHOD = -32601;
        public const int FAULT_INVALID_PARAMS = -32602;
        public const int FAULT_APPLICATION = -32500;

        private static readonly ConcurrentDictionary<Type, Dictionary<string, MethodInfo>> MethodMaps =
            new ConcurrentDictionary<Type, Dictionary<string, MethodInfo>>();

        /// <summary>
        /// Answers one request and closes the response. Only POST is served (others get 405). It
        /// does not throw: a client that went away is ignored, and an unexpected error becomes
        /// HTTP 500.
        /// </summary>
        public virtual void ProcessRequest(HttpListenerContext requestContext)
        {
            HttpListenerRequest request = requestContext.Request;
            HttpListenerResponse response = requestContext.Response;
            try
            {
                if (!string.Equals(request.HttpMethod, "POST", StringComparison.OrdinalIgnoreCase))
                {
                    response.StatusCode = 405;
                    response.StatusDescription = "Method Not Allowed";
                    response.AddHeader("Allow", "POST");
                    return;
                }
                byte[] body;
                try
                {
                    body = Invoke(request.InputStream);
                }
                catch (Exception ex)
                {
                    response.StatusCode = 500;
                    response.StatusDescription = "Internal Server Error";
                    byte[] text = System.Text.Encoding.UTF8.GetBytes(ex.Message);
                    response.ContentType = "text/plain; charset=utf-8";
                    response.ContentLength64 = text.Length;
                    response.OutputStream.Write(text, 0, text.Length);
                    return;
                }
                response.StatusCode = 200;
                response.ContentType = "text/xml; charset=utf-8";
                response.ContentLength64 = body.Length;
                response.OutputStream.Write(body, 0, body.Length);
            }
            catch (HttpListenerException)
            {
                // The client closed the connection.
            }
            catch (IOException)
            {
            }
            catch (ObjectDisposedException)
            {
            }
            finally
            {
                try
                {
                    response.Close();
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>Reads a methodCall and returns the methodResponse (or fault) document.</summary>
        protected byte[] Invoke(Stream input)
        {
            string methodName;
            List<object> args;
            try
            {
                ReadMethodCall(input, out methodName, out args);
            }
            catch (XmlRpcFormatException ex)
            {
                return Fault(ex.Message.StartsWith("Invalid XML") ? FAULT_PARSE : FAULT_INVALID_REQUEST, ex.Message);
            }

            MethodInfo method;
            if (!GetMethodMap(GetType()).TryGetValue(methodName, out method))
                return Fault(FAULT_UNKNOWN_METHOD, "Unsupported method: " + methodName);

            ParameterInfo[] parameters = method.GetParameters();
            if (parameters.Length != args.Count)
            {
                return Fault(FAULT_INVALID_PARAMS, methodName + " takes " + parameters.Length
                    + " parameter(s), " + args.Count + " given");
            }
            var values = new object[parameters.Length];
            for (int i = 0; i < parameters.Length; i++)
            {
                try
                {
                    values[i] = XmlRpcCodec.ConvertTo(args[i], parameters[i].ParameterType);
                }
                catch (XmlRpcTypeMismatchException ex)
                {
                    return Fault(FAULT_INVALID_PARAMS, "Parameter " + (i + 1) + " of " + methodName + ": " + ex.Message);
                }
            }

            object result;
            try
            {
                result = method.Invoke(this, values);
            }
            catch (TargetInvocationException ex)
            {
                Exception inner = ex.InnerException ?? ex;
                var fault = inner as XmlRpcFaultException;
                if (fault != null)
                    return Fault(fault.FaultCode, fault.FaultString);
                return Fault(FAULT_APPLICATION, inner.GetType().Name + ": " + inner.Message);
            }
            // A result that cannot be encoded is answered with a fault instead; what was written of it is dropped.
            var output = new MemoryStream();
            try
            {
                XmlRpcCodec.WriteResponse(output, method.ReturnType == typeof(void) ? null : result);
            }
            catch (Exception ex)
            {
                return Fault(FAULT_APPLICATION, "Cannot encode the result of " + methodName + ": " + ex.Message);
            }
            return output.ToArray();
        }

        /// <summary>A fault methodResponse document.</summary>
        private static byte[] Fault(int faultCode, string faultString)
        {
            var output = new MemoryStream();
            XmlRpcCodec.WriteFault(output, faultCode, faultString);
            return output.ToArray();
        }

        private static void ReadMethodCall(Stream input, out string methodName, out List<object> args)
        {
            XmlDocument doc = XmlRpcCodec.Load(input);
            XmlElement root = doc.DocumentElement;
            if (root == null || root.Name != "methodCall")
                throw new XmlRpcFormatException("Expected <methodCall>");
            XmlElement nameElem = XmlRpcCodec.Single(root, "methodName");
            methodName = nameElem != null ? nameElem.InnerText.Trim() : null;
            if (string.IsNullOrEmpty(methodName))
                throw new XmlRpcFormatException("Missing <methodName>");
            args = new List<object>();
            XmlElement paramsElem = XmlRpcCodec.Single(root, "params");
            if (paramsElem == null)
                return;
            foreach (XmlElement param in XmlRpcCodec.Elements(paramsElem))
            {
                if (param.Name != "param")
                    throw new XmlRpcFormatException("Unexpected <" + param.Name + "> in <params>");
                args.Add(XmlRpcCodec.ReadValue(XmlRpcCodec.Single(param, "value")));
            }
        }

        /// <summary>XML-RPC name to method, for the public instance methods carrying XmlRpcMethod.</summary>
        private static Dictionary<string, MethodInfo> GetMethodMap(Type type)
        {
            return MethodMaps.GetOrAdd(type, t =>
            {
                var map = new Dictionary<string, MethodInfo>(StringComparer.Ordinal);
                foreach (MethodInfo m in t.GetMethods(BindingFlags.Public | BindingFlags.Instance))
                {
                    var attr = (XmlRpcMethodAttribute)Attribute.GetCustomAttribute(m, typeof(XmlRpcMethodAttribute), true);
                    if (attr == null)
                        continue;
                    string name = attr.Method;
                    if (map.ContainsKey(name))
                        throw new InvalidOperationException("XML-RPC method " + name + " is declared twice on " + t.FullName);
                    map[name] = m;
                }
                return map;
            });
        }
    }
}
