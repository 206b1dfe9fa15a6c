/*
 * Pairs one request sent to the device with the response that answers it, matched on RequestId,
 * and records when each end happened in milliseconds. AcsProcessControl creates one record per
 * queued request, keyed by RequestId, and hands the record to ResponseParse once the answer
 * arrives.
 */
using BelsaRix.AcsServer.Model;
using System;

namespace BelsaRix.AcsServer.Control
{
    public class AcsConfirmMethod
    {
        public AbstractMethod RequestMethod { get; private set; }

        public AbstractMethod ResponseMethod { get; private set; }

        public bool Confirm { get; private set; }

        public object AttachObj { get; private set; }

        public long EndTime { get; private set; }

        public long StartTime { get; private set; }

        /// <summary>
        /// Milliseconds, compared in IsTimeOut against the time elapsed since StartTime.
        /// </summary>
        public int TimeOut { get; set; }

        public AcsConfirmMethod(AbstractMethod requestMethod)
        {
            if (requestMethod == null)
            {
                throw new ArgumentNullException();
            }
            RequestMethod = requestMethod;
            Confirm = false;
            // Local DateTime ticks divided into milliseconds, so StartTime, EndTime and the
            // IsTimeOut difference all use the same scale.
            StartTime = DateTime.Now.Ticks / TimeSpan.TicksPerMillisecond;
            // 10 * 60 * 1000 = 600000 ms, ten minutes, until a caller sets another value.
            TimeOut = 10 * 60 * 1000;
        }

        public AcsConfirmMethod(AbstractMethod requestMethod, Object attachObj)
            : this(requestMethod)
        {
            this.AttachObj = attachObj;
        }

        public void SetResponseMethod(AbstractMethod responseMethod)
        {
            if (responseMethod == null)
                return;
            // Only the first response with the same RequestId is stored; later duplicates and
            // responses for other ids leave the record unchanged.
            if (!Confirm && RequestMethod.RequestId == responseMethod.RequestId)
            {
                Confirm = true;
                ResponseMethod = responseMethod;
                EndTime = DateTime.Now.Ticks / TimeSpan.TicksPerMillisecond;
            }
        }

        public Boolean IsTimeOut()
        {
            // Counts from StartTime even after Confirm is set, so a confirmed record still times
            // out after TimeOut milliseconds.
            if (DateTime.Now.Ticks / TimeSpan.TicksPerMillisecond - StartTime > TimeOut)
            {
                return true;
            }
            return false;
        }
    }
}
