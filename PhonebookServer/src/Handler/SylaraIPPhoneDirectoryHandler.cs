/*
 * Handles folder requests from the IP phone side. Usernames are turned into account ids through
 * AccountModel, and storage is delegated to PhonebookHandler. Changes are wrapped in one-item
 * SylaraIPPhoneDirectoryList objects, because PhonebookHandler's add and modify calls take lists.
 * Paged reads return a CmdResponse with status 200 and a RespData JSON string holding count and
 * dirList, or status 500 with an empty RespData when the page is empty.
 */
using System;
using System.Collections.Generic;
using PhonebookServer.DataAPI;
using PhonebookServer.DataAPI.NamedPipesInterface;
using Newtonsoft.Json;

namespace PhonebookServer.Handler
{
    /// <summary>
    /// 与硬件IPPhone文件夹相关的操作请求
    /// </summary>
    public class SylaraIPPhoneDirectoryHandler
    {
        private PhonebookHandler _pBookHandler = null;

        private AccountModel _accountModel = null;

        public SylaraIPPhoneDirectoryHandler()
        {
            _pBookHandler = new PhonebookHandler();
            _accountModel = new AccountModel();
        }

        /// <summary>
        /// Counts every folder PhonebookHandler returns for the named user's account id, not the
        /// children of one folder; an unknown user gives 0.
        /// </summary>
        public int CountSubDirectories(string username)
        {
            Account account = _accountModel.GetAccountByName(username);
            if (account == null)
                return 0;
            List<SylaraIPPhoneDirectory> dirList = _pBookHandler.GetUserDirectorys(account.Id);
            if (dirList == null)
                return 0;
            return dirList.Count;
        }

        /// <summary>
        /// Null means the username has no account; otherwise the result is whatever
        /// PhonebookHandler returns for that account id.
        /// </summary>
        public List<SylaraIPPhoneDirectory> GetUserDirectory(string userName)
        {
            Account account = _accountModel.GetAccountByName(userName);
            if (account == null)
                return null;
            List<SylaraIPPhoneDirectory> dirList = _pBookHandler.GetUserDirectorys(account.Id);
            return dirList;
        }

        /// <summary>
        /// Returns false for a blank name, an unknown user, or a name the user already has
        /// according to GetDirectoryByUid. The new folder's name goes into Prompt, while Title
        /// stays null and Id stays 0.
        /// </summary>
        public bool AddDirectory(string username, string dirName, int pId)
        {
            if (dirName == null || dirName.Trim().Length == 0)
                return false;
            Account account = _accountModel.GetAccountByName(username);
            if (account == null)
                return false;
            SylaraIPPhoneDirectory dir = _pBookHandler.GetDirectoryByUid(account.Id, dirName);
            if (dir != null)
                return false;
            SylaraIPPhoneDirectory directory = new SylaraIPPhoneDirectory();
            directory.Pid = pId;
            directory.Prompt = dirName;
            directory.Uid = account.Id;
            SylaraIPPhoneDirectoryList dirList = new SylaraIPPhoneDirectoryList();
            dirList.Add(directory);
            return _pBookHandler.AddDirectorys(dirList);
        }

        /// <summary>
        /// Searches the full folder list for dirId, then sends the found object back with only
        /// Prompt changed. An unknown id or a blank name returns false.
        /// </summary>
        public bool UpdateDirectory(int dirId, string newDirName)
        {
            if (newDirName == null || newDirName.Trim().Length == 0)
                return false;
            SylaraIPPhoneDirectory dir = _pBookHandler.FindDirectoryById(dirId, _pBookHandler.GetDirectorys());
            if (dir != null)
            {
                dir.Prompt = newDirName;
                SylaraIPPhoneDirectoryList dirList = new SylaraIPPhoneDirectoryList();
                dirList.Add(dir);
                return _pBookHandler.ModifyDirectorys(dirList);
            }
            return false;
        }

        /// <summary>
        /// Each element must be a string that holds an integer, such as "8"; int.Parse is applied
        /// directly to each one.
        /// </summary>
        public bool RemoveDirectories(List<object> idList)
        {
            if (idList == null || idList.Count == 0)
                return false;
            List<int> ids = new List<int>();
            foreach (string id in idList)
            {
                ids.Add(int.Parse(id));
            }
            return _pBookHandler.DeleteDirectorys(ids);
        }

        /// <summary>
        /// pId is the parent folder and page is zero-based, so page 1 with pageSize 20 asks for
        /// rows starting at 20. count is the parent's total number of subfolders, which lets the
        /// client work out the number of pages. A page past the end returns 500, the same as a
        /// missing parent.
        /// </summary>
        public string GetSubDirectoriesByPage(int pId, int page, int pageSize)
        {
            int start = page * pageSize;
            SylaraIPPhoneDirectoryList dirList = _pBookHandler.GetSubDirectoriesByPage(pId, start, pageSize);
            if (dirList != null && dirList.Count > 0)
            {
                int count = _pBookHandler.CountSubDirectories(pId);
                string _respData = JsonConvert.SerializeObject(new { count = count, dirList = dirList });
                return JsonConvert.SerializeObject(new CmdResponse { StatusCode = 200, RespData = _respData });
            }
            return JsonConvert.SerializeObject(new CmdResponse { StatusCode = 500, RespData = "" });
        }

        /// <summary>
        /// 查找目录
        /// </summary>
        /// <param name="username">目录用户名</param>
        /// <param name="page">当前目录页</param>
        /// <param name="pageSize">目录页大小</param>
        public string GetUserDirectoriesByPage(string username, int page, int pageSize)
        {
            // start is computed before the account lookup; an unknown username and an empty page
            // both end in the 500 response below.
            int start = page * pageSize;
            Account account = _accountModel.GetAccountByName(username);
            if (account != null)
            {
                SylaraIPPhoneDirectoryList dirList = _pBookHandler.GetUserDirectoriesByPage(account.Id, start, pageSize);
                if (dirList != null && dirList.Count > 0)
                {
                    int count = _pBookHandler.CountUserDirectories(account.Id);
                    string _respData = JsonConvert.SerializeObject(new { count = count, dirList = dirList });
                    return JsonConvert.SerializeObject(new CmdResponse { StatusCode = 200, RespData = _respData });
                }
            }
            return JsonConvert.SerializeObject(new CmdResponse { StatusCode = 500, RespData = "" });
        }
    }
}
