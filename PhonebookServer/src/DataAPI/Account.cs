/*
 * Stores and reads user accounts in the password-protected SQLite account table. Account holds one
 * row, and AccountModel opens a fresh connection for each call, setting the database password
 * before opening it. Writes go through SQLiteHelper and return false if anything inside their try
 * block throws. Reads go through one of two private ExecuteQuery overloads, one without a
 * parameter and one with a bound parameter, and then DataTableToAccounts turns each row into an
 * Account. A failed query and an empty result both come back as null, so callers check for null
 * rather than for an empty list.
 */
using System.Collections.Generic;

using PhonebookServer.Database;
using System.Data;
using System.Data.SQLite;

namespace PhonebookServer.DataAPI
{
    /// <summary>
    /// 用户帐号
    /// </summary>
    public class Account
    {
        public int Id { get; set; }

        public string Username { get; set; }

        /// <summary>
        /// Raw bytes from the password column; DataTableToAccounts leaves this null when the stored
        /// value is not a byte array.
        /// </summary>
        public byte[] Password { get; set; }

        /// <summary>
        /// Filled from the text form of the create_time column; AddAccount does not write it.
        /// </summary>
        public string CreateTime { get; set; }
    }

    public class AccountModel
    {
        /// <summary>
        /// Inserts one row with only the username and password, so any Id or CreateTime on the
        /// passed Account is ignored. Returns true once the insert call returns, and false if
        /// anything inside the try block throws.
        /// </summary>
        public bool AddAccount(Account account)
        {
            bool result = false;
            using (SQLiteConnection connection = new SQLiteConnection(SQLiteConfig.CONN_STRING))
            {
                using (SQLiteCommand cmd = new SQLiteCommand())
                {
                    // The password is set before Open so the connection can read the protected
                    // database; every method in this file repeats this pair in the same order.
                    connection.SetPassword(SQLiteConfig.DB_PWD);
                    connection.Open();
                    cmd.Connection = connection;
                    var val = new Dictionary<string, object>();
                    val["username"] = account.Username;
                    val["password"] = account.Password;
                    SQLiteHelper dbHelper = new SQLiteHelper(cmd);
                    try
                    {
                        dbHelper.Insert("account", val);
                        result = true;
                    }
                    catch
                    { }
                }
                connection.Close();
            }
            return result;
        }

        /// <summary>
        /// Sets a new password on the rows whose username equals userName. True means only that the
        /// update call did not throw; the number of rows changed is not checked here.
        /// </summary>
        public bool UpdateAccount(string userName, byte[] password)
        {
            bool result = false;
            using (SQLiteConnection connection = new SQLiteConnection(SQLiteConfig.CONN_STRING))
            {
                using (SQLiteCommand cmd = new SQLiteCommand())
                {
                    connection.SetPassword(SQLiteConfig.DB_PWD);
                    connection.Open();
                    cmd.Connection = connection;
                    var val = new Dictionary<string, object>();
                    val["password"] = password;
                    var where = new Dictionary<string, object>();
                    where["username"] = userName;
                    SQLiteHelper dbHelper = new SQLiteHelper(cmd);
                    try
                    {
                        dbHelper.Update("account", val, where);
                        result = true;
                    }
                    catch
                    { }
                }
                connection.Close();
            }
            return result;
        }

        /// <summary>
        /// Looks up an exact username through the parameterized ExecuteQuery overload. If several
        /// rows match, only the first returned row is used; no match or a failed query gives null.
        /// </summary>
        public Account GetAccountByName(string username)
        {
            var query = "SELECT * FROM account WHERE username = @username;";
            DataTable table = ExecuteQuery(query, new SQLiteParameter("@username", username));
            List<Account> accountList = DataTableToAccounts(table);
            if (accountList != null && accountList.Count > 0)
                return accountList[0];
            return null;
        }

        /// <summary>
        /// Returns null, not an empty list, when the table has no rows or the query fails, because
        /// DataTableToAccounts maps both cases to null.
        /// </summary>
        public List<Account> GetAllAccounts()
        {
            var query = "SELECT * FROM account;";
            DataTable table = ExecuteQuery(query);
            return DataTableToAccounts(table);
        }

        /// <summary>
        /// limit 1 keeps at most one row; with no ORDER BY, SQLite decides which row comes first.
        /// </summary>
        public Account GetFirstAccount()
        {
            string query = string.Format(" select * from account limit 1;");
            DataTable table = ExecuteQuery(query);
            List<Account> accountList = DataTableToAccounts(table);
            if (accountList != null && accountList.Count > 0)
                return accountList[0];
            return null;
        }

        /// <summary>
        /// Overload for queries without parameters. Any exception from the select leaves the result
        /// null, which callers treat the same as no rows.
        /// </summary>
        private System.Data.DataTable ExecuteQuery(string query)
        {
            System.Data.DataTable result = null;
            using (SQLiteConnection connection = new SQLiteConnection(SQLiteConfig.CONN_STRING))
            {
                using (SQLiteCommand cmd = new SQLiteCommand())
                {
                    connection.SetPassword(SQLiteConfig.DB_PWD);
                    connection.Open();
                    cmd.Connection = connection;
                    SQLiteHelper dbHelper = new SQLiteHelper(cmd);
                    try
                    {
                        result = dbHelper.Select(query);
                    }
                    catch
                    { }
                }
                connection.Close();
            }
            return result;
        }

        /// <summary>
        /// Binds the single parameter to the command and fills a DataTable through
        /// SQLiteDataAdapter rather than SQLiteHelper. The result is assigned only after Fill
        /// completes, so a failure returns null instead of a partly filled table.
        /// </summary>
        private System.Data.DataTable ExecuteQuery(string query, SQLiteParameter parameter)
        {
            System.Data.DataTable result = null;
            using (SQLiteConnection connection = new SQLiteConnection(SQLiteConfig.CONN_STRING))
            {
                using (SQLiteCommand cmd = new SQLiteCommand(query, connection))
                {
                    connection.SetPassword(SQLiteConfig.DB_PWD);
                    connection.Open();
                    cmd.Parameters.Add(parameter);
                    try
                    {
                        using (SQLiteDataAdapter adapter = new SQLiteDataAdapter(cmd))
                        {
                            System.Data.DataTable table = new System.Data.DataTable();
                            adapter.Fill(table);
                            result = table;
                        }
                    }
                    catch
                    { }
                }
                connection.Close();
            }
            return result;
        }

        /// <summary>
        /// Reads columns by name, so the result set must contain id, username, password and
        /// create_time. The id is parsed from its text form: a stored 7 becomes "7" and then 7.
        /// </summary>
        private List<Account> DataTableToAccounts(System.Data.DataTable table)
        {
            if (table == null || table.Rows == null || table.Rows.Count == 0)
                return null;
            List<Account> accountList = new List<Account>();
            foreach (System.Data.DataRow row in table.Rows)
            {
                Account account = new Account();
                account.Id = int.Parse(row["id"].ToString());
                account.Username = row["username"].ToString();
                account.Password = row["password"] as byte[];
                account.CreateTime = row["create_time"].ToString();
                accountList.Add(account);
            }
            return accountList;
        }
    }
}
