/*
 * Wraps one ServerManager from Microsoft.Web.Administration to start or stop IIS sites and
 * application pools by name, logging each step to the UpdateLog file through Logger.Trace. Each
 * method looks the object up and returns false when it is missing. It calls Start or Stop only
 * when the current state differs, then checks the state that call returns. The stop methods return
 * false on an exception, while the start methods log it and return the result they already held.
 * Every path that reaches the end calls GC.Collect before returning.
 */
using System;

using Microsoft.Web.Administration;

namespace RenviraUpdater.Update
{
    public class IISOperator
    {
        /// <summary>
        /// Created in the constructor and shared by all four methods.
        /// </summary>
        public ServerManager _serverManager = null;

        public IISOperator()
        {
            _serverManager = new ServerManager();
        }

        /// <summary>
        /// 启动IIS站点
        /// </summary>
        /// <param name="webSiteName">站点名字</param>
        /// <returns>true/false</returns>
        public bool StartWebSite(string webSiteName)
        {
            Logger.Logger.Trace("UpdateLog", "[" + DateTime.Now.ToString() + "][IISOperator]start web site, name=" + webSiteName);

            Boolean result = true;
            try
            {
                // The lookup is by site name; a null result means there is no such site and ends
                // the call with false.
                Site webSite = _serverManager.Sites[webSiteName];
                if (webSite == null)
                {
                    Logger.Logger.Trace("UpdateLog", "[" + DateTime.Now.ToString() + "][Updater]start web site fail, web site not existed");
                    return false;
                }

                // A site that is already Started is left alone and counts as success.
                if (webSite.State != ObjectState.Started)
                {
                    // start web site
                    if (webSite.Start() == ObjectState.Started)
                        Logger.Logger.Trace("UpdateLog", "[" + DateTime.Now.ToString() + "][IISOperator]start web site successful");
                    else
                    {
                        // A Start call that returns any state other than Started, for example
                        // Starting, is treated as failure.
                        result = false;
                        Logger.Logger.Trace("UpdateLog", "[" + DateTime.Now.ToString() + "][IISOperator]start web site fail");
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Logger.Trace("UpdateLog", "[" + DateTime.Now.ToString() + "][IISOperator]start web site fail, error: " + e.Message);
            }

            GC.Collect();

            return result;
        }

        /// <summary>
        /// 关闭IIS站点
        /// </summary>
        /// <param name="webSiteName">站点名字</param>
        /// <returns>true/false</returns>
        public bool StopWebSite(string webSiteName)
        {
            Logger.Logger.Trace("UpdateLog", "[" + DateTime.Now.ToString() + "][IISOperator]stop web site, name=" + webSiteName);

            Boolean result = true;
            try
            {
                Site webSite = _serverManager.Sites[webSiteName];
                if (webSite == null)
                {
                    Logger.Logger.Trace("UpdateLog", "[" + DateTime.Now.ToString() + "][Updater]stop web site fail, web site not existed");
                    return false;
                }

                // A site that is already Stopped returns true, so repeated calls from
                // Updater.StopSite succeed once the site is down.
                if (webSite.State != ObjectState.Stopped)
                {
                    // stop web site
                    if (webSite.Stop() == ObjectState.Stopped)
                        Logger.Logger.Trace("UpdateLog", "[" + DateTime.Now.ToString() + "][IISOperator]stop web site successful");
                    else
                    {
                        result = false;
                        Logger.Logger.Trace("UpdateLog", "[" + DateTime.Now.ToString() + "][IISOperator]stop web site fail");
                    }
                }
            }
            catch (Exception e)
            {
                // Any exception from the lookup or from Stop makes the result false, which
                // Updater.StopSite treats as a reason to try again.
                result = false;
                Logger.Logger.Trace("UpdateLog", "[" + DateTime.Now.ToString() + "][IISOperator]stop web site fail, error: " + e.Message);
            }

            GC.Collect();

            return result;
        }

        /// <summary>
        /// 启动IIS程序池
        /// </summary>
        /// <param name="poolName">程序池名字</param>
        /// <returns>true/false</returns>
        public bool StartApplicationPool(string poolName)
        {
            Logger.Logger.Trace("UpdateLog", "[" + DateTime.Now.ToString() + "][IISOperator]start application pool, name=" + poolName);

            Boolean result = true;
            try
            {
                // Pools are looked up by pool name, separately from site names; a null lookup ends
                // the call with false.
                ApplicationPool pool = _serverManager.ApplicationPools[poolName];
                if (pool == null)
                {
                    Logger.Logger.Trace("UpdateLog", "[" + DateTime.Now.ToString() + "][Updater]start application pool fail, application pool not existed");
                    return false;
                }

                // Only a pool that is not already Started is started. Success is judged by the
                // state that Start returns, not by reading State again.
                if (pool.State != ObjectState.Started)
                {
                    // start pool
                    if (pool.Start() != ObjectState.Started)
                    {
                        Logger.Logger.Trace("UpdateLog", "[" + DateTime.Now.ToString() + "][Updater]start application pool fail");
                        result = false;
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Logger.Trace("UpdateLog", "[" + DateTime.Now.ToString() + "][Updater]start application pool fail, error: " + e.Message);
            }

            GC.Collect();

            return result;
        }

        /// <summary>
        /// 关闭IIS程序池
        /// </summary>
        /// <param name="poolName">程序池名字</param>
        /// <returns>true/false</returns>
        public bool StopApplicationPool(string poolName)
        {
            Logger.Logger.Trace("UpdateLog", "[" + DateTime.Now.ToString() + "][IISOperator]stop application pool, name=" + poolName);

            Boolean result = true;
            try
            {
                ApplicationPool pool = _serverManager.ApplicationPools[poolName];
                if (pool == null)
                {
                    Logger.Logger.Trace("UpdateLog", "[" + DateTime.Now.ToString() + "][Updater]stop application pool fail, application pool not existed");
                    return false;
                }

                // Follows the same pattern as stopping a site: a pool that is already Stopped
                // returns true, and a returned state other than Stopped gives false.
                if (pool.State != ObjectState.Stopped)
                {
                    // stop pool
                    if (pool.Stop() != ObjectState.Stopped)
                    {
                        Logger.Logger.Trace("UpdateLog", "[" + DateTime.Now.ToString() + "][Updater]stop application pool fail");
                        result = false;
                    }
                }
            }
            catch (Exception e)
            {
                // Unlike StartApplicationPool, an exception here is reported as false.
                result = false;
                Logger.Logger.Trace("UpdateLog", "[" + DateTime.Now.ToString() + "][Updater]stop application pool fail, error: " + e.Message);
            }

            GC.Collect();

            return result;
        }
    }
}
