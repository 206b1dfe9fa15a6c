/*
 * Probes the parameters under "InternetGatewayDevice." on one device through three chained
 * actions: read the parameter names, read each value, then write a test value to each and read it
 * back. Each action runs when the previous action's first sub-task finishes, so it sees what the
 * parse methods stored from earlier responses. Responses reach RevAndConfirmMethod, which updates
 * _paramStatusList with readability, writability, value types and faults. TaskFinish stores the
 * list as mac plus ".xml" under CpeParamTest.
 */
using BelsaRix.AcsServer.Model;
using BelsaRix.AcsServer.Struct;
using BelsaRix.Modules.FileIO;
using System;
using System.Collections.Generic;
using System.Linq;

namespace BelsaRix.AcsServer.Task.Test
{
    public class AcsParameterTest : AcsProcessTask
    {
        public const string PARAM_TEST_DIR = "CpeParamTest";

        private String _mac = null;

        /// <summary>
        /// Null until a names response is parsed; every later step looks up entries in it by
        /// parameter name.
        /// </summary>
        private ParameterStatusList _paramStatusList = null;

        /// <summary>
        /// The method from the most recent request phase, captured on a set response or a fault,
        /// and compared against the read-back values.
        /// </summary>
        private AbstractMethod _requestMethod = null;

        public AcsParameterTest(string mac)
            : base(mac)
        {
            this._mac = mac;
            this.Action  ="HM_ACT_PARAM_TEST";
            this.TaskMethod  ="AcsParameterTest";
        }

        public override void StartTask()
        {
            // Begin param test

            // 1. Get Param Names (query the first, second and third node)

            // 2. Get Param Vals according to the names got from the step 1

            // 3. Set Param Vals(reset the values queried from the step 2)

            // Set append
            this.TaskActionList.AddLast(AddGetParamNamesTask);
            // The order matters, because the values action needs the names and the set action
            // needs the value types.
            this.TaskActionList.AddLast(AddGetParamValsTask);
            this.TaskActionList.AddLast(AddSetParamValsTask);


            // Firstly, specify the devices
            this.TaskStatusParameters.Add("macs", new List<string>() { _mac });

            // Begin parameter test
            base.StartTask();
        }

        private void AddGetParamNamesTask()
        {
            SubTask task = new SubTask(this._mac);

            GetParameterNames gpn = new GetParameterNames("InternetGatewayDevice.", false);
           
            // Added as a confirm method only, so IsConfirm is true when its response is parsed.
            task.AddConfirmMehtod(gpn);
            AddSubTask(task);
        }

        private void AddGetParamValsTask()
        {
            // With no names, no sub-task is added; the queue then empties and the task finishes,
            // so the set action never runs.
            if (_paramStatusList == null || (_paramStatusList.Count == 0))
                return;

            SubTask task = new SubTask(this._mac);

            foreach (ParameterStatus paramStatus in _paramStatusList)
            {
                // Reset to false and set back to true only when this parameter's value arrives;
                // one request per name keeps a failing name from affecting the others.
                paramStatus.Readable = false;
                GetParameterValues gpv = new GetParameterValues();
                gpv.ParameterNames = new List<string>() { paramStatus.Name};
                task.AddConfirmMehtod(gpv);
            }
            AddSubTask(task);
        }

        private void AddSetParamValsTask()
        {
            // An empty list adds no sub-tasks.
            if (_paramStatusList == null)
                return;

            foreach (ParameterStatus paramStatus in _paramStatusList)
            {
                // Stays false unless the read-back matches the written value.
                paramStatus.Writable = false;

                ParameterValueStruct valueStruct = new ParameterValueStruct();
                valueStruct.Name = paramStatus.Name;
                valueStruct.ValueType = paramStatus.ValueType;

                // By now ValueType comes from the values responses. A name that returned no value
                // keeps "string", so it is written "test".
                switch(paramStatus.ValueType)
                {
                    case "int":
                    case "unsignedInt":
                    case "boolean":
                        valueStruct.Value = 1;
                        break;
                    default:
                        valueStruct.Value = "test";
                        break;
                }

                ParameterValueStructList valList = new ParameterValueStructList();
                valList.Add(valueStruct);

                SetParameterValues setParam = new SetParameterValues();
                setParam.M_ParameterList.AddParamValues(valList.ToList<ParameterValueStruct>());
                
                GetParameterValues getParams = new GetParameterValues();
                getParams.ParameterNames = new List<string>() { paramStatus.Name };

                // One sub-task per parameter: the set is the request and the read-back is the
                // confirm, so NextMethod sends the set first.
                SubTask task = new SubTask(this._mac);
                task.AddRequestMehtod(setParam);
                task.AddConfirmMehtod(getParams);

                AddSubTask(task);
            }
        }

