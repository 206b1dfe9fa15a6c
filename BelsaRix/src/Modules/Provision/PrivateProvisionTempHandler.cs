/*
 * Builds the private provisioning Excel template for a device model: a sheet whose first column is
 * MAC, followed by one column per parameter display name. Sync reads the model's SIP line count
 * through ModelProvider, collects params from ProvPrivate and, when a model is given, from that
 * model's Private file, then passes the resulting DataTable to ExcelOperate for export to the path
 * given in the constructor. Each file is read through a ConfigHandler in chunks of 100 pages and
 * params, and pages named with the SIP prefix are expanded into one copy of their voice params per
 * line. MaxSipLine drives that expansion, so it must be set before GetAllParams or
 * GetPrivateModelParams is called, as Sync does; at its default of 0, no page is expanded.
 */
using BelsaRix.Modules.FileIO;
using System;
using System.Collections.Generic;
using System.Data;
using ModelProvider = BelsaRix.Modules.ModelManagement.ModelProvider;

namespace BelsaRix.Modules.Provision
{
    /// <summary>
    /// Generate private provision excel template
    /// </summary>
    public class PrivateProvisionTempHandler
    {
        #region Constants
        /// <summary>
        /// Sheet name
        /// </summary>
        public const string SHEET_NAME = "PrivProvTemp";
        public const string SEPARATOR = "_";
        public const string COL_MAC = "MAC";

        public const string SIP_PREFEX = "SIP";
        #endregion

        /// <summary>
        /// Number of SIP lines of the current model; values above 1 turn on the per-line copies in
        /// GetAllParams.
        /// </summary>
        public int MaxSipLine { get; set; }

        string _tempFile = null;
        ExcelOperate _excelOperate = null;

        public PrivateProvisionTempHandler(string file)
        {
            // Input excel file path
            _tempFile = file;
            _excelOperate = new ExcelOperate();
        }

        /// <summary>
        /// Generate the provision template
        /// </summary>
        public void Sync(string devModel)
        {
            ModelProvider mProvider = new ModelProvider();
            ModelManagement.ModelInfo mInfo = mProvider.GetModelInfoByName(devModel);
            // When the model is unknown, MaxSipLine keeps its earlier value.
            if (mInfo != null)
                MaxSipLine = mInfo.SipLine;

            DataTable tbl = new DataTable();
            // The sheet name joins the model (or PrivProvTemp) and the UI culture: model X100
            // under en-US gives "X100_en-US".
            tbl.TableName = (devModel == null ? SHEET_NAME : devModel)
                + SEPARATOR
                + System.Threading.Thread.CurrentThread.CurrentUICulture.Name;

            #region Get columns
            List<string> colList = GetColumns(devModel);
            foreach (string colName in colList)
            {
                //In case of same column name
                try
                {
                    // DataTable throws when a column name repeats, and the catch drops that
                    // column, so the first column of a name is kept.
                    tbl.Columns.Add(colName, typeof(string));
                }
                catch { }
            }
            #endregion

            #region create excel file
            _excelOperate.ExportExcel(tbl, _tempFile);
            #endregion
        }

        /// <summary>
        /// Get private provision columns
        /// </summary>
        private List<string> GetColumns(string devModel)
        {
            // MAC is the first column, ahead of every param.
            List<string> colList = new List<string>() { COL_MAC };

            List<Param> paramList = GetPrivateModelParams(true, devModel);

            //Add params
            if (paramList != null && paramList.Count > 0)
            {
                foreach (Param param in paramList)
                {
                    colList.Add(param.DisplayName);
                }
            }
            return colList;
        }

        /// <summary>
        /// Get all params of specific private model
        /// </summary>
        /// <param name="devModel">Model name, optional</param>
        public List<Param> GetPrivateModelParams(bool translate, string devModel = null)
        {
            List<Param> paramList = new List<Param>();

            //ProvPrivate.xml and [model]Private.xml files
            List<string> fileList = new List<string>() { "ProvPrivate" };

            //If model name is set, also show the model private page
            if (devModel != null && devModel.Trim() != string.Empty)
                fileList.Add(devModel + "Private");

            foreach (string file in fileList)
            {
                List<Param> aList = GetAllParams(translate, file);
                if (aList != null && aList.Count > 0) paramList.AddRange(aList);
            }

            return paramList;
        }

