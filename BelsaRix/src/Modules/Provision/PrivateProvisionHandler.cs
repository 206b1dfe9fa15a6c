/*
 * Imports a spreadsheet of per-device private provisioning rows into provision records for one
 * owner. Handle looks for a sheet per language and falls back to an unnamed split. It then takes
 * the device model from the sheet's table name and maps header columns to the model's parameter
 * names. Each chunk of rows then goes through ParseProvision, which turns every row with a valid
 * MAC into a list of items and adds or updates records through the proxy. _curLang, _paramDict,
 * Model, Mac and TempId are set on the handler and read by every chunk, including chunks parsed on
 * thread-pool workers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using System.Threading;
using BelsaRix.Modules.Log;
using BelsaRix.Modules.Common;
using BelsaRix.Controllers;
using BelsaRix.Modules.ModelManagement;
using BelsaRix.Modules.I18n;
using BelsaRix.Utils;
using MiraLin.Entity.Provision;

namespace BelsaRix.Modules.Provision
{
    /// <summary>
    /// Rows come from the inherited Split and HeaderRow; results are written through
    /// ProvisionProxy.
    /// </summary>
    public class PrivateProvisionHandler : ImportHandler
    {
        /// <summary>
        /// Copied onto every record that ParseProvision builds, so it is set before Handle runs.
        /// </summary>
        public string TempId { get;set; }
        /// <summary>
        /// Holds the first valid MAC that any chunk reaches; it is not overwritten afterwards.
        /// </summary>
        public string Mac { get; private set; }
        /// <summary>
        /// Stays null unless SetDevModel finds model info for the table-name prefix.
        /// </summary>
        public string Model { get; private set; }
        private ProvisionProxy _provProxy = null;
        private PrivateProvisionTempHandler _tempHdler = null;
        /// <summary>
        /// Maps a sheet column index to a model parameter Name; it is built once per Handle and
        /// read by RowOfProvisions.
        /// </summary>
        private Dictionary<int, string> _paramDict = null;
        /// <summary>
        /// The language of the sheet that was last tried; TranslateStoredKey uses it to match
        /// header text.
        /// </summary>
        private string _curLang = null;

        public PrivateProvisionHandler(string ownerId)
            : base(ownerId)
        {
            _provProxy = new ProvisionProxy(ownerId);
        }

        public override void Handle(string file)
        {
            // Base handling runs before the empty-path check, so it also runs for a blank path.
            base.Handle(file);

            if (file == null || file.Trim().Length == 0) return;

            this._tempHdler = new PrivateProvisionTempHandler(file);

            int langIdx = 0;
            List<string> langs = GetLangs();
            List<List<DataRow>> privProvs = null;

            if (langs == null || langs.Count == 0) return;

            // Tries "PrivProvTemp_zh-CN" and then "PrivProvTemp_en-US", stopping at the first
            // sheet that yields chunks. For example, if the zh-CN sheet gives nothing, _curLang
            // ends as en-US.
            do
            {
                this._curLang = langs[langIdx];
                string sheetName = "PrivProvTemp_" + langs[langIdx];
                privProvs = this.Split(file, sheetName, false);
                langIdx++;
            } while ((privProvs == null || privProvs.Count == 0)
                     && langIdx < langs.Count );
            
            // The unnamed split is used only when the last attempt returned null; an empty but
            // non-null result is left as it is.
            if(privProvs==null)privProvs = this.Split(file, null, false);

            if (privProvs != null && privProvs.Count > 0)
            {
                // The model name comes from the table of the first row in the first chunk.
                if (privProvs[0] != null && privProvs[0].Count > 0)
                    SetDevModel(privProvs[0][0]);

                // The column map is built before any parsing, because every chunk reads
                // _paramDict.
                _paramDict = GetParamRelList(HeaderRow);

                // Existing records are fetched once and shared by all chunks; records added by one
                // chunk are not visible to the others.
                List<ProvisionEntity> privProvList = this._provProxy.GetProvisions();
                // The transaction size is this.Count plus the number of existing records, with
                // zero used when that list is null.
                this.AddTransaction(this.Count + (privProvList==null?0:privProvList.Count), HdlDataType.PROVISION);

                // A single chunk of at most 100 rows is parsed inline; anything else queues one
                // work item per chunk.
                if (privProvs.Count == 1 && privProvs[0].Count <= 100)
                {
                    ParseProvision(privProvList,privProvs[0]);
                }
                else
                {
                    foreach (List<DataRow> rows in privProvs)
                    {
                        // Each work item captures its own chunk, because the foreach variable is
                        // scoped per iteration. Handle does not wait for these items to finish.
                        ThreadPool.QueueUserWorkItem((t) =>
                        {
                            ParseProvision(privProvList, rows);
                        });
                    }
                }
            }

            // The file is deleted right after parsing or queuing.
            System.IO.File.Delete(file);
        }

        private List<string> GetLangs()
        {
            // The fixed order zh-CN then en-US decides which sheet wins when several exist.
            List<string> langs = new List<string>()
            {
                "zh-CN","en-US",
            };

            return langs;
        }

        private string RowOfMac(DataRow row)
        {
            if (row != null)
            {
                // The MAC is read from the first column and kept only if DeviceUtil.MacCheck
                // accepts it; otherwise null makes ParseProvision skip the row.
                string mac = row[0].ToString();
                if (DeviceUtil.MacCheck(mac))
                    return mac;
            }
            return null;
        }

        private void SetDevModel(DataRow row)
        {
            if (row!=null &&row.Table!=null)
            {
                // The model name is the table name up to the first underscore. For example, a
                // table named "ABC_1" gives "ABC".
                if (row.Table.TableName.Trim().Contains("_")&&"_".Length > 0)
                {
                    int splitStart = row.Table.TableName.IndexOf("_");
                    string modelName = row.Table.TableName.Remove(splitStart);

                    ModelInfo model = new ModelProvider().GetModelInfoByName(modelName);
                    if(model!=null) this.Model = model.Model;
                }
            }
        }

        private Dictionary<int, string> GetParamRelList(DataRow headRow)
        {
            // MaxSipLine is assigned before the model's parameter list is requested.
            this._tempHdler.MaxSipLine = this.GetMaxSipLine(headRow);

            List<Param> hdParams = _tempHdler.GetPrivateModelParams(true,this.Model);

            if (hdParams == null || hdParams.Count == 0) return null;

            Dictionary<int, string> paramDict = new Dictionary<int, string>();
            for (int i = 0; i < hdParams.Count; i++)
            {
                // Each parameter's display name is turned into the header text expected for the
                // current language.
                string paramName = hdParams[i].DisplayName;
                paramName = TranslateStoredKey(paramName);
                
                // When the translated name comes back as "undefined", the key looked up from the
                // raw display name is used instead.
                if (paramName == "undefined")
                    paramName = LangHelper.GetKeyByValue(null, hdParams[i].DisplayName);

                // Every header column whose text equals the name, other than a "MAC" column, maps
                // to the parameter's Name. Dictionary.Add throws if two parameters match the same
                // column.
                for (int j = 0; j < headRow.ItemArray.Length; j++)
                {
                    if (headRow[j].ToString() != "MAC"
                        && paramName == headRow[j].ToString())
                    {
                        paramDict.Add(j, hdParams[i].Name);
                    }
                }
            }

            return paramDict;
        }

        private string TranslateStoredKey(string name)
        {
            // A blank name yields null, and null never equals a header cell, so that parameter
            // gets no column.
            if (name == null || name.Trim().Length == 0) return null;

            string tmp = name;
            // "$" characters are stripped before the lookup, but the fallback keeps the original
            // name with them.
            tmp = tmp.Replace("$","");

            string ret = LangHelper.GetLangByKey(null,tmp,this._curLang);
            // The original name is kept when the lookup returns blank or "undefined".
            if(ret == null ||ret.Trim().Length==0 ||ret=="undefined") ret = name;

            return ret;
        }

        private LinkedList<ProvisionItem> RowOfProvisions(DataRow row)
        {
            LinkedList<ProvisionItem> provList = new LinkedList<ProvisionItem>();

            // Without a column map this returns an empty list, and ParseProvision then skips the
            // row.
            if(this._paramDict!=null && this._paramDict.Count>0)
            {
                foreach (KeyValuePair<int, string> item in this._paramDict)
                {
                    ProvisionItem provItem = new ProvisionItem();
                    provItem.ParameterName = item.Value;
                    // Every cell is stored as its text with type "string". ProvisionSettings later
                    // turns "True"/"False" of that type into "Enabled"/"Disabled".
                    provItem.ParameterValue = row[item.Key].ToString();
                    provItem.ValueType = "string";
                    provList.AddLast(provItem);
                }
            }
            
            return provList;
        }

        private ProvisionEntity GetExistedProvision(List<ProvisionEntity> existedProvList, string mac)
        {
            if (existedProvList == null || existedProvList.Count == 0) return null;

            // The match is exact and case-sensitive string equality on Mac, and the first match
            // wins.
            ProvisionEntity prov = existedProvList
                                         .Where(x => x.Mac == mac)
                                         .FirstOrDefault();
           return prov;
        }

        private void ParseProvision(List<ProvisionEntity> existedProvList,List<DataRow> rows)
        {
            if (rows == null) return;

            List<ProvisionEntity> newProvList = new List<MiraLin.Entity.Provision.ProvisionEntity>();
            List<ProvisionEntity> updateProvList = new List<MiraLin.Entity.Provision.ProvisionEntity>();
            foreach (DataRow row in rows)
            {
                string mac = this.RowOfMac(row);
                if (mac ==null||mac.Trim().Length == 0) continue;
                
                // Mac keeps the first valid MAC seen in this chunk or an earlier one.
                if (this.Mac == null) this.Mac = mac;

                LinkedList<ProvisionItem> provList = this.RowOfProvisions(row);
                if (provList == null || provList.Count == 0)
                {
                    continue;
                }

                // An existing record is changed in place and sent as an update; otherwise a new
                // entity is created and added.
                ProvisionEntity prov = GetExistedProvision(existedProvList,mac);

                if (prov != null)
                {
                    Logger.Trace("ProvisionHandler", "Existed mac:" + mac, false);
                    updateProvList.Add(prov);
                }
                else
                {
                    Logger.Trace("ProvisionHandler", "New mac:" + mac, false);
                    prov = new ProvisionEntity();
                    newProvList.Add(prov);
                }

                prov.OwnerId = this.OwnerId;
                prov.ProvisionTempId = this.TempId;
                prov.Mac = mac;
                // Clearing IsDirty lets ProvisionSettings.ProvisionCheck push this record on the
                // device's next check. Updated records also get a fresh CreateTime.
                prov.IsDirty = false;
                prov.ProvisionList = provList;
                prov.CreateTime = TimeUtil.CurrentTime;
            }

            // Each chunk writes its new records in one AddProvisions call and its changed records
            // in one UpdateProvisions call.
            if (newProvList != null && newProvList.Count > 0)
                this._provProxy.AddProvisions(newProvList);
            if (updateProvList != null && updateProvList.Count > 0)
                this._provProxy.UpdateProvisions(updateProvList);
        }

        private int GetMaxSipLine(DataRow headRow)
        {
            // The default is 1 when no header names a higher SIP line.
            int maxSipLine = 1;
            if (headRow == null || headRow.ItemArray == null) return maxSipLine;

            foreach (object cell in headRow.ItemArray)
            {
                string item = Convert.ToString(cell);
                if (item.StartsWith("SIP"))
                {
                    int sipLine = 0;
                    // Only the single character after "SIP" is parsed. For example, headers "SIP1
                    // User" and "SIP3 Server" give 3, and "SIP12" counts as 1.
                    if (int.TryParse(item.Substring("SIP".Length,1), out sipLine))
                    {
                        if (sipLine > maxSipLine)
                        {
                            maxSipLine = sipLine;
                        }
                    }
                }
            }
            return maxSipLine;
        }
    }
}
