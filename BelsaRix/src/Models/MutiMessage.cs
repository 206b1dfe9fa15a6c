/*
 * Pairs a function key with message text and turns the object into a JSON string with
 * JavaScriptSerializer.
 */
using BelsaRix.Modules.Devices;
using System;
using System.Web;

namespace BelsaRix.Models
{
    /// <summary>
    /// 多语言信息
    /// </summary>
    public class MutiMessage
    {
        /// <summary>
        /// 功能按键
        /// </summary>
        public FunctionKey FunctionKey { get; set; }

        /// <summary>
        /// 多语言
        /// </summary>
        public String Message { get; set; }

        /// <summary>
        /// 序列化
        /// </summary>
        /// <returns></returns>
        public string String2Json()
        {
            // An empty string is returned when serializing throws, so failure and empty output
            // look alike to callers.
            string str = "";
            try
            {
                var json = new System.Web.Script.Serialization.JavaScriptSerializer();
                str = json.Serialize(this);
            }
            catch { }
            return str;
        }
    }
}
