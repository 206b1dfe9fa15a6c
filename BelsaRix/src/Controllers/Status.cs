/*
 * Extends TR069Status with two values held in private fields, the result of the last method and an
 * opaque extra object, and with the expiry rule that FollowStatus.Clear applies to the entries it
 * tracks.
 */
using BelsaRix.AcsServer.Control;
using BelsaRix.AcsServer.Model;
using BelsaRix.Modules.ErrorAnalysis;
using BelsaRix.Modules.I18n;
using BelsaRix.Modules.Log;
using BelsaRix.Utils;
using MiraLin.Entity.Acs;
using MiraLin.Entity.Log;

namespace BelsaRix.Controllers
{
    public class Status : TR069Status
    {
        public const string TYPE_DEF = "Default";
        public const string TYPE_FAVORITE = "Favorite";
        public const string TYPE_DETAIL = "Detail";
        public const string TYPE_RTSP_ADDR = "RtspAddr";
        public const string TYPE_CARD_SYNC = "CardSync";

        private AbstractMethod _result = null;
        private object _exData = null;

        public void SetExData(object exData)
        {
            _exData = exData;
        }

        public object GetExData()
        {
            return _exData;
        }

        public void SetResult(AbstractMethod method)
        {
            _result = method;
        }

        public AbstractMethod GetResult()
        {
            return _result;
        }

        /// <summary>
        /// A PROCESSING status expires more than 150 timestamp units after LastTime, any other
        /// status after 60: a DONE status with LastTime 1000 has expired at 1061.
        /// </summary>
        public bool IsTimeout()
        {
            if (StatusCode == FollowStatus.PROCESSING)
            { 
                return TimeUtil.CurrentTimeStamp - LastTime > 150;
            }
            return TimeUtil.CurrentTimeStamp - LastTime > 60;
        }

    }
}
