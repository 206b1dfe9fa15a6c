/*
 * Checks whether MongoDB is available by running the setup routine and then loading all accounts,
 * up to MAX_TRY times. The first probe that does not throw counts as proof that the database is
 * running.
 */
using System.Collections.Generic;
using System.Linq;
using System.Web;
using MiraLin.Entity.Account;
using Database.Setup;

namespace BelsaRix.Service
{
    /// <summary>
    /// MongoDB服务类
    /// </summary>
    public class MongoDBService
    {
        private const int MAX_TRY = 10;

        #region 外部组件

        private MongodbSetup _mongoSetup = null;

        #endregion

        #region 构造方法

        /// <summary>
        /// 默认构造方法
        /// </summary>
        public MongoDBService()
        {
            _mongoSetup = new MongodbSetup();
        }

        #endregion

        #region 服务操作方法

        /// <summary>
        /// 检测服务是否启动
        /// </summary>
        /// <returns></returns>
        public bool IsServiceEnable()
        {
            int times = 0;
            bool result = false;

            // At most 10 rounds, each with a 1-second sleep, so an unreachable database costs
            // about 10 seconds plus setup and probe time before the method returns false.
            while (!result && times < MAX_TRY)
            {
                // Setup runs again on every round, not only the first.
                _mongoSetup.Setup();
                System.Threading.Thread.Sleep(1000);
                try
                {
                    AccountProxy proxy = new AccountProxy();
                    // Any exception from the probe leaves result false, and the loop tries again.
                    List<AccountEntity> accounts = proxy.All();
                    //不发生异常则认为已经运行
                    result = true;
                }
                catch { }
                times = times + 1;
            }

            return result;
        }

        #endregion
    }
}
