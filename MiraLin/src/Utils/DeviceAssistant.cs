using System;
using System.Collections.Generic;
using System.Linq;

using MiraLin.Entity.Device;
using System.Web;
using System.Text.RegularExpressions;

namespace MiraLin.Utils
{
    public class DeviceAssistant
    {
        private const string _DISPLAYNAME = "displayname";
        private const string _SIP_NUMBER = "number";
        private const string _PREF_SRV = "srv";
        private const string _REG_SRV = "reg";

        public const string REGSRV = "regsrv";

        public DeviceEntity CurDevice { get; set; }
        /// <summary>
        /// Matches the first run of digits in a key, which gives the line number: "displayname2"
        /// yields 2.
        /// </summary>
        private Regex _regex = null;

        public DeviceAssistant() 
        {
            this._regex = new Regex("[0-9]+");
        }

        public DeviceAssistant(DeviceEntity device) : this()
        { 
            this.CurDevice = device;
        }

        public void ParseDeviceSipInfos(string key, string value)
        {
            // When a device is set, key and value must be non-null, because Contains and Trim are
            // called on them.
            if (this.CurDevice == null) return;

            string paramName = key;
            string paramValue = value;
            // Old Compatibility
            if (paramName.Contains(_DISPLAYNAME))
            {
                int lineIdx;
                if (int.TryParse(this._regex.Match(paramName)?.Value, out lineIdx))
                {
                    string displayname = this.AdjustSipLine(lineIdx, paramValue.Trim(),
                                                       this.CurDevice.DisplayName, _DISPLAYNAME);
                    if (displayname != null)
                        this.CurDevice.DisplayName = displayname;
                }
                else
                {
                    this.CurDevice.DisplayName = _DISPLAYNAME + "1=" + paramValue.Trim();
                }
            }

            // Old Compatibility
            if (paramName.Contains(_SIP_NUMBER))
            {
                int lineIdx;
                if (int.TryParse(this._regex.Match(paramName)?.Value, out lineIdx))
                {
                    string sip = this.AdjustSipLine(lineIdx, paramValue.Trim(), this.CurDevice.Sip, _SIP_NUMBER);
                    if (sip != null)
                        this.CurDevice.Sip = sip;
                }
                else
                {
                    this.CurDevice.Sip = _SIP_NUMBER + "1=" + paramValue.Trim();
                }
            }

            // Registration server keys must contain both "srv" and "reg". Their values are stored
            // with the public REGSRV prefix rather than either substring.
            if (paramName.Contains(_PREF_SRV) && paramName.Contains(_REG_SRV))
            {
                int lineIdx;
                if (int.TryParse(this._regex.Match(paramName)?.Value, out lineIdx))
                {
                    string regsrv = this.AdjustSipLine(lineIdx, paramValue.Trim(), this.CurDevice.RegStateSrv1, REGSRV);
                    if (regsrv != null)
                        this.CurDevice.RegStateSrv1 = regsrv;
                }
                else
                {
                    this.CurDevice.RegStateSrv1 = REGSRV + "1=" + paramValue.Trim();
                }
            }
        }

        public void DeviceRecover()
        {
            if (this.CurDevice == null) return;

            if (this.CurDevice.DisplayName != null)
            {
                this.CurDevice.DisplayName = this.GetSipByLine(this.CurDevice.DisplayName, 1);
            }

            if (this.CurDevice.Sip != null)
            {
                this.CurDevice.Sip = this.GetSipByLine(this.CurDevice.Sip, 1);
            }

            if (this.CurDevice.RegStateSrv1 != null)
            {
                this.CurDevice.RegStateSrv2 = this.GetSipByLine(this.CurDevice.RegStateSrv1, 2);
                this.CurDevice.RegStateSrv1 = this.GetSipByLine(this.CurDevice.RegStateSrv1, 1);
            }
        }

        // raw sip data:  number1=8701&number2=8702
        public string GetSipByLine(string sipContent, int lineIndex)
        {
            // Lines are 1-based. Index 0, a negative index, or an index past the last entry
            // returns null.
            List<string> parsedSips = this.ParseRawData(sipContent);
            if (parsedSips != null && parsedSips.Count >= lineIndex && lineIndex >= 1)
                return parsedSips[lineIndex - 1];
            else
                return null;
        }

        // Convert: "number1=8701&number2=8702" to ["8701", "8702"]
        private List<string> ParseRawData(string rawData)
        {
            if (rawData == null) return null;
            // Each piece keeps only the text after its first '=', so the attribute names and
            // numbers are dropped and only position in the string gives the line. A piece without
            // '=' is kept whole, and an empty string yields one empty entry.
            string[] sips = rawData.Split('&');
            for (int i = 0; i < sips.Length; i++)
            {
                int hitIdx = sips[i].IndexOf("=");
                if (hitIdx >= 0)
                {
                    sips[i] = sips[i].Substring(hitIdx + 1);
                }
            }
            return sips.ToList<string>();
        }

        // Convert: ["8701", "8702"] to "number1=8701&number2=8702"
        private string RecoverRawData(List<string> parsedData, string sipAttribute)
        {
            if (parsedData == null || parsedData.Count == 0) return null;
            string sipsData = null;
            for (int i = 0; i < parsedData.Count; i++)
            {
                // Lines are renumbered from 1 by position. A null entry produces an empty value,
                // such as "number2=".
                string sipStr = sipAttribute + (i + 1).ToString() + "=" + parsedData[i];
                if (sipsData == null)
                    sipsData = sipStr;
                else
                {
                    sipsData = sipsData + '&' + sipStr;
                }
            }
            return sipsData;
        }

        // To adjust the inserting sip index in line.
        private string AdjustSipLine(int index, string newData, string rawData, string sipAttribute)
        {
            if (index <= 0) return null;

            string[] insert = new string[index];
            insert[index - 1] = newData;

            List<string> parsedData = this.ParseRawData(rawData);
            // A null or empty raw string yields just the new value, with empty lines before it.
            if (parsedData == null || parsedData.Count == 0)
                parsedData = insert.ToList<string>();
            else
            {
                if (parsedData.Count >= index)
                    parsedData[index - 1] = newData;
                else
                {
                    for (int i = 0; i < parsedData.Count; i++)
                    {
                        insert[i] = parsedData[i];
                    }
                    parsedData = insert.ToList<string>();
                }
            }

            return this.RecoverRawData(parsedData, sipAttribute);
        }

    }
}
