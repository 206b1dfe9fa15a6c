/*
 * Base class for spreadsheet imports that belong to one owner. Split reads a sheet through
 * ExcelOperate and cuts its rows into chunks of at most 10000 rows. While doing so it records the
 * data-row count and, when the first row is kept, the header row. AddTransaction registers a
 * Transaction for the owner in the shared TransactionCollection and returns its id.
 * UpdateTransaction later uses that id to attach invalid-row data. Handle is the overridable entry
 * point.
 */
using BelsaRix.Controllers;
using BelsaRix.Modules.FileIO;
using System;
using System.Collections.Generic;
using System.Data;

namespace BelsaRix.Modules.Common
{
    public abstract class ImportHandler
    {
        /// <summary>
        /// Upper bound on the rows in each chunk that Split returns.
        /// </summary>
        private const Int32 MAX_ENTITIES = 10000;
        internal const Int32 MIN_ENTITIES = 100;
        
        public String OwnerId { get; private set; }
        public DataRow HeaderRow { get; private set; }
        /// <summary>
        /// Counts data rows only. Split sets it and leaves out the header row when one is read.
        /// </summary>
        public Int32 Count { get; private set; }
        ExcelOperate _excelOperate = null;
        public ImportHandler(String ownerId)
        {
            this.OwnerId = ownerId;
            _excelOperate = new ExcelOperate();
        }

        public virtual void Handle(String file) { }

        public List<List<DataRow>> Split(String file, String sheet, Boolean skipHeader = true)
        {
            // Stays null when Read returns no dataset or no tables. Count and HeaderRow then keep
            // their earlier values.
            List<List<DataRow>> entitiesList = null;
            DataSet dataSet = _excelOperate.Read(file, sheet, skipHeader);
            if (dataSet != null && dataSet.Tables != null && dataSet.Tables.Count > 0)
            {
                Count = dataSet.Tables[0].Rows.Count;
                if (!skipHeader && dataSet.Tables[0].Rows.Count > 0)
                {
                    HeaderRow = dataSet.Tables[0].Rows[0];
                    Count -= 1;
                }
                Int64 maxRow = dataSet.Tables[0].Rows.Count;
                // Example: 25001 rows read with skipHeader false give parts 3, which is 2 full
                // chunks plus a remainder. The chunks hold rows 1-9999, 10000-19999 and
                // 20000-25000, because row 0 is the header. An empty sheet gives parts 0 and an
                // empty list.
                Int32 parts = (Int32)(maxRow / MAX_ENTITIES);
                if (maxRow % MAX_ENTITIES != 0)
                    parts ++;

                entitiesList = new List<List<DataRow>>();
                for (Int32 i = 0; i < parts; i ++)
                {
                    List<DataRow> entities = new List<DataRow>();
                    for (Int32 j = i * MAX_ENTITIES; (j < maxRow) && (j < (i + 1) * MAX_ENTITIES); j ++)
                    {
                        // Row 0 is the header when skipHeader is false, so only the first chunk is
                        // one row short.
                        if (!skipHeader && j == 0)
                            continue;
                        entities.Add(dataSet.Tables[0].Rows[j]);
                    }
                    entitiesList.Add(entities);
                }
            }

            return entitiesList;
        }

        public String AddTransaction(Int64 amount, HdlDataType type)
        {
            Transaction transaction = new Transaction(amount);
            transaction.DataType = type;
            transaction.UserId = OwnerId;
            TransactionCollection.GetInstance().AddTransaction(transaction);
            return transaction.TId;
        }

        public void UpdateTransaction(String tranId, String invalidData)
        {
            // Blank ids are ignored without error, and so are ids that are not in the collection.
            if (String.IsNullOrEmpty(tranId) || (tranId.Trim().Length == 0))
                return;
            Transaction transaction = TransactionCollection.GetInstance().GetTransaction(tranId);
            if (transaction != null)
                transaction.InvalidData = invalidData;
        }
    }
}
