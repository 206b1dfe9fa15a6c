/*
 * Routes parsed TR-069 messages to an IResponseHandle by their runtime type. Messages the device
 * starts (Inform, AddObject, TransferComplete, Fault) go through ParseCPERequestMethod. That
 * method may queue a matching reply on the handler's AcsProcessControl, carrying the same
 * RequestId. Replies to ACS requests go through ParseCPEResponseMethod, which calls BeforeParse,
 * then one type-specific handler, then AfterHandle. The handler's AcsProcessControl must already
 * be set for replies to be queued.
 */
using System;

using BelsaRix.AcsServer.Model;

namespace BelsaRix.AcsServer.Control
{
    /// <summary>
    /// 通过回调的方式解析终端对ACS请求的回复报文
    /// </summary>
    public class ResponseParse
    {
        public IResponseHandle IRespHandle { get; private set; }

        /// <summary>
        /// A null handler throws ArgumentNullException, so IRespHandle is never null afterwards.
        /// </summary>
        public ResponseParse(IResponseHandle responseHandle)
        {
            if (responseHandle == null)
            {
                throw new ArgumentNullException();
            }

            this.IRespHandle = responseHandle;
        }

        /// <summary>
        /// 处理终端主动发来的TR069请求
        /// </summary>
        /// <param name="method">Inform对象</param>
        public void ParseCPERequestMethod(AbstractMethod method)
        {
            // When this is null the handlers still run, but no reply is queued and MaxEnvelopes is
            // not recorded.
            AcsProcessControl acsProcess = this.IRespHandle.GetAcsProcessControl();
            AbstractMethod respMethod = null;

            // Device-started messages have no associated ACS request, so the attached object
            // passed here is always null.
            this.IRespHandle.BeforeParse(method, null);

            if (method is Inform)
            {
                // The handler runs before the InformResponse is built. The reply copies the
                // Inform's CWMP namespace version, and the Inform's MaxEnvelopes is stored on the
                // process control.
                this.IRespHandle.ParseInformMethod((Inform)method);

                respMethod = new InformResponse();
                respMethod.SetUrnCwmpVersion(method.GetUrnCwmpVersion());
                if (acsProcess != null)
                {
                    acsProcess.MaxEnvelopes = ((Inform)method).MaxEnvelopes;
                }
            }
            else if (method is AddObject)
            {
                this.IRespHandle.ParseAddObjectMethod((AddObject)method);
                respMethod = new AddObjectResponse();
            }
            else if (method is TransferComplete)
            {
                this.IRespHandle.ParseTranCmpMethod((TransferComplete)method);
                respMethod = new TransferCompleteResponse();
            }
            else if (method is Fault)
            {
                // A Fault gets no reply, and any other message type gets neither a handler call
                // nor a reply. AfterHandle is not called on this path.
                this.IRespHandle.ParseFault((Fault)method, null);
            }

            if (acsProcess != null && respMethod != null)
            {
                // The reply takes the request's RequestId so the device can match it.
                respMethod.RequestId = method.RequestId;
                acsProcess.AddAcsResponseMethod(respMethod);
            }
        }

        /// <summary>
        /// 处理ACS主动发送TR069请求的回复报文
        /// </summary>
        /// <param name="confirmMethod">ACS请求的回复对象</param>
        public void ParseCPEResponseMethod(AcsConfirmMethod confirmMethod)
        {
            // The attached object is the one stored with the original ACS request, and it is
            // passed unchanged to every callback.
            AbstractMethod method = confirmMethod.ResponseMethod;
            object attObj = confirmMethod.AttachObj;

            this.IRespHandle.BeforeParse(method, attObj);

            if (method is GetParameterValuesResponse)
            {
                this.IRespHandle.ParseGetParamValuesResMethod(
                    (GetParameterValuesResponse)method, attObj);
            }
            else if (method is SetParameterValuesResponse)
            {
                this.IRespHandle.ParseSetParamValuesResMethod(
                    (SetParameterValuesResponse)method, attObj);
            }
            else if (method is GetParameterNamesResponse)
            {
                this.IRespHandle.ParseGetParamNamesResMethod(
                    (GetParameterNamesResponse)method, attObj);
            }
            else if (method is SetParameterAttributesResponse)
            {
                this.IRespHandle.ParseSetParamAttrResMethod(
                    (SetParameterAttributesResponse)method, attObj);
            }
            else if (method is GetParameterAttributesResponse)
            {
                this.IRespHandle.ParseGetParamAttrResMethod(
                    (GetParameterAttributesResponse)method, attObj);
            }
            else if (method is AddObjectResponse)
            {
                this.IRespHandle.ParseAddObjectResMethod(
                    (AddObjectResponse)method, attObj);
            }
            else if (method is DeleteObjectResponse)
            {
                this.IRespHandle.ParseDelObjectResMethod(
                    (DeleteObjectResponse)method, attObj);
            }
            else if (method is RebootResponse)
            {
                this.IRespHandle.ParseRebootResMethod((RebootResponse)method, attObj);
            }
            else if (method is DownloadResponse)
            {
                this.IRespHandle.ParseDownloadResMethod(
                    (DownloadResponse)method, attObj);
            }
            else if (method is UploadResponse)
            {
                this.IRespHandle.ParseUploadResMethod(
                    (UploadResponse)method, attObj);
            }
            else if (method is FactoryResetResponse)
            {
                this.IRespHandle.ParseFactoryRestResMethod(
                    (FactoryResetResponse)method, attObj);
            }
            else if (method is GetRPCMethodsResponse)
            {
                this.IRespHandle.ParseGetRPCResMethod(
                    (GetRPCMethodsResponse)method, attObj);
            }
            else if (method is Fault)
            {
                this.IRespHandle.ParseFault((Fault)method, attObj);
            }
            else
            {
                // Any reply type not listed above reaches ParseOtherMethod, so every reply passes
                // through exactly one specific handler.
                this.IRespHandle.ParseOtherMethod(method, attObj);
            }

            // Runs after the type-specific handler, so any waiting task is woken only once status
            // and cache updates are done. If that handler throws, this call is not reached.
            this.IRespHandle.AfterHandle(method, attObj);
        } 
    }
}
