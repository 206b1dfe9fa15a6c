using System.Collections.Generic;

namespace PhonebookServer.Database
{
    /// <summary>
    /// 字段类型
    /// </summary>
    public enum ColType
    {
        Integer,
        Text,
        DateTime,
        BLOB
    }

    /// <summary>
    /// 数据表字段定义
    /// </summary>
    public class SQLiteColumn
    {
        public string ColumnName = "";

        public ColType ColDataType = ColType.Text;

        public bool PrimaryKey = false;

        public bool AutoIncrement = false;

        public bool NotNull = false;

        public bool Unique = false;

        /// <summary>
        /// SQL expression or literal written after DEFAULT; null for none.
        /// </summary>
        public string DefaultValue = null;

        /// <summary>
        /// An integer primary key column; autoIncrement makes it AUTOINCREMENT.
        /// </summary>
        public SQLiteColumn(string colName, bool autoIncrement)
        {
            ColumnName = colName;
            ColDataType = ColType.Integer;
            PrimaryKey = true;
            AutoIncrement = autoIncrement;
        }

        public SQLiteColumn(string colName, ColType colDataType, bool primaryKey = false, bool autoIncrement = false,
            bool notNull = false, bool unique = false, string defaultValue = null)
        {
            ColumnName = colName;
            ColDataType = colDataType;
            PrimaryKey = primaryKey;
            AutoIncrement = autoIncrement;
            NotNull = notNull;
            Unique = unique;
            DefaultValue = defaultValue;
        }
    }

    /// <summary>
    /// 字段列表
    /// </summary>
    public class SQLiteColumnList : List<SQLiteColumn>
    {
    }
}
