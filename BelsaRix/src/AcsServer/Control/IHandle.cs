using BelsaRix.AcsServer.Model;

namespace BelsaRix.AcsServer.Control
{
    /// <summary>
    /// Base contract for all handler types: the AcsProcessControl travels with the handler,
    /// injected through SetAcsProcessControl and read back through GetAcsProcessControl.
    /// </summary>
    public interface IHandle
    {
        AcsProcessControl GetAcsProcessControl();

        void SetAcsProcessControl(AcsProcessControl pcl);
    }

    /// <summary>
    /// Callbacks for everything parsed from a CPE message. The first region covers RPCs the CPE
    /// starts itself, which answer no ACS request and so take no attObj. The second covers replies
    /// to requests the ACS sent, including Fault.
    /// </summary>
    public interface IResponseHandle : IHandle
    {
        #region TR069 Rpc Inform回调
        /// <summary>
        /// 解析前回调（暂用不到）
        /// </summary>
        /// <param name="method">解析后的ACS响应对象</param>
        /// <param name="attObj">ACS请求的关联对象</param>
        void BeforeParse(AbstractMethod method, object attObj);

        /// <summary>
        /// 解析后回调（主要是信号通知）
        /// </summary>
        /// <param name="method">解析后的ACS响应对象</param>
        /// <param name="attObj">ACS请求的关联对象</param>
        void AfterHandle(AbstractMethod method, object attObj);

        /// <summary>
        /// 处理AddObject演示方法
        /// </summary>
        /// <param name="addObj">AddObject对象</param>
        void ParseAddObjectMethod(AddObject addObj);

        /// <summary>
        /// 处理Inform回调
        /// </summary>
        /// <param name="inform">Inform方法对象</param>
        void ParseInformMethod(Inform inform);

        /// <summary>
        /// 处理TransferComplete回调
        /// </summary>
        /// <param name="tranfCmp">TransferComplete方法对象</param>
        void ParseTranCmpMethod(TransferComplete tranfCmp);
        #endregion

        #region 终端response（含Err应答）回调
        /// <summary>
        /// 处理GetParameterValues回复
        /// </summary>
        /// <param name="getParamValuesRes">GetParameterValuesResponse对象</param>
        /// <param name="attObj">关联ACS请求对象</param>
        void ParseGetParamValuesResMethod(GetParameterValuesResponse getParamValuesRes, object attObj);

        /// <summary>
        /// 处理SetParameterValuesResponse回调
        /// </summary>
        ///<param name="setParamValuesRes">SetParameterValuesResponse应答对象</param>
        /// <param name="attObj">关联ACS请求对象</param>
        void ParseSetParamValuesResMethod(SetParameterValuesResponse setParamValuesRes, object attObj);

        /// <summary>
        /// 处理GetParameterNames回调
        /// </summary>
        /// <param name="getParamNamesRes">GetParameterNamesRespons对象</param>
        /// <param name="attObj">关联ACS请求对象</param>
        void ParseGetParamNamesResMethod(GetParameterNamesResponse getParamNamesRes, object attObj);

        /// <summary>
        /// 处理GetParameterAttributesRespons回调
        /// </summary>
        /// <param name="getParamAttrRes">GetParameterAttributesRespons对象</param>
        /// <param name="attObj">关联ACS请求对象</param>
        void ParseGetParamAttrResMethod(GetParameterAttributesResponse getParamAttrRes, object attObj);

        /// <summary>
        /// 处理SetParameterAttributesResponse回调
        /// </summary>
        /// <param name="setParamAttrRes">SetParameterAttributesResponse对象</param>
        /// <param name="attObj">关联ACS请求对象</param>
        void ParseSetParamAttrResMethod(SetParameterAttributesResponse setParamAttrRes, object attObj);

        /// <summary>
        /// 处理AddObjectResponse回调
        /// </summary>
        /// <param name="addObjectRes">AddObjectResponse对象</param>
        /// <param name="attObj">关联ACS请求对象</param>
        void ParseAddObjectResMethod(AddObjectResponse addObjectRes, object attObj);

