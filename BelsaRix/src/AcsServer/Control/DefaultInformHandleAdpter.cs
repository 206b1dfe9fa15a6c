/*
 * Base adapter for the inform-event handler interface. It stores the AcsProcessControl it is given
 * and returns it on request. Every Inform event method has an empty body, so an event handled only
 * here causes no action.
 */
using BelsaRix.AcsServer.Model;

namespace BelsaRix.AcsServer.Control
{
    public abstract class DefaultInformHandleAdpter : IInformHandle
    {
        private AcsProcessControl acsProcessControl = null;

        public AcsProcessControl GetAcsProcessControl()
        {
            return acsProcessControl;
        }

        public void SetAcsProcessControl(AcsProcessControl pcl)
        {
            this.acsProcessControl = pcl;
        }

        #region Inform Handle
        public void DiagnosticsCompleteEvent(Inform inform) { }
        public void KickedEvent(Inform inform) { }
        public void PeriodicEvent(Inform inform) { }
        public void SelfDefineEvent(Inform inform) { }
        public void BootstrapEvent(Inform inform) { }
        public void BootEvent(Inform inform) { }
        public void ScheduleEvent(Inform inform) { }
        public void ValueChangeEvent(Inform inform) { }
        public void ConnectionRequestEvent(Inform inform) { }
        public void TransferCompleteEvent(Inform inform) { }
        #endregion
    }
}
