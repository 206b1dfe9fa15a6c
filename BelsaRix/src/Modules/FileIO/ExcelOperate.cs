using System;
using System.Data;
using System.IO;
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;
using NPOI.SS.Util;
using NPOI.XSSF.UserModel;
using BelsaRix.Config;
using BelsaRix.Modules.Log;

namespace BelsaRix.Modules.FileIO
{
    /// <summary>
    /// Excel import and export through NPOI: ".xlsx" files are OOXML workbooks, any other name is
    /// an Excel 97-2003 (.xls) workbook.
    /// </summary>
    public class ExcelOperate
    {
        /// <summary>
        /// Writes the table to one sheet of a new workbook at file, replacing an older file: row 0
        /// holds the column captions, every value is written as text. The sheet is named after the
        /// table, or after the file name when the table has no name.
        /// </summary>
        public bool ExportExcel(DataTable dataTable, string file)
        {
            if (dataTable == null || file == null || file.Trim().Length == 0)
                return false;
            IWorkbook workbook = null;
            try
            {
                workbook = IsXlsx(file) ? (IWorkbook)new XSSFWorkbook() : new HSSFWorkbook();
                string sheetName = string.IsNullOrEmpty(dataTable.TableName)
                    ? Path.GetFileNameWithoutExtension(file) : dataTable.TableName;
                ISheet sheet = workbook.CreateSheet(WorkbookUtil.CreateSafeSheetName(sheetName));

                IRow headerRow = sheet.CreateRow(0);
                foreach (DataColumn column in dataTable.Columns)
                    headerRow.CreateCell(column.Ordinal).SetCellValue(column.Caption);

                for (int i = 0; i < dataTable.Rows.Count; i++)
                {
                    IRow dataRow = sheet.CreateRow(i + 1);
                    for (int j = 0; j < dataTable.Columns.Count; j++)
                        dataRow.CreateCell(j).SetCellValue(dataTable.Rows[i][j].ToString());
                }

                string dir = Path.GetDirectoryName(file);
                if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                    Directory.CreateDirectory(dir);
                // The workbook is built in memory first, so a failure leaves no half-written file.
                byte[] data;
                using (MemoryStream ms = new MemoryStream())
                {
                    workbook.Write(ms);
                    data = ms.ToArray();
                }
                File.WriteAllBytes(file, data);
                return true;
            }
            catch (Exception ex)
            {
                Logger.Trace("ExcelOperate", "Export Excel Fail [" + file + "], Error: " + ex.Message
                    + Environment.NewLine + ex.StackTrace, LogType.ERROR);
                return false;
            }
            finally
            {
                if (workbook != null)
                    workbook.Close();
            }
        }

        /// <summary>
        /// Reads one sheet (the first one when sheet is null) into a DataSet with one table of
        /// text columns. With skipHeader the first row gives the column names and is not data;
        /// otherwise the columns are F1, F2, ... and the first row is data. Blank or repeated
        /// header cells also become F&lt;n&gt;. Returns null when the file or sheet is missing or
        /// cannot be read.
        /// </summary>
        public DataSet Read(string fileName, string sheet = null, bool skipHeader = true)
        {
            if (fileName == null || !File.Exists(fileName))
                return null;
            try
            {
                IWorkbook workbook;
                using (FileStream fs = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    workbook = WorkbookFactory.Create(fs);
                ISheet ws = sheet == null
                    ? (workbook.NumberOfSheets > 0 ? workbook.GetSheetAt(0) : null)
                    : workbook.GetSheet(sheet);
                if (ws == null)
                    return null;

                DataTable table = new DataTable(ws.SheetName);
                DataFormatter formatter = new DataFormatter();
                int columns = 0;
                for (int r = ws.FirstRowNum; r <= ws.LastRowNum; r++)
                {
                    IRow row = ws.GetRow(r);
                    if (row != null)
                        columns = Math.Max(columns, (int)row.LastCellNum);
                }
                IRow header = skipHeader ? ws.GetRow(0) : null;
                for (int c = 0; c < columns; c++)
                {
                    string name = header == null ? "" : CellText(formatter, header.GetCell(c)).Trim();
                    table.Columns.Add(name.Length == 0 || table.Columns.Contains(name) ? "F" + (c + 1) : name, typeof(string));
                }

                for (int r = skipHeader ? 1 : 0; r <= ws.LastRowNum; r++)
                {
                    IRow row = ws.GetRow(r);
                    if (row == null)
                        continue;
                    DataRow dataRow = table.NewRow();
                    for (int c = 0; c < columns; c++)
                        dataRow[c] = CellText(formatter, row.GetCell(c));
                    table.Rows.Add(dataRow);
                }

                DataSet ds = new DataSet();
                ds.Tables.Add(table);
                return ds;
            }
            catch (Exception ex)
            {
                Logger.Trace("ExcelOperate", "Read Excel Fail [" + fileName + "], Error: " + ex.Message
                    + Environment.NewLine + ex.StackTrace, LogType.ERROR);
                return null;
            }
        }

        private static bool IsXlsx(string file)
        {
            return string.Equals(Path.GetExtension(file), ".xlsx", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// A cell's text as Excel shows it; a formula cell gives its cached result.
        /// </summary>
        private static string CellText(DataFormatter formatter, ICell cell)
        {
            if (cell == null)
                return "";
            if (cell.CellType == CellType.Formula)
            {
                switch (cell.CachedFormulaResultType)
                {
                    case CellType.Numeric:
                        return cell.NumericCellValue.ToString();
                    case CellType.Boolean:
                        return cell.BooleanCellValue.ToString();
                    case CellType.String:
                        return cell.StringCellValue;
                    default:
                        return "";
                }
            }
            return formatter.FormatCellValue(cell);
        }
    }
}
