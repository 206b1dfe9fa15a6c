using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Text;
using System.Xml.Linq;
using Xunit;

namespace Tests.Web
{
    /// <summary>
    /// Plays a TR-069 device from 127.0.0.1: CWMP 1.0 messages to the ACS (the session kept in a
    /// cookie, HTTP Basic credentials) and UDP heartbeats to the server.
    /// </summary>
    public class Cpe
    {
        public static readonly XNamespace Cwmp = "urn:dslforum-org:cwmp-1-0", Soap = "http://schemas.xmlsoap.org/soap/envelope/";
        public readonly string Mac;
        private readonly string _url;
        private HttpClient _http;
        private readonly AuthenticationHeaderValue _auth;
        private readonly UdpClient _udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));

        public Cpe(string url, string mac, string user, string password, string path = "/en-US/Acs/Index")
        {
            _url = url + path;
            Mac = mac;
            _auth = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(user + ":" + password)));
        }

        private static string Envelope(string id, string body)
        {
            return "<?xml version=\"1.0\"?><SOAP-ENV:Envelope xmlns:SOAP-ENV=\"" + Soap + "\" xmlns:SOAP-ENC=\"http://schemas.xmlsoap.org/soap/encoding/\""
                + " xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:cwmp=\"" + Cwmp + "\">"
                + "<SOAP-ENV:Header><cwmp:ID SOAP-ENV:mustUnderstand=\"1\">" + id + "</cwmp:ID></SOAP-ENV:Header><SOAP-ENV:Body>" + body + "</SOAP-ENV:Body></SOAP-ENV:Envelope>";
        }

        /// <summary>Starts a session with an Inform; returns the HTTP answer.</summary>
        public HttpResponseMessage Inform(string eventCode, string id = "inform-1")
        {
            _http = new HttpClient(new HttpClientHandler { CookieContainer = new CookieContainer() });
            _http.DefaultRequestHeaders.Authorization = _auth;
            string body = "<cwmp:Inform><DeviceId><Manufacturer>Acme</Manufacturer><OUI>0C1100</OUI><ProductClass>EGS</ProductClass>"
                + "<SerialNumber>" + Mac + "</SerialNumber></DeviceId><Event SOAP-ENC:arrayType=\"cwmp:EventStruct[1]\"><EventStruct><EventCode>"
                + eventCode + "</EventCode><CommandKey></CommandKey></EventStruct></Event><MaxEnvelopes>1</MaxEnvelopes>"
                + "<CurrentTime>" + DateTime.Now.ToString("s") + "</CurrentTime><RetryCount>0</RetryCount>"
                + "<ParameterList SOAP-ENC:arrayType=\"cwmp:ParameterValueStruct[2]\">"
                + "<ParameterValueStruct><Name>InternetGatewayDevice.ManagementServer.ConnectionRequestURL</Name><Value xsi:type=\"xsd:string\">http://127.0.0.1:7547/" + Mac + "</Value></ParameterValueStruct>"
                + "<ParameterValueStruct><Name>InternetGatewayDevice.DeviceInfo.SoftwareVersion</Name><Value xsi:type=\"xsd:string\">1.0.2</Value></ParameterValueStruct>"
                + "</ParameterList></cwmp:Inform>";
            return Send(Envelope(id, body));
        }

        /// <summary>Posts a message (or an empty body) in the session; returns the ACS's next message, or null for none.</summary>
        public XDocument Post(string message = "")
        {
            string text = Send(message).Content.ReadAsStringAsync().Result;
            return text.Trim().Length == 0 ? null : XDocument.Parse(text);
        }

        /// <summary>Posts a message (or an empty body), answers the ACS's parameter reads with no values, and returns its next other request, or null for none.</summary>
        public XDocument Next(string message = "")
        {
            XDocument request = Post(message);
            for (int i = 0; request != null && Method(request).Item1 == "GetParameterValues" && i < 20; i++)
                request = Post(Envelope(Method(request).Item2, "<cwmp:GetParameterValuesResponse><ParameterList SOAP-ENC:arrayType=\"cwmp:ParameterValueStruct[0]\" /></cwmp:GetParameterValuesResponse>"));
            return request;
        }

        /// <summary>Posts a message (or an empty body) and answers what the ACS asks in this session (parameter reads with no values) until it has nothing more.</summary>
        public void EndSession(string message = "")
        {
            Assert.Null(Next(message));
        }

        public HttpResponseMessage Send(string message)
        {
            return _http.PostAsync(_url, new StringContent(message, Encoding.UTF8, "text/xml")).Result;
        }

        /// <summary>A GetParameterValuesResponse with the given names and string values (name, value, name, value...).</summary>
        public string GetParameterValuesResponse(string id, params string[] namesAndValues)
        {
            var list = new StringBuilder();
            for (int i = 0; i < namesAndValues.Length; i += 2)
                list.Append("<ParameterValueStruct><Name>" + namesAndValues[i] + "</Name><Value xsi:type=\"xsd:string\">" + namesAndValues[i + 1] + "</Value></ParameterValueStruct>");
            return Envelope(id, "<cwmp:GetParameterValuesResponse><ParameterList SOAP-ENC:arrayType=\"cwmp:ParameterValueStruct[" + namesAndValues.Length / 2 + "]\">"
                + list + "</ParameterList></cwmp:GetParameterValuesResponse>");
        }

        /// <summary>A response message with the given fields, e.g. Answer(id, "DeleteObjectResponse", "&lt;Status&gt;0&lt;/Status&gt;").</summary>
        public string Answer(string id, string method, string fields)
        {
            return Envelope(id, "<cwmp:" + method + ">" + fields + "</cwmp:" + method + ">");
        }

        public string SetParameterValuesResponse(string id)
        {
            return Envelope(id, "<cwmp:SetParameterValuesResponse><Status>0</Status></cwmp:SetParameterValuesResponse>");
        }

        public string AddObjectResponse(string id, int instance, int status)
        {
            return Envelope(id, "<cwmp:AddObjectResponse><InstanceNumber>" + instance + "</InstanceNumber><Status>" + status + "</Status></cwmp:AddObjectResponse>");
        }

        public string Fault(string id, int code, string text)
        {
            return Envelope(id, "<SOAP-ENV:Fault><faultcode>Client</faultcode><faultstring>CWMP fault</faultstring><detail><cwmp:Fault><FaultCode>"
                + code + "</FaultCode><FaultString>" + text + "</FaultString></cwmp:Fault></detail></SOAP-ENV:Fault>");
        }

        /// <summary>The method name and cwmp:ID of an ACS message.</summary>
        public static Tuple<string, string> Method(XDocument doc)
        {
            return Tuple.Create(doc.Root.Element(Soap + "Body").Elements().First().Name.LocalName, (string)doc.Descendants(Cwmp + "ID").First());
        }

        /// <summary>Other datagrams the server sent to the device's heartbeat address (connection requests).</summary>
        public readonly System.Collections.Generic.List<string> Datagrams = new System.Collections.Generic.List<string>();

        /// <summary>A heartbeat datagram as the device sends it; returns the server's answer.</summary>
        public string Heartbeat(string extra = "")
        {
            byte[] packet = Encoding.UTF8.GetBytes("mac=" + Mac + "&version=1.0.2&vendor=Acme&ip=127.0.0.1" + extra);
            _udp.Send(packet, packet.Length, new IPEndPoint(IPAddress.Loopback, 3478));
            return Receive("200OK");
        }

        /// <summary>Waits for a datagram holding text (keeping the others); null when none comes.</summary>
        public string Receive(string text, int seconds = 10)
        {
            for (DateTime until = DateTime.Now.AddSeconds(seconds); DateTime.Now < until;)
            {
                string found = Datagrams.FirstOrDefault(d => d.Contains(text));
                if (found != null)
                {
                    Datagrams.Remove(found);
                    return found;
                }
                _udp.Client.ReceiveTimeout = 1000;
                IPEndPoint from = null;
                try { Datagrams.Add(Encoding.UTF8.GetString(_udp.Receive(ref from))); }
                catch (SocketException) { }
            }
            return null;
        }
    }
}
