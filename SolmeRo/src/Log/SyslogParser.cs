using System;
using System.Collections.Generic;
using System.Net;
using System.Text;

namespace SolmeRo.Log
{
    class SyslogParser
    {
        private IPEndPoint remoteEP = null;
        private byte[] logData = null;

        public SyslogParser(IPEndPoint ep, byte[] data)
        {
            remoteEP = ep;
            logData = data;
        }

        public Syslog Parse()
        {
            if (logData == null || logData.Length == 0)
                return null;

            #region Check Pattern
            string content = Encoding.ASCII.GetString(logData);
            #region Sample Content
            //warning[PROVISION],powermanager | 22,
            //mac: 000e08895c09,
            //ip: 192.168.1.104,
            //number: 102,
            //srv1reg: 200,
            //srv2reg: 200,
            //getconfigID: Active.4,
            //msgtype: 1,
            //streamType: 1,
            //action: adminreboot
            #endregion
            string[] tokens = content.Split('|');
            #region abort this syslog if it doesn't match the standard pattern
            if (tokens == null || tokens.Length < 3)
                return null;
            #endregion
            #endregion

            #region Parse it
            #region [type], powermanager | 25
            int p1 = tokens[0].IndexOf('[');
            int p2 = tokens[0].IndexOf(']');
            if (p1 < 0 || p2 <= p1)
                return null;

            Syslog gsl = new Syslog();
            gsl.Type = tokens[0].Substring(p1 + 1, p2 - p1 - 1).Trim();
            #endregion
            gsl.Level = tokens[1].Trim();
            gsl.Message = tokens[2].Trim();
            #region mac: 000e08895c09, ip: 192.168.1.104,
            string[] Messages = gsl.Message.Split(',');
            Dictionary<string, string> items = new Dictionary<string, string>();
            foreach (var str in Messages)
            {
                foreach (var item in gsl.Items)
                {
                    int idx = str.IndexOf(item);
                    if (idx >= 0)
                    {
                        try
                        {
                            string value = str.Substring(idx + item.Length + 1);
                            value = value.Trim();
                            items.Add(item, value);
                        }
                        catch
                        { 
                        }
                    }
                }
            }

            if (items.ContainsKey(gsl.Items[0]))
                gsl.Mac = items[gsl.Items[0]].Replace(':', '-').ToUpper();
            if (items.ContainsKey(gsl.Items[1]))
                gsl.Ip = items[gsl.Items[1]];
            if (items.ContainsKey(gsl.Items[2]))
                gsl.Number = items[gsl.Items[2]];
            if (items.ContainsKey(gsl.Items[3]))
                gsl.RegSrv1 = items[gsl.Items[3]];
            if (items.ContainsKey(gsl.Items[4]))
                gsl.RegSrv2 = items[gsl.Items[4]];
            if (items.ContainsKey(gsl.Items[5]))
                gsl.ConfigId = items[gsl.Items[5]];
            if (items.ContainsKey(gsl.Items[6]))
                gsl.Action = items[gsl.Items[6]];
            #endregion

            return gsl;
            #endregion
        }
    }
}
