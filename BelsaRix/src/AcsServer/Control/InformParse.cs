/*
 * Dispatches each event code carried by a device Inform to the matching method of a
 * DefaultInformHandleAdpter. An Inform with several event codes calls several handlers, one per
 * code, in the order the codes are returned. Any code outside the nine standard strings goes to
 * SelfDefineEvent.
 */
using System;

using BelsaRix.AcsServer.Model;

namespace BelsaRix.AcsServer.Control
{
    /// <summary>
    /// 通过回调的方式解析终端主动发来的TR069请求
    /// </summary>
    public class InformParse
    {
        public DefaultInformHandleAdpter IIfmHandle { get; private set; }

        /// <summary>
        /// A null handler throws ArgumentNullException, so IIfmHandle is never null after
        /// construction.
        /// </summary>
        public InformParse(DefaultInformHandleAdpter informHandle)
        {
            if (informHandle == null)
            {
                throw new ArgumentNullException();
            }

            this.IIfmHandle = informHandle;
        }

        /// <summary>
        /// 解析Inform并根据Evencode调用相应回调
        /// </summary>
        /// <param name="inform">Inform对象</param>
        public void ParseInform(Inform inform)
        {           
            // Duplicate codes are not merged, so the same handler can run more than once for a
            // single Inform.
            AcsServer.Struct.EventStruct[] eventStrus = inform.M_Event.GetEventCodes();
            foreach (AcsServer.Struct.EventStruct eventStru in eventStrus)
            {
                //eventCode:The CWMP defined event are listed in Table 3 of the spec.
                switch (eventStru.EvenCode)
                {
                    // Matching uses the full code string, including its number prefix. For
                    // example, "1 BOOT" calls BootEvent, while "BOOT" alone falls to the default.
                    case "6 CONNECTION REQUEST":
                        this.IIfmHandle.ConnectionRequestEvent(inform);
                        break;
                    case "1 BOOT":
                        this.IIfmHandle.BootEvent(inform);
                        break;
                    case "7 TRANSFER COMPLETE":
                        this.IIfmHandle.TransferCompleteEvent(inform);
                        break;
                    case "4 VALUE CHANGE":
                        this.IIfmHandle.ValueChangeEvent(inform);
                        break;
                    case "0 BOOTSTRAP":
                        this.IIfmHandle.BootstrapEvent(inform);
                        break;
                    case "8 DIAGNOSTICS COMPLETE":
                        this.IIfmHandle.DiagnosticsCompleteEvent(inform);
                        break;
                    case "5 KICKED":
                        this.IIfmHandle.KickedEvent(inform);
                        break;
                    case "2 PERIODIC":
                        this.IIfmHandle.PeriodicEvent(inform);
                        break;
                    case "3 SCHEDULED":
                        this.IIfmHandle.ScheduleEvent(inform);
                        break;
                    // Every unrecognised code string reaches SelfDefineEvent, one call per code.
                    default:
                        this.IIfmHandle.SelfDefineEvent(inform);
                        break;
                }
            }
        }
    }
}
