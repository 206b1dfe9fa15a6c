/*
 * Translates saved device groups into MongoDB filters and computes sortable forms of IP addresses
 * and firmware versions. Group2Querys buckets a group's conditions by column, builds each query
 * through Condition2Query, and OR-s conditions on the same column. Range conditions on IpExt and
 * non-equal comparisons on VersionExt rely on the encodings that DeviceIpExtend and GetVersionExt
 * produce, so stored values and query bounds stay comparable. GetGroupListByMacs works the other
 * way, reporting which of an owner's groups contain given MACs.
 */
using MiraLin.Entity.Device;
using MiraLin.Entity.Group;
using MongoDB.Bson;
using MongoDB.Driver;
using MongoDB.Driver.Builders;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace MiraLin.Utils
{
    public class GroupUtils
    {
        /// <summary>
        /// The zero address padded to three digits per octet; blank IPs get this value, so they
        /// sort lowest.
        /// </summary>
        private const string DEF_IP_EXT = "000.000.000.000";
        private const string REGSTATESRV = "RegStateSrv";
        private const string REGSTATESRV1 = "RegStateSrv1";
        private const string REG_PREFIX = "regsrv";

        public GroupUtils()
        {

        }

        #region Query
        /// <summary>
        /// Returns null when the group has no conditions; otherwise it returns one query per column
        /// name, with invalid conditions dropped. For example, Model=A, Model=B, Ip&gt;=x gives
        /// [Or(Model=A, Model=B), Ip&gt;=x]. A column whose conditions all fail to convert adds
        /// nothing.
        /// </summary>
        public List<IMongoQuery> Group2Querys(GroupEntity grp)
        {
            if (grp == null || grp.Conditions == null || grp.Conditions.Count == 0)
                return null;
            List<IMongoQuery> queryList = new List<IMongoQuery>();
            Dictionary<string, List<ConditionItem>> conds = new Dictionary<string, List<ConditionItem>>();
            foreach (ConditionItem cond in grp.Conditions)
            {
                if (conds.Count != 0 && conds.Keys.Contains<string>(cond.ColumnName))
                {
                    conds[cond.ColumnName].Add(cond);
                }
                else
                {
                    conds.Add(cond.ColumnName, new List<ConditionItem>() { cond });
                }
            }

            foreach (var item in conds)
            {
                if (item.Value.Count == 1)
                {
                    IMongoQuery query = Condition2Query(item.Value[0]);
                    if (query != null)
                        queryList.Add(query);
                }
                else if (item.Value.Count > 1)
                {
                    List<IMongoQuery> sameNameQueryList = new List<IMongoQuery>();
                    foreach (ConditionItem sameNameCond in item.Value)
                    {
                        IMongoQuery query = Condition2Query(sameNameCond);
                        if (query != null)
                            sameNameQueryList.Add(query);
                    }
                    if (sameNameQueryList.Count > 1)
                        queryList.Add(Query.Or(sameNameQueryList));
                    else if (sameNameQueryList.Count == 1)
                        queryList.Add(sameNameQueryList[0]);
                }
            }
            return queryList;
        }

        #region Private
        /// <summary>
        /// Handles cases in a fixed order: invalid items give null, ranges become inclusive GTE/LTE
        /// pairs, RegStateSrv columns with a known state come next, then Sip prefix matching, then
        /// plain comparisons. A RegStateSrv state not listed in the switch falls through to the
        /// plain comparison.
        /// </summary>
        private IMongoQuery Condition2Query(ConditionItem condItem)
        {
            if (condItem == null)
                return null;
            if (!condItem.IsValid())
                return null;

            if (condItem.IsRange)
            {
                if (condItem.ColumnName == "IpExt")
                {
                    string start = this.GetIpExt(condItem.RangeStart);
                    string end = this.GetIpExt(condItem.RangeEnd);
                    return Query.And(Query.GTE(condItem.ColumnName, start), Query.LTE(condItem.ColumnName, end));
                }
                else
                    return Query.And(Query.GTE(condItem.ColumnName, condItem.RangeStart), Query.LTE(condItem.ColumnName, condItem.RangeEnd));
            }

            if (condItem.ColumnName.StartsWith(REGSTATESRV))
            {
                // The last character of the column name picks the server, so RegStateSrv2 searches
                // the RegStateSrv1 text for regsrv2=. A name not ending in a digit makes int.Parse
                // throw.
                int id = int.Parse(condItem.ColumnName.Last<char>().ToString());
                switch (condItem.RangeStart)
                {
                    case "200":
                        // Counts as registered when the column itself holds 200, or when the
                        // RegStateSrv1 field contains regsrvN=200, ignoring case.
                        return Query.Or(Query.EQ(condItem.ColumnName, "200"), Query.Matches(REGSTATESRV1, new BsonRegularExpression(REG_PREFIX + id + "=200", "i")));
                    case "0":
                        // Unregistered also covers a null RegStateSrv1.
                        return Query.Or(Query.EQ(condItem.ColumnName, "0"), Query.EQ(REGSTATESRV1, BsonNull.Value), Query.Matches(REGSTATESRV1, new BsonRegularExpression(REG_PREFIX + id + "=0", "i")));
                    case "Excp":
                        // Excp is everything that matches neither the 200 case nor the 0 case.
                        return Query.Not(Query.Or(Query.EQ(condItem.ColumnName, "200"), Query.EQ(condItem.ColumnName, "0"), Query.EQ(REGSTATESRV1, BsonNull.Value), 
                            Query.Matches(REGSTATESRV1, new BsonRegularExpression(REG_PREFIX + id + "=0", "i")),
                            Query.Matches(REGSTATESRV1, new BsonRegularExpression(REG_PREFIX + id + "=200", "i"))));
                    default:
                        break;
                }
            }
            if (condItem.ColumnName == "Sip")
            {
                // The escaped value must appear at the start of the field or right after an '='.
                // For example, 1001 matches "1001..." and "x=1001". A null value becomes an empty
                // pattern, which matches every Sip.
                return Query.Matches(condItem.ColumnName, "(^|=)" + Regex.Escape(condItem.RangeStart ?? string.Empty));
            }

            object value = condItem.RangeStart;
            if (condItem.ColumnName == "VersionExt")
            {
                // Equality compares the raw string against Version and renames the column on the
                // passed item itself. Other comparisons use the numeric encoding from
                // GetVersionExt.
                if (condItem.Compare != CompareType.EQ)
                    value = GetVersionExt(condItem.RangeStart);
                else
                    condItem.ColumnName = "Version";
            }

            switch (condItem.Compare)
            {
                case CompareType.LT:
                    // LT and LTE also match documents where the field is null, so unknown values
                    // count as lowest; GT and GTE do not.
                    return Query.Or(Query.LT(condItem.ColumnName, BsonValue.Create(value)), Query.EQ(condItem.ColumnName, BsonNull.Value));
                case CompareType.LTE:
                    return Query.Or(Query.LTE(condItem.ColumnName, BsonValue.Create(value)), Query.EQ(condItem.ColumnName, BsonNull.Value));
                case CompareType.GTE:
                    return Query.GTE(condItem.ColumnName, BsonValue.Create(value));
                case CompareType.GT:
                    return Query.GT(condItem.ColumnName, BsonValue.Create(value));
                default:
                    return Query.EQ(condItem.ColumnName, BsonValue.Create(value));
            }
        }

        public void DeviceIpExtend(DeviceEntity device)
        {
            if (device == null)
                return;
            if (device.Ip == null || device.Ip.Trim().Length == 0 || device.Ip == "0.0.0.0")
                device.IpExt = DEF_IP_EXT;
            device.IpExt = this.GetIpExt(device.Ip);
        }

        /// <summary>
        /// Pads each dot-separated part to three digits and rejoins the parts with dots; the number
        /// of parts is not checked.
        /// </summary>
        private string GetIpExt(string ip)
        {
            if (ip == null || ip.Trim().Length == 0)
                return DEF_IP_EXT;
            string tmp = "";
            string[] splitAry = ip.Split('.');
            foreach (var item in splitAry)
            {
                if (tmp.Trim().Length > 0)
                    tmp += ".";
                tmp += this.FillIpSection(item);
            }
            return tmp;
        }

        /// <summary>
        /// Blank parts and "0" become 000, and shorter parts get leading zeros ("7" becomes "007").
        /// Parts of three or more characters come back trimmed but otherwise unchanged.
        /// </summary>
        private string FillIpSection(string ipSection)
        {
            if (ipSection == null || ipSection.Trim().Length == 0 || ipSection == "0")
                return "000";

            ipSection = ipSection.Trim();
            if (ipSection.Length == 3)
                return ipSection;
            if (ipSection.Length < 3)
            {
                int nLen = 3 - ipSection.Length;
                for (int i = 0; i < nLen; ++i)
                {
                    ipSection = "0" + ipSection;
                }
            }
            return ipSection;
        }

        /// <summary>
        /// Weighs up to four dot-separated parts by 10000, 100, 1 and 0.0001, taking the first
        /// digit run in each part, or 0 when there is none. For example, "2.10.3b.5" gives 20000 +
        /// 1000 + 3 + 0.0005 = 21003.0005. Parts after the fourth are ignored, and a part of 100 or
        /// more overlaps the next weight.
        /// </summary>
        public double GetVersionExt(string version)
        {
            if (version == null || version.Trim() == string.Empty)
                return 0;
            double outValue = 0;
            Regex numRegex = new Regex("[0-9]+");
            List<double> factors = new List<double>() { 10000, 100, 1, 0.0001 };
            string[] splitAry = version.Split('.');
            for (int i = 0; i < splitAry.Length; ++i)
            {
                if (i >= 4)
                    break;
                int num = 0;
                string v =splitAry[i];
                int.TryParse(numRegex.Match(v)?.Value, out num);
                outValue += num * factors[i];
            }

            return outValue;
        }

        /// <summary>
        /// Pages through every device of each of the user's groups until a page comes back empty,
        /// then keeps the devices whose MAC is in the list. Each group with at least one match
        /// becomes an anonymous object holding the group and its matching devices as subMacs.
        /// Returns an empty list when nothing matches, or null for a null user or an empty MAC
        /// list.
        /// </summary>
        public List<object> GetGroupListByMacs(string userId, List<string> macs)
        {
            if (userId == null || macs == null || macs.Count == 0)
                return null;
            DeviceProxy device = new DeviceProxy();
            GroupProxy group = new GroupProxy(userId);
            List<GroupEntity> grps = group.GetGroups();
            List<object> groupList = new List<object>();
            if (grps != null && grps.Count > 0)
            {
                foreach (GroupEntity grp in grps)
                {
                    int page = 0;
                    long resultCount = 0;
                    List<DeviceEntity> devs = new List<DeviceEntity>();
                    while (true)
                    {
                        List<DeviceEntity> macDeviceList = device.GetDevicesByGroup(userId, page, grp.IdString, null, null, out resultCount);
                        if (macDeviceList == null || macDeviceList.Count == 0)
                            break;
                        page++;
                        devs.AddRange(macDeviceList);
                    }
                    if (devs.Count == 0)
                        continue;
                    List<DeviceEntity> devListA = devs.Where(x => macs.Contains(x.Mac)).ToList<DeviceEntity>();
                    if (devListA != null && devListA.Count > 0)
                        groupList.Add(new { group = grp, subMacs = devListA});
                }
            }
            return groupList;
        }
        #endregion
        #endregion
    }
}