        public override void TaskFinish()
        {
            // The base records the final status and unregisters the task first; the result file is
            // written only if names were parsed.
            base.TaskFinish();
            if (this._paramStatusList == null)
                return;
            FileModel file = new FileModel(null, PARAM_TEST_DIR);
            file.StoreFile(_mac + ".xml", this._paramStatusList.Write());
        }

        private void ParseParameterNames(GetParameterNamesResponse getParamNamesResp)
        {
            if (getParamNamesResp == null || getParamNamesResp.ParameterList == null)
                return;

            // Each names response replaces the list.
            this._paramStatusList = new ParameterStatusList();

            foreach (ParameterInfoStruct info in getParamNamesResp.ParameterList)
            {
                // Ignore the node end with dot, only identify the parameters
                if (!info.Name.EndsWith("."))
                {
                    ParameterStatus paramStat = new ParameterStatus(info.Name, "string", true, info.Writable ,true);
                    _paramStatusList.Add(paramStat);
                }
            }
        }

        private void ParseGetParamValuesRespMethod(GetParameterValuesResponse getParamValsResp)
        {
            if (getParamValsResp.M_ParameterList.ParameterValueList != null &&
                getParamValsResp.M_ParameterList.ParameterValueList.Count > 0)
            {
                foreach (ParameterValueStruct valStruct in getParamValsResp.M_ParameterList.ParameterValueList)
                {
                    ParameterStatus paramStat = GetParameterStatusByName(valStruct.Name);
                   
                    paramStat.Readable = true;
                    paramStat.ValueType = valStruct.ValueType;

                    // Writable turns true only during the confirm read-back, when the last request
                    // was a SetParameterValues, no fault was recorded for this parameter, and the
                    // value read back equals the value written.
                    if (this.CurrentTask.IsConfirm && this._requestMethod != null && this._requestMethod.MethodName == "SetParameterValues" && paramStat.Error == null)
                    {
                        foreach (ParameterValueStruct requestValStruct in ((SetParameterValues)_requestMethod).M_ParameterList.ParameterValueList)
                        {
                            if (valStruct.Name == requestValStruct.Name)
                            {
                                if (valStruct.Value.Equals(requestValStruct.Value))
                                    paramStat.Writable = true;
                                break;
                            }
                        }
                    }
                }
            }
        }

        private ParameterStatus GetParameterStatusByName(string name)
        {
            if (this._paramStatusList == null)
                return null;
            foreach (ParameterStatus status in this._paramStatusList)
            {
                if (status.Name == name)
                    return status;
            }
            return null;
        }

        /// <summary>
        /// Acts only during the request phase. It records the method that faulted and, for
        /// SetParameterValues, attaches each reported fault to the matching parameter, skipping
        /// names not in the list.
        /// </summary>
        public void ParseFault(Fault faultMethod)
        {
            if (!this.CurrentTask.IsConfirm)
            {
                this._requestMethod = this.CurrentTask.CurrentMethod;
            
                if(this._requestMethod.MethodName == "SetParameterValues")
                {
                    foreach(SetParameterValueFault fault in faultMethod.SetParamValFaultList)
                    {
                        ParameterStatus paramStatus = GetParameterStatusByName(fault.ParameterName);
                        if (paramStatus == null)
                            continue;
                        ErrorMessage errorMsg = new ErrorMessage();
                        errorMsg.ParameterName = fault.ParameterName;
                        errorMsg.FaultCode = fault.FaultCode;
                        errorMsg.FaultString = fault.FaultString;
                        paramStatus.Error = errorMsg;
                    }
                }
            }
        }

        /// <summary>
        /// Remembers the set that succeeded so the following read-back can compare values with it.
        /// </summary>
        public void ParseSetParamValuesRespMethod(SetParameterValuesResponse setParamValuesResp)
        {
            this._requestMethod = this.CurrentTask.CurrentMethod;
        }

        /// <summary>
        /// Parses before calling the base, because the base's Next can fire the next action, which
        /// reads the updated list.
        /// </summary>
        public override void RevAndConfirmMethod(AbstractMethod method)
        {
            // Call parse functions separately
            if (method is GetParameterValuesResponse)
            {
                this.ParseGetParamValuesRespMethod((GetParameterValuesResponse)method);
            }
            else if (method is SetParameterValuesResponse)
            {
                this.ParseSetParamValuesRespMethod((SetParameterValuesResponse)method);
            }
            else if (method is GetParameterNamesResponse)
            {
                this.ParseParameterNames((GetParameterNamesResponse)method);
            }
            else if (method is Fault)
            {
                this.ParseFault((Fault)method);
            }

            // everytime back, check whether keep going
            base.RevAndConfirmMethod(method);
        }
    }
}
