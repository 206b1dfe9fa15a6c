using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Linq;
using System.Text;

namespace PhonebookServer.Database
{
    /// <summary>
    /// SQL helper on an open connection's command: table creation, parameterised insert and
    /// update, queries into a DataTable, and one transaction at a time.
    /// </summary>
    public class SQLiteHelper
    {
        private SQLiteCommand _cmd = null;

        private static bool? _encryptionSupported = null;

        public SQLiteHelper(SQLiteCommand command)
        {
            _cmd = command;
        }

        /// <summary>
        /// Whether the SQLite library has encryption (SetPassword/ChangePassword). The Linux build
        /// of System.Data.SQLite has none: opening a connection with a password then fails with
        /// EntryPointNotFoundException (sqlite3_key), so the database is kept unencrypted there.
        /// </summary>
        public static bool EncryptionSupported
        {
            get
            {
                if (_encryptionSupported == null)
                {
                    bool supported = true;
                    try
                    {
                        using (SQLiteConnection conn = new SQLiteConnection("data source=:memory:"))
                        {
                            conn.SetPassword("probe");
                            conn.Open();
                            conn.Close();
                        }
                    }
                    catch (EntryPointNotFoundException)
                    {
                        supported = false;
                    }
                    catch (Exception)
                    {
                        // The key function exists; it only refused the in-memory database.
                    }
                    _encryptionSupported = supported;
                }
                return _encryptionSupported.Value;
            }
        }

        public void BeginTransaction()
        {
            _cmd.Transaction = _cmd.Connection.BeginTransaction();
        }

        public void Commit()
        {
            if (_cmd.Transaction != null)
            {
                _cmd.Transaction.Commit();
                _cmd.Transaction = null;
            }
        }

        /// <summary>
        /// CREATE TABLE IF NOT EXISTS from the table definition, with its foreign keys.
        /// </summary>
        public void CreateTable(SQLiteTable table)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("CREATE TABLE IF NOT EXISTS `").Append(table.TableName).Append("` (");
            List<string> defs = new List<string>();
            foreach (SQLiteColumn col in table.Columns)
            {
                StringBuilder def = new StringBuilder();
                def.Append("`").Append(col.ColumnName).Append("` ").Append(ColTypeName(col.ColDataType));
                if (col.PrimaryKey)
                {
                    def.Append(" PRIMARY KEY");
                    if (col.AutoIncrement)
                        def.Append(" AUTOINCREMENT");
                }
                if (col.NotNull)
                    def.Append(" NOT NULL");
                if (col.Unique)
                    def.Append(" UNIQUE");
                if (col.DefaultValue != null)
                    def.Append(" DEFAULT ").Append(col.DefaultValue);
                defs.Add(def.ToString());
            }
            foreach (KeyValuePair<string, Dictionary<string, string>> fk in table.ForeignKey)
            {
                foreach (KeyValuePair<string, string> reference in fk.Value)
                {
                    defs.Add("FOREIGN KEY(`" + fk.Key + "`) REFERENCES `" + reference.Key + "`(`" + reference.Value + "`)");
                }
            }
            sb.Append(string.Join(", ", defs)).Append(");");
            Execute(sb.ToString());
        }

        /// <summary>
        /// Inserts one row; the values are bound as parameters (null is stored as NULL).
        /// </summary>
        public void Insert(string tableName, Dictionary<string, object> values)
        {
            List<string> cols = values.Keys.ToList();
            string sql = "INSERT INTO `" + tableName + "` (" + string.Join(", ", cols.Select(c => "`" + c + "`"))
                + ") VALUES (" + string.Join(", ", cols.Select((c, i) => "@v" + i)) + ");";
            _cmd.Parameters.Clear();
            for (int i = 0; i < cols.Count; i++)
            {
                _cmd.Parameters.AddWithValue("@v" + i, values[cols[i]] ?? DBNull.Value);
            }
            Run(sql);
        }

        /// <summary>
        /// Updates the rows matching every condition of where (joined by AND); values and
        /// conditions are bound as parameters.
        /// </summary>
        public void Update(string tableName, Dictionary<string, object> values, Dictionary<string, object> where)
        {
            List<string> cols = values.Keys.ToList();
            List<string> conds = where == null ? new List<string>() : where.Keys.ToList();
            string sql = "UPDATE `" + tableName + "` SET " + string.Join(", ", cols.Select((c, i) => "`" + c + "`=@v" + i));
            if (conds.Count > 0)
                sql += " WHERE " + string.Join(" AND ", conds.Select((c, i) => "`" + c + "`=@w" + i));
            sql += ";";
            _cmd.Parameters.Clear();
            for (int i = 0; i < cols.Count; i++)
            {
                _cmd.Parameters.AddWithValue("@v" + i, values[cols[i]] ?? DBNull.Value);
            }
            for (int i = 0; i < conds.Count; i++)
            {
                _cmd.Parameters.AddWithValue("@w" + i, where[conds[i]] ?? DBNull.Value);
            }
            Run(sql);
        }

        /// <summary>
        /// Runs a query; the rows come back in a DataTable (empty when none).
        /// </summary>
        public DataTable Select(string sql)
        {
            _cmd.Parameters.Clear();
            _cmd.CommandText = sql;
            DataTable table = new DataTable();
            using (SQLiteDataAdapter adapter = new SQLiteDataAdapter(_cmd))
            {
                adapter.Fill(table);
            }
            return table;
        }

        /// <summary>
        /// Runs a statement; the number of rows it changed.
        /// </summary>
        public int Execute(string sql)
        {
            _cmd.Parameters.Clear();
            return Run(sql);
        }

        private int Run(string sql)
        {
            _cmd.CommandText = sql;
            return _cmd.ExecuteNonQuery();
        }

        private static string ColTypeName(ColType type)
        {
            switch (type)
            {
                case ColType.Integer:
                    return "INTEGER";
                case ColType.DateTime:
                    return "DATETIME";
                case ColType.BLOB:
                    return "BLOB";
                default:
                    return "TEXT";
            }
        }
    }
}
