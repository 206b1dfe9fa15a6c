/*
 * Keeps the configured device-model records (ModelInfo) held by a ModelConfigure store and answers
 * lookups over them. SetModelInfo decides between updating and adding by whether a per-model file
 * already exists under ProvisionUiTmps/Models. The name, MAC and door-open lookups each read the
 * whole record list through GetModelInfos and scan it in memory. The MAC lookup first resolves the
 * device through Manage.Instance and then matches on that device's Model.
 */
using BelsaRix.Core;
using MiraLin.Entity.Device;
using BelsaRix.Modules.FileIO;
using System;
using System.Collections.Generic;
using System.Web;
using System.Xml.Serialization;
using System.Security;
using System.IO;

namespace BelsaRix.Modules.ModelManagement
{
    public class ModelProvider
    {
        private ModelConfigure _modelConfigure = null;
        private DeviceProxy _devProxy = null;

        public ModelProvider()
        {
            _modelConfigure = new ModelConfigure();
            _devProxy = new DeviceProxy();
        }

        public void SetModelInfo(ModelInfo modelInfo)
        {
            if (modelInfo == null)
                return;
            // The file's existence decides the branch below, so a model whose file exists is
            // updated and any other model is added.
            FileModel fm = new FileModel(null, "ProvisionUiTmps/Models");
            // The model name is escaped before it becomes a file name, so the existence check must
            // use the same escaping as the stored files.
            string filePath = fm.GetFilePath(FileModel.StrNameEscaping(modelInfo.Model));

            if (File.Exists(filePath))
            {
                _modelConfigure.UpdateModelInfo(modelInfo);
            }
            else
            {
                _modelConfigure.AddModelInfo(modelInfo);
            }
        }

        public List<ModelInfo> GetModelInfos(string condition)
        {
            // 统一过滤条件为空的bug
            condition = condition ?? "";
            // CountModels and the name lookup pass null, which reaches ModelConfigure as ""
            // because of the coalescing above.
            List<ModelInfo> infoList = _modelConfigure.GetModelInfos(condition);
            return infoList;
        }

        public long CountModels()
        {
            // A null list from the store counts as 0 models.
            List<ModelInfo> infoList = GetModelInfos(null);
            if (infoList != null)
                return infoList.Count;
            return 0;
        }

        public List<String> GetEgsModels()
        {
            return GetDeviceModels(true);
        }

        public List<String> GetPhoneModels()
        {
            return GetDeviceModels(false);
        }

        public ModelInfo GetModelInfoByName(string modelName)
        {
            List<ModelInfo> infoList = GetModelInfos(null);
            if (infoList != null && infoList.Count > 0)
            {
                foreach (ModelInfo info in infoList)
                {
                    // The comparison is exact and case-sensitive, and the first match wins if a
                    // model name appears twice.
                    if (info.Model == modelName)
                        return info;
                }
            }
            return null;
        }

        public ModelInfo GetModelInfoByMac(string mac)
        {
            if (mac == null || mac.Trim().Length == 0)
                return null;
            // If Manage.Instance is null, the null-conditional gives null and the method returns
            // null.
            DeviceEntity dev = Manage.Instance?.GetDeviceByMac(mac);
            if (dev == null)
                return null;
            return GetModelInfoByName(dev.Model);
        }

        public void RemoveModelInfo(string modelName)
        {
            if (modelName == null || modelName.Trim().Length == 0)
                return;
            // 删除模板文件
            _modelConfigure.RemoveModelInfo(modelName);
        }

        /// <summary>
        /// Passing true gives the Egs list and false gives the phone list. The result is null when
        /// the store has no records at all, but it is an empty list when records exist and none has
        /// the requested SupportDoorOpen value.
        /// </summary>
        private List<String> GetDeviceModels(bool supportDoorOpen)
        {
            var infos = _modelConfigure.GetModelInfos("");
            if (infos == null || infos.Count == 0)
                return null;

            List<string> models = new List<string>();
            foreach (ModelInfo info in infos)
            {
                if (info.SupportDoorOpen == supportDoorOpen)
                    models.Add(info.Model);
            }
            return models;
        }
    }
}