        /// <summary>
        /// Get all params
        /// </summary>
        /// <param name="translate">If translate names of column</param>
        /// <param name="fileModel">file name of xml to load</param>
        /// <returns></returns>
        public List<Param> GetAllParams(bool translate, string fileModel)
        {
            // Constructing the handler seeds a missing file from ProvTemp, so an unknown file
            // gives the template's params.
            ConfigHandler xmlHandler = new ConfigHandler(fileModel);
            xmlHandler.AutoTranslate = translate;

            List<Page> pageList = new List<Page>();
            const int PAGE_SIZE = 100;

            #region Get all pages
            while (true)
            {
                //Do not translate name for page node
                xmlHandler.AutoTranslate = false;

                // Page names are read untranslated, so the SIP prefix check and the later lookups
                // see the stored names.
                List<Page> pages = xmlHandler.GetPages(pageList.Count, PAGE_SIZE);
                if (pages != null && pages.Count > 0) pageList.AddRange(pages);
                else break;

                // A chunk shorter than 100 means the end has been reached and saves one call; a
                // full chunk of exactly 100 leads to one more call, which returns null.
                if (pageList.Count == 0 || pageList.Count % PAGE_SIZE != 0) break;
            }
            #endregion

            #region Get all params of each page
            if (pageList != null && pageList.Count > 0)
            {
                List<Param> pageParamList = new List<Param>();

                foreach (Page page in pageList)
                {
                    // The check runs on the stored page name, so only pages stored with a literal
                    // SIP prefix are expanded, and only when the model has more than one line.
                    bool isSip = (page.DisplayName.StartsWith(SIP_PREFEX)
                       && MaxSipLine > 1);
                    //If page is SIP,
                    //so that displayName of this page get translated
                    if (isSip) xmlHandler.AutoTranslate = true;
                    //otherwise we use translate value
                    else xmlHandler.AutoTranslate = translate;

                    List<Param> paramList = new List<Param>();
                    while (true)
                    {
                        // With AutoTranslate on, the page name is mapped through GetStoredKey
                        // again before matching.
                        List<Param> currentParams = xmlHandler.GetParamsByPage(paramList.Count, PAGE_SIZE, page.DisplayName);
                        if (currentParams != null && currentParams.Count > 0)
                            paramList.AddRange(currentParams);
                        else
                            break;

                        if (paramList.Count == 0 || paramList.Count % PAGE_SIZE != 0) break;
                    }

                    // Pages without params add nothing.
                    if (paramList.Count > 0)
                    {
                        if (isSip)
                        {
                            paramList = CopyParamsBySipLine(paramList);
                        }
                        pageParamList.AddRange(paramList);
                    }
                }

                return pageParamList;
            }
            #endregion

            // A file with no pages gives null; a file with pages but no params gives an empty
            // list.
            return null;
        }

        /// <summary>
        /// Copy all params to each sipline except line 1
        /// </summary>
        private List<Param> CopyParamsBySipLine(List<Param> paramList)
        {
            if (paramList == null || paramList.Count == 0) return null;

            List<Param> newParams = new List<Param>();
            newParams.AddRange(paramList);

            for (int i = 2; i <= MaxSipLine; i++)
            {
                foreach (Param item in paramList)
                {
                    // Only params whose Name begins with one of the two VoiceProfile roots are
                    // copied, and each Name must be non-null: with MaxSipLine 3 and 5 such params,
                    // 10 copies follow the originals.
                    if (item.Name.StartsWith("InternetGatewayDevice.Services.VoiceService.1.VoiceProfile."))
                    {
                        Param newItem = CopyParam(item);
                        newItem.DisplayName = SIP_PREFEX + i + "." + item.DisplayName;
                        newItem.Name = item.Name.Replace("InternetGatewayDevice.Services.VoiceService.1.VoiceProfile." + 1
                            , "InternetGatewayDevice.Services.VoiceService.1.VoiceProfile." + i);
                        newParams.Add(newItem);
                    }
                    else if (item.Name.StartsWith("InternetGatewayDevice.X_VENDOR_SPECIFIC.Services.VoiceService.1.VoiceProfile."))
                    {
                        Param newItem = CopyParam(item);
                        newItem.DisplayName = SIP_PREFEX + i + "." + item.DisplayName;
                        newItem.Name = item.Name.Replace("InternetGatewayDevice.X_VENDOR_SPECIFIC.Services.VoiceService.1.VoiceProfile." + 1
                            , "InternetGatewayDevice.X_VENDOR_SPECIFIC.Services.VoiceService.1.VoiceProfile." + i);
                        newParams.Add(newItem);
                    }
                }
            }

            return newParams;
        }

        /// <summary>
        /// Shallow copy a param
        /// </summary>
        private Param CopyParam(Param param)
        {
            // Name and DisplayName are left unset for the caller; Value is shared, not copied, so
            // a List<Item> value is the same object in every copy.
            if (param == null) return null;
            Param newParam = new Param();
            newParam.Value = param.Value;
            newParam.ValueType = param.ValueType;
            newParam.ViewType = param.ViewType;
            return newParam;
        }
    }
}
