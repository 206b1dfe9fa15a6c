/*
 * Reads and writes the phonebook's two SQLite tables: directory, a tree linked by pid with pid 0
 * for the top level and uid for the owner, and contacts, linked to a directory by did. Each method
 * that touches the database opens its own password-set connection, runs its SQL through
 * SQLiteHelper and closes it, so calls share no state. Reads turn rows into SylaraIPPhoneDirectory
 * and DirectoryEntry objects, loading each directory's contacts with a separate GetContacts query,
 * and GetDirectorys links the flat rows into a tree with SortOut. Inserts walk an object tree
 * top-down, handing each new row id to its children, while deletes walk the tree from
 * GetDirectorys to remove a directory with all its descendants and their contacts.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using System.Data;
using System.Data.SQLite;

using PhonebookServer.Database;
using PhonebookServer.HttpServer;

namespace PhonebookServer.DataAPI
{
    /// <summary>
    /// 接口处理类
    /// </summary>
    public class PhonebookHandler
    {
        public PhonebookHandler()
        {
        }

        /// <summary>
        /// Always returns true without touching the database; it tells a caller only that the
        /// handler was reached.
        /// </summary>
        public bool ShakeHandle()
        {
            return true;
        }

        /// <summary>
        /// 转义SQL字符串中的单引号
        /// </summary>
        /// <param name="value">原始字符串</param>
        /// <returns>转义后的字符串</returns>
        private static string EscapeSql(string value)
        {
            // Doubles every single quote so the value can sit inside a '...' SQL literal, e.g.
            // O'Neil becomes O''Neil; null stays null, and concatenating null later yields an
            // empty literal ''.
            return value == null ? null : value.Replace("'", "''");
        }

        /// <summary>
        /// 增加电话簿目录
        /// </summary>
        /// <param name="directorys">电话簿目录列表</param>
        /// <returns>成功/失败</returns>
        public bool AddDirectorys(SylaraIPPhoneDirectoryList directorys)
        {
            // Inserts each directory in the list, then its contacts and subdirectories, depth
            // first; the tree is written top-down so every child gets its parent's new row id as
            // pid or did. Unlike AddContacts, no transaction is begun here.
            using (SQLiteConnection conn = new SQLiteConnection(SQLiteConfig.CONN_STRING))
            {
                using (SQLiteCommand cmd = new SQLiteCommand())
                {
                    // The password has to be set before Open, because the connection uses it when
                    // the encrypted database is opened; every method here follows this order.
                    conn.SetPassword(SQLiteConfig.DB_PWD);
                    conn.Open();
                    cmd.Connection = conn;
                    SQLiteHelper sh = new SQLiteHelper(cmd);

                    foreach (SylaraIPPhoneDirectory directory in directorys)
                    {
                        Dictionary<string, object> paramObj = new Dictionary<string, object>();
                        // Pid is stored as the caller gave it: 0 for a top-level directory, or the
                        // id assigned by the parent's pass of this method. Id and create_time are
                        // not written.
                        paramObj["pid"] = directory.Pid;
                        paramObj["title"] = directory.Title;
                        paramObj["prompt"] = directory.Prompt;
                        paramObj["uid"] = directory.Uid;
                        sh.Insert("directory", paramObj);

                        //添加联系人和子目录
                        if (directory.DirectoryEntries != null || directory.SubDirectorys != null)//验证数据
                            {
                                //获取自增值id
                                DataTable dataTable = sh.Select("SELECT last_insert_rowid() AS id;");
                                // The new id is read only when there are children to attach, since
                                // only they need it; if no row comes back, directoryId stays 0 and
                                // the children are skipped.
                                int directoryId = 0;
                                if (dataTable.Rows.Count > 0)
                                {
                                    foreach (DataRow dr in dataTable.Rows)
                                    {
                                        // Only the first row matters; the value goes through
                                        // ToString and int.Parse, so an id above Int32.MaxValue
                                        // throws OverflowException.
                                        directoryId = int.Parse(dr["id"].ToString());
                                        // The query returns the id of the row just inserted on
                                        // this connection.
                                        break;
                                    }
                                }

                                if (directoryId > 0)
                                {
                                    //添加该目录下的联系人
                                    if (directory.DirectoryEntries != null )
                                    {
                                        // An empty array is skipped, so AddContacts is not called
                                        // with nothing to insert.
                                        if (directory.DirectoryEntries.Length > 0)
                                        {
                                            foreach (DirectoryEntry directoryEntry in directory.DirectoryEntries)
                                            {
                                                // Each entry's Did is overwritten with the new
                                                // directory id, changing the caller's objects, so
                                                // any Did they carried is ignored.
                                                directoryEntry.Did = directoryId;
                                            }

                                            // AddContacts opens a second connection and commits
                                            // its own transaction while this one is still open.
                                            AddContacts(directory.DirectoryEntries.ToList<DirectoryEntry>());
                                        }
                                    }

                                    //添加该目录下的子目录
                                    if (directory.SubDirectorys != null)
                                    {
                                        foreach (SylaraIPPhoneDirectory subDirectory in directory.SubDirectorys)
                                        {
                                            // Children get the new id as Pid before the recursive
                                            // call inserts them and, in turn, their own children;
                                            // e.g. a root inserted as id 12 with a child that has
                                            // a grandchild gives the child pid 12 and the
                                            // grandchild the child's new id.
                                            subDirectory.Pid = directoryId;
                                        }

                                        AddDirectorys(directory.SubDirectorys);
                                    }
                                }
                        }
                    }

                    conn.Close();
                }


            }

            // There is no false path; true comes back whenever no exception escapes.
            return true;
        }

        /// <summary>
        /// 添加联系人
        /// </summary>
        /// <param name="contacts">联系人集</param>
        /// <returns>成功/失败</returns>
        public bool AddContacts(List<DirectoryEntry> contacts)
        {
            // Inserts every entry into contacts within one transaction committed after the loop;
            // each entry's Did must already point at its directory, as AddDirectorys arranges. An
            // empty list begins and commits an empty transaction.
            using (SQLiteConnection conn = new SQLiteConnection(SQLiteConfig.CONN_STRING))
            {
                using (SQLiteCommand cmd = new SQLiteCommand())
                {
                    conn.SetPassword(SQLiteConfig.DB_PWD);
                    conn.Open();
                    cmd.Connection = conn;
                    SQLiteHelper sh = new SQLiteHelper(cmd);
                    sh.BeginTransaction();

                    foreach (DirectoryEntry directoryEntry in contacts)
                    {
                        Dictionary<string, object> paramObj = new Dictionary<string, object>();
                        // Id and CreateTime are left out of the insert, so any values set on the
                        // objects are ignored.
                        paramObj["did"] = directoryEntry.Did;
                        paramObj["name"] = directoryEntry.Name;
                        paramObj["telephone"] = directoryEntry.Telephone;
                        paramObj["mobile"] = directoryEntry.Mobile;
                        paramObj["other"] = directoryEntry.Other;
                        paramObj["ring"] = directoryEntry.Ring;
                        // The Group property lives in the grp column; ModifyContacts,
                        // SearchContacts and DataToContacts use the same name.
                        paramObj["grp"] = directoryEntry.Group;
                        sh.Insert("contacts", paramObj);
                    }

                    sh.Commit();

                    conn.Close();
                }
            }

            return true;
        }

        /// <summary>
        /// 根据分组ID获取目录对象
        /// </summary>
        /// <param name="id">目录ID</param>
        /// <param name="directoryList">目录列表</param>
        /// <returns></returns>
        public SylaraIPPhoneDirectory FindDirectoryById(int id, SylaraIPPhoneDirectoryList directoryList)
        {
            // Depth-first search in list order: each directory is checked before its
            // subdirectories and the first match is returned, so with duplicate ids the one met
            // first wins. Returns null when no directory at any depth has the id.
            foreach (SylaraIPPhoneDirectory directory in directoryList)
            {
                if (directory.Id == id)
                    return directory;

                if (directory.SubDirectorys != null)
                {
                    SylaraIPPhoneDirectory findDir = FindDirectoryById(id, directory.SubDirectorys);
                    if (findDir != null)
                        return findDir;
                }
            }

            return null;
        }

        /// <summary>
        /// 删除电话簿目录
        /// </summary>
        /// <param name="ids">目录id</param>
        /// <returns>成功/失败</returns>
        public bool DeleteDirectorys(List<int> ids)
        {
            // The whole tree, with contacts, is read once before anything is deleted, and each
            // requested id is looked up in that snapshot.
            SylaraIPPhoneDirectoryList directorys = GetDirectorys();

            foreach (int id in ids)
            {
                //获得目录,及子目录
                SylaraIPPhoneDirectory findDirectory = FindDirectoryById(id, directorys);

                // Ids that are not found are skipped silently, and the method still returns true.
                if (findDirectory != null)
                {
                    // idList gets the directory and every descendant, parent first; e.g. deleting
                    // 5, whose child 7 has child 9, gives [5, 7, 9].
                    List<int> idList = new List<int>();
                    //通过递归找到所有子目录ID
                    GetDirectoryId(idList, findDirectory);

                    // A fresh connection is opened for each requested id, and no transaction is
                    // begun here.
                    using (SQLiteConnection conn = new SQLiteConnection(SQLiteConfig.CONN_STRING))
                    {
                        using (SQLiteCommand cmd = new SQLiteCommand())
                        {
                            conn.SetPassword(SQLiteConfig.DB_PWD);
                            conn.Open();
                            cmd.Connection = conn;
                            SQLiteHelper sh = new SQLiteHelper(cmd);

                            // For each id the contacts go first and then the directory row, so no
                            // contact row is left with that did. If ids names both a parent and
                            // its descendant, the descendant is found in the snapshot again and
                            // its deletes simply match no rows.
                            foreach (int directoryId in idList)
                            {
                                //删除目录下的所有联系人
                                sh.Execute("DELETE FROM contacts WHERE did=" + directoryId + ";");
                                //目录记录
                                sh.Execute("DELETE FROM directory WHERE id=" + directoryId + ";");
                            }

                            conn.Close();
                        }
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// 通过递归找到所有子目录ID
        /// </summary>
        /// <param name="ids">存储子目录ID</param>
        /// <param name="directory">当前childern集</param>
        internal void GetDirectoryId(List<int> ids, SylaraIPPhoneDirectory directory)
        {
            // Pre-order walk: the directory's id is appended before its subdirectories' ids, all
            // into the one list the caller passes down the recursion.
            ids.Add(directory.Id);

            if (directory.SubDirectorys != null)
            {
                foreach (SylaraIPPhoneDirectory subDirectory in directory.SubDirectorys)
                {
                    GetDirectoryId(ids, subDirectory);
                }
            }
        }

        /// <summary>
        /// 删除联系人
        /// </summary>
        /// <param name="ids">联系人Id</param>
        /// <returns>成功/失败</returns>
        public bool DeleteContacts(List<int> ids)
        {
            // Deletes each contact by id in one transaction; ids matching no row delete nothing,
            // duplicates are harmless, and true comes back whenever no exception escapes.
            using (SQLiteConnection conn = new SQLiteConnection(SQLiteConfig.CONN_STRING))
            {
                using (SQLiteCommand cmd = new SQLiteCommand())
                {
                    conn.SetPassword(SQLiteConfig.DB_PWD);
                    conn.Open();
                    cmd.Connection = conn;
                    SQLiteHelper sh = new SQLiteHelper(cmd);
                    sh.BeginTransaction();

                    foreach (int id in ids)
                    {
                        sh.Execute("DELETE FROM contacts WHERE id=" + id + ";");
                    }

                    sh.Commit();

                    conn.Close();
                }
            }

            return true;
        }

        /// <summary>
        /// 修改电话簿目录
        /// </summary>
        /// <param name="directorys">目录对象</param>
        /// <returns>成功/失败</returns>
        public bool ModifyDirectorys(SylaraIPPhoneDirectoryList directorys)
        {
            // Updates only title and prompt, matched by id; pid, uid and create_time stay as they
            // are, so this method cannot move a directory in the tree. An object whose id matches
            // no row changes nothing.
            using (SQLiteConnection conn = new SQLiteConnection(SQLiteConfig.CONN_STRING))
            {
                using (SQLiteCommand cmd = new SQLiteCommand())
                {
                    conn.SetPassword(SQLiteConfig.DB_PWD);
                    conn.Open();
                    cmd.Connection = conn;
                    SQLiteHelper sh = new SQLiteHelper(cmd);
                    sh.BeginTransaction();

                    foreach (SylaraIPPhoneDirectory directory in directorys)
                    {
                        Dictionary<string, object> paramObj = new Dictionary<string, object>();
                        paramObj["title"] = directory.Title;
                        paramObj["prompt"] = directory.Prompt;

                        Dictionary<string, object> where = new Dictionary<string, object>();
                        where["id"] = directory.Id;
                        sh.Update("directory", paramObj, where);
                    }

                    sh.Commit();

                    conn.Close();
                }
            }

            return true;
        }

        /// <summary>
        /// 修改联系人
        /// </summary>
        /// <param name="contacts">联系人对象</param>
        /// <returns>成功/失败</returns>
        public bool ModifyContacts(List<DirectoryEntry> contacts)
        {
            // Rewrites every editable column, including did, so changing Did moves a contact to
            // another directory; id and create_time are not touched. All entries are updated in
            // one transaction.
            using (SQLiteConnection conn = new SQLiteConnection(SQLiteConfig.CONN_STRING))
            {
                using (SQLiteCommand cmd = new SQLiteCommand())
                {
                    conn.SetPassword(SQLiteConfig.DB_PWD);
                    conn.Open();
                    cmd.Connection = conn;
                    SQLiteHelper sh = new SQLiteHelper(cmd);
                    sh.BeginTransaction();

                    foreach (DirectoryEntry directoryEntry in contacts)
                    {
                        Dictionary<string, object> paramObj = new Dictionary<string, object>();

                        paramObj["name"] = directoryEntry.Name;
                        paramObj["telephone"] = directoryEntry.Telephone;
                        paramObj["mobile"] = directoryEntry.Mobile;
                        paramObj["other"] = directoryEntry.Other;
                        paramObj["ring"] = directoryEntry.Ring;
                        paramObj["grp"] = directoryEntry.Group;
                        paramObj["did"] = directoryEntry.Did;

                        Dictionary<string, object> where = new Dictionary<string, object>();
                        where["id"] = directoryEntry.Id;
                        sh.Update("contacts", paramObj, where);
                    }

                    sh.Commit();

                    conn.Close();
                }
            }

            return true;
        }

        /// <summary>
        /// 获取全部目录,取出树形结构和所有联系人
        /// </summary>
        /// <returns></returns>
        public SylaraIPPhoneDirectoryList GetDirectorys()
        {
            // Builds the full tree: every directory row is read, DataToDirectorys fills each with
            // its contacts (one extra query per directory), and SortOut links them by pid. Returns
            // null, not an empty list, when the directory table has no rows.
            SylaraIPPhoneDirectoryList directorys = null;

            using (SQLiteConnection conn = new SQLiteConnection(SQLiteConfig.CONN_STRING))
            {
                using (SQLiteCommand cmd = new SQLiteCommand())
                {
                    conn.SetPassword(SQLiteConfig.DB_PWD);
                    conn.Open();
                    cmd.Connection = conn;
                    SQLiteHelper sh = new SQLiteHelper(cmd);
                    DataTable dataTable = sh.Select("SELECT * FROM directory;");

                    if (dataTable.Rows.Count > 0)
                    {
                        List<SylaraIPPhoneDirectory> directoryList = DataToDirectorys(dataTable);

                        directorys = SortOut(directoryList);
                    }

                    conn.Close();
                }
            }

            return directorys;
        }

        /// <summary>
        /// 获取指定父目录的id目录集
        /// </summary>
        /// <returns></returns>
        public List<SylaraIPPhoneDirectory> GetDirectorysByPid(Int32 pid)
        {
            // Returns the direct children of pid as a flat list, each with its contacts but with
            // SubDirectorys unset; null when there are none. pid 0 gives the top-level
            // directories.
            List<SylaraIPPhoneDirectory> directorys = null;

            using (SQLiteConnection conn = new SQLiteConnection(SQLiteConfig.CONN_STRING))
            {
                using (SQLiteCommand cmd = new SQLiteCommand())
                {
                    conn.SetPassword(SQLiteConfig.DB_PWD);
                    conn.Open();
                    cmd.Connection = conn;
                    SQLiteHelper sh = new SQLiteHelper(cmd);
                    DataTable dataTable = sh.Select(string.Format("SELECT * FROM directory where pid={0};", pid));

                    if (dataTable.Rows.Count > 0)
                    {
                        directorys = DataToDirectorys(dataTable);
                    }

                    conn.Close();
                }
            }

            return directorys;
        }

        /// <summary>
        /// dataTable转换为目录集
        /// </summary>
        /// <param name="dataTable"></param>
        /// <returns></returns>
        private List<SylaraIPPhoneDirectory> DataToDirectorys(DataTable dataTable)
        {
            // Maps each row to a directory in row order; id, pid and uid go through int.Parse, so
            // a NULL or non-numeric value there throws FormatException.
            List<SylaraIPPhoneDirectory> directoryList = new List<SylaraIPPhoneDirectory>();

            foreach (DataRow dataRow in dataTable.Rows)
            {
                SylaraIPPhoneDirectory dir = new SylaraIPPhoneDirectory();
                dir.Id = int.Parse(dataRow["id"].ToString());
                dir.Pid = int.Parse(dataRow["pid"].ToString());
                dir.Title = dataRow["title"].ToString();
                dir.Prompt = dataRow["prompt"].ToString();
                dir.CreateTime = dataRow["create_time"].ToString();
                dir.Uid = int.Parse(dataRow["uid"].ToString());

                // One GetContacts query per row, on its own connection; a directory without
                // contacts gets null back, so its DirectoryEntries stays null rather than an empty
                // array.
                List<DirectoryEntry> directoryEntryList = GetContacts(dir.Id);
                if (directoryEntryList != null)
                {
                    dir.DirectoryEntries = directoryEntryList.ToArray();
                }

                directoryList.Add(dir);
            }

            return directoryList;
        }

        /// <summary>
        /// 目录整理合成树形菜单返回
        /// </summary>
        /// <param name="directoryList"></param>
        /// <returns></returns>
        public SylaraIPPhoneDirectoryList SortOut(List<SylaraIPPhoneDirectory> directoryList)
        {
            // Always returns a list, empty for null or empty input, so callers of SortOut never
            // get null.
            SylaraIPPhoneDirectoryList directorys = new SylaraIPPhoneDirectoryList();

            if (directoryList == null || directoryList.Count == 0)
                return directorys;

            // Compares every pair, n squared steps, and appends each directory whose Pid equals
            // another's Id to that one's SubDirectorys. The objects are shared, so linking all
            // parent-child pairs also builds the deeper levels: rows 1 (pid 0), 2 (pid 1) and 3
            // (pid 2) give 1 with child 2, which has child 3. SubDirectorys is appended to, not
            // reset, so objects that already hold children would get them twice.
            foreach (SylaraIPPhoneDirectory dir in directoryList)//遍历第一级
            {
                foreach (SylaraIPPhoneDirectory subDir in directoryList)//遍历第二级
                {
                    if (dir.Id == subDir.Pid)
                    {
                        if (dir.SubDirectorys == null)
                        {
                            dir.SubDirectorys = new SylaraIPPhoneDirectoryList();
                        }

                        dir.SubDirectorys.Add(subDir);
                    }

                }
            }

            // Only directories with Pid 0 become roots; one whose Pid matches no Id and is not 0
            // is left out of the result.
            foreach (SylaraIPPhoneDirectory dir in directoryList)//遍历第一级
            {
                if (dir.Pid == 0)
                {
                    directorys.Add(dir);
                }
            }

            return directorys;
        }

        /// <summary>
        /// 获取目录下联系人
        /// </summary>
        /// <returns></returns>
        public List<DirectoryEntry> GetContacts(int did)
        {
            // Returns the contacts of one directory only, not of its subdirectories, and null
            // rather than an empty list when no row matches.
            List<DirectoryEntry> contacts = null;

            using (SQLiteConnection conn = new SQLiteConnection(SQLiteConfig.CONN_STRING))
            {
                using (SQLiteCommand cmd = new SQLiteCommand())
                {
                    conn.SetPassword(SQLiteConfig.DB_PWD);
                    conn.Open();
                    cmd.Connection = conn;
                    SQLiteHelper sh = new SQLiteHelper(cmd);

                    string querySQL = "SELECT * FROM contacts WHERE did=" + did + ";";

                    //传入0则查询所有联系人
                    if (did == 0)
                        querySQL = "SELECT * FROM contacts";

                    DataTable dataTable = sh.Select(querySQL);

                    if (dataTable.Rows.Count > 0)
                    {
                        contacts = DataToContacts(dataTable);
                    }

                    conn.Close();
                }
            }

            return contacts;
        }

        /// <summary>
        /// 搜索联系人
        /// </summary>
        /// <param name="query">搜索条件</param>
        /// <returns>联系人集</returns>
        public List<DirectoryEntry> SearchContacts(ContactsQuery query)
        {
            // Builds one query from the escaped Condition: exact mode compares it for equality
            // with telephone, mobile and other and keeps at most one row; otherwise it is matched
            // as a substring of name, telephone, mobile, other, ring and grp. Returns null when
            // nothing matches.
            List<DirectoryEntry> contacts = null;

            using (SQLiteConnection conn = new SQLiteConnection(SQLiteConfig.CONN_STRING))
            {
                using (SQLiteCommand cmd = new SQLiteCommand())
                {
                    conn.SetPassword(SQLiteConfig.DB_PWD);
                    conn.Open();
                    cmd.Connection = conn;
                    SQLiteHelper sh = new SQLiteHelper(cmd);

                    // A null Condition becomes an empty literal, so exact mode looks for empty
                    // numbers and substring mode's '%%' matches every row with at least one
                    // non-NULL searched column.
                    string value = EscapeSql(query.Condition);
                    string condition = null;
                    if (query.ExactSearch)
                    {
                        // Name is not compared in exact mode, and LIMIT 0, 1 keeps only the first
                        // match, in no set order.
                        condition = "WHERE telephone='" + value + "' OR mobile='" + value
                            + "' OR other='" + value + "' LIMIT 0, 1";
                    }
                    else
                    {
                        // Only quotes are escaped, so a % or _ in the search text still acts as a
                        // LIKE wildcard; SQLite's LIKE ignores case for ASCII letters, e.g. 'ann'
                        // finds 'Ann'.
                        condition = "WHERE name LIKE '%" + value + "%' OR telephone LIKE '%" + value
                            + "%' OR mobile LIKE '%" + value + "%' OR other LIKE '%" + value
                            + "%' OR ring LIKE '%" + value + "%' OR grp LIKE '%" + value + "%'";
                    }

                    DataTable dataTable = sh.Select("SELECT * FROM contacts " + condition + ";");

                    if (dataTable.Rows.Count > 0)
                    {
                        contacts = DataToContacts(dataTable);
                    }

                    conn.Close();
                }
            }

            return contacts;
        }

        /// <summary>
        /// DataTable类型转联系人
        /// </summary>
        /// <param name="dataTable"></param>
        /// <returns></returns>
        private List<DirectoryEntry> DataToContacts(DataTable dataTable)
        {
            // Maps each row in order; id, did and ring must hold integers, because int.Parse
            // throws FormatException on anything else, including NULL.
            List<DirectoryEntry> contacts = new List<DirectoryEntry>();

            foreach (DataRow dataRow in dataTable.Rows)
            {
                DirectoryEntry directoryEntry = new DirectoryEntry();
                directoryEntry.Id = int.Parse(dataRow["id"].ToString());
                directoryEntry.Did = int.Parse(dataRow["did"].ToString());
                directoryEntry.Name = dataRow["name"].ToString();
                directoryEntry.Telephone = dataRow["telephone"].ToString();
                directoryEntry.Mobile = dataRow["mobile"].ToString();
                directoryEntry.Other = dataRow["other"].ToString();

                //铃声在数据库为chr类型，读取时将其转为int类型
                directoryEntry.Ring = int.Parse(dataRow["ring"].ToString());

                directoryEntry.Group = dataRow["grp"].ToString();

                directoryEntry.CreateTime = dataRow["create_time"].ToString();

                contacts.Add(directoryEntry);
            }

            return contacts;
        }

        /// <summary>
        /// 获取最新增加的目录
        /// </summary>
        /// <returns></returns>
        public SylaraIPPhoneDirectory GetLastDirectory()
        {
            // Returns the latest directory, filled with its contacts, or null when the table is
            // empty.
            SylaraIPPhoneDirectory dir = null;

            using (SQLiteConnection conn = new SQLiteConnection(SQLiteConfig.CONN_STRING))
            {
                using (SQLiteCommand cmd = new SQLiteCommand())
                {
                    conn.SetPassword(SQLiteConfig.DB_PWD);
                    conn.Open();
                    cmd.Connection = conn;
                    SQLiteHelper sh = new SQLiteHelper(cmd);

                    // "Latest" means the greatest create_time; of rows with equal timestamps, the
                    // greatest id.
                    DataTable dataTable = sh.Select("SELECT * FROM directory ORDER BY create_time DESC, id DESC LIMIT 0, 1;");

                    if (dataTable.Rows.Count > 0)
                    {
                        List<SylaraIPPhoneDirectory> dirList = DataToDirectorys(dataTable);
                        if (dirList.Count > 0)
                            dir = dirList[0];
                    }
                }

                // Close runs after the command is disposed; leaving the connection's using block
                // would close it in any case.
                conn.Close();
            }

            return dir;
        }

        /// <summary>
        /// 获取最后添加的联系人
        /// </summary>
        /// <returns></returns>
        public DirectoryEntry GetLastContact()
        {
            // Uses the same order as GetLastDirectory: newest create_time, ties broken by the
            // larger id; null when contacts is empty.
            DirectoryEntry dirEntry = null;

            using (SQLiteConnection conn = new SQLiteConnection(SQLiteConfig.CONN_STRING))
            {
                using (SQLiteCommand cmd = new SQLiteCommand())
                {
                    conn.SetPassword(SQLiteConfig.DB_PWD);
                    conn.Open();
                    cmd.Connection = conn;
                    SQLiteHelper sh = new SQLiteHelper(cmd);

                    DataTable dataTable = sh.Select("SELECT * FROM contacts ORDER BY create_time DESC, id DESC LIMIT 0, 1;");

                    if (dataTable.Rows.Count > 0)
                    {
                        List<DirectoryEntry> conList = DataToContacts(dataTable);
                        if (conList.Count > 0)
                            dirEntry = conList[0];
                    }
                }

                conn.Close();
            }

            return dirEntry;
        }

        /// <summary>
        /// 获取全部目录数量
        /// </summary>
        /// <returns></returns>
        public static int GetDirectoryCount()
        {
            // Counts by loading every directory row and taking Rows.Count, so the cost grows with
            // the table; 0 when it is empty. Static, like GetContactCount(), so it needs no
            // handler instance.
            int count = 0;

            using (SQLiteConnection conn = new SQLiteConnection(SQLiteConfig.CONN_STRING))
            {
                using (SQLiteCommand cmd = new SQLiteCommand())
                {
                    conn.SetPassword(SQLiteConfig.DB_PWD);
                    conn.Open();
                    cmd.Connection = conn;
                    SQLiteHelper sh = new SQLiteHelper(cmd);

                    DataTable dataTable = sh.Select("SELECT * FROM directory;");

                    if (dataTable.Rows.Count > 0)
                    {
                        count = dataTable.Rows.Count;
                    }
                }

                conn.Close();
            }

            return count;
        }

        /// <summary>
        /// 获取全部联系人数量
        /// </summary>
        /// <returns></returns>
        public static int GetContactCount()
        {
            // Counts all contacts the same way; the instance overload taking a directory id counts
            // a single directory.
            int count = 0;

            using (SQLiteConnection conn = new SQLiteConnection(SQLiteConfig.CONN_STRING))
            {
                using (SQLiteCommand cmd = new SQLiteCommand())
                {
                    conn.SetPassword(SQLiteConfig.DB_PWD);
                    conn.Open();
                    cmd.Connection = conn;
                    SQLiteHelper sh = new SQLiteHelper(cmd);

                    DataTable dataTable = sh.Select("SELECT * FROM contacts;");

                    if (dataTable.Rows.Count > 0)
                    {
                        count = dataTable.Rows.Count;
                    }
                }

                conn.Close();
            }

            return count;
        }

        /// <summary>
        /// 获取目录下联系人
        /// </summary>
        /// <returns></returns>
        public List<DirectoryEntry> GetContacts(int did, int start, int limit)
        {
            // One page of a directory's contacts, newest create_time first, or null when the page
            // is empty. SQLite reads LIMIT a, b as offset a, count b, so start 20 and limit 10
            // return the 21st to 30th rows. Unlike GetContacts(did), did 0 here means only
            // contacts with did 0, not all contacts.
            List<DirectoryEntry> contacts = null;

            using (SQLiteConnection conn = new SQLiteConnection(SQLiteConfig.CONN_STRING))
            {
                using (SQLiteCommand cmd = new SQLiteCommand())
                {
                    conn.SetPassword(SQLiteConfig.DB_PWD);
                    conn.Open();
                    cmd.Connection = conn;
                    SQLiteHelper sh = new SQLiteHelper(cmd);

                    string querySQL = "SELECT * FROM contacts WHERE did=" + did + " ORDER BY create_time DESC Limit "
                        + start + ", " + limit + ";";
                    DataTable dataTable = sh.Select(querySQL);

                    if (dataTable.Rows.Count > 0)
                    {
                        contacts = DataToContacts(dataTable);
                    }

                    conn.Close();
                }
            }

            return contacts;
        }

        /// <summary>
        /// 获取指定目录ID下的联系人数
        /// </summary>
        /// <returns></returns>
        public int GetContactCount(int dirId)
        {
            // Counts contacts whose did equals dirId, the same set GetContacts(did, start, limit)
            // pages through; contacts in subdirectories are not included.
            int count = 0;

            using (SQLiteConnection conn = new SQLiteConnection(SQLiteConfig.CONN_STRING))
            {
                using (SQLiteCommand cmd = new SQLiteCommand())
                {
                    conn.SetPassword(SQLiteConfig.DB_PWD);
                    conn.Open();
                    cmd.Connection = conn;

                    string querySQL = "SELECT * FROM contacts WHERE did=" + dirId + ";";
                    SQLiteHelper sh = new SQLiteHelper(cmd);
                    DataTable dataTable = sh.Select(querySQL);

                    if (dataTable.Rows.Count > 0)
                    {
                        count = dataTable.Rows.Count;
                    }
                }

                conn.Close();
            }

            return count;
        }

        /// <summary>
        /// 获取子目录记录数
        /// </summary>
        /// <param name="pId">父目录ID</param>
        /// <returns></returns>
        public int CountSubDirectories(int pId)
        {
            // Counts direct children only, the same set GetSubDirectoriesByPage pages through; 0
            // when there are none.
            int count = 0;
            using (SQLiteConnection conn = new SQLiteConnection(SQLiteConfig.CONN_STRING))
            {
                using (SQLiteCommand cmd = new SQLiteCommand())
                {
                    conn.SetPassword(SQLiteConfig.DB_PWD);
                    conn.Open();
                    cmd.Connection = conn;
                    SQLiteHelper sh = new SQLiteHelper(cmd);

                    DataTable dataTable = sh.Select("SELECT * FROM directory WHERE pid=" + pId + ";");

                    if (dataTable.Rows.Count > 0)
                    {
                        count = dataTable.Rows.Count;
                    }
                }

                conn.Close();
            }

            return count;
        }

        /// <summary>
        /// 按总局用户统计用户目录数
        /// </summary>
        /// <param name="uid">局用户索引</param>
        /// <returns></returns>
        public int CountUserDirectories(int uid)
        {
            // Counts only the top-level (pid 0) directories owned by uid, the same set
            // GetUserDirectoriesByPage pages through; subdirectories are not counted even when
            // they carry the same uid.
            int count = 0;

            using (SQLiteConnection conn = new SQLiteConnection(SQLiteConfig.CONN_STRING))
            {
                using (SQLiteCommand cmd = new SQLiteCommand())
                {
                    conn.SetPassword(SQLiteConfig.DB_PWD);
                    conn.Open();
                    cmd.Connection = conn;
                    SQLiteHelper sh = new SQLiteHelper(cmd);

                    string sql = "SELECT * FROM directory WHERE pid=0 AND uid=" + uid + ";";

                    DataTable dataTable = sh.Select(sql);

                    if (dataTable.Rows.Count > 0)
                    {
                        count = dataTable.Rows.Count;
                    }
                }

                conn.Close();
            }

            return count;
        }

        /// <summary>
        /// 获取子目录
        /// </summary>
        /// <returns></returns>
        public SylaraIPPhoneDirectoryList GetSubDirectoriesByPage(int pId, int start, int limit)
        {
            // Returns one page of pId's direct children, newest first, each with contacts but
            // without SubDirectorys; null, not an empty list, when the page holds no rows, e.g.
            // when start is past the count.
            SylaraIPPhoneDirectoryList directorys = null;

            using (SQLiteConnection conn = new SQLiteConnection(SQLiteConfig.CONN_STRING))
            {
                using (SQLiteCommand cmd = new SQLiteCommand())
                {
                    conn.SetPassword(SQLiteConfig.DB_PWD);
                    conn.Open();
                    cmd.Connection = conn;

                    string querySQL = "SELECT * FROM directory WHERE pid=" + pId + " ORDER BY create_time DESC Limit "
                        + start + ", " + limit + ";";
                    SQLiteHelper sh = new SQLiteHelper(cmd);
                    DataTable dataTable = sh.Select(querySQL);

                    if (dataTable.Rows.Count > 0)
                    {
                        directorys = new SylaraIPPhoneDirectoryList();
                        List<SylaraIPPhoneDirectory> dirList = DataToDirectorys(dataTable);
                        foreach (SylaraIPPhoneDirectory dir in dirList)
                        {
                            directorys.Add(dir);
                        }
                    }

                    conn.Close();
                }
            }

            return directorys;
        }

        /// <summary>
        /// 按总局用户查询用户目录,带分页
        /// </summary>
        /// <param name="uid">局用户ID</param>
        /// <param name="start">起始记录</param>
        /// <param name="limit">查询记录数</param>
        /// <returns></returns>
        public SylaraIPPhoneDirectoryList GetUserDirectoriesByPage(int uid, int start, int limit)
        {
            // Same paging over uid's top-level directories; e.g. start 0 with limit 10 gives the
            // ten newest.
            SylaraIPPhoneDirectoryList directorys = null;

            using (SQLiteConnection conn = new SQLiteConnection(SQLiteConfig.CONN_STRING))
            {
                using (SQLiteCommand cmd = new SQLiteCommand())
                {
                    conn.SetPassword(SQLiteConfig.DB_PWD);
                    conn.Open();
                    cmd.Connection = conn;

                    string querySQL = "SELECT * FROM directory WHERE uid=" + uid + " AND pid=0 ORDER BY create_time DESC"
                        + " Limit " + start + ", " + limit + ";";
                    SQLiteHelper sh = new SQLiteHelper(cmd);
                    DataTable dataTable = sh.Select(querySQL);

                    if (dataTable.Rows.Count > 0)
                    {
                        directorys = new SylaraIPPhoneDirectoryList();
                        List<SylaraIPPhoneDirectory> dirList = DataToDirectorys(dataTable);
                        foreach (SylaraIPPhoneDirectory dir in dirList)
                        {
                            directorys.Add(dir);
                        }
                    }

                    conn.Close();
                }
            }

            return directorys;
        }

        /// <summary>
        /// 查询用户下的目录
        /// </summary>
        /// <param name="uid"></param>
        /// <param name="dirName"></param>
        /// <returns></returns>
         public SylaraIPPhoneDirectory GetDirectoryByUid(int uid, string dirName)
         {
             // Looks up a directory of uid whose prompt, not title, equals dirName exactly; a null
             // dirName becomes prompt='' after concatenation. Returns null when nothing matches.
             SylaraIPPhoneDirectory dir = null;

             using (SQLiteConnection conn = new SQLiteConnection(SQLiteConfig.CONN_STRING))
             {
                 using (SQLiteCommand cmd = new SQLiteCommand())
                 {
                     conn.SetPassword(SQLiteConfig.DB_PWD);
                     conn.Open();
                     cmd.Connection = conn;

                     string querySQL = "SELECT * FROM directory WHERE uid=" + uid + " AND prompt=" + "'" + EscapeSql(dirName) + "'" + ";";

                     SQLiteHelper sh = new SQLiteHelper(cmd);
                     DataTable dataTable = sh.Select(querySQL);

                     if (dataTable.Rows.Count > 0)
                     {
                         List<SylaraIPPhoneDirectory> dirs = DataToDirectorys(dataTable);
                         // With several matches the first row returned is taken; the query has no
                         // ORDER BY, so which one is not fixed.
                         if (dirs != null && dirs.Count > 0)
                             dir = dirs[0];
                     }

                     conn.Close();
                 }
             }

             return dir;
         }

         /// <summary>
         /// 查询用户下的全部目录
         /// </summary>
         /// <param name="uid">用户ID</param>
         /// <returns></returns>
         public List<SylaraIPPhoneDirectory> GetUserDirectorys(int uid)
         {
             // Returns every directory owned by uid at any depth as a flat list, each with its
             // contacts and with SubDirectorys unset; null when uid owns none.
             List<SylaraIPPhoneDirectory> dirs = null;

             using (SQLiteConnection conn = new SQLiteConnection(SQLiteConfig.CONN_STRING))
             {
                 using (SQLiteCommand cmd = new SQLiteCommand())
                 {
                     conn.SetPassword(SQLiteConfig.DB_PWD);
                     conn.Open();
                     cmd.Connection = conn;

                     string querySQL = "SELECT * FROM directory WHERE uid=" + uid + ";";
                     SQLiteHelper sh = new SQLiteHelper(cmd);
                     DataTable dataTable = sh.Select(querySQL);

                     if (dataTable.Rows.Count > 0)
                     {
                         dirs = DataToDirectorys(dataTable);
                     }

                     conn.Close();
                 }
             }

             return dirs;
         }
    }
}
