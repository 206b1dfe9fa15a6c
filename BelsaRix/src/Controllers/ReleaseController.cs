/*
 * Serves three POST endpoints that write release information as JSON straight to the response.
 * Each action creates a fresh ReleaseManage and asks it for the current version, the note for a
 * posted version, or the past version list. The answer goes into an AjaxResponse whose status
 * starts at 500 and becomes 200 only when the lookup returns something usable.
 */
using BelsaRix.Filters;
using BelsaRix.Maintain.VersionManagement;
using BelsaRix.Models;
using System;
using System.Collections.Generic;
using System.Web;
using System.Web.Mvc;
using System.Web.Script.Serialization;
using System.Web.Security;

namespace BelsaRix.Controllers
{
    [Initialize]
    [Url]
    [Login]
    public class ReleaseController : Controller
    {

        [HttpPost]
        public void GetCurrentVersion()
        {
            AjaxResponse response = new AjaxResponse();
            response.StatusCode = 500;
            ReleaseManage releaseManage = new ReleaseManage();
            VersionInfo versionInfo = releaseManage.CurrentVersion;
            if (versionInfo != null)
            {
                response.StatusCode = 200;
                // The version object becomes a JSON string inside Message, so clients parse JSON
                // nested in JSON.
                response.Message = new JavaScriptSerializer().Serialize(versionInfo);
            }
            // Returns nothing and writes the body directly instead of returning an ActionResult.
            Response.Write(response.String2Json());
        }

        [HttpPost]
        public void GetReleaseNote(FormCollection formCol)
        {
            String userId = (String)Session["UserId"];
            //获取版本号
            String version = formCol["version"];
            AjaxResponse response = new AjaxResponse();
            response.StatusCode = 500;
            ReleaseManage releaseManage = new ReleaseManage();
            String releaseNote = releaseManage.GetReleaseNote(version);
            // A null note and an empty note both leave the status at 500.
            if (releaseNote != null && releaseNote != String.Empty)
            {
                response.StatusCode = 200;
                response.Message = releaseNote;
            }
            Response.Write(response.String2Json());
        }

        /// <summary>
        /// 返回历史版本号
        /// </summary>
        [HttpPost]
        public void GetHistoryVersion()
        {
            AjaxResponse response = new AjaxResponse();
            response.StatusCode = 500;
            ReleaseManage releaseManage = new ReleaseManage();
            List<String> historyVersion = releaseManage.GetHistoryVersion();

            // An empty list counts as failure just like null, so having no history reports 500.
            if (historyVersion != null && historyVersion.Count > 0)
            {
                response.StatusCode = 200;
                response.Message = new JavaScriptSerializer().Serialize(historyVersion);
            }
            Response.Write(response.String2Json());
        }
    }
}
