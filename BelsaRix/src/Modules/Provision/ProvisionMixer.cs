/*
 * Rebuilds Common as ProvPrivate plus the pages and params of ProvCommon. The constructor copies
 * ProvPrivate to Common, and Mix then walks ProvCommon's pages: a page already in Common gets its
 * missing params appended, and a new page is added before its params are copied. Files are read
 * and written through ConfigHandler instances cached per file name with AutoTranslate off, so
 * stored names are compared and copied as they are. The constructor requires that Common does not
 * exist yet.
 */
using BelsaRix.Modules.FileIO;
using System.Collections.Generic;
using System.Linq;

namespace BelsaRix.Modules.Provision
{
    /// <summary>
    /// Copy params in ProvCommon.xml to Common.xml
    /// </summary>
    public class ProvisionMixer
    {
        #region Common

        const string COMMON = "Common";
        const string PRIVATE = "ProvPrivate";
        const string PROV_COMMON = "ProvCommon";

        /// <summary>
        /// How many pages or params to read each time
        /// </summary>
        const int ENTITIES = 100;

        #endregion

        FileModel _fileModel = null;
        /// <summary>
        /// Common's pages as read at the start of Mix; pages added during Mix are not put in this
        /// list.
        /// </summary>
        List<Page> _pageList = null;
        /// <summary>
        /// One handler per file name, so each file is loaded once and every edit to Common goes
        /// through the same document.
        /// </summary>
        Dictionary<string, ConfigHandler> _xmlDict = null;

        public ProvisionMixer()
        {
            _fileModel = new FileModel(null, "ProvisionUiTmps");
            _xmlDict = new Dictionary<string, ConfigHandler>();

            //First, init Common.xml by ProvPrivate.xml
            string priv = _fileModel.GetFilePath(PRIVATE);
            string common = _fileModel.GetFilePath(COMMON);
            // File.Copy without overwrite throws when Common already exists;
            // ConfigHandler.CommonChange deletes it before building a mixer.
            System.IO.File.Copy(priv, common);
        }

        /// <summary>
        /// Mix two ui xml files together
        /// </summary>
        public void Mix()
        {
            _pageList = GetAllPage(COMMON);
            //Copy pages and params from prov_common.xml to common.xml
            List<Page> commPages = GetAllPage(PROV_COMMON);
            if (commPages != null && commPages.Count > 0)
            {
                foreach (Page commPage in commPages)
                {
                    if (_pageList != null && _pageList.Count > 0
                        && PageExisted(commPage)
                        )
                    {
                        //the page is already existed, only add the params
                        AppendParams(commPage);
                    }
                    else
                    {
                        //The page is not existed, copy the whole page
                        AddPage(commPage);
                    }
                }
            }
        }

        private void AppendParams(Page page, bool newPage = false)
        {
            if (page == null) return;

            //same page existed, add lines behind it
            Page myPage = GetPageByDisplayName(page.DisplayName);

            // newPage is true only when AppendParams is called from AddPage, whose page is not in
            // _pageList yet; skipping the check there stops AddPage and AppendParams from calling
            // each other without end.
            if (myPage == null && !newPage)
            {
                AddPage(page);
                return;
            }

            List<Param> paramList = GetParams(PROV_COMMON, page.DisplayName);
            if (paramList != null && paramList.Count > 0)
            {
                ConfigHandler xmlHandler = GetXmlHandler(COMMON);
                foreach (Param param in paramList)
                {
                    // AddParam skips any param whose Name the Common page already has, so Common's
                    // existing version is kept.
                    xmlHandler.AddParam(page.DisplayName, param);
                }
            }
        }

        /// <summary>
        /// Get config xml handler
        /// </summary>
        private ConfigHandler GetXmlHandler(string model)
        {
            if (_xmlDict.Count == 0 || !_xmlDict.Keys.Contains(model))
            {
                ConfigHandler hndl = new ConfigHandler(model);
                hndl.AutoTranslate = false;
                _xmlDict.Add(model, hndl);
                return hndl;
            }

            return _xmlDict[model];
        }

        /// <summary>
        /// Get all params of given page
        /// </summary>
        private List<Param> GetParams(string model, string pageName)
        {
            ConfigHandler xmlHandler = GetXmlHandler(model);
            const int PAGE_SIZE = ENTITIES;

            List<Param> paramList = new List<Param>();

            do
            {
                // Reads in chunks of 100 until a chunk is empty or shorter than 100; the result is
                // an empty list, not null, when nothing is found.
                List<Param> allParams = xmlHandler.GetParamsByPage(paramList.Count, PAGE_SIZE, pageName);
                if (allParams != null && allParams.Count > 0)
                    paramList.AddRange(allParams);
                else
                    break;
            } while (paramList.Count > 0 && paramList.Count % PAGE_SIZE == 0);

            return paramList;
        }

        /// <summary>
        /// Add a whole page into common xml
        /// </summary>
        private void AddPage(Page page)
        {
            if (page == null) return;
            ConfigHandler xmlHandler = GetXmlHandler(COMMON);
            // ConfigHandler.AddPage does nothing when a page of that name is already in Common.
            xmlHandler.AddPage(page.DisplayName);

            AppendParams(page, true);
        }

        private Page GetPageByDisplayName(string displayName)
        {
            if (_pageList == null || _pageList.Count == 0) return null;
            foreach (Page page in _pageList)
            {
                // Names are compared with plain string equality on the raw stored names.
                if (page.DisplayName == displayName)
                    return page;
            }
            return null;
        }

        private bool PageExisted(Page page)
        {
            if (page == null) return false;
            Page oldPage = GetPageByDisplayName(page.DisplayName);

            return oldPage == null ? false : true;
        }

        /// <summary>
        /// Get all pages of specific model
        /// </summary>
        private List<Page> GetAllPage(string model)
        {
            ConfigHandler xmlHandler = GetXmlHandler(model);
            const int PAGE_SIZE = ENTITIES;

            List<Page> pageList = new List<Page>();

            while (true)
            {
                List<Page> currentPages = xmlHandler.GetPages(pageList.Count, PAGE_SIZE);
                if (currentPages != null && currentPages.Count > 0)
                    pageList.AddRange(currentPages);
                else
                    break;

                // A chunk shorter than 100 ends the loop without one more read.
                if (pageList.Count == 0 || pageList.Count % PAGE_SIZE != 0)
                {
                    break;
                }
            }
            return pageList;
        }
    }
}
