// Stand-in for the Alibaba Cloud SDK client. GetAcsResponse checks the profile, the endpoint and
// the request's required parameters, records the call in the outbox (see Http/OutboxJson.cs)
// and answers Code "OK"; a request missing a parameter is answered with an error code and not
// recorded. Nothing is sent over the network.
using System;
using System.Collections.Generic;
using System.Globalization;
using Aliyun.Acs.Core.Http;
using Aliyun.Acs.Core.Profile;
using SmsStandIn;

namespace Aliyun.Acs.Core
{
    public interface IAcsClient
    {
        T GetAcsResponse<T>(AcsRequest<T> request) where T : AcsResponse;
    }

    public abstract class AcsResponse
    {
        /// <summary>Id the service gives each call.</summary>
        public string RequestId { get; set; }
    }

    /// <summary>An API call of one product: its action, version and parameters.</summary>
    public abstract class AcsRequest<T> where T : AcsResponse
    {
        private readonly Dictionary<string, string> _parameters = new Dictionary<string, string>();

        protected AcsRequest(string product, string version, string actionName)
        {
            Product = product;
            Version = version;
            ActionName = actionName;
        }

        public string Product { get; private set; }

        public string Version { get; private set; }

        public string ActionName { get; private set; }

        /// <summary>Parameters set so far (a null value removes one).</summary>
        public IDictionary<string, string> QueryParameters
        {
            get { return _parameters; }
        }

        protected void PutQueryParameter(string name, string value)
        {
            if (value == null)
                _parameters.Remove(name);
            else
                _parameters[name] = value;
        }

        protected string GetQueryParameter(string name)
        {
            string value;
            return _parameters.TryGetValue(name, out value) ? value : null;
        }

        /// <summary>
        /// Null when the parameters are acceptable, else the error code and message the service
        /// answers with.
        /// </summary>
        public abstract KeyValuePair<string, string>? Check();

        /// <summary>Builds the typed response from the answered fields (Code, Message, RequestId, BizId).</summary>
        public abstract T GetResponse(IDictionary<string, string> fields);
    }

    public class DefaultAcsClient : IAcsClient
    {
        public const string OUTBOX_FILE = "aliyun.log";

        private readonly IClientProfile _profile;

        public DefaultAcsClient(IClientProfile profile)
        {
            if (profile == null)
                throw new ArgumentNullException("profile");
            _profile = profile;
        }

        /// <summary>
        /// Throws InvalidOperationException for a client-side error (no credentials, no endpoint for
        /// the product in the profile's region); service-side errors come back in the response.
        /// </summary>
        public T GetAcsResponse<T>(AcsRequest<T> request) where T : AcsResponse
        {
            if (request == null)
                throw new ArgumentNullException("request");
            if (string.IsNullOrEmpty(_profile.AccessKeyId) || string.IsNullOrEmpty(_profile.AccessKeySecret))
                throw new InvalidOperationException("The profile has no access key");
            string domain = DefaultProfile.FindDomain(_profile.RegionId, request.Product);
            if (domain == null)
                throw new InvalidOperationException("No endpoint for product " + request.Product + " in region " + _profile.RegionId);

            var fields = new Dictionary<string, string>();
            fields["RequestId"] = Guid.NewGuid().ToString().ToUpperInvariant();
            KeyValuePair<string, string>? error = request.Check();
            if (error != null)
            {
                fields["Code"] = error.Value.Key;
                fields["Message"] = error.Value.Value;
                return request.GetResponse(fields);
            }

            var parameters = new Dictionary<string, string>(request.QueryParameters);
            parameters["Action"] = request.ActionName;
            parameters["Version"] = request.Version;
            parameters["RegionId"] = _profile.RegionId;
            parameters["AccessKeyId"] = _profile.AccessKeyId;
            fields["Code"] = "OK";
            fields["Message"] = "OK";
            fields["BizId"] = DateTime.UtcNow.Ticks.ToString(CultureInfo.InvariantCulture);
            Outbox.Append(OUTBOX_FILE, OutboxJson.ToJson(new[]
            {
                new KeyValuePair<string, object>("time", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)),
                new KeyValuePair<string, object>("url", "https://" + domain + "/"),
                new KeyValuePair<string, object>("requestId", fields["RequestId"]),
                new KeyValuePair<string, object>("bizId", fields["BizId"]),
                new KeyValuePair<string, object>("params", parameters)
            }) + "\n");
            return request.GetResponse(fields);
        }
    }
}
