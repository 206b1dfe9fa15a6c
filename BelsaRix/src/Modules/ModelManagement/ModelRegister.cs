/*
 * Tracks device models that have no configured ModelInfo and keeps them as XML in
 * UnConfigedModels.xml inside the PrivProvTemp directory. GetUnconfigedModels(devList) compares
 * devices against ModelProvider's configured records. AddUnconfigedModels and
 * RemoveUncongfigedModels merge names into the file or drop them from it, and each rewrites the
 * whole file. GetUnconfigedModels(ownerId) reads the file and leaves out models that have no
 * device for that owner. UnconfigedModelList is a BindingList of strings that reads and writes
 * itself through one static XmlSerializer.
 */
using BelsaRix.Core;
using MiraLin.Entity.Device;
using MiraLin.Entity.Log;
using BelsaRix.Modules.FileIO;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using System.ComponentModel;
using System.IO;

namespace BelsaRix.Modules.ModelManagement
{
    public class ModelRegister
    {
        const string UnconfigedModelFile = "UnConfigedModels.xml";

        private string _modelFilePath = null;
        private DeviceProxy _devProxy = null;

        public ModelRegister()
        {
            FileModel fm = new FileModel(null, "PrivProvTemp");
            // The path is joined with "/" onto the directory that FileModel reports.
            _modelFilePath = fm.CurrentDir + "/" + UnconfigedModelFile;
            _devProxy = new DeviceProxy();
        }

        /// <summary>
        /// The returned list is not de-duplicated. For devices with models A, A and B, where only A
        /// is configured, the result is [B]. If no model is configured at all, the result is [A, A,
        /// B].
        /// </summary>
        public List<string> GetUnconfigedModels(List<DeviceEntity> devList)
        {
            if (devList == null || devList.Count == 0)
                return null;

            // 未配置的模版型号
            List<string> models = new List<string>();

            // 读取已配置的型号
            ModelProvider mp = new ModelProvider();
            List<ModelInfo> infoList = mp.GetModelInfos(null);

            foreach (DeviceEntity device in devList)
            {
                // A null configured list makes every device's model count as unconfigured.
                if(infoList == null || !infoList.Exists(m => m.Model == device.Model))
                    models.Add(device.Model);
            }

            return models;
        }
        
        public void AddUnconfigedModels(List<string> unconfigedModelList)
        {
            if (unconfigedModelList == null || unconfigedModelList.Count == 0)
                return;

        	// Read returns an empty list when the file is missing, so the first call starts from
        	// nothing.
        	UnconfigedModelList list = UnconfigedModelList.Read(_modelFilePath);
            if (list == null)
                list = new UnconfigedModelList();

            // Names already in the file are skipped, so adding never creates a second entry for a
            // model.
            foreach (string model in unconfigedModelList) {
                if (list.Contains(model))
                    continue;

                list.Add(model);
            }
            // The whole list is serialized again, and the file is created if it is new.
            list.Write(_modelFilePath);
        }

        public void RemoveUncongfigedModels(List<string> configedModelList)
        {
            if (configedModelList == null || configedModelList.Count == 0)
                return;

        	// A missing file reads as an empty list, so nothing is removed and an empty file is
        	// then written.
        	UnconfigedModelList list = UnconfigedModelList.Read(_modelFilePath);

            if (configedModelList == null || configedModelList.Count == 0)
                return;

            // BindingList.Remove drops only the first occurrence of each name.
            foreach (string model in configedModelList)
            {
                // 如果不存在在型号列表中，不用再处理
                if (!list.Contains(model))
                    continue;

                // 10.如果存在，移除已配置的型号的记录
                list.Remove(model);
            }

            // 11.输出型号文件
            list.Write(_modelFilePath);
        }

        /// <summary>
        /// 获取已保存的未配置型号（型号只是一个字符串）
        /// </summary>
        /// <returns></returns>
        public List<String> GetUnconfigedModels(string ownerId)
        {
        	// Blank owner ids return null without reading the file.
        	if (ownerId == null || ownerId.Trim().Length == 0)
                return null;

            // 从文件中读取未配置的型号
            UnconfigedModelList list = UnconfigedModelList.Read(_modelFilePath);
            if (list != null && list.Count > 0)
            {
                // The loop runs over a ToList snapshot so that Remove can change the list without
                // breaking the enumeration.
                foreach (string model in list.ToList())
                {
                    List<DeviceEntity> devices = _devProxy.GetDeviceByModel(model, ownerId);
                    if (devices == null || devices.Count == 0)
                        list.Remove(model);
                }
            }

            // The pruning affects only the returned copy, because the file is not written again
            // here.
            return list?.ToList();
        }
    }

    public class UnconfigedModelList : BindingList<String>
    {
        /// <summary>
        /// The serializer is built once for the type and shared by every Read and Write.
        /// </summary>
        private static XmlSerializer serializer = new XmlSerializer(typeof(UnconfigedModelList));

        public static UnconfigedModelList Read(String file)
        {
            UnconfigedModelList list;
            if (File.Exists(file))
            {
                using (Stream stream = File.OpenRead(file))
                {
                    // Malformed XML makes Deserialize throw, and the exception is not caught here.
                    list = (UnconfigedModelList)serializer.Deserialize(stream);
                }
            }
            else
            {
                list = new UnconfigedModelList();
            }
            return list;
        }

        public void Write(String file)
        {
            string directory = Path.GetDirectoryName(file);
            if (!Directory.Exists(directory)) {
                Directory.CreateDirectory(directory);
            }
            // FileMode.Create truncates an existing file, so the previous contents are replaced.
            using (Stream stream = File.Open(file, FileMode.Create)) {
                serializer.Serialize(stream, this);
            }
        }
    }
}
