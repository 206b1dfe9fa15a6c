/*
 * Loads a spreadsheet of translations from the application's Resources folder, answers key-to-text
 * and text-to-key lookups from it, and expands $key$ tokens in text files. One lazily created
 * instance holds the loaded DataSet. The _updateLang flag is set at construction and by the file
 * watcher, and it makes the next GetLang or GetKey re-read the sheet before searching. In the
 * sheet, the first column holds the key and the other columns are named by culture names such as
 * zh-CN.
 */
using System;
using System.Data;
using System.Text;
using System.IO;

using System.Web;

using BelsaRix.Modules.FileIO;


namespace BelsaRix.Modules.I18n
{
    public class Translator
    {
        private const string LANG_FILE = "lang.xls";
        private const string LANG_SHEET = "language";
        private DataSet langs = null;

        private string _langPath = null;
        private string _langFile = null;
        /// <summary>
        /// True means the sheet must be re-read before the next lookup; it is cleared right after
        /// each read, even one that yields null.
        /// </summary>
        private bool _updateLang = false;

        private ExcelOperate _excelOperate = null;

        private Translator()
        {
            _updateLang = true;
            _langPath = HttpRuntime.AppDomainAppPath.ToString() + "Resources";
            _langFile = _langPath + "/" + LANG_FILE;
            _excelOperate = new ExcelOperate();
        }

        private static Translator _translator = null;

        /// <summary>
        /// 获取实例
        /// </summary>
        /// <returns></returns>
        public static Translator GetInstance()
        {
            if (_translator == null)
            {
                _translator = new Translator();
            }
            return _translator;
        }

        /// <summary>
        /// 安装语言文件监听
        /// </summary>
        public void SetupFileWatcher()
        {
            FileSystemWatcher watcher = new FileSystemWatcher();
            try
            {
                // The setter throws if the Resources folder does not exist; the watcher is then
                // not installed, and the sheet is read only once.
                watcher.Path = _langPath;
            }
            catch
            {
                return;
            }
            watcher.NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite | NotifyFilters.LastAccess;
            watcher.Filter = "*.xls";
            // Only Changed events are handled, and a change to any .xls file in the folder, not
            // just lang.xls, triggers a reload.
            watcher.Changed += LangFileChanged;
            watcher.EnableRaisingEvents = true;
        }

        /// <summary>
        /// 语言文件变化
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void LangFileChanged(object sender, FileSystemEventArgs e)
        {
            _updateLang = true;
        }

        /// <summary>
        /// 翻译
        /// </summary>
        /// <param name="file"></param>
        /// <returns></returns>
        public string Translate(string file)
        {
            if (!File.Exists(file))
                return null;

            StreamReader sr = new StreamReader(file);
            StringBuilder sb = new StringBuilder();
            string lineContent = null;
            while ((lineContent = sr.ReadLine()) != null)
            {
                // A blank line comes back as null, which AppendLine writes as an empty line.
                sb.AppendLine(TranslateLine(lineContent));
            }

            sr.Close();

            return sb.ToString();

        }

        /// <summary>
        /// 翻译行
        /// </summary>
        /// <param name="line"></param>
        /// <returns></returns>
        public string TranslateLine(string line)
        {
            if (line == null || line.Trim().Length == 0)
                return null;

            // Each pair of $ signs delimits a key: "Hi $name$!" looks up name and puts its text
            // where $name$ was, dollar signs included.
            int start = line.IndexOf("$");
            int end = line.IndexOf("$", start + 1);
            while (start >= 0 && end > start)
            {
                string keyWithMagicNum = line.Substring(start, end - start + 1);
                string key = keyWithMagicNum.Replace("$", "");
                string value = LangHelper.GetLangByKey(null, key);
                // Replace swaps every occurrence of the same token in the line at once. The search
                // then resumes after the inserted text, so a $ inside a translation is not taken
                // as the start of a new token.
                line = line.Replace(keyWithMagicNum, value);
                start = line.IndexOf("$", Math.Min(start + (value == null ? 0 : value.Length), line.Length));
                end = line.IndexOf("$", start + 1);
            }

            return line;
        }

        /// <summary>
        /// 获取语言内容
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        public string GetLang(string key, string lang)
        {
            if (_updateLang)
            {
                langs = _excelOperate.Read(_langFile, LANG_SHEET, true);
                _updateLang = false;
            }

            if (langs == null)
                return null;

            // A blank language falls back to the zh-CN column.
            if (lang == null || lang.Trim().Length == 0)
                lang = "zh-CN";

            // Returns the first matching row's cell in the column named after the language, or
            // null if either the key or that column is missing.
            foreach (DataRow dr in langs.Tables[0].Rows)
            {
                if (dr[0].ToString() == key)
                {
                    foreach (DataColumn dc in langs.Tables[0].Columns)
                    {
                        if (dc.ColumnName == lang)
                        {
                            return dr[dc].ToString();
                        }
                    }
                }
            }

            return null;
        }//end of fun

        public string GetKey(string value)
        {
            if (_updateLang)
            {
                langs = _excelOperate.Read(_langFile, LANG_SHEET, true);
                _updateLang = false;
            }

            if (langs == null)
                return null;

            foreach (DataRow dr in langs.Tables[0].Rows)
            {
                // Cells are compared column by column, skipping a column whose string form equals
                // the sheet name; the first matching row's first-column key is returned.
                foreach (DataColumn dc in dr.Table.Columns)
                {
                    if (dc.ToString() == LANG_SHEET)
                        continue;
                    else if (dr[dc].ToString() == value)
                    {
                        return dr[0].ToString();
                    }
                }
            }

            return null;
        }
    }
}
