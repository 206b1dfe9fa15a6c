using System;

namespace BelsaRix.Modules.Devices
{
    /// <summary>
    /// One key on a phone; every field defaults to an empty string, not null.
    /// </summary>
    public class Fkey
    {
        public Fkey() {
            Key = String.Empty;
            Type = String.Empty;
            Value = String.Empty;
            Title = String.Empty;
            ICON = String.Empty;
            Subtype = String.Empty;
            Line = String.Empty;
            Media = String.Empty;
            PickUpNumber = String.Empty;
        }
        /// <summary>
        /// Key is left as an empty string by default.
        /// </summary>
        public string Key { set; get; }
        /// <summary>
        /// 0: reserved;
        /// 6: Voice mail;
        /// 10: call history;
        /// 13: access code;
        /// 14: menu;
        /// 15: speeddial; <para>subtype: 0-10internal,1-10external,7-tunnel</para>
        /// 16: pre dig speeddial;<para>subtype: 0-10internal,1-10external,7-tunnel</para>
        /// 17: pgroup; 
        /// 21: pgrouphand; 
        /// 22: pagegrouplisten;
        /// 30:hot line; 
        /// 31:action uri; 
        /// 32:LDAP; 
        /// 33:BLF; 
        /// 34:BLF LED;
        /// 35:pick up;
        /// 36:Transfer;
        /// 37:ACD;
        /// 38:Two stage dialing;
        /// 39 HTTP API;
        /// 40:sendURL;
        /// 45 : Supervised Transfer;
        /// 46 : voice mail callback;
        /// 47 : Predialing（BLF with Predialing）
        /// 48 : search in dialing program
        /// 49 : XML Phonebook;
        /// 50 :Start Recording
        /// 51 :Conference 
        /// 52 : MCAST page
        /// 60 at&t pbxagent 
        /// 69 BLF with Speeddial (参考47)
        /// 70 keep alive
        /// 71 LDAP searching button
        /// 72 eventlist blf
        /// 74 retrieve park
        /// 75 IP call; Subtype: 0-peer to peer by IP; 1-peer to peer by name 
        /// 76 Raise hand; 
        /// 77 Other pickup
        /// </summary>
        public string Type { set; get; }
        /// <summary>
        /// What the key acts on, read according to Type and Subtype.
        /// </summary>
        public string Value { set; get; }
        /// <summary>
        /// the title which display in the screen
        /// </summary>
        public string Title { set; get; }
        /// <summary>
        /// Kept as a string like all other fields.
        /// </summary>
        public string ICON { set; get; }
        public string Subtype { set; get; }
        public string Line { set; get; }
        public string Media { set; get; }
        /// <summary>
        /// 多个用“，”进行分割，但末尾不带分割符
        /// </summary>
        public string PickUpNumber { set; get; }
    }
}
