/*
 * Describes one table to create: its name, columns, and foreign keys mapping a local column to
 * referenced table and column.
 */
using System.Collections.Generic;

namespace PhonebookServer.Database
{
    public class SQLiteTable
    {
        public SQLiteTable(string name)
        {
            TableName = name;
        }

        /// <summary>
        /// Dictionary.Add throws if the same column is given twice.
        /// </summary>
        public void SetForeignKey(string colCond, Dictionary<string,string> keyTbl)
        {
            ForeignKey.Add(colCond, keyTbl);
        }

        public string TableName = "";

        public SQLiteColumnList Columns = new SQLiteColumnList();

        public Dictionary<string, Dictionary<string,string>> ForeignKey = new Dictionary<string, Dictionary<string, string>>();
    }
}
