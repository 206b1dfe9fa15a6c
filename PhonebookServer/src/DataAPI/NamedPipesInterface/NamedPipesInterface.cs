/*
 * Defines the XML-serializable messages of a command protocol: Cmd names a class, a method and a
 * parameter list, CmdList carries a batch of them and parses one from text, and CmdResponse pairs
 * a status code with string data.
 */
using System;
using System.Xml;
using System.Xml.Serialization;
using System.IO;
using System.Text;
using System.ComponentModel;
using System.Collections.Generic;

namespace PhonebookServer.DataAPI.NamedPipesInterface
{
    /// <summary>
    /// 用来通过指令的方式操作数据库结构
    /// </summary>
    [Serializable]
    public class Cmd
    {
        public String ClassName { get; set; }

        public String MethodName { get; set; }

        public List<Object> Params { get; set; }
    }

    /// <summary>
    /// 用来通过指令的方式操作数据库结构
    /// </summary>
    [Serializable]
    public class CmdList : BindingList<Cmd>
    {
        /// <summary>
        /// Built once and shared by every Read call.
        /// </summary>
        private static XmlSerializer serializer =
            new XmlSerializer(typeof(CmdList));


        public static CmdList Read(string stream)
        {
            CmdList userList = null;

            if (stream != null)
            {
                MemoryStream s = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(stream));
                XmlReaderSettings settings = new XmlReaderSettings();
                // A DOCTYPE makes the reader throw instead of being processed, and with no
                // resolver no external resource is fetched; a null string returns null.
                settings.DtdProcessing = DtdProcessing.Prohibit;
                settings.XmlResolver = null;
                using (XmlReader reader = XmlReader.Create(s, settings))
                {
                    userList = (CmdList)serializer.Deserialize(reader);
                }
            }

            return userList;
        }
    }

    [Serializable]
    public class CmdResponse
    {
        public Int32 StatusCode { get; set; }

        public String RespData { get; set; }
    }

}
