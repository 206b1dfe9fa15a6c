/*
 * Plain data holder with no logic of its own, so callers set and read every property.
 */
using System;
using System.Web;
using MiraLin.Entity.Log;

namespace BelsaRix.Modules.EventHandle
{
    /// <summary>
    /// Details of one call on a phone device.
    /// </summary>
    public class CallEvent
    {
        public string CallId { get; set; }
        public string Mac { get; set; }
        public CallType Type { get; set; }
        public string LocalNumber { get; set; }
        public string LocalDispName { get; set; }
        public string RemoteNumber { get; set; }
        public string RemoteDispName { get; set; }
        /// <summary>
        /// Kept as text; the shown code fixes no unit or format for it.
        /// </summary>
        public string Duration { get; set; }
    }
}