        /// <summary>
        /// 处理DeleteObjectRespones 回调
        /// </summary>
        /// <param name="delObjectRes">DeleteObjectRespones 对象</param>
        /// <param name="attObj">关联ACS请求对象</param>
        void ParseDelObjectResMethod(DeleteObjectResponse delObjectRes, object attObj);

        /// <summary>
        /// 处理RebootResponse回调
        /// </summary>
        /// <param name="rebootRes">RebootResponse对象</param>
        /// <param name="attObj">关联ACS请求对象</param>
        void ParseRebootResMethod(RebootResponse rebootRes, object attObj);

        /// <summary>
        /// 处理DownloadRespones
        /// </summary>
        /// <param name="downLoadRes">DownloadRespones对象</param>
        /// <param name="attObj">关联ACS请求对象</param>
        void ParseDownloadResMethod(DownloadResponse downLoadRes, object attObj);

        /// <summary>
        /// 处理UploadResponse回调
        /// </summary>
        /// <param name="upLoadRes">UploadResponse对象</param>
        /// <param name="attObj">关联ACS请求对象</param>
        void ParseUploadResMethod(UploadResponse upLoadRes, object attObj);

        /// <summary>
        /// 处理FactoryReset回调
        /// </summary>
        /// <param name="fRestLoadRes">FactoryResetResponse对象</param>
        /// <param name="attObj">关联ACS请求对象</param>
        void ParseFactoryRestResMethod(FactoryResetResponse fRestLoadRes, object attObj);

        /// <summary>
        /// 处理Fault回调
        /// </summary>
        /// <param name="fault">Fault方法对象</param>
        /// <param name="attObj">关联ACS请求对象</param>
        void ParseFault(Fault fault, object attObj);

        /// <summary>
        /// 处理GetRPCMethodsResponse回调
        /// </summary>
        /// <param name="grpcMethods">GetRPCMethodsResponse对象</param>
        /// <param name="attObj">关联ACS请求对象</param>
        void ParseGetRPCResMethod(GetRPCMethodsResponse grpcMethods, object attObj);

        /// <summary>
        /// 处理其他方法的回调
        /// </summary>
        /// <param name="otherMethod">其他方法对象</param>
        /// <param name="attObj">关联ACS请求对象</param>
        void ParseOtherMethod(AbstractMethod otherMethod, object attObj);
        #endregion
    }

    /// <summary>
    /// One callback per standard TR-069 Inform event code, each given the whole Inform rather than
    /// only the event. Internal, so only this assembly can implement or call it.
    /// </summary>
    internal interface IInformHandle : IHandle
    {
        /// <summary>
        /// Event code 0 BOOTSTRAP: first contact with this ACS.
        /// </summary>
        void BootstrapEvent(Inform inform);

        /// <summary>
        /// Event code 1 BOOT.
        /// </summary>
        void BootEvent(Inform inform);

        /// <summary>
        /// Event code 2 PERIODIC: the periodic Inform interval elapsed.
        /// </summary>
        void PeriodicEvent(Inform inform);

        /// <summary>
        /// Event code 3 SCHEDULED, requested earlier through ScheduleInform.
        /// </summary>
        void ScheduleEvent(Inform inform);

        /// <summary>
        /// Event code 4 VALUE CHANGE: a parameter with notification enabled changed.
        /// </summary>
        void ValueChangeEvent(Inform inform);

        /// <summary>
        /// Event code 5 KICKED.
        /// </summary>
        void KickedEvent(Inform inform);

        /// <summary>
        /// Event code 6 CONNECTION REQUEST: the ACS triggered this session.
        /// </summary>
        void ConnectionRequestEvent(Inform inform);

        /// <summary>
        /// Event code 7 TRANSFER COMPLETE, arriving with a TransferComplete RPC after a Download or
        /// Upload.
        /// </summary>
        void TransferCompleteEvent(Inform inform);

        /// <summary>
        /// Event code 8 DIAGNOSTICS COMPLETE.
        /// </summary>
        void DiagnosticsCompleteEvent(Inform inform);

        /// <summary>
        /// 自定义TR069事件处理回调
        /// </summary>
        /// <param name="inform"></param>
        void SelfDefineEvent(Inform inform);
    }
}
