using PhonebookServer.Utils;
using System;
using System.Data.SQLite;

namespace PhonebookServer.Database
{
    internal class SQLiteManager
    {
        private const float DB_VER = 2.0f;

        /// <summary>
        /// get database version
        /// </summary>
        /// <returns></returns>
        public float GetDbVersion()
        {
            return DB_VER;
        }

        /// <summary>
        /// create database
        /// </summary>
        public void OnCreate()
        {
            /* create password protected sqlite file first */
            using (SQLiteConnection conn = new SQLiteConnection())
            {
                SQLiteConnectionStringBuilder connStr = new SQLiteConnectionStringBuilder();
                connStr.DataSource = SQLiteConfig.DB_FILE;
                conn.ConnectionString = connStr.ToString();
                conn.Open();
                // Without encryption (Linux) there is no password to set.
                if (SQLiteConfig.DB_PWD != null)
                    conn.ChangePassword(SQLiteConfig.DB_PWD);
                connStr.Clear();
                conn.Close();
            }
            
            // set version
            SQLiteConfig.DB_VER = GetDbVersion();
            // set create time
            SQLiteConfig.CREATE_TIME = DateTime.Now.ToString();

            // create tables
            this.CreateTables();

            // mark database has been initted
            SQLiteConfig.DB_INITED = true;
        }

        private void CreateTables()
        {
            // Connect the database, with password
            using (SQLiteConnection conn = new SQLiteConnection(SQLiteConfig.CONN_STRING))
            using (SQLiteCommand cmd = new SQLiteCommand())
            {
                conn.SetPassword(SQLiteConfig.DB_PWD);
                conn.Open();
                cmd.Connection = conn;
                SQLiteHelper sh = new SQLiteHelper(cmd);

                // create each table
                foreach (SQLiteTable tbl in SQLiteConfig.TBLS)
                {
                    sh.CreateTable(tbl);
                }

                conn.Close();
            }
        }


        /// <summary>
        /// upgrade database
        /// </summary>
        public void OnUpgrade()
        {
        }

    }
}
