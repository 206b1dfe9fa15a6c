/*
 * Holds one owner's saved column layout for a named table: an ordered list of FavorSet entries,
 * each giving a column name, its description and whether it is shown.
 */
using System.Collections.Generic;

namespace MiraLin.Entity.Device
{
    public class FavorSet
    {
        public bool IsDisplay { get; set; }
        public string ColumnName { get; set; }
        public string Description { get; set; }
        public FavorSet()
        {
        }

        public FavorSet(bool isDisplay, string columnName, string desc)
        {
            IsDisplay = isDisplay;
            ColumnName = columnName;
            Description = desc;
        }
    }

    public class TableFavorEntity : MongoEntity
    {
        public static string CollectionName = "tablefavor";

        public string OwnerId { get; set; }
        /// <summary>
        /// TableFavorProxy keeps one record per owner and table name.
        /// </summary>
        public string TableName { get; set; }
        public List<FavorSet> FavorList { get; set; }
        public string CreateTime { get; set; }

        public TableFavorEntity()
        {
        }
    }
}
