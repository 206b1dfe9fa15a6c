/*
 * Lists the devices that hold one card: the constructor reads the DOC records for that card id
 * once and caches their MACs, and both paging methods pass that list to the device proxy.
 */
using MiraLin.Entity.Card;
using MiraLin.Entity.Device;
using System;
using System.Collections.Generic;

namespace BelsaRix.Modules.CardManagement
{
    public class CardHandler
    {
        #region Field
        private string _cardId = null;
        private DOCProxy _docProxy = null;
        private DeviceProxy _deviceProxy = null;
        private List<string> _macList = null;
        #endregion

        public CardHandler(string cardId)
        {
            _cardId = cardId;
            _docProxy = new DOCProxy();
            _deviceProxy = new DeviceProxy();
            _macList = this.GetMacOfAccessEgs();
        }

        public List<DeviceEntity> GetEgs(int page, string order, string orderType, out long count)
        {
            if (_macList == null || _macList.Count == 0)
            {
                count = 0;
                return null;
            }

            // count is the number of cached MACs, not of devices returned, so in SearchEgs it does
            // not shrink with the search condition.
            count = _macList.Count;

            return _deviceProxy.GetDevicesInMacs(_macList, page, order, orderType);
        }

        public List<DeviceEntity> SearchEgs(int page, string condition, string order, string orderType, out long count)
        {
            if (_macList == null || _macList.Count == 0)
            {
                count = 0;
                return null;
            }

            count = _macList.Count;

            return _deviceProxy.SearchDevicesInMacs(_macList, page, condition, order, orderType);
        }

        private List<string> GetMacOfAccessEgs()
        {
            var docList = _docProxy.GetDOCsByCardId(new[] { _cardId });
            if (docList == null || docList.Count == 0)
                return null;

            var macList = new List<string>();
            foreach (var d in docList)
            {
                // Blank MACs are skipped, so the result can be an empty list, which the paging
                // methods treat like null.
                if (d.Mac != null && d.Mac.Trim().Length > 0)
                    macList.Add(d.Mac);
            }

            return macList;
        }
    }
}
