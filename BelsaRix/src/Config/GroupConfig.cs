/*
 * Builds the list of fields a device group can be filtered on, each with a localized label.
 * Version, model and both registration states offer fixed choices. IP and MAC take a range, and
 * SIP is plain input. Version choices come from the owner's devices, model choices from
 * ModelProvider.
 */
using MiraLin.Entity.Device;
using BelsaRix.Modules.I18n;
using BelsaRix.Modules.ModelManagement;
using System.Collections.Generic;
using System.Web;

namespace BelsaRix.Config
{
    public class GroupConfig
    {
        DeviceProxy _devProxy = null;
        string _ownerId = null;
        /// <summary>
        /// The owner id limits the version choices to that owner's devices.
        /// </summary>
        public GroupConfig(string ownerId)
        {
            _ownerId = ownerId;
            _devProxy = new DeviceProxy();
        }
        public List<GroupOption> GetOptions()
        {
            List<GroupOption> options = new List<GroupOption>();
            GroupOption option = new GroupOption();
            option.ColumnName = "VersionExt";
            option.DisplayName = LangHelper.GetLangByKey(null, "DV_VER", "");
            option.IsSelect = true;
            // Only this option is scoped by owner; the model list below is fetched with a null
            // filter.
            option.Options = _devProxy.GetAllVersion(_ownerId);
            options.Add(option);
            option = new GroupOption();
            option.ColumnName = "Model";
            option.DisplayName = LangHelper.GetLangByKey(null, "DV_MODEL", "");
            option.IsSelect = true;
            // May be null when no model info exists, leaving the select with no choices.
            option.Options = GetModels();
            options.Add(option);
            option = new GroupOption();
            option.ColumnName = "IpExt";
            option.DisplayName = LangHelper.GetLangByKey(null, "GP_RANGE_IP", "");
            option.IsRange = true;
            options.Add(option);
            option = new GroupOption();
            option.ColumnName = "Mac";
            option.DisplayName = LangHelper.GetLangByKey(null, "GP_RANGE_MAC", "");
            option.IsRange = true;
            options.Add(option);
            option = new GroupOption();
            option.ColumnName = "RegStateSrv1";
            option.DisplayName = LangHelper.GetLangByKey(null, "DV_REG_STATUS_SRV_1", "");
            option.IsSelect = true;
            // A fresh list is made for each server, so the two options do not share one list
            // instance.
            option.Options = GetRegStatus();
            options.Add(option);
            option = new GroupOption();
            option.ColumnName = "RegStateSrv2";
            option.DisplayName = LangHelper.GetLangByKey(null, "DV_REG_STATUS_SRV_2", "");
            option.IsSelect = true;
            option.Options = GetRegStatus();
            options.Add(option);
            option = new GroupOption();
            option.ColumnName = "Sip";
            option.DisplayName = LangHelper.GetLangByKey(null, "GP_RANGE_SIP", "");
            options.Add(option);
            return options;
        }
        private List<string> GetRegStatus()
        {
            // Fixed registration-state choices shown for both servers.
            return new List<string>() {
            "0",
            "200",
            "Excp"
            };
        }
        private List<string> GetModels()
        {
            ModelProvider provider = new ModelProvider();
            // Null or empty model info gives null rather than an empty list.
            List<ModelInfo> infos = provider.GetModelInfos(null);
            if(infos==null || infos.Count==0)
                return null;
            List<string> models = new List<string>();
            foreach (ModelInfo info in infos)
            {
                models.Add(info.Model);
            }
            return models;
        }
    }
}
