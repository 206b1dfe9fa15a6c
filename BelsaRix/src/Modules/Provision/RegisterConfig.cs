/*
 * Fills placeholder tokens in a device configuration template and rewrites the file in place. The
 * constructor builds a map from tokens to values: server domain and port, the ACS URL and
 * credentials, call and IP-change event URLs, and phonebook server details. When a client
 * configuration exists for the user, the PnP and ACS entries are then overwritten from that
 * configuration. Provision reads every line first, then truncates the file and writes each line
 * back with its token replaced.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using BelsaRix.Modules.Network;
using BelsaRix.Modules.EventHandle;
using BelsaRix.MountManagement.RenviraClient;
using BelsaRix.MountManagement.PhonebookServer;
using BelsaRix.Utils;
using BelsaRix.Filters;
using MiraLin.Entity.Account;
using MiraLin.Entity.Log;

namespace BelsaRix.Modules.Provision
{
    public class RegisterConfig
    {
        /// <summary>
        /// Tokens are matched as literal, case-sensitive substrings of a template line.
        /// </summary>
        private const string PNP_IP = "%PNP_IP%";
        private const string PNP_PORT = "%PNP_Port%";
        private const string ACS_URL = "%ACS_URL%";
        private const string ACS_STUN = "%ACS_STUN%";
        private const string ACS_USER = "%ACS_USER%";
        private const string ACS_PWD = "%ACS_PWD%";
        private const string INCOMING_CALL = "%INCOMING_CALL%";
        private const string OUTGOING_CALL = "%OUTGOING_CALL%";
        private const string CALL_TERMINATED = "%CALL_TERMINATED%";
        private const string CALL_TRANSFER = "%CALL_TRANSFER%";
        private const string CALL_MISSED = "%CALL_MISSED%";
        private const string IP_CHANGE = "%IP_CHANGE%";
        private const string PBOOK_NAME = "%PBOOK_NAME%";
        private const string PBOOK_ADDR = "%PBOOK_ADDR%";
        private const string PBOOK_USERNAME = "%PBOOK_USERNAME%";
        private const string PBOOK_PASSWD = "%PBOOK_PASSWD%";

        /// <summary>
        /// The PnP port used unless a client configuration supplies its SIP port.
        /// </summary>
        private const string DEF_VAL_PNP_PORT = "5060";

        private string _configFile = null;
        private Dictionary<string, string> _replaceParams = null;

        public RegisterConfig(string configFile, string user, string userId)
        {
            _configFile = configFile;
            RenviraClientController fcCtl = new RenviraClientController();
            FlmConfig renviraConfig = fcCtl.GetRenviraClientInfo(user);

            string domain = NetworkUtil.GetDomain().Replace("http://", "");

            _replaceParams = new Dictionary<string, string>();
            _replaceParams.Add(PNP_IP, domain);
            _replaceParams.Add(PNP_PORT, DEF_VAL_PNP_PORT);
            _replaceParams.Add(ACS_URL, "http://" + domain + ":" + NetworkUtil.GetServerPort()+ "/zh-CN/Acs/Index");
            _replaceParams.Add(ACS_STUN, domain);
            _replaceParams.Add(ACS_USER, user);
            // The ACS password is derived from the user name through
            // HttpAuthorizeAttribute.Encrypt.
            _replaceParams.Add(ACS_PWD, HttpAuthorizeAttribute.Encrypt(user));

            // Every event URL is this ActionEvent base with the per-event suffix appended.
            string eventDomain = "http://"+domain + ":" + NetworkUtil.GetServerPort()+"/zh-CN/Event/ActionEvent";
            _replaceParams.Add(INCOMING_CALL,eventDomain+
                                             CallLogHandler.GetCallEventUrl(CallType.INCOMING));
            _replaceParams.Add(OUTGOING_CALL, eventDomain +
                                              CallLogHandler.GetCallEventUrl(CallType.OUTGOING));
            _replaceParams.Add(CALL_TERMINATED, eventDomain +
                                                CallLogHandler.GetCallEventUrl(CallType.TERMINATE));
            _replaceParams.Add(CALL_TRANSFER, eventDomain +
                                              CallLogHandler.GetCallEventUrl(CallType.TRANSFER));
            _replaceParams.Add(CALL_MISSED, eventDomain +
                                            CallLogHandler.GetCallEventUrl(CallType.MISSED));
            _replaceParams.Add(IP_CHANGE,eventDomain+
                                         NetworkHandler.GetIpChangeEventUrl());

            PhonebookRegister phbReg = new PhonebookRegister();
            PhonebookConfig phbConfig = phbReg.GetPhonebookConfig();
            _replaceParams.Add(PBOOK_NAME, user);
            _replaceParams.Add(PBOOK_ADDR,"http://"+phbConfig.ServerAddress+":"+phbConfig.Port);
            _replaceParams.Add(PBOOK_USERNAME, user);
            // The phonebook password is derived from userId, not from the user name.
            _replaceParams.Add(PBOOK_PASSWD, Encrypt.MD5_16(userId));
            
            if (renviraConfig != null)
            {
                CustomProxy cProxy=new CustomProxy();
                CustomEntity customEntity = cProxy.GetCustom(userId);
                // The client's websocket server comes from the user's custom address when that is
                // non-blank, otherwise from the current domain; if both are blank, the configured
                // value stays.
                if (customEntity != null&&customEntity.RenviraServerAddress != null && customEntity.RenviraServerAddress.Trim().Length > 0)
                {
                    renviraConfig.WebSocketSrv = customEntity.RenviraServerAddress;
                }
                else
                {
                    var DMSAddress = NetworkUtil.GetDomain();
                    if (DMSAddress!=null &&DMSAddress.Trim().Length>0)
                    {
                        renviraConfig.WebSocketSrv = DMSAddress;
                    }
                }
                
                domain = renviraConfig.WebSocketSrv.Replace("http://", "");
                // The indexer overwrites keys added above; calling Add again here would throw on
                // the duplicate key.
                _replaceParams[PNP_IP] = domain;
                // The SIP port from the client configuration replaces the default "5060".
                _replaceParams[PNP_PORT] = renviraConfig.SipPort+"";
                _replaceParams[ACS_URL] ="http://"+ domain + ":" + NetworkUtil.GetServerPort() + "/zh-CN/Acs/Index";
                _replaceParams[ACS_STUN] = domain;
                _replaceParams[ACS_USER] = user;
                _replaceParams[ACS_PWD] = HttpAuthorizeAttribute.Encrypt(user);
            }
        }

        public bool Provision()
        {
            // A missing file returns false, and the file is left untouched.
            if (!File.Exists(_configFile))
                return false;

            // All lines are read into memory before FileMode.Create truncates the file, because
            // the rewrite reads from this buffer.
            string[] lines = this.ReadFile(_configFile);
            // An empty file also returns false and is not rewritten.
            if (lines == null || lines.Length == 0)
                return false;

            using (FileStream fs = new FileStream(_configFile,FileMode.Create))
            {
                // Encoding.UTF8 makes the writer emit a byte-order mark, and WriteLine ends the
                // last line with a newline as well.
                using (StreamWriter sw = new StreamWriter(fs,Encoding.UTF8))
                {
                    foreach (string line in lines)
                    {
                        string repLine = this.ReplaceLine(line);
                        sw.WriteLine(repLine);
                    }
                }
            }
            return true;
        }

        private string ReplaceLine(string line)
        {
            if (_replaceParams == null || _replaceParams.Count == 0) return line;

            // Only the first token found in map order is replaced in a line, though every
            // occurrence of that token is replaced. Any other token on the same line stays.
            foreach (KeyValuePair<string, string> item in _replaceParams)
            {
                if (line.Contains(item.Key))
                {
                    string tmp = line.Replace(item.Key,item.Value);
                    return tmp;
                }
            }

            return line;
        }

        private string[] ReadFile(string file)
        {
            // Null is returned for a missing file or a file with no lines, so Provision's empty
            // check covers both cases.
            if (!File.Exists(file)) return null;

            StreamReader reader = new StreamReader(file, Encoding.UTF8);
            string line = null;
            List<string> buf = new List<string>();
            while ((line = reader.ReadLine()) != null)
            {
                buf.Add(line.ToString());
            }
            // The reader is closed only after every line has been buffered.
            reader.Close();

            if (buf.Count == 0) return null;

            return buf.ToArray();
        }
    }
}
