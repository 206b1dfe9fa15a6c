/*
 * Orders INotify objects by their integer Priority for sorts that use the non-generic IComparer.
 * Compare throws ArgumentException on null and on any object whose runtime type is not exactly
 * INotify, subclasses included. It then returns 1, -1 or 0 as x's priority is higher, lower or
 * equal, so a sort puts lower values first. INotify holds one notification's addresses, ports,
 * event value and message.
 */
using System;
using System.Collections.Generic;
using System.Collections;

namespace SolmeRo.NORVEVO
{
    class NComparer : IComparer
    {
        const string DIFF_TYPE = "Type different.";
        const string NULL_PARAMS = "Params Cann't Be Null.";
        int IComparer.Compare(Object x, Object y)
        {
            if (x == null || y == null)
            {
                throw new ArgumentException(NULL_PARAMS);
            }
            // The empty INotify exists only to supply the type for the exact-type check.
            INotify typeFlag = new INotify();
            if (!x.GetType().Equals(typeFlag.GetType()) || !y.GetType().Equals(typeFlag.GetType()))
            {
                throw new ArgumentException(DIFF_TYPE);
            }

            INotify notifyXVal = (INotify)x;
            INotify notifyYVal = (INotify)y;

            if (notifyXVal.Priority > notifyYVal.Priority)
                return 1;
            else if (notifyXVal.Priority < notifyYVal.Priority)
                return -1;
            else
                return 0;
        }
    }

    class INotify
    {
        public INotify()
        { }
        /// <summary>
        /// The Priority enum is stored as its integer value, which is what the comparer orders by.
        /// </summary>
        public INotify(Priority priority, String destIp, int destPort, String srcIp, int srcPort, String eventVal, string msg)
        {
            this.Priority = (int)priority;
            this.DestIp = destIp;
            this.DestPort = destPort;
            this.SourceIp = srcIp;
            this.SourcePort = srcPort;
            this.EventValue = eventVal;
            this.Message = msg;
        }

        public int Priority { get; set; }
        public String DestIp { get; set; }
        public int DestPort { get; set; }
        public String SourceIp { get; set; }
        public int SourcePort { get; set; }
        public String EventValue { get; set; }
        public string Message { get; set; }

        public override string ToString()
        {
            return "Priority: " + Priority + "; Dest Ip: " + DestIp + "; Dest Port: " + DestPort
                 + "; Source Ip: " + SourceIp + "; Source Port: " + SourcePort
                 + "; Event Value: " + EventValue + "; Message: " + Message;
        }
    }
}
