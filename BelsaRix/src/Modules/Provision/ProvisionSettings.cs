/*
 * Pushes a device's stored provision to it through its ACS process control. ProvisionCheck gathers
 * template items up the template's parent chain, adds the device's own items with boolean-like
 * values converted, and queues the result as one SetParameterValues request. It then marks the
 * record dirty, so the record is not pushed again until it is cleared, for example by a re-import.
 * GetProvTmpName separately builds a template name from posted form fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using BelsaRix.AcsServer.Control;
using BelsaRix.AcsServer.Model;
using BelsaRix.AcsServer.Struct;
using BelsaRix.Modules.FileIO;
using BelsaRix.Utils;
using MiraLin.Entity.Provision;

namespace BelsaRix.Modules.Provision
{
    public class ProvisionSettings
    {
        /// <summary>
        /// Set by ProvisionCheck and read by GetParentProvisionItems, so the template lookup needs
        /// ProvisionCheck to run first.
        /// </summary>
        private string _ownerId = null;

        public ProvisionSettings()
        { }

        public void ProvisionCheck(string mac)
        {
            // The owner is resolved from the MAC before any proxy is built, because both proxies
            // are scoped to that owner.
            this._ownerId = DeviceUtil.GetOwnerIdByMac(mac);

            ProvisionProxy proxy = new ProvisionProxy(this._ownerId);
            ProvisionEntity prov = proxy.GetProvisionByMac(mac);

            if (prov != null)
            {
                // Only records whose IsDirty flag is clear are sent.
                if (!prov.IsDirty)
                {
                    AcsProcessControl apControl = AcsProcessControlManager
                                                    .GetInstance()
                                                    .GetProcessControl(mac,true);

                    if (apControl != null)
                    {
                        ParameterValueStructList pvsList = new ParameterValueStructList();

                        // Template items go first and are added as stored, with no value
                        // conversion. The device's own items follow after them.
                        if (prov.ProvisionTempId != null)
                        {
                            List<ProvisionItem> itemList = new List<ProvisionItem>();
                            // The items start with the directly linked template's items and
                            // continue with each ancestor's items.
                            this.GetParentProvisionItems(prov.ProvisionTempId,itemList);

                            if (itemList.Count > 0)
                            {
                                foreach (ProvisionItem item in itemList)
                                {
                                    ParameterValueStruct pvs = new ParameterValueStruct(item.ParameterName, item.ParameterValue, item.ValueType);
                                    pvsList.Add(pvs);
                                }
                            }
                        }

                        foreach (ProvisionItem item in prov.ProvisionList)
                        {
                            ParameterValueStruct pvs = new ParameterValueStruct(item.ParameterName,
                                                                                ParameterValueTransfer(item.ParameterValue, item.ValueType),
                                                                                item.ValueType);
                            pvsList.Add(pvs);
                        }
                        SetParameterValues spv = new SetParameterValues();

                        // All collected values go out in a single request, tagged with the request
                        // id that apControl issues for this MAC.
                        spv.M_ParameterList.AddParamValues(pvsList.ToList<ParameterValueStruct>());

                        spv.RequestId = apControl.GetRequestId(mac);
                        apControl.AddAcsRequestMethod(spv);

                        // Marked dirty only once queued, so a check with no ACS session retries later.
                        prov.IsDirty = true;
                        proxy.UpdateProvision(prov);
                    }
                }
            }
        }

        private object ParameterValueTransfer(string paramVal,string valType)
        {
            switch (valType)
            {
                case "string":
                    // For type "string", "True" becomes "Enabled" and "False" becomes "Disabled".
                    // For example, "True" gives "Enabled".
                    if (paramVal == "False") return "Disabled";
                    else if (paramVal == "True") return "Enabled";
                    break;
                case "boolean":
                    // For type "boolean", "True" and "False" become the integers 1 and 0 rather
                    // than strings.
                    if (paramVal == "False") return 0;
                    else if (paramVal == "True") return 1;
                    break;
                default:
                    break;
            }
            // Any other value or type passes through unchanged.
            return paramVal;
        }

        /// <summary>
        /// Recursion follows ParentId until a template is not found or has no parent. Items are
        /// appended into the caller's list.
        /// </summary>
        private void GetParentProvisionItems(string parentId,List<ProvisionItem> recv)
        {
            ProvisionTempProxy proxy = new ProvisionTempProxy(this._ownerId);
            ProvisionTempEntity provTemp = proxy.GetProvisionTemp(parentId);

            if (provTemp != null && provTemp.ProvisionList != null)
            {
                recv.AddRange(provTemp.ProvisionList);
            }
            if (provTemp != null && provTemp.ParentId != null)
            {
                this.GetParentProvisionItems(provTemp.ParentId, recv);
            }
        }

        public string GetProvTmpName(FormCollection formCol)
        {
            // The model name is escaped before it is used, and type must be exactly "Common" or
            // "Private" (case-sensitive) to be appended.
            string model = formCol["model"];
            string type = formCol["type"];

            List<string> typeList = new List<string>
                {
                    "Common",
                    "Private",
                };

            if (model != null && model != String.Empty)
            {
                model = FileModel.StrNameEscaping(model);

                // For example, model "X1" with type "Private" gives "X1Private"; any other type
                // gives just "X1", and a null or empty model gives null.
                if (type != null && typeList.Contains(type))
                    return model+type;
                else
                    return model;
            }
            else
                return null;
        }
    }
}
