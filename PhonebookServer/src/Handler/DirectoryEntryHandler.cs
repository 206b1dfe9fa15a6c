/*
 * Handles contact-entry requests from the IP phone side. JSON text is turned into DirectoryEntry
 * lists and passed to PhonebookHandler to add, modify or delete entries. Reads combine
 * PhonebookHandler rows with base64 images from ImageModel and with AccountModel lookups by
 * username. Paged reads answer with a CmdResponse whose RespData is itself a JSON string, so
 * clients decode it twice. The boolean methods return false for blank or empty input before
 * calling the data layer.
 */
using System;
using System.Collections.Generic;
using PhonebookServer.DataAPI;
using PhonebookServer.DataAPI.NamedPipesInterface;
using Newtonsoft.Json;

namespace PhonebookServer.Handler
{
    /// <summary>
    /// 与硬件IPPhone目录项相关的操作请求
    /// </summary>
    public class DirectoryEntryHandler
    {
        private PhonebookHandler _pBookHandler = null;

        private AccountModel _accountModel = null;

        private ImageModel _imgModel = null;

        public DirectoryEntryHandler()
        {
            _pBookHandler = new PhonebookHandler();
            _accountModel = new AccountModel();
            _imgModel = new ImageModel();
        }

        /// <summary>
        /// Expects a JSON array of DirectoryEntry objects, such as [{"Did":3,"Name":"A"}]. A blank
        /// string or an empty array returns false, and malformed JSON throws from JsonConvert.
        /// </summary>
        public bool AddDirectories(string args)
        {
            if (args == null || args.Trim().Length == 0)
                return false;
            List<DirectoryEntry> entryList = JsonConvert.DeserializeObject<List<DirectoryEntry>>(args);
            if (entryList != null && entryList.Count > 0)
            {
                return _pBookHandler.AddContacts(entryList);
            }
            return false;
        }

        /// <summary>
        /// Adds up the contact counts of every folder the named user owns, making one GetContacts
        /// call per folder. An unknown user, or a user with no folders, gives 0.
        /// </summary>
        public int CountAllContacts(string username)
        {
            Account account = _accountModel.GetAccountByName(username);
            if (account == null)
                return 0;
            List<SylaraIPPhoneDirectory> dirList = _pBookHandler.GetUserDirectorys(account.Id);
            if (dirList == null || dirList.Count == 0)
                return 0;
            int count = 0;
            foreach (SylaraIPPhoneDirectory dir in dirList)
            {
                List<DirectoryEntry> entryList = _pBookHandler.GetContacts(dir.Id);
                if (entryList == null || entryList.Count == 0)
                    continue;
                count += entryList.Count;
            }
            return count;
        }

        public bool UpdateDirectories(string args)
        {
            if (args == null || args.Trim().Length == 0)
                return false;
            List<DirectoryEntry> entryList = JsonConvert.DeserializeObject<List<DirectoryEntry>>(args);
            if (entryList != null && entryList.Count > 0)
            {
                return _pBookHandler.ModifyContacts(entryList);
            }
            return false;
        }

        /// <summary>
        /// Each element must be a string that holds an integer, such as "15"; the foreach cast and
        /// int.Parse throw on anything else.
        /// </summary>
        public bool RemoveDirectories(List<object> idList)
        {
            if (idList == null || idList.Count == 0)
                return false;
            List<int> ids = new List<int>();
            foreach (string id in idList)
            {
                ids.Add(int.Parse(id.ToString()));
            }

            return _pBookHandler.DeleteContacts(ids);
        }

        /// <summary>
        /// page is zero-based, so page 2 with pageSize 10 starts at row 20. A zero dirId or an
        /// empty page answers with status 500 and an empty RespData. Otherwise the page is returned
        /// with each entry's Photo and Capture filled as base64 from its image files, together with
        /// the folder's total contact count.
        /// </summary>
        public string GetDirectoriesByPage(int dirId, int page, int pageSize)
        {
            if (dirId != 0)
            {
                int start = page * pageSize;
                List<DirectoryEntry> entryList = _pBookHandler.GetContacts(dirId, start, pageSize);
                if (entryList != null && entryList.Count > 0)
                {
                    ImageModel imgModel = new ImageModel();
                    foreach (DirectoryEntry entry in entryList)
                    {
                        entry.Photo = imgModel.GetPhoto(entry.Id);
                        entry.Capture = imgModel.GetCapture(entry.Id);
                    }
                    int count = _pBookHandler.GetContactCount(dirId);
                    string _respData = JsonConvert.SerializeObject(new { count = count, entryList = entryList });
                    return JsonConvert.SerializeObject(new CmdResponse { StatusCode = 200, RespData = _respData });
                }
            }
            return JsonConvert.SerializeObject(new CmdResponse { StatusCode = 500, RespData = "" });
        }

        /// <summary>
        /// A null or whitespace base64Image returns false; cid and type are passed on to
        /// ImageModel, which builds the file name from them.
        /// </summary>
        public bool SetContactImage(int cid, int type, string base64Image)
        {
            if(base64Image == null || base64Image.Trim().Length == 0)
                return false;
            return _imgModel.SetImage(cid, type, base64Image);
        }
    }
}
