/*
 * Converts between DataTable/DataSet and Excel workbooks with NPOI. ExportExcel builds a sheet
 * with a caption header row and one text row per DataRow, writes it to disk and returns the path,
 * or returns null after tracing the error. Read loads one named sheet back as a table of string
 * columns. Both report failures only through Logger.Trace to TransferLog.
 */
#pragma warning disable 1591
using System;
using System.Data;
using System.IO;

using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;

namespace OverdueTracker.Utils
{
    /// <summary>
    /// Excel进出
    /// </summary>
    public class ExcelOperateUtils
    {
        #region Excel数据导出的存储   

        /// <summary>
        /// Excel数据导出的存储  
        /// </summary>
        /// <param name="dataTable">数据表</param>
        /// <param name="filePath">所要保存的Excel文件路径</param>
        /// <param name="fileName">所要保存的Excel文件名</param>
        /// <returns>保存是否成功</returns>
        public string ExportExcel(DataTable dataTable, string filePath, string fileName)
        {
            IWorkbook workbook = null;
            ISheet sheet = null;
            ICell cell = null;
            MemoryStream ms = null;
            FileStream fileStream = null;
            byte[] data = null;
            try
            {
                // Both checks are substring tests, and ".xlsx" also contains ".xls", so an .xlsx
                // name first gets an HSSF workbook that the second check replaces. A name with
                // neither leaves workbook null, so CreateSheet throws and the method returns null.
                if (fileName.Contains(".xls"))
                {
                    workbook = new HSSFWorkbook();//HSSFWorkbook是.xls，XSSFWorkbook是.xlsx
                }
                if (fileName.Contains(".xlsx"))
                {
                    workbook = new XSSFWorkbook();//HSSFWorkbook是.xls，XSSFWorkbook是.xlsx
                }

                // An untitled table names the sheet after the file without its extension, so
                // "Log42_x.xls" gives the sheet "Log42_x".
                if (dataTable.TableName == "" || dataTable.TableName == null)
                {
                    sheet = workbook.CreateSheet(fileName.Remove(fileName.LastIndexOf('.')));//创建工作薄中的工作表
                }
                else
                {
                    sheet = workbook.CreateSheet(dataTable.TableName);//创建工作薄中的工作表
                }


                //第一行头标题转入执行
                IRow headerRow = sheet.CreateRow(0);
                foreach (DataColumn column in dataTable.Columns)
                {
                    // Captions go into cells by column ordinal, so each header cell sits above the
                    // data cells that are filled by index j.
                    headerRow.CreateCell(column.Ordinal).SetCellValue(column.Caption);
                }

                //内容
                for (int i = 0; i < dataTable.Rows.Count; i++)
                {
                    // Data starts at row 1 because row 0 holds the header. Every value, numbers
                    // and dates included, is stored as its ToString text, and DBNull becomes empty
                    // text.
                    IRow dataRow = sheet.CreateRow(i + 1);
                    for (int j = 0; j < dataTable.Columns.Count; j++)
                    {
                        cell = dataRow.CreateCell(j);//创建单元格  
                        cell.SetCellValue(dataTable.Rows[i][j].ToString());//赋值  
                    }
                }

                // filePath is joined without a separator, so it must end with one. Any existing
                // file is deleted first so that CreateNew does not fail on it.
                string file = filePath + fileName;
                if (File.Exists(file))
                    File.Delete(file);

                fileStream = new FileStream(file, FileMode.CreateNew, FileAccess.Write);
                // The workbook is serialized to memory, then copied to the file in one write.
                ms = new MemoryStream();
                workbook.Write(ms);
                data = ms.ToArray();

                fileStream.Write(data, 0, data.Length);
                fileStream.Flush();

                return file;
            }
            catch (Exception ex)
            {
                Logger.Logger.Trace("TransferLog", "Export Excel Fail, Error: "
                                     + ex.Message + Environment.NewLine +
                                     				"［InnerException］" + ex.InnerException + Environment.NewLine +
                                                            "［Source］" + ex.Source + Environment.NewLine +
                                                            "［TargetSite］" + ex.TargetSite + Environment.NewLine +
                                                            "［StackTrace］" + ex.StackTrace);
                return null;
            }
            finally
            {
                // Cleanup runs on success and failure alike, and the streams are closed before the
                // workbook.
                if (ms != null)
                {
                    ms.Close();
                    ms.Dispose();
                    ms = null;
                }
                if (fileStream != null)
                {
                    fileStream.Close();
                    fileStream.Dispose();
                    fileStream = null;
                }
                sheet = null;
                if (workbook != null)
                {
                    workbook.Close();
                    workbook = null;
                }
                data = null;
                sheet = null;
            }
        }
        #endregion    

