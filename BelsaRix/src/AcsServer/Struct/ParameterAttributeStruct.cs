/*
 * Holds one parameter's name, notification setting and access list. A new instance starts with an
 * empty name, notification 0 and an empty list, and AddAccessObj appends without checking for null
 * or duplicates.
 */
using BelsaRix.AcsServer.Model;
using System.Collections.Generic;

namespace BelsaRix.AcsServer.Struct
{
    public class ParameterAttributeStruct
    {
        // 设备中对象名字
        public string Name { get; set; }

        // 表示和CPE之间交流的通知方式
        public int Notification { get; set; }

        // 对象的修改接入列表
        public List<string> AccessList { get; set; }

        public ParameterAttributeStruct()
        {
            Name = "";
            Notification = 0;
            AccessList = new List<string>();
        }

        public void AddAccessObj(string obj)
        {
            AccessList.Add(obj);
        }
    }
}
