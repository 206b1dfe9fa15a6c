using System;

namespace SolmeRo.Log
{
    class Syslog
    {
        public Syslog() { }

        /// <summary>
        /// Message is not a parameter here and stays null until it is set internally.
        /// </summary>
        public Syslog(int id, string time, string type, string level, string mac, string ip, string num, string action, string cfgId, string regSrv1, string regSrv2)
        {
            Id = id;
            Time = time;
            Type = type;
            Level = level;
            Mac = mac;
            Ip = ip;
            Number = num;
            Action = action;
            ConfigId = cfgId;
            RegSrv1 = regSrv1;
            RegSrv2 = regSrv2;
        }

        public int Id { get; set; }
        public string Time { get; set; }
        /// <summary>
        /// Only Id and Time can be set from outside the assembly. The other fields are set through
        /// the constructor or internally.
        /// </summary>
        public string Type { get; internal set; }
        public string Level { get; internal set; }
        public string Message { get; internal set; }
        public string Mac { get; internal set; }
        public string Ip { get; internal set; }
        public string Number { get; internal set; }
        public string Action { get; internal set; }
        public string ConfigId { get; internal set; }
        public string RegSrv1 { get; internal set; }
        public string RegSrv2 { get; internal set; }

        #region Helper Class to parse content
        /// <summary>
        /// A new array is built on every read, so callers may change it without affecting others.
        /// </summary>
        public string[] Items
        {
            get
            {
                return new string[] { "mac", "ip", "number", "srv1reg", "srv2reg", "getconfigID", "action" };
            }
        }
        #endregion

        /// <summary>
        /// The output order differs from the constructor: Srv1reg and Srv2reg come before ConfigID
        /// and Action.
        /// </summary>
        public override string ToString()
        {
            return "Id: " + Id +
                "  Time: " + Time +
                "  Type: " + Type +
                "  Level: " + Level +
                "  Message: " + Message +
                "  Mac: " + Mac +
                "  Ip: " + Ip +
                "  Number: " + Number +
                "  Srv1reg: " + RegSrv1 +
                "  Srv2reg: " + RegSrv2 +
                "  ConfigID: " + ConfigId +
                "  Action: " + Action + "  ";
        }
    }
}