        #region 读取Excel

        /// <summary>
        /// 读取Excel
        /// </summary>
        /// <param name="fileName">待读取的Excel</param>
        /// <param name="sheet">Sheet Name</param>
        /// <param name="skipHeader">是否略过表头</param>
        /// <returns></returns>
        public DataSet Read(string fileName, string sheet, bool skipHeader = true)
        {
            if (!File.Exists(fileName))
                return null;

            DataSet ds = null;

            // Read with NPOI, as the Jet OLEDB provider does: with skipHeader the first row gives
            // the column names and stays out of the data, otherwise the columns are F1, F2, ...;
            // every cell is read as text.
            try
            {
                IWorkbook workbook;
                using (FileStream fs = File.OpenRead(fileName))
                    workbook = WorkbookFactory.Create(fs);
                ISheet ws = workbook.GetSheet(sheet);
                DataTable table = new DataTable(sheet);
                DataFormatter formatter = new DataFormatter();
                int columns = 0;
                // LastCellNum is one past the last cell index, so the maximum over all rows is the
                // column count. A row with cells up to index 4 gives 5 columns even if the header
                // row is shorter.
                for (int r = 0; r <= ws.LastRowNum; r++)
                    if (ws.GetRow(r) != null)
                        columns = Math.Max(columns, ws.GetRow(r).LastCellNum);
                IRow header = skipHeader ? ws.GetRow(0) : null;
                for (int c = 0; c < columns; c++)
                {
                    // A blank or repeated header becomes F plus the 1-based column number, so the
                    // headers "Key", "", "Key" give Key, F2, F3.
                    string name = header == null ? "" : formatter.FormatCellValue(header.GetCell(c));
                    table.Columns.Add(name.Length == 0 || table.Columns.Contains(name) ? "F" + (c + 1) : name, typeof(string));
                }
                // The DataSet is created before the rows are read, so an exception in the row loop
                // returns a partial table rather than null.
                ds = new DataSet();
                ds.Tables.Add(table);
                for (int r = skipHeader ? 1 : 0; r <= ws.LastRowNum; r++)
                {
                    IRow row = ws.GetRow(r);
                    // Rows that NPOI never stored are skipped rather than turned into blank
                    // DataRows, so table positions can differ from sheet row numbers.
                    if (row == null)
                        continue;
                    DataRow dataRow = table.NewRow();
                    for (int c = 0; c < columns; c++)
                        dataRow[c] = formatter.FormatCellValue(row.GetCell(c));
                    table.Rows.Add(dataRow);
                }
            }
            catch (Exception ex)
            {
                Logger.Logger.Trace("TransferLog", "Read Excel Fail, Error: "
                                     + ex.Message + Environment.NewLine +
                                     				"［InnerException］" + ex.InnerException + Environment.NewLine +
                                                            "［Source］" + ex.Source + Environment.NewLine +
                                                            "［TargetSite］" + ex.TargetSite + Environment.NewLine +
                                                            "［StackTrace］" + ex.StackTrace);
            }
            // If the file cannot be read as a workbook with that sheet, null is returned.
            return ds;
        }

        #endregion
    }
}
#pragma warning restore 1591
