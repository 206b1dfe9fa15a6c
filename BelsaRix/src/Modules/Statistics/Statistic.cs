/*
 * Counts, for one page of accounts, how many rows each account has in four data tables, plus a
 * total per table across that page. GetStatisticData pages the account list, finds each table's
 * proxy type by name in the Database assembly, starts one task per table and account that
 * instantiates the proxy and calls CountStatisticData, waits for all tasks, and lets CalTotalCount
 * append the total rows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using BelsaRix.Utils;
using MiraLin.Entity;
using MiraLin.Entity.Account;

namespace BelsaRix.Modules.Statistics
{
    public class Statistic
    {
        /// <summary>
        /// Order here sets the order of the result rows, which are grouped by table first and then
        /// by account.
        /// </summary>
        private string[] TableNameArr = { "Device", "GenCard", "AdminCard", "User" };

        public List<StatisticData> GetStatisticData(int page, out long total)
        {
            total = 0;
            // Pages are zero-based with 100 accounts each: page 2 skips 200 and takes accounts 200
            // to 299.
            var skip = page * 100;
            //获取用户列表
            var accountProxy = new AccountProxy();
            var allAccounts = accountProxy.All();
            List<AccountEntity> accountArr = null;
            if (allAccounts != null && allAccounts.Count > 0)
            {
                // total counts all accounts, not just the page, and stays 0 when there are none.
                total = allAccounts.Count;
                accountArr = allAccounts.Skip(skip).Take(100).ToList();
            }
            if (accountArr != null && accountArr.Count > 0)
            {
                //获取Database.dll程序集
                Assembly dbAssembly = Assembly.Load("Database");
                //准备返回值
                var tasks = new List<Task<StatisticData>>();
                foreach (var tableName in TableNameArr)
                {
                    //动态生成代理类的类型
                    string typeName = "MiraLin.Entity.";
                    // "GenCard" resolves to MiraLin.Entity.Card.GenCardProxy, "Device" to
                    // MiraLin.Entity.Device.DeviceProxy.
                    if (tableName.Contains("Card"))
                    {
                        typeName += "Card." + tableName + "Proxy";
                    }
                    else
                    {
                        typeName += (tableName + "." + tableName + "Proxy");
                    }
                    //反射实例化
                    Type proxyType = null;
                    try
                    {
                        proxyType = dbAssembly.GetType(typeName);
                    }
                    catch
                    {
                        continue;
                    }
                    // A table whose proxy type is not found is skipped, so it gets no rows and no
                    // total.
                    if (proxyType == null)
                    {
                        continue;
                    }
                    //收集每一个账户的数据
                    foreach (var account in accountArr)
                    {
                        //并行化处理数据:多线程
                        Task<StatisticData> t = new Task<StatisticData>(() => { return CountAccountData(account, tableName,proxyType); });
                        t.Start();
                        tasks.Add(t);
                    }
                }
                if (tasks != null && tasks.Count > 0)
                {
                    Task.WaitAll(tasks.ToArray());
                    var dataList = new List<StatisticData>();
                    foreach (var t in tasks)
                    {
                        dataList.Add(t.Result);
                    }
                    //准备返回值
                    if (dataList != null && dataList.Count > 0)
                    {
                        CalTotalCount(dataList);
                        return dataList;
                    }
                }
            }
            // Null is returned when there are no accounts, the page lies past the end, or no proxy
            // type was found.
            return null;
        }

        private void CalTotalCount(List<StatisticData> dataList)
        {
            if (dataList == null || dataList.Count == 0)
                return;
            // Totals are appended after the per-account rows: Device counts of 3 and 5 for two
            // accounts add a row with UserName "All", TableName "Device" and Count 8.
            dataList.AddRange(dataList.GroupBy(d => d.TableName).Select(g => new StatisticData()
            {
                UserName = "All",
                TableName = g.Key,
                Count = g.Sum(item => item.Count)
            }));
        }
        /// <summary>
        ///  净计算每个账户的数据数量
        /// </summary>
        private StatisticData CountAccountData(AccountEntity account, string tableName,Type proxyType)
        {
            if (account == null)
                return null;
            if (tableName == null || tableName.Trim().Length == 0)
                return null;
            if (proxyType == null)
                return null;
            //反射获取获取指定数据的数量
            Database.IStatisticable proxyInstance = null;
            // Proxies derived from MongoProxy are constructed with the account ID, any other proxy
            // through a parameterless constructor; either way the type must implement
            // IStatisticable or the cast throws.
            if (proxyType.IsSubclassOf(typeof(MongoProxy)))
            {
                proxyInstance = (Database.IStatisticable)Activator.CreateInstance(proxyType, account.IdString);
            }
            else
            {
                proxyInstance = (Database.IStatisticable)Activator.CreateInstance(proxyType);
            }
            if (proxyInstance == null)
                return null;
            //调用方法获取数据
            StatisticData data = new StatisticData();
            data.UserName = account.Username;
            data.TableName = tableName;
            data.Count = proxyInstance.CountStatisticData(account.IdString);
            return data;
        }

        public class StatisticData
        {
            public string UserName { get; set; }

            public string TableName { get; set; }

            public long Count { get; set; }

        }
    }
}
