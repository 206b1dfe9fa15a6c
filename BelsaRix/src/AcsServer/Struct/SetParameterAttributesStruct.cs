/*
 * Holds the attribute settings for one parameter: its name, a notification level, two change
 * flags, and an access list. The access list starts empty, grows through AddAccessObj, and keeps
 * duplicates.
 */
using System.Collections.Generic;

namespace BelsaRix.AcsServer.Struct
{
    /// <summary>
    /// 属性节点参数设置结构体
    /// </summary>
    public class SetParameterAttributesStruct
    {
        public string Name { get; set; }
        public int Notification { get; set; }
        public bool NotificationChange { get; set; }
        public bool AccessListChange { get; set; }
        public List<string> AccessList { get; set; }
        public SetParameterAttributesStruct()
        {
            Name = "";
            Notification = 0;
            NotificationChange = false;
            AccessListChange = false;
            AccessList = new List<string>();
        }

        public void AddAccessObj(string obj)
        {
            AccessList.Add(obj);
        }
    }
}
