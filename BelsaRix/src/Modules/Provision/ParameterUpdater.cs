/*
 * Loads the cached parameter list for one MAC from the "CpeParamValues" file model, edits it in
 * memory and saves it back. Callers pass a short key, SIP_NUMBER or DISPLAYNAME, which
 * ConfigUdpParam maps to a VoiceProfile parameter path whose "?" is filled with a profile index.
 * The entry with that exact name is updated, or a new string-typed entry is appended. Calls must
 * run in order: construct, make one or more UpdateUdpParamValue calls, then call UpdateFinished,
 * which stores "<mac>.xml".
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BelsaRix.Modules.FileIO;
using BelsaRix.AcsServer.Struct;

namespace BelsaRix.Modules.Provision
{
    /// <summary>
    /// Edits a device's cached TR-069 parameter values by short key and writes them back only after
    /// at least one update.
    /// </summary>
    public class ParameterUpdater
    {
        public const string SIP_NUMBER = "number";
        public const string DISPLAYNAME = "displayname";

        private string _mac = null;
        /// <summary>
        /// Set by any UpdateUdpParamValue call that gets past the MAC check, even when the key
        /// matched no path, and never reset.
        /// </summary>
        private bool _finished = false;

        private FileModel _fileModel = null;
        private ParameterValueStructList _pvsList = null;

        /// <summary>
        /// Maps each short key to its path template; filled once by the constructor.
        /// </summary>
        private Dictionary<string, string> _udpParam = null;

        public ParameterUpdater(string mac)
        {
            this._mac = mac;

            this._fileModel = new FileModel(null,"CpeParamValues");
            this._pvsList = this._fileModel.GetParamValuesByMac(mac);
            // A MAC with no cached values starts from an empty list, so updates can only add
            // entries.
            if (_pvsList == null) _pvsList = new ParameterValueStructList();

            this.ConfigUdpParam();
        }

        /// <summary>
        /// With isSpliced, value looks like "Number1=1234&amp;Number2=5678" and each index fills
        /// the "?" in the parameter path.
        /// </summary>
        public void UpdateUdpParamValue(string key, string value, bool isSpliced = false)
        {
            // Returning here leaves _finished false, so UpdateFinished stores nothing for a blank
            // MAC.
            if (this._mac==null || this._mac.Trim()==String.Empty) return;

            if (isSpliced)
            {
                //Number1=1234&Number2=5678
                Dictionary<int, string> values = this.PraseSplicedValue(value);
                if (values != null && values.Count > 0)
                {
                    foreach (KeyValuePair<int,string> val in values)
                    {
                        // For example, key "number" with "Number1=1234&Number2=5678" sets
                        // VoiceProfile.1.Line.1.DirectoryNumber to 1234 and
                        // VoiceProfile.2.Line.1.DirectoryNumber to 5678.
                        this.UpdateParameterValue(this.GetParameterName(key, val.Key), val.Value);
                    }
                }
            }
            else
            {
                // A single value is the first profile's.
                this.UpdateParameterValue(this.GetParameterName(key,1), value);
            }

            this._finished = true;
        }

        private string GetParameterName(string indexName,int index)
        {
            if (indexName == null || indexName.Trim().Length == 0) return null;
            if (this._udpParam == null || this._udpParam.Count == 0) return null;

            string paramName = null;
            foreach (KeyValuePair<string, string> item in this._udpParam)
            {
                if (item.Key == indexName)
                {
                    paramName = item.Value;
                    // Every "?" is replaced; an index of 0 or below leaves the "?" in the path.
                    if (index > 0) paramName = paramName.Replace("?", "" + index);
                    break;
                }
            }
            return paramName;
        }

        private void UpdateParameterValue(string paramName, string paramVal)
        {
            // An unknown key arrives here as null and changes nothing.
            if (paramName == null || paramName.Trim().Length == 0) return;

            ParameterValueStruct psItem = this._pvsList
                                                  .Where(x => x.Name == paramName)
                                                  .FirstOrDefault();
            if (psItem != null)
                psItem.Value = paramVal;
            else
            {
                psItem = new ParameterValueStruct(paramName, paramVal, "string");
                this._pvsList.Add(psItem);
            }
        }

        /// <summary>
        /// Returns the number after the first non-digit prefix, e.g. "Number4" gives 4; no number
        /// gives 0, and such pairs are dropped.
        /// </summary>
        private int GetIndex(string key)
        {
            //Number1=1234   Number2=5678    Number4
            if (key == null || key.Trim().Length == 0) return 0;
            key = key.Trim();

            // Starting at 1 skips the first character. Each shorter suffix is tried until one
            // parses, e.g. "Number4" tries "umber4", then "mber4", and so on down to "4".
            for (int i = 1; i < key.Length; i++)
            {
                int value = 0;
                bool isSucc = int.TryParse(key.Substring(i), out value);
                if (isSucc) return value;
            }
            return 0;
        }

        private Dictionary<int,string> PraseSplicedValue(string value)
        {
            if (value == null) return null;

            string[] keyVals = value.Split('&');
            Dictionary<int, string> retVal = new Dictionary<int, string>();
            for (int i = 0; i < keyVals.Length;i++ )
            {
                string[] keyValPair = keyVals[i].Split('=');
                // A part without exactly one "=", such as "a=b=c" or "Number3", is skipped;
                // "Number3=" keeps an empty value.
                if (keyValPair.Length != 2) continue;
                int index = this.GetIndex(keyValPair[0]);
                // A repeated index throws because Dictionary.Add rejects duplicate keys.
                if(index>0) retVal.Add(index, keyValPair[1]);
            }
            return retVal;
        }

        /// <summary>
        /// Nothing is stored unless UpdateUdpParamValue ran since construction.
        /// </summary>
        public void UpdateFinished()
        {
            // Because _finished is never cleared, calling this again stores the same list again.
            if (this._finished)
                this._fileModel.StoreFile(this._mac + ".xml", this._pvsList.Write());
        }

        private void ConfigUdpParam()
        {
            string sipNumber = "InternetGatewayDevice.Services.VoiceService.1.VoiceProfile.?.Line.1.DirectoryNumber";
            string displayname = "InternetGatewayDevice.Services.VoiceService.1.VoiceProfile.?.Line.1.SIP.AuthUserName";
            this._udpParam = new Dictionary<string, string>();
            this._udpParam.Add(SIP_NUMBER, sipNumber);
            this._udpParam.Add(DISPLAYNAME, displayname);
        }
    }
}
