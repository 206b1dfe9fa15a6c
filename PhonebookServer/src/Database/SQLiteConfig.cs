/*
 * Holds the database settings: name, version, creation time and initialised flag are read from and
 * written to the application config through ConfigUtil, and the file path and connection string
 * are built from them. The password depends on whether SQLiteHelper reports encryption support.
 * Each table schema is built as a SQLiteTable with columns and foreign keys, and the four are
 * gathered once into TBLS. SQLiteManager walks TBLS to create the tables after it has set the
 * password on a new file.
 */
using PhonebookServer.Utils;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace PhonebookServer.Database
{
    internal class SQLiteConfig
    {
        /**
         * 数据库密码
         */
        public static string DB_PWD
        {
            get
            {
                // 更新频繁、保密要求高
                // null where the SQLite library has no encryption (Linux): SetPassword(null)
                // then opens the database unencrypted.
                return SQLiteHelper.EncryptionSupported ? "DB_PASSWORD_PLACEHOLDER" : null;
            }
        }

        /**
         * 数据库文件名
         */
        public static string DB_NAME
        {
            get
            {
                // 更新频繁, 保密要求低
                return ConfigUtil.GetAppConfig("DB_NAME");
            }
        }

        /**
         * 数据库版本
         */
        public static float DB_VER
        {
            // float.Parse throws when the DB_VER key is missing or not a number; it uses the
            // current culture, as does ToString in the setter, so a written value reads back the
            // same way.
            get
            {
                // 更新不频繁, 保密要求低
                return float.Parse(ConfigUtil.GetAppConfig("DB_VER"));
            }
            set
            {
                ConfigUtil.SetAppConfig("DB_VER", value.ToString());
            }
        }

        /**
         * 数据库创建时间
         */
        public static string CREATE_TIME
        {
            get
            {
                // 数据库创建一次，之后不再改变
                return ConfigUtil.GetAppConfig("CREATE_TIME");
            }
            set
            {
                // OnCreate passes DateTime.Now formatted in the current culture, and ToString on a
                // string returns it unchanged.
                ConfigUtil.SetAppConfig("CREATE_TIME", value.ToString());
            }
        }

        /// <summary>
        /// 获得当前程序安装路径
        /// </summary>
        /// <returns></returns>
        public static string GetAppPath()
        {
            // The program's own folder; under Mono the process's main module is mono itself.
            string directory = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\', '/');
            // Trailing slashes and backslashes are trimmed, so the result never ends in a
            // separator and DB_FILE relies on DB_PATH to start with one.
            return directory;
        }

        /**
         * 数据库文件存放位置
         */
        public static string DB_FILE
        {
            get
            {
                // Plain concatenation with no separators added: base directory /opt/pb/ trimmed to
                // /opt/pb, DB_PATH /data/ and DB_NAME phone.db give /opt/pb/data/phone.db, so
                // DB_PATH must also end with a separator.
                return GetAppPath() + ConfigUtil.GetAppConfig("DB_PATH") + DB_NAME;
            }
        }

        /**
         * 数据库是否已经初始化
         */
        public static bool DB_INITED
        {
            get
            {
                // Only the exact text false reads as false; a missing key or any other value reads
                // as true.
                return ConfigUtil.GetAppConfig("DB_INITED") == "false" ? false : true;
            }
            set
            {
                ConfigUtil.SetAppConfig("DB_INITED", value ? "true" : "false");
            }
        }

        public static string CONN_STRING
        {
            get{
                // Carries only the file path; CreateTables applies the password separately through
                // SetPassword before Open.
                return string.Format("data source={0}", DB_FILE);
            }
        }

        public static string GenerateConnString(string dbFile)
        {
            return string.Format("data source={0}", dbFile);
        }

        /**
         * define the database table(s) here
         */
        private static SQLiteTable TBL_DIRECTORY
        {
            // Each table property builds a fresh SQLiteTable on every read, while TBLS keeps the
            // instances made when the class is first used.
            get
            {
                // 建立数据表
                SQLiteTable directory = new SQLiteTable("directory");
                directory.Columns.Add(new SQLiteColumn("id", true));
                directory.Columns.Add(new SQLiteColumn("pid", ColType.Integer)); // 父目录
                directory.Columns.Add(new SQLiteColumn("title", ColType.Text));
                directory.Columns.Add(new SQLiteColumn("prompt", ColType.Text, false, false, true));
                // The default is an SQLite expression evaluated at insert time, filling in the
                // local date and time when the insert leaves the column out.
                directory.Columns.Add(new SQLiteColumn("create_time", ColType.DateTime, false, false, false, false, "(DATETIME('NOW', 'LOCALTIME'))"));
                directory.Columns.Add(new SQLiteColumn("uid", ColType.Integer));
                // Links uid to account.id; the inner dictionary maps referenced table to
                // referenced column.
                directory.SetForeignKey("uid", new Dictionary<string, string> {
                            { "account", "id"},
                        });

                return directory;
            }
        }

        private static SQLiteTable TBL_CONTACTS
        {
            get
            {
                // 建立数据表
                SQLiteTable contacts = new SQLiteTable("contacts");
                contacts.Columns.Add(new SQLiteColumn("id", true));
                contacts.Columns.Add(new SQLiteColumn("did", ColType.Integer, false, false, true)); // 组编号
                contacts.Columns.Add(new SQLiteColumn("name", ColType.Text, false, false, true));
                contacts.Columns.Add(new SQLiteColumn("telephone", ColType.Text, false, false, true));
                contacts.Columns.Add(new SQLiteColumn("mobile", ColType.Text));
                contacts.Columns.Add(new SQLiteColumn("other", ColType.Text));
                contacts.Columns.Add(new SQLiteColumn("ring", ColType.Integer, false, false, true));
                contacts.Columns.Add(new SQLiteColumn("grp", ColType.Text, false, false, false)); // 所属组
                contacts.Columns.Add(new SQLiteColumn("create_time", ColType.DateTime, false, false, false, false, "(DATETIME('NOW', 'LOCALTIME'))"));
                // A contact points to its directory row through did, and a directory row points to
                // its account through uid.
                contacts.SetForeignKey("did", new Dictionary<string, string> {
                            { "directory", "id"},
                        });

                return contacts;
            }
        }

        private static SQLiteTable TBL_LOG
        {
            get
            {
                SQLiteTable log = new SQLiteTable("log");
                log.Columns.Add(new SQLiteColumn("id", true));
                log.Columns.Add(new SQLiteColumn("action", ColType.Text));
                log.Columns.Add(new SQLiteColumn("remark", ColType.Text));
                log.Columns.Add(new SQLiteColumn("parameter", ColType.Text));
                log.Columns.Add(new SQLiteColumn("time", ColType.DateTime, false, false, false, false, "(DATETIME('NOW', 'LOCALTIME'))"));
                log.Columns.Add(new SQLiteColumn("uid", ColType.Integer));
                log.SetForeignKey("uid", new Dictionary<string, string> {
                            { "account", "id"},
                        });

                return log;
            }
        }

        private static SQLiteTable TBL_ACCOUNT
        {
            get
            {
                SQLiteTable account = new SQLiteTable("account");
                account.Columns.Add(new SQLiteColumn("id", true));
                account.Columns.Add(new SQLiteColumn("username", ColType.Text, false, false, true, true));
                account.Columns.Add(new SQLiteColumn("password", ColType.BLOB, false, false, true));
                account.Columns.Add(new SQLiteColumn("create_time", ColType.DateTime, false, false, false, false, "(DATETIME('NOW', 'LOCALTIME'))"));
                return account;
            }
        }

        /// <summary>
        /// Account comes first and directory before contacts, so each table named by a foreign key
        /// precedes the tables that point at it; SQLiteManager creates them in this order.
        /// </summary>
        public static SQLiteTable[] TBLS = { TBL_ACCOUNT, TBL_DIRECTORY, TBL_CONTACTS, TBL_LOG };

    }
}
