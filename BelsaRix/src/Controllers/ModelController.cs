/*
 * Serves the model management page and its AJAX endpoints. Each POST handler reads form fields,
 * calls ModelProvider to read or store model records, logs the change through OperateRecorder
 * under the session's user, and writes a JSON string straight into the response instead of
 * returning an ActionResult. DeviceProxy looks up which devices use a model. ModelRegister keeps
 * the list of models that have devices but no stored configuration: a model is taken off that list
 * when it is added, and put on it when it is deleted while devices still use it.
 */
using BelsaRix.Filters;
using BelsaRix.Models;
using BelsaRix.Modules.I18n;
using BelsaRix.Modules.Log;
using BelsaRix.Modules.ModelManagement;
using BelsaRix.Utils;
using MiraLin.Entity.Device;
using MongoDB.Bson;
using MongoDB.Driver;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Linq;
using System.Web.Mvc;
using System.Web.Script.Serialization;

namespace BelsaRix.Controllers {
    [Initialize]
    [Url]
    [Login]
    public class ModelController : Controller {
        /// <summary>
        /// Each controller instance builds its own proxy and provider in the constructor.
        /// </summary>
        DeviceProxy _deviceProxy = null;
        ModelProvider _modelProvider = null;

        public ModelController() {
            _deviceProxy = new DeviceProxy();
            _modelProvider = new ModelProvider();
        }


        // GET: Model
        /// <summary>
        /// 显示型号管理
        /// </summary>
        /// <returns></returns>
        public ActionResult Model() {
            return View();
        }

        /// <summary>
        /// 根据分页索引获取型号数据
        /// </summary>
        /// <param name="formCol">request请求参数</param>
        [HttpPost]
        public void GetModelByPage(FormCollection formCol) {
            TableData<ModelInfo> data = new TableData<ModelInfo>();
            string search = formCol["search"];
            // int.Parse throws if "start" is missing or not numeric; there is no fallback offset.
            int start = int.Parse(formCol["start"]);
            List<BelsaRix.Modules.ModelManagement.ModelInfo> models = _modelProvider.GetModelInfos(search);
            if (models != null && models.Count > 0) {
                // Both counts are the full number of matches, because GetModelInfos already
                // applied the search. A page is at most 100 rows from start: with 250 matches and
                // start 200, rows 200 to 249 are sent. With no matches, data keeps its default
                // values.
                data.recordsFiltered = data.recordsTotal = models.Count;
                data.data = models.Skip(start)?.Take(100)?.ToList();
            }

            this.Response.Write(data.String2Json());
        }

        /// <summary>
        /// 根据型号名称获取型号
        /// </summary>
        /// <param name="formCol">request请求参数</param>
        /// <returns></returns>
        [HttpPost]
        public void GetModelByName(FormCollection formCol) {
            AjaxResponse response = new AjaxResponse();
            // Failure is the default, so a name with no stored model is answered with 500 and no
            // message.
            response.StatusCode = 500;

            string model = formCol["model"];
            var modelInfo = _modelProvider.GetModelInfoByName(model);
            if (modelInfo != null) {
                response.StatusCode = 200;
                // Message holds the model as a JSON string nested inside the JSON response, so the
                // client has to parse it a second time.
                response.Message = new JavaScriptSerializer().Serialize(modelInfo);
            }

            this.Response.Write(response.String2Json());
        }

        /// <summary>
        /// 新增型号
        /// </summary>
        /// <param name="formCol">request请求参数</param>
        [HttpPost]
        public void AddModel(FormCollection formCol) {
            AjaxResponse response = new AjaxResponse();
            // JsonConvert throws when the form field is absent; a literal "null" value gives null
            // and takes the failure branch.
            var model = JsonConvert.DeserializeObject<ModelInfo>(formCol["model"]);
            if (model == null) {
                response.StatusCode = 500;
                response.Message = LangHelper.GetLangByKey(null, "DV_MSG_FAIL_OP", "");
            } else {
                // Adding and updating both go through SetModelInfo, and this action does not check
                // for an existing model with the same name.
                _modelProvider.SetModelInfo(model);
                OperateRecorder.AddLog((string)Session["UserId"], (string)Session["User"], "MM_MSG_MODEL_ADD", model.Model);

                ModelRegister mr = new ModelRegister();
                //删除已在配置表存在的型号
                mr.RemoveUncongfigedModels(new List<string>() { model.Model });

                response.StatusCode = 200;
                response.Message = new JavaScriptSerializer().Serialize(model);
            }

            this.Response.Write(response.String2Json());
        }

        [HttpPost]
        public void DeleteModels(FormCollection formCol) {
            // The names arrive as one comma-separated field; empty entries are dropped, so "A,,B"
            // yields A and B.
            string[] devices = formCol["modelName[]"]?.Split(new char[] { ',' }, System.StringSplitOptions.RemoveEmptyEntries);
            AjaxResponse response = new AjaxResponse();
            if (devices != null && devices.Length > 0) {
                List<string> unConfiguedModels = new List<string>();

                foreach (var model in devices) {
                    // The stored model is removed first. Any device still referencing the name
                    // then marks it as unconfigured, so those devices stay tracked.
                    _modelProvider.RemoveModelInfo(model);

                    var devs = _deviceProxy.GetDeviceByModel(model);
                    if (devs != null && devs.Count > 0)
                        unConfiguedModels.Add(model);
                }

                if (unConfiguedModels.Count > 0) {
                    //设备所属型号的缓存记录
                    ModelRegister mr = new ModelRegister();
                    mr.AddUnconfigedModels(unConfiguedModels);
                }

                // The log records how many names were submitted, not which ones; repeated names
                // are counted each time.
                OperateRecorder.AddLog((string)Session["UserId"], (string)Session["User"], "MM_MSG_MODEL_DEL", devices.Length.ToString());
                response.StatusCode = 200;
                response.Message = LangHelper.GetLangByKey(null, "DV_MSG_DONE_OP", "");
            } else {
                // An absent or empty name list is reported as a failed operation.
                response.StatusCode = 500;
                response.Message = LangHelper.GetLangByKey(null, "DV_MSG_FAIL_OP", "");
            }

            this.Response.Write(response.String2Json());
        }

        /// <summary>
        /// 更新型号
        /// </summary>
        /// <param name="formCol">request请求参数</param>
        [HttpPost]
        public void UpdateModel(FormCollection formCol) {
            AjaxResponse response = new AjaxResponse();
            // Same flow as AddModel, except the unconfigured-model register is not touched.
            var model = JsonConvert.DeserializeObject<ModelInfo>(formCol["model"]);
            if (model == null) {
                response.StatusCode = 500;
                response.Message = LangHelper.GetLangByKey(null, "MM_MSG_EMPTY_MODEL", "");
            } else {
                _modelProvider.SetModelInfo(model);
                OperateRecorder.AddLog((string)Session["UserId"], (string)Session["User"], "MM_MSG_MODEL_MD", model.Model);

                response.StatusCode = 200;
                response.Message = new JavaScriptSerializer().Serialize(model);
            }

            this.Response.Write(response.String2Json());
        }

        /// <summary>
        /// 获取设备数量
        /// </summary>
        /// <param name="model"></param>
        /// <returns></returns>
        private int GetDeviceCount(string model) {
            // Blank or whitespace names return 0 without querying devices, and a null device list
            // also counts as 0.
            if (model == null || model.Trim().Length == 0)
                return 0;

            List<DeviceEntity> devices = _deviceProxy.GetDeviceByModel(model);
            if (devices != null)
                return devices.Count;

            return 0;
        }
    }
}
