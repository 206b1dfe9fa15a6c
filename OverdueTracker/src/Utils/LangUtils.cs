/*
 * Process-wide lookup of translated strings from the "language" sheet of lang.xls, read through
 * ExcelOperateUtils.Read. The first column holds the keys, and each header names a language
 * column. The sheet is loaded on the first GetLang, and again on the next GetLang after the file
 * watcher flags a change. GetInstance must run before Instance is used elsewhere.
 */
#pragma warning disable 1591
using System;
using System.Data;
using System.IO;
using System.IO.Ports;

namespace OverdueTracker.Utils
{
    public class LangUtils
    {

        private const string LANG_FILE = "lang.xls";
        private const string LANG_SHEET = "language";

        private const string BASE_DIR = "BelsaRix";

        private DataSet _langs = null;
        private string _langPath = null;
        private string _langFile = null;
        /// <summary>
        /// Starts true so that the first GetLang loads the sheet; the watcher sets it again.
        /// </summary>
        private bool _updateLang = false;
        private ExcelOperateUtils _excelOpUtils = null;

        private LangUtils()
        {
            _updateLang = true;
            string path = AppDomain.CurrentDomain.BaseDirectory.ToString();
            // The root is the base directory cut just after the first
            // "BelsaRix". The sheet is read from its Resources folder.
            _langPath = path.Substring(0, path.IndexOf(BASE_DIR)+BASE_DIR.Length);
            _langFile = _langPath + "/Resources/" + LANG_FILE;
            _excelOpUtils = new ExcelOperateUtils();
            
        }

        #region SingleTon
        private static LangUtils _langUtils = null;
        public static LangUtils GetInstance()
        {
            if (_langUtils == null)
            {
                _langUtils = new LangUtils();
            }
            return _langUtils;
        }


        public static LangUtils Instance
        {
            get
            {
                return _langUtils;
            }
        } 
        #endregion


        /// <summary>
        /// 监视文件更改
        /// </summary>
        public void SetupFileWatcher()
        {
            // If the root path is not a valid existing folder, assigning Path throws and no
            // watching is set up. The sheet is then loaded only once, by the first GetLang.
            FileSystemWatcher watcher = new FileSystemWatcher();
            try
            {
                watcher.Path = _langPath;
            }
            catch
            {
                return;
            }

            // Watch for changes in LastAccess and LastWrite times, and 
            // the renaming of files.
            watcher.NotifyFilter = NotifyFilters.LastWrite | NotifyFilters.LastAccess | NotifyFilters.FileName;
            // Only watch xls files.
            watcher.Filter = "*.xls";
            // The sheet sits in the Resources subfolder.
            watcher.IncludeSubdirectories = true;

            // Add event handlers.
            watcher.Changed += new FileSystemEventHandler(LangFileChanged);
            // Begin watching.
            watcher.EnableRaisingEvents = true;

        }

        private void LangFileChanged(object sender, System.IO.FileSystemEventArgs e)
        {
            _updateLang = true;
        }
        /// <summary>
        /// 获取语言描述
        /// </summary>
        /// <param name="key"></param>
        /// <param name="lang">最后语言类型</param>
        /// <returns></returns>
        public string GetLang(string key ,string lang)
        {
            // The reload runs on the calling thread. If the read fails, _langs becomes null, and
            // GetLang returns null until the next change notification.
            if (_updateLang)
            {
                _langs = _excelOpUtils.Read(_langFile, LANG_SHEET,true);
                _updateLang = false;
            }

            if (_langs == null)
                return null;

            if(lang == null || lang.Trim().Length==0)
                lang = "zh-CN";
            //查找
            foreach (DataRow dr in _langs.Tables[0].Rows)
            {
                if (dr[0].ToString() == key)
                { 
                    foreach(DataColumn dc in _langs.Tables[0].Columns)
                    {
                        if (dc.ColumnName == lang)
                        {
                            return dr[dc].ToString();
                        }
                    }
                }
            }
            return null;

        }

    }
}
#pragma warning restore 1591
