/*
 * Accepts raw RTCP XR report text in the request body through Index, which has no Login attribute,
 * parses it, and queues it in the running QoS service keyed by call ID. The Login-filtered POST
 * actions start, stop and query that service, return daily or average QoS figures, page or search
 * per-call records, and delete records. Every action writes its result straight to the response
 * instead of returning a view. Start, stop and delete write an operator log entry from the
 * session's UserId and User values only when they succeed. Listing, search and deletion go through
 * the CallQoSProxy built in the constructor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.IO;
using System.Web.Mvc;
using MiraLin.Entity.Device;
using BelsaRix.Models;
using BelsaRix.Models.QoS;
using BelsaRix.Modules.Log;
using BelsaRix.Modules.I18n;
using BelsaRix.Filters;

namespace BelsaRix.Controllers
{
    [Filters.Initialize]
    [Filters.Url]
    public class QoSController : Controller
    {
        RtcpXrParser _rtcpXrParser = null;

        CallQoSProxy _callQoSProxy = null;

        public QoSController()
        {
            _rtcpXrParser = new RtcpXrParser();

            _callQoSProxy = new CallQoSProxy();
        }

        public void Index()
        {
            StreamReader reader = new StreamReader(Request.InputStream);
            string content = reader.ReadToEnd();
            // These statuses are only body text; neither branch changes the HTTP status code of
            // the response.
            string status = "200OK";

            if (content == null || content.Trim().Length == 0)
                status = "400 Bad Request";

            else
            {
                // When the service is absent or not running, a non-empty body is dropped and the
                // caller still receives "200OK".
                if (QoSService.Instance != null
                    && QoSService.Instance.InRunning())
                {
                    RtcpXrPacket rtcpXrPkt = _rtcpXrParser.Parse(content);

                    // A parse result without a status section is discarded, because the call ID
                    // used as the queue key comes from it.
                    if (rtcpXrPkt != null
                        && rtcpXrPkt.status != null)
                    {
                        //进入缓存，等待处理
                        QoSService.Instance.NewQosPacket(rtcpXrPkt.status.CallID, rtcpXrPkt);
                    }
                }
            }

            Response.Write(status);
        }

        /// <summary>
        /// 启动QoS服务请求
        /// </summary>
        [Login]
        [HttpPost]
        public void StartQoSService()
        {
            //返回客户端的ajax响应对象
            AjaxResponse ajaxResponse = new AjaxResponse();
            //响应状态码默认设为500（即失败）
            ajaxResponse.StatusCode = 500;
            //启动QoS服务
            bool isStarted = QoSService.GetInstance().ForceStart();

            // On failure the response keeps StatusCode 500 and no log entry is written.
            if (isStarted)
            {
                //响应状态码设为200（即成功）
                ajaxResponse.StatusCode = 200;

                //记录管理员操作
                OperateRecorder.AddLog(
                    (string)Session["UserId"],
                    (string)Session["User"],
                    "MM_MSG_START_QOS",
                    null,
                    null
                    );
            }

            Response.Write(ajaxResponse.String2Json());
        }

        /// <summary>
        /// 停止QoS服务请求
        /// </summary>
        [Login]
        [HttpPost]
        public void StopQoSService()
        {
            //返回客户端的ajax响应对象
            AjaxResponse ajaxResponse = new AjaxResponse();
            //响应状态码默认设为500（即失败）
            ajaxResponse.StatusCode = 500;
            //停止QoS服务
            bool isStopped = QoSService.GetInstance().ForceStop();

            // As with starting, a failed stop leaves 500 and skips the operator log.
            if (isStopped)
            {
                //响应状态码设为200（即成功）
                ajaxResponse.StatusCode = 200;

                //记录管理员操作
                OperateRecorder.AddLog(
                    (string)Session["UserId"],
                    (string)Session["User"],
                    "MM_MSG_STOP_QOS",
                    null,
                    null
                    );
            }

            Response.Write(ajaxResponse.String2Json());
        }

        /// <summary>
        /// 获取QoS服务状态请求
        /// </summary>
        [Login]
        [HttpPost]
        public void GetQoSStatus()
        {
            //返回客户端的ajax响应对象
            AjaxResponse ajaxResponse = new AjaxResponse();
            //响应状态码默认设为500（即失败）
            ajaxResponse.StatusCode = 500;

            //获取QoS服务的状态
            Maintain.Monitor.ModuleStatus qosStatus = QoSService.GetInstance().ReportStatus();

            // Message holds the status already serialized to JSON text, so the client reads it as
            // a string inside the outer response.
            if (qosStatus != null)
            {
                //响应状态码设为200（即成功）
                ajaxResponse.StatusCode = 200;
                //设置数据
                ajaxResponse.Message = new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(qosStatus);
            }

            Response.Write(ajaxResponse.String2Json());
        }

        /// <summary>
        /// 获取QoS统计数据请求
        /// </summary>
        [Login]
        [HttpPost]
        public void GetQoS(FormCollection formCol)
        {
            //返回客户端的ajax响应对象
            AjaxResponse ajaxResponse = new AjaxResponse();
            //响应状态码默认设为500（即失败）
            ajaxResponse.StatusCode = 500;

            string qosDay = formCol["qosDay"];

            // Any qosDay value other than exactly "DAILY", including a missing field, selects the
            // average figures.
            CallQoSEntity callQos = qosDay == "DAILY" ?
                QoSService.GetInstance().DayCallQoS : QoSService.GetInstance().AvgCallQoS;

            if (callQos != null)
            {
                //响应状态码设为200（即成功）
                ajaxResponse.StatusCode = 200;
                //设置数据
                ajaxResponse.Message = new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(callQos);
            }

            Response.Write(ajaxResponse.String2Json());
        }

        /// <summary>
        /// 按分页获取QoS数据请求
        /// </summary>
        [Login]
        [HttpPost]
        public void GetQoSByPage(FormCollection formCol)
        {
            //创建DataTable对象
            TableData<CallQoSEntity> qosTable = new TableData<CallQoSEntity>();

            // int.Parse throws if start is missing or not numeric.
            int start = int.Parse(formCol["start"]);
            // Pages are taken as 100 rows each, using integer division: start 0 gives page 0,
            // start 250 gives page 2.
            int page = start / 100;
            string search = formCol["search"];
            string order = formCol["order"];
            string orderType = formCol["orderType"];
            string userId = (string)Session["UserId"];

            long totalCount = 0;
            List<CallQoSEntity> qosList = null;

            // A missing or whitespace-only search lists records, any other value searches. Both
            // calls are scoped to the session's UserId.
            if (search == null || search.Trim().Length == 0)
                qosList = _callQoSProxy.GetCallQoSs(userId, page, order, orderType, out totalCount);

            else
                qosList = _callQoSProxy.SearchQoSs(userId, page, search, order, orderType, out totalCount);


            //如果查询到的结果集不为空
            if (qosList != null && qosList.Count > 0)
            {
                // Both counts take the proxy's total, so in search mode recordsTotal is the
                // matched count, not the overall count. With no rows the table keeps its default
                // values.
                qosTable.recordsFiltered = qosTable.recordsTotal = totalCount;
                qosTable.data = qosList;
            }

            Response.Write(qosTable.String2Json());
        }

        /// <summary>
        /// 删除QoS数据请求
        /// </summary>
        [Login]
        [HttpPost]
        public void DeleteQoSs()
        {
            // A missing field gives null, while an empty value splits into one empty string, so
            // the length check below still passes.
            string[] qosIds = Request["qosIds[]"]?.Split(',');

            //返回客户端的ajax响应对象
            AjaxResponse ajaxResponse = new AjaxResponse();
            //响应状态码默认设为400（即未完成）
            ajaxResponse.StatusCode = 400;

            // The logged count is the number of IDs sent, not a count of rows confirmed deleted.
            if (qosIds != null && qosIds.Length > 0)
            {
                //执行删除操作
                _callQoSProxy.DeleteCallQoSs(qosIds.ToList(), (string)Session["UserId"]);

                //记录管理员操作
                OperateRecorder.AddLog(
                    (string)Session["UserId"],
                    (string)Session["User"],
                    "MM_MSG_DEL_QOS",
                    qosIds.Length + "",
                    null
                    );

                //响应状态码设为200（即成功）
                ajaxResponse.StatusCode = 200;
                //响应数据
                ajaxResponse.Message = LangHelper.GetLangByKey(null, "DV_MSG_DONE_OP", "");
            }

            // Without IDs the response keeps 400 and no deletion or log entry happens.
            Response.Write(ajaxResponse.String2Json());
        }

    }
}
