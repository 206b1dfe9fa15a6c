/*
 * Records and manages operation log rows in the password-protected SQLite log table. LogInfo holds
 * one row. Each static LogInfoHandler method opens its own connection, sets the password, runs its
 * statements through SQLiteHelper and closes the connection. Adding, modifying and deleting run
 * inside a BeginTransaction/Commit pair; reading does not. None of these methods catch exceptions,
 * so a database error reaches the caller.
 */
using System.Collections.Generic;

using PhonebookServer.Database;
using System.Data;
using System.Data.SQLite;

namespace PhonebookServer.DataAPI
{
    /// <summary>
    /// 操作日志记录
    /// </summary>
    public class LogInfo
    {
        public int Id { get; set; }

        public string Action { get; set; }

        public string CreateTime { get; set; }

        public string Remark { get; set; }

        public string Parameter { get; set; }

        /// <summary>
        /// dateTime is stored in CreateTime; GetLogInfos passes the log table's time column here.
        /// </summary>
        public LogInfo(int id, string action, string dateTime, string remark, string parameter)
        {
            Id = id;
            Action = action;
            CreateTime = dateTime;
            Remark = remark;
            Parameter = parameter;
        }
    }

    /// <summary>
    /// 操作日志记录接口
    /// </summary>
    public class LogInfoHandler
    {
        /// <summary>
        /// Writes only the action and parameter columns; this method does not set the row's id,
        /// time or remark.
        /// </summary>
        public static void AddLog(string action, string parameter)
        {
            using (SQLiteConnection connection = new SQLiteConnection(SQLiteConfig.CONN_STRING))
            {
                using (SQLiteCommand cmd = new SQLiteCommand())
                {
                    connection.SetPassword(SQLiteConfig.DB_PWD);
                    connection.Open();
                    cmd.Connection = connection;
                    var dbHelper = new SQLiteHelper(cmd);
                    // The insert runs inside a transaction that is committed before the connection
                    // closes. If Insert throws, Commit is skipped and the exception leaves the
                    // method.
                    dbHelper.BeginTransaction();
                    var val = new Dictionary<string, object>();
                    val["action"] = action;
                    val["parameter"] = parameter;
                    dbHelper.Insert("log", val);
                    dbHelper.Commit();
                    connection.Close();
                }
            }
        }

        /// <summary>
        /// Rows come back newest first, ordered by the time column. Unlike AccountModel, an empty
        /// table gives an empty list, not null.
        /// </summary>
        public static List<LogInfo> GetLogInfos()
        {
            List<LogInfo> logInfos = new List<LogInfo>();
            using (SQLiteConnection connection = new SQLiteConnection(SQLiteConfig.CONN_STRING))
            {
                using (SQLiteCommand cmd = new SQLiteCommand())
                {
                    connection.SetPassword(SQLiteConfig.DB_PWD);
                    connection.Open();
                    cmd.Connection = connection;
                    var dbHelper = new SQLiteHelper(cmd);
                    DataTable table = dbHelper.Select("SELECT * FROM log order by time desc;");
                    if (table.Rows.Count > 0)
                    {
                        foreach (DataRow row in table.Rows)
                        {
                            // Every column is converted with ToString, so a NULL remark or
                            // parameter becomes an empty string rather than null.
                            LogInfo log = new LogInfo(
                                int.Parse(row["id"].ToString()),
                                row["action"].ToString(),
                                row["time"].ToString(),
                                row["remark"].ToString(),
                                row["parameter"].ToString());
                            logInfos.Add(log);
                        }
                    }
                    connection.Close();
                }
            }
            return logInfos;
        }

        /// <summary>
        /// Changes only the remark column of the row whose id is log.Id; Action and Parameter on
        /// the passed object are ignored.
        /// </summary>
        public static void ModifyLog(LogInfo log)
        {
            using (SQLiteConnection connection = new SQLiteConnection(SQLiteConfig.CONN_STRING))
            {
                using (SQLiteCommand cmd = new SQLiteCommand())
                {
                    connection.SetPassword(SQLiteConfig.DB_PWD);
                    connection.Open();
                    cmd.Connection = connection;
                    var dbHelper = new SQLiteHelper(cmd);
                    dbHelper.BeginTransaction();
                    var val = new Dictionary<string, object>();
                    val["remark"] = log.Remark;
                    var where = new Dictionary<string, object>();
                    where["id"] = log.Id;
                    dbHelper.Update("log", val, where);
                    dbHelper.Commit();
                    connection.Close();
                }
            }
        }

        /// <summary>
        /// All ids are deleted in one transaction, with one DELETE statement per id. An id with no
        /// matching row deletes nothing, and an empty list commits a transaction that holds no
        /// statements.
        /// </summary>
        public static void DeleteLogs(List<int> ids)
        {
            using (SQLiteConnection connection = new SQLiteConnection(SQLiteConfig.CONN_STRING))
            {
                using (SQLiteCommand cmd = new SQLiteCommand())
                {
                    connection.SetPassword(SQLiteConfig.DB_PWD);
                    connection.Open();
                    cmd.Connection = connection;
                    var dbHelper = new SQLiteHelper(cmd);
                    dbHelper.BeginTransaction();
                    foreach (int id in ids)
                    {
                        dbHelper.Execute("DELETE FROM log WHERE id='" + id + "';");
                    }
                    dbHelper.Commit();
                    connection.Close();
                }
            }
        }

        /// <summary>
        /// Removes every row of the log table with a single statement inside a transaction; the
        /// table itself remains.
        /// </summary>
        public static void DeleteAllLogs()
        {
            using (SQLiteConnection connection = new SQLiteConnection(SQLiteConfig.CONN_STRING))
            {
                using (SQLiteCommand cmd = new SQLiteCommand())
                {
                    connection.SetPassword(SQLiteConfig.DB_PWD);
                    connection.Open();
                    cmd.Connection = connection;
                    var dbHelper = new SQLiteHelper(cmd);
                    dbHelper.BeginTransaction();
                    dbHelper.Execute("DELETE FROM log;");
                    dbHelper.Commit();
                    connection.Close();
                }
            }
        }
    }
}
