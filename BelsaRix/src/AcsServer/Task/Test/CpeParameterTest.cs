/*
 * Runs a scripted read/write test of CWMP parameters on one device and records a result for each
 * parameter. StartTask queues six steps: discover leaf names for the chosen modules, read their
 * values, write generated test values, read back, write the first-read values back, and read
 * again. Responses pass through RevAndConfirmMethod into parsers that fill the shared
 * ParameterStatus list and the snapshot of original values. Each later step builds its requests
 * from that state, so the step order matters. ParameterValuesAdapter picks test values from a
 * config file and from type-based defaults, and TaskFinish saves the status list as XML named
 * after the MAC.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using BelsaRix.AcsServer.Model;
using BelsaRix.AcsServer.Struct;
using System.IO;
using BelsaRix.Modules.FileIO;
using System.Xml;
using System.Xml.Serialization;
using System.ComponentModel;
using BelsaRix.Modules.Log;
using BelsaRix.Modules;

namespace BelsaRix.AcsServer.Task.Test
{
    public class CpeParameterTest : AcsProcessTask
    {
        /// <summary>
        /// Subfolder used both for reading the TR069Config module settings and for storing the
        /// per-device result file.
        /// </summary>
        public const string PARAM_TEST_DIR = "CpeParamTest";

        string _mac = null;
        /// <summary>
        /// Module (page) names from SetParamModules; they must be set before the task starts, since
        /// the name-discovery step iterates over them.
        /// </summary>
        string[] _paramModuleNames = null;
        /// <summary>
        /// Names returned for the chosen modules; each one becomes its own GetParameterNames
        /// request.
        /// </summary>
        List<string> _paramNameList = null;
        /// <summary>
        /// Names whose module config disables both set and get testing; they are left out of every
        /// GetParameterValues request.
        /// </summary>
        List<string> _unGetParams = null;
        /// <summary>
        /// Names whose module config disables set testing; they are skipped whenever a
        /// SetParameterValues request is built, including the write-back.
        /// </summary>
        List<string> _unSetParams = null;
        /// <summary>
        /// Snapshot of the values from the first read, taken before any write; it seeds the
        /// generated test values and is later written back to the device.
        /// </summary>
        ParameterValueStructList _paramValsList = null;
        /// <summary>
        /// One entry per discovered leaf and per failed name path; it holds each test outcome and
        /// is what TaskFinish saves.
        /// </summary>
        ParameterStatusList _paramStatusList = null;
        /// <summary>
        /// The last SetParameterValues request, captured when its response arrives, so the next
        /// read can compare reported values with what was written.
        /// </summary>
        AbstractMethod _requestMethod = null;
        /// <summary>
        /// Set when the write step runs; from then on reads no longer append to the snapshot.
        /// </summary>
        bool _getParamValsFinished = false;
        /// <summary>
        /// Set when the write-back step runs, so the final read does not re-judge Writable against
        /// the old test values.
        /// </summary>
        bool _compareParamValsFinished = false;

        public CpeParameterTest(string mac)
            : base(mac)
        {
            _mac = mac;

            // Action and TaskMethod identify this kind of task to the base task.
            Action = "HM_ACT_PARAM_TEST";
            TaskMethod = "CpeParameterTest";
        }

        /// <summary>
        /// 获取将被测试的参数
        /// </summary>
        /// <param name="moduleNames"></param>
        public void SetParamModules(string[] moduleNames)
        {
            _paramModuleNames = moduleNames;
        }

        /// <summary>
        /// 启动任务
        /// </summary>
        public override void StartTask()
        {
            // The collections are rebuilt so a restarted task does not mix in statuses or snapshot
            // values from an earlier run.
            _unGetParams = new List<string>();
            _unSetParams = new List<string>();
            _paramNameList = new List<string>();
            _paramStatusList = new ParameterStatusList();
            _paramValsList = new ParameterValueStructList();
            _getParamValsFinished = false;

            // Each queued action reads what responses to the earlier actions stored: reads need
            // _paramStatusList from discovery, and the write needs _paramValsList from the first
            // read. The three reads play different roles: original snapshot, check after the
            // write, and confirmation after the write-back.
            TaskActionList.AddLast(AddGetParamNamesTask);
            TaskActionList.AddLast(AddGetParamValsTask);
            TaskActionList.AddLast(AddSetParamValsTask);
            TaskActionList.AddLast(AddGetParamValsTask);
            TaskActionList.AddLast(AddReSetParamValueTask);
            TaskActionList.AddLast(AddGetParamValsTask);

            TaskStatusParameters.Add("macs", new List<string>() { _mac });

            base.StartTask();
        }

        /// <summary>
        /// 获取参数名称
        /// </summary>
        private void AddGetParamNamesTask()
        {
            // TR069ConfigList.Read returns an empty list when the file is missing, and then every
            // module stays fully testable.
            FileModel fileHandle = new FileModel(null, PARAM_TEST_DIR);
            string filePath = fileHandle.GetFilePath(TR069Config.Config_FILE);

            TR069ConfigList configList = TR069ConfigList.Read(filePath);

            foreach (string moduleName in _paramModuleNames)
            {
                List<string> paramNames = AcsUtil.GetParameterNamesByModules(new string[] { moduleName });
                if (paramNames == null || paramNames.Count == 0)
                {
                    continue;
                }

                _paramNameList.AddRange(paramNames);
                TR069Config config = configList.Where(x => x.PageName == moduleName).FirstOrDefault();

                if (config != null)
                {
                    // Get exclusion only applies when set testing is also off, so a module with
                    // TestSetEnable true is read and written whatever TestGetEnable says. For
                    // example, TestSetEnable=false with TestGetEnable=true puts the names in
                    // _unSetParams only.
                    if (!config.TestSetEnable)
                    {
                        _unSetParams.AddRange(paramNames);
                        if (!config.TestGetEnable) _unGetParams.AddRange(paramNames);
                    }
                }
            }

            // When no chosen module yields names, no discovery subtask is added, and all later
            // steps then find an empty status list and do nothing.
            if (_paramNameList == null || _paramNameList.Count == 0) return;

            // All discovery requests share one subtask, one GetParameterNames per collected name;
            // answers go to ParseParameterNames and errors to ParseFault.
            SubTask subTask = new SubTask(_mac);
            for (int i = 0; i < _paramNameList.Count; i++)
            {
                GetParameterNames method = new GetParameterNames(_paramNameList[i], false);
                subTask.AddConfirmMehtod(method);
            }

            AddSubTask(subTask);
        }

        /// <summary>
        /// 获取参数值
        /// </summary>
        private void AddGetParamValsTask()
        {
            // Nothing can be read until discovery has produced statuses.
            if (_paramStatusList == null || _paramStatusList.Count == 0) return;

            GetParameterValues method = new GetParameterValues();
            foreach (ParameterStatus paramStatus in _paramStatusList)
            {
                // Invalid entries are name paths whose GetParameterNames failed, so there is no
                // value to read for them.
                if (!paramStatus.IsValid) continue;

                //不允许客户端读取的参数，阻止获取值
                if (_unGetParams.Contains(paramStatus.Name))
                {
                    continue;
                }

                // Readable is cleared before the request so that afterwards it is true only for
                // names the device actually returned values for.
                paramStatus.Readable = false;
                method.ParameterNames.Add(paramStatus.Name);
            }

            SubTask subTask = new SubTask(_mac);
            subTask.AddConfirmMehtod(method);

            AddSubTask(subTask);
        }

        /// <summary>
        /// 设置参数值
        /// </summary>
        private void AddSetParamValsTask()
        {
            // An empty snapshot means the first read returned nothing, so the write step, and its
            // flag, are skipped.
            if (_paramValsList == null || _paramValsList.Count == 0) return;
            // From here on, reads only update statuses and no longer extend the snapshot.
            _getParamValsFinished = true;

            ParameterValuesAdapter paramValuesProvder = new ParameterValuesAdapter();
            // Test values are derived from the original snapshot; for example, a boolean read as
            // "1" becomes "0" and an int becomes 1, unless the config file overrides it.
            ParameterValueStructList paramVals = paramValuesProvder.GetTestParamValues(_paramValsList);

            SetParamValues(paramVals);
        }

        /// <summary>
        /// 重新设置上报的参数值
        /// </summary>
        private void AddReSetParamValueTask()
        {
            // Without a snapshot there is nothing to write back, and the compare flag stays unset.
            if (_paramValsList == null || _paramValsList.Count == 0) return;
            _compareParamValsFinished = true;

            // Writes the first-read values back through the same filter that the test write used.
            SetParamValues(_paramValsList);
        }

        public override void TaskFinish()
        {
            base.TaskFinish();

            //参数测试结果纪录文件
            FileModel fileHandle = new FileModel(null, PARAM_TEST_DIR);
            // Serializes every status, including invalid paths with their errors, into a file
            // named after the MAC in the test folder.
            fileHandle.StoreFile(_mac + ".xml", _paramStatusList.Write());
        }

        private void SetParamValues(ParameterValueStructList parameterValueList)
        {
            if (_paramStatusList == null || _paramStatusList.Count == 0) return;
            ParameterValueStructList setParamVals = new ParameterValueStructList();
            // A name is sent only if it is both in the status list and in the given values, and
            // never if it is in _unSetParams. Its type comes from the status, which reads update
            // with the type the device reported.
            foreach (ParameterStatus paramStatus in _paramStatusList)
            {
                foreach (ParameterValueStruct paramValue in parameterValueList)
                {
                    if (_unSetParams.Contains(paramValue.Name))
                    {
                        continue;
                    }
                    else if (paramStatus.Name == paramValue.Name)
                    {
                        ParameterValueStruct pmt = new ParameterValueStruct();
                        pmt.Name = paramStatus.Name;
                        pmt.ValueType = paramStatus.ValueType;
                        pmt.Value = paramValue.Value;
                        setParamVals.Add(pmt);
                    }
                }
            }

            SetParameterValues method = new SetParameterValues();
            // The write is added with AddRequestMehtod, unlike the reads; its response is captured
            // by ParseSetParamValuesRespMethod and its faults by ParseFault.
            method.M_ParameterList.AddParamValues(setParamVals.ToList<ParameterValueStruct>());
            SubTask subTask = new SubTask(_mac);
            subTask.AddRequestMehtod(method);
            AddSubTask(subTask);
        }

        private void ParseParameterNames(GetParameterNamesResponse getParamNamesResp)
        {
            if (getParamNamesResp == null || getParamNamesResp.ParameterList == null) return;
            foreach (ParameterInfoStruct paramInfo in getParamNamesResp.ParameterList)
            {
                // Names ending in "." are objects, not leaves, so only leaves get a status. Each
                // starts valid, not readable and not writable, with type "string" until a read
                // reports the real type.
                if (!paramInfo.Name.EndsWith("."))
                {
                    ParameterStatus paramStatus = new ParameterStatus(paramInfo.Name, "string", false, false, true);
                    _paramStatusList.Add(paramStatus);
                }
            }
        }

        private void ParseGetParamValuesRespMethod(GetParameterValuesResponse getParamValsResp)
        {
            if (getParamValsResp.M_ParameterList.ParameterValueList != null && getParamValsResp.M_ParameterList.ParameterValueList.Count > 0)
            {
                // The method in flight tells a read response apart from other traffic for the
                // snapshot check below.
                AbstractMethod method = CurrentTask.CurrentMethod;

                foreach (ParameterValueStruct paramVal in getParamValsResp.M_ParameterList.ParameterValueList)
                {
                    // Only reads before the write step has run fill the snapshot, and the
                    // ReadWrite flag is copied along with the value.
                    if (method.MethodName == "GetParameterValues" && !_getParamValsFinished)
                    {
                        _paramValsList.Add(new ParameterValueStruct(paramVal.Name, paramVal.Value, paramVal.ValueType) { ReadWrite = paramVal.ReadWrite });
                    }

                    ParameterStatus paramStatus = GetParameterStatusByName(paramVal.Name);
                    // Any name the device reports counts as readable, and its reported type
                    // replaces the placeholder type.
                    paramStatus.Readable = true;
                    paramStatus.ValueType = paramVal.ValueType;

                    //获取后再设置，比较是否一样
                    if (CurrentTask.IsConfirm && _requestMethod != null && _requestMethod.MethodName == "SetParameterValues"
                        && paramStatus.Error == null && !_compareParamValsFinished)
                    {
                        // The comparison runs only after a SetParameterValues response has been
                        // seen, only if that parameter got no set fault, and not once the
                        // write-back has started. The value is matched by name against the set
                        // request.
                        foreach (ParameterValueStruct setValue in ((SetParameterValues)_requestMethod).M_ParameterList.ParameterValueList)
                        {
                            if (paramVal.Name == setValue.Name)
                            {
                                string reportedVal = string.Empty;
                                string setedVal = string.Empty;
                                //由于上报时，boolean类型被上报为1或0，而设置时被设置为"False"，为确保结果的正确性，
                                //需将设置值和上报值强制转换为bool类型进行比较
                                if (paramVal.ValueType == "boolean")
                                {
                                    // Booleans are compared as "0" or "1": "false" in any case or
                                    // "0" maps to "0", anything else to "1". For example, a
                                    // reported "1" and a set "true" both give "1" and match. Other
                                    // types are compared as lower-cased text.
                                    reportedVal = (paramVal.Value.ToString().ToLower() == "false" || paramVal.Value.ToString() == "0") ? "0" : "1";
                                    setedVal = (setValue.Value.ToString().ToLower() == "false" || setValue.Value.ToString() == "0") ? "0" : "1";
                                }
                                else
                                {
                                    reportedVal = paramVal.Value.ToString().ToLower();
                                    setedVal = setValue.Value.ToString().ToLower();
                                }

                                // A match marks the parameter writable; a mismatch leaves Writable
                                // false. The break stops at the first set entry with that name.
                                if (reportedVal.Equals(setedVal)) paramStatus.Writable = true;
                                break;
                            }
                        }
                    }
                }
            }
        }

        public void ParseSetParamValuesRespMethod(SetParameterValuesResponse setParamValuesResp)
        {
            // Only the request is kept; the response body is not inspected, so success for each
            // parameter is judged by the read-back comparison.
            _requestMethod = CurrentTask.CurrentMethod;
        }

        private ParameterStatus GetParameterStatusByName(string name)
        {
            if (_paramStatusList == null) return null;

            // Linear search by exact name; it returns the first match, or null when the name is
            // absent.
            foreach (ParameterStatus status in _paramStatusList)
            {
                if (status.Name == name) return status;
            }

            return null;
        }

        public void ParseFault(Fault faultMethod)
        {
            // Faults are attributed by the method currently in flight, since the fault itself does
            // not say which request caused it.
            AbstractMethod method = CurrentTask.CurrentMethod;

            if (method.MethodName == "SetParameterValues")
            {
                // Each per-parameter set fault is attached to that parameter's status, which keeps
                // the read-back comparison from marking it writable.
                foreach (SetParameterValueFault fault in faultMethod.SetParamValFaultList)
                {
                    ErrorMessage error = new ErrorMessage();
                    error.ParameterName = fault.ParameterName;
                    error.FaultCode = fault.FaultCode;
                    error.FaultString = fault.FaultString;

                    ParameterStatus paramStatus = GetParameterStatusByName(fault.ParameterName);
                    paramStatus.Error = error;
                }
            }

            if (method.MethodName == "GetParameterNames")
            {
                // A failed discovery path becomes an invalid status with an empty type that
                // carries the CWMP fault code and string. It shows up in the result file but is
                // left out of reads.
                var getParamNamesMethod = (GetParameterNames)method;
                ErrorMessage error = new ErrorMessage();
                error.ParameterName = getParamNamesMethod.ParamterPath;
                error.FaultCode = faultMethod.FaultCodeCwmp;
                error.FaultString = faultMethod.FaultStringCwmp;

                ParameterStatus paramStatus = new ParameterStatus(error.ParameterName, "", false, false, false);
                paramStatus.Error = error;

                _paramStatusList.Add(paramStatus);
            }
        }

        public override void RevAndConfirmMethod(AbstractMethod method)
        {
            // Responses are dispatched by type first; base.RevAndConfirmMethod is then called for
            // every method, whether or not it matched a branch.
            if (method is GetParameterValuesResponse)
            {
                ParseGetParamValuesRespMethod((GetParameterValuesResponse)method);
            }
            else if (method is SetParameterValuesResponse)
            {
                ParseSetParamValuesRespMethod((SetParameterValuesResponse)method);
            }
            else if (method is GetParameterNamesResponse)
            {
                ParseParameterNames((GetParameterNamesResponse)method);
            }
            else if (method is Fault)
            {
                ParseFault((Fault)method);
            }

            base.RevAndConfirmMethod(method);
        }
    }

    /// <summary>
    /// Fault details attached to a status and serialized with it into the result file.
    /// </summary>
    public class ErrorMessage
    {
        public string ParameterName { get; set; }
        public string FaultCode { get; set; }
        public string FaultString { get; set; }
    }

    /// <summary>
    /// Outcome for one parameter; the public parameterless constructor is what XmlSerializer needs
    /// when reading.
    /// </summary>
    [Serializable]
    public class ParameterStatus
    {
        public string Name { get; set; }
        public bool IsValid { get; set; }
        public string ValueType { get; set; }
        public bool Readable { get; set; }
        public bool Writable { get; set; }
        public ErrorMessage Error { get; set; }

        public ParameterStatus() { }

        /// <summary>
        /// isValid defaults to true; only failed discovery paths pass false.
        /// </summary>
        public ParameterStatus(string name, string valueType, bool readable, bool writable, bool isValid = true)
        {
            Name = name;
            ValueType = valueType;
            Readable = readable;
            Writable = writable;
            IsValid = isValid;
        }
    }

    [Serializable]
    public class ParameterStatusList : BindingList<ParameterStatus>
    {
        /// <summary>
        /// A single serializer is built once for the type and shared by Read and Write.
        /// </summary>
        static XmlSerializer serializer = new XmlSerializer(typeof(ParameterStatusList));

        public ParameterStatusList() { }

        public static ParameterStatusList Read(string stream)
        {
            ParameterStatusList status = null;
            if (stream != null)
            {
                // Decodes with Encoding.Default, the same encoding Write uses, so text from Write
                // reads back on the same machine. DTDs are prohibited and no resolver is set, so
                // no external entities are loaded. A null string returns null, not an empty list.
                MemoryStream ms = new MemoryStream(Encoding.Default.GetBytes(stream));
                XmlReaderSettings settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null };
                using (XmlReader reader = XmlReader.Create(ms, settings))
                {
                    status = (ParameterStatusList)serializer.Deserialize(reader);
                }
            }

            return status;
        }

        public string Write()
        {
            MemoryStream ms = new MemoryStream();
            serializer.Serialize(ms, this);

            // The bytes written by XmlSerializer are turned back into text with Encoding.Default.
            return Encoding.Default.GetString(ms.ToArray());
        }
    }

    public class ParameterValuesAdapter : IParamterValuesProvider
    {
        /// <summary>
        /// Supplies values from the test config file; ParameterValuesDefault supplies the generated
        /// fallback values.
        /// </summary>
        IParamterValuesProvider _configParamVals = null;
        ParameterValuesDefault _defaultParamVals = null;

        public ParameterValuesAdapter()
        {
            _defaultParamVals = new ParameterValuesDefault();
            _configParamVals = new ParameterValuesConfig();
        }

        public ParameterValueStructList GetTestParamValues(ParameterValueStructList parameterValueStructs)
        {
            ParameterValueStructList parameterValueList = new ParameterValueStructList();
           
            // Both providers are asked about the whole list up front; the config provider may
            // return null when its file holds no values.
            ParameterValueStructList _defaultValues = _defaultParamVals.GetTestParamValues(parameterValueStructs);
            ParameterValueStructList _configValues = _configParamVals.GetTestParamValues(parameterValueStructs);

            #region 获取并设置测试参数
            foreach (var item in parameterValueStructs)
            {
                ParameterValueStruct _paramValueNew = new ParameterValueStruct();
                _paramValueNew.Name = item.Name;
                _paramValueNew.ValueType = item.ValueType;
                if (_configValues != null && _configValues.Count != 0)
                {
                    // The loop does not stop at a match, so with duplicate names the last config
                    // entry wins.
                    foreach (var _v in _configValues)
                    {
                        if (item.Name == _v.Name)
                        {
                            _paramValueNew.Value = _v.Value;
                        }
                    }
                }

                // Names in the default list always ignore the config file, so their value comes
                // from ParameterValuesDefault.
                if (_defaultParamVals.DefaultParameterNameList.Contains(item.Name))
                {
                    _paramValueNew.Value = null;
                }

                // Fallback when the config gave no value. For example, an int absent from the
                // config gets 1 from the defaults, while a string configured as "abc" keeps "abc".
                if (_paramValueNew.Value == null)
                {
                    foreach (var _v in _defaultValues)
                    {
                        if (item.Name == _v.Name)
                        {
                            _paramValueNew.Value = _v.Value;
                        }
                    }
                }

                parameterValueList.Add(_paramValueNew);
            }
            #endregion
            return parameterValueList;
        }



        public object GetTestParamValue(ParameterValueStruct paramStatus)
        {
            object val = _defaultParamVals.GetTestParamValue(paramStatus);
            object configVal = _configParamVals.GetTestParamValue(paramStatus);
            // Same precedence for one parameter: the config value wins unless it is null or the
            // name is in the default list.
            if(_defaultParamVals.DefaultParameterNameList.Contains(paramStatus.Name))
            {
                configVal = null;
            }
            if (configVal == null)
            {
                return val;
            }
            else
                return configVal;
           
        }
    }

    public class ParameterValuesConfig : IParamterValuesProvider
    {
        /// <summary>
        /// The same folder CpeParameterTest uses for its settings and results.
        /// </summary>
        public const string PARAM_TEST_DIR = "CpeParamTest";

        private const string CONFIG_FILE_NAME = "testValueConfig";

        public ParameterValueStructList GetTestParamValues(ParameterValueStructList parameterValueStructs)
        {
            FileModel fileData = new FileModel(null, PARAM_TEST_DIR);

            ParameterValueStructList parameterValueList = new ParameterValueStructList();
            // Loads the configured test values from the entry named by CONFIG_FILE_NAME.
            ParameterValueStructList valueStructs = fileData.GetParamValuesByMac(CONFIG_FILE_NAME);
            if (valueStructs == null || valueStructs.Count == 0)
            {
                // Null, not an empty list, signals that no values are configured; the adapter
                // checks for both.
                return null;
            }
            else
            {
                foreach (ParameterValueStruct parameter in parameterValueStructs)
                {
                    // Every input yields one output, in the same order. Unmatched inputs stay
                    // empty structs with a null Name, so they never match by name in the adapter;
                    // with duplicates, the last match wins.
                    ParameterValueStruct parameterValueItem = new ParameterValueStruct();
                    foreach (ParameterValueStruct structItem in valueStructs)
                    {
                        if (parameter.Name == structItem.Name)
                        {
                            parameterValueItem.Name = parameter.Name;
                            parameterValueItem.ValueType = parameter.ValueType;
                            parameterValueItem.ReadWrite = parameter.ReadWrite;
                            parameterValueItem.Value = structItem.Value;
                        }
                    }
                    parameterValueList.Add(parameterValueItem);
                }

                return parameterValueList;
            }
        }

        public object GetTestParamValue(ParameterValueStruct paramStatus)
        {
            object obj = null;
            FileModel fileData = new FileModel(null, PARAM_TEST_DIR);
            ParameterValueStructList valueStructs = fileData.GetParamValuesByMac(CONFIG_FILE_NAME);
            // Returns null when the file holds no values or none has this name; the last matching
            // entry wins.
            if (valueStructs != null && valueStructs.Count != 0)
            {
                foreach (ParameterValueStruct item in valueStructs)
                {
                    if (item.Name == paramStatus.Name)
                    {
                        obj = item.Value;
                    }
                }
            }
            return obj;
        }
    }

    public class ParameterValuesDefault : IParamterValuesProvider
    {
        /// <summary>
        /// Paths listed here get their reported value written back unchanged (AddressingType is
        /// toggled instead) rather than a generated test value.
        /// </summary>
        private const string ACS_SERVER_URL = "InternetGatewayDevice.ManagementServer.URL";
        private const string WAN_IP_CONNETTYPE = "InternetGatewayDevice.WANDevice.1.WANConnectionDevice.1.WANIPConnection.1.AddressingType";
        private const string IP_ADDRESS = "InternetGatewayDevice.WANDevice.1.WANConnectionDevice.1.WANIPConnection.1.ExternalIPAddress";
        private const string NET_MASK = "InternetGatewayDevice.WANDevice.1.WANConnectionDevice.1.WANIPConnection.1.SubnetMask";
        private const string DEFAULT_GATEWAY = "InternetGatewayDevice.WANDevice.1.WANConnectionDevice.1.WANIPConnection.1.DefaultGateway";
        private const string DNS_SERVER = "InternetGatewayDevice.WANDevice.1.WANConnectionDevice.1.WANIPConnection.1.DNSServers";
        private const string TEST = "test";
        private const string ABLE = "able";
        private const string ENABLE = "Enabled";
        private const string DISABLE = "Disabled";
        private const string STATIC = "static";
        private const string DHCP = "dhcp";

        public ParameterValuesDefault()
        {
            SetDefaultParameterName();
        }

        /// <summary>
        /// The adapter also checks this list, so these names cannot be overridden from the config
        /// file.
        /// </summary>
        public List<string> DefaultParameterNameList { get; private set; }
       
        private void SetDefaultParameterName()
        {
            DefaultParameterNameList = new List<string>();

            DefaultParameterNameList.Add(ACS_SERVER_URL);
            DefaultParameterNameList.Add(DNS_SERVER);
            DefaultParameterNameList.Add(DEFAULT_GATEWAY);
            DefaultParameterNameList.Add(IP_ADDRESS);
            DefaultParameterNameList.Add(NET_MASK);
            DefaultParameterNameList.Add(WAN_IP_CONNETTYPE);
            
        }

        public ParameterValueStructList GetTestParamValues(ParameterValueStructList parameterValueStructs)
        {
            ParameterValueStructList parameterValueList = new ParameterValueStructList();
            foreach (ParameterValueStruct paramStatus in parameterValueStructs)
            {
                ParameterValueStruct parameterValueItem = new ParameterValueStruct();
                parameterValueItem.Name = paramStatus.Name;
                parameterValueItem.ValueType = paramStatus.ValueType;
                parameterValueItem.ReadWrite = paramStatus.ReadWrite;
                parameterValueItem.Value = GetTestParamValue(paramStatus);
                parameterValueList.Add(parameterValueItem);
            }
            return parameterValueList;
        }

        public object GetTestParamValue(ParameterValueStruct paramStatus)
        {
            object val = null;
            // Chosen by the reported type: int and unsignedInt give 1; boolean turns "1" into "0"
            // and anything else into "1". Other types get "test", except names containing "able"
            // (case-sensitive, so "Enable" matches), which turn "Enabled" into "Disabled" and
            // anything else into "Enabled".
            switch (paramStatus.ValueType)
            {
                case "int":
                case "unsignedInt":
                    val = 1;

                    break;
                case "boolean":
                    val = paramStatus.Value.ToString().Equals("1") ? "0" : "1";

                    break;
                default:
                    val = TEST;

                    if (paramStatus.Name.Contains(ABLE))
                    {
                        val = paramStatus.Value.ToString().Equals(ENABLE) ? DISABLE : ENABLE;
                    }

                    break;
            }

           
            // For a listed name, the generated value is replaced by the current one.
            // AddressingType instead flips "static" (any case) to "dhcp" and any other value to
            // "static".
            foreach (var item in DefaultParameterNameList)
            {
                if (paramStatus.Name == item)
                {
                    val = paramStatus.Value;
                    if (paramStatus.Name == WAN_IP_CONNETTYPE)
                    {
                        val = paramStatus.Value.ToString().ToLower().Equals(STATIC) ? DHCP : STATIC;
                    }
                }
            }
            return val;
        }


    }
}
