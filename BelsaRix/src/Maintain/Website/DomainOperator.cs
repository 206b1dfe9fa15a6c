/*
 * Adds, renames and removes host-name bindings of one IIS site through
 * Microsoft.Web.Administration. The constructor looks up the site by name, and every method does
 * nothing when it was not found. Changes are saved with ServerManager.CommitChanges, and bindings
 * are matched either by their ip:port:host text or by Host.
 */
using System;
using Microsoft.Web.Administration;
using System.Collections.Generic;

namespace BelsaRix.Maintain.Website
{
    /// <summary>
    /// 操作IIS域名
    /// </summary>
    public class DomainOperator
    {
        private Site _site = null;
        private ServerManager _iisManager = null;

        public DomainOperator(string siteName)
        {
            _iisManager = new ServerManager();
            if (_iisManager.Sites != null)
               _site = _iisManager.Sites[siteName];
        }

        /// <summary>
        /// Adds a binding only when none has the same ip:port:host text and protocol; an empty
        /// address, port 80 and host site1 give "*:80:site1". Returns false for a missing site, a
        /// port outside 1-65535 or a duplicate.
        /// </summary>
        public bool AddDomain(string localIPAddress, int port, string domin, Protocol protocol)
        {
            bool bResult = false;
            if (localIPAddress == null || localIPAddress == string.Empty)
                localIPAddress = "*";

            if (_site != null && port > 0 && port <= 65535)
            {
                bool bExist = false;
                string domainInfo = localIPAddress + ":" + port + ":" + domin;
                foreach (Binding b in _site.Bindings)
                {
                    if (b.BindingInformation == domainInfo && b.Protocol?.ToLower() == protocol.ToString().ToLower())
                        bExist = true;
                }
                if (!bExist)
                {
                    _site.Bindings.Add(domainInfo, protocol.ToString());
                    _iisManager.CommitChanges();
                    bResult = true;
                }
            }
            return bResult;
        }

        /// <summary>
        /// Rewrites every binding whose host and port both match to "*:port:newDomain", which drops
        /// any specific IP address. Changes are committed even when nothing matched, and the result
        /// says whether any binding changed.
        /// </summary>
        public bool UpdateDomamin(string oldDomain, string newDomain, int port)
        {
            bool bResult = false;
            if (_site != null)
            {
                string newDomainInfo = "*:" + port + ":" + newDomain;
                foreach (Binding b in _site.Bindings)
                {
                    if (b.Host == oldDomain && b.EndPoint.Port == port)
                    { 
                        b.BindingInformation = newDomainInfo;
                        bResult = true;
                    }
                }
                _iisManager.CommitChanges();
            }
            return bResult;
        }

        /// <summary>
        /// 删除域名
        /// </summary>
        public bool DeleteDomain(List<string> domainList)
        {
            bool bResult = false;
            if (_site != null && domainList != null && _site.Bindings != null)
            {
                // Walking from the last index down keeps the indexes still to be visited valid
                // after each RemoveAt.
                for (int i = _site.Bindings.Count - 1; i >= 0; i--)
                {
                    if (domainList.Contains(_site.Bindings[i].Host))
                    {
                        bResult = true;
                        _site.Bindings.RemoveAt(i);
                    }
                }
                if (bResult)
                    _iisManager.CommitChanges();
            }
            return bResult;
        }

        /// <summary>
        /// 清除本系统网站设置的域名
        /// </summary>
        public void Clear()
        {
            if (_site != null && _site.Bindings != null)
            {
                bool isChanged = false;
                for (int i = _site.Bindings.Count - 1; i >= 0; i--)
                {
                    // Only bindings with a host name are removed; bindings with an empty host,
                    // such as an all-hosts binding on a port, are kept.
                    if (_site.Bindings[i].Host != null && _site.Bindings[i].Host != string.Empty)
                    {
                        isChanged = true;
                        _site.Bindings.RemoveAt(i);
                    }
                }
                if (isChanged)
                    _iisManager.CommitChanges();
            }
        }
    }
}
