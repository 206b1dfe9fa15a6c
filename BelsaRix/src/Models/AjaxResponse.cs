/*
 * Carries the status, message, culture name and per-item status list of an Ajax reply, and turns
 * itself into a JSON string.
 */
using BelsaRix.Controllers;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Web.Script.Serialization;

namespace BelsaRix.Models
{
    public class AjaxResponse
    {
      

        public AjaxResponse()
        {
            // Takes the current UI culture name, falling back to zh-CN only when that name is
            // null; AllDone starts true.
            Lang = Thread.CurrentThread.CurrentUICulture.Name ?? "zh-CN";
            AllDone = true;
            StatusList = new List<Status>();
        }

        public int StatusCode { get; set; }
        public bool AllDone { get; set; }
        public bool MultiStatus { get; set; }
        public string Message { get; set; }
        public string Lang { get; set; }
        public String Controller { get; set; }
        public String Action { get; set; }
        public List<Status> StatusList { get; set; }
        public string String2Json()
        {
            var json = "";
            try
            {
                var jsonSerialize = new JavaScriptSerializer();
                json = jsonSerialize.Serialize(this);
            }
            catch
            {
            }
            // If serialization throws, the error is swallowed and an empty string is returned.
            return json;
        }
    }
}
