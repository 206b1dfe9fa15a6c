// Stand-in for the Alibaba Cloud SDK's client profile: the region and access key a client signs
// with, and the table of product endpoints (AddEndpoint) a client looks its domain up in.
using System;
using System.Collections.Generic;

namespace Aliyun.Acs.Core.Profile
{
    public interface IClientProfile
    {
        string RegionId { get; }

        string AccessKeyId { get; }

        string AccessKeySecret { get; }
    }

    public class DefaultProfile : IClientProfile
    {
        /// <summary>Domain by region and product (product names compare case-insensitively).</summary>
        private static readonly Dictionary<string, string> Endpoints = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        private DefaultProfile(string regionId, string accessKeyId, string accessKeySecret)
        {
            RegionId = regionId;
            AccessKeyId = accessKeyId;
            AccessKeySecret = accessKeySecret;
        }

        public string RegionId { get; private set; }

        public string AccessKeyId { get; private set; }

        public string AccessKeySecret { get; private set; }

        public static DefaultProfile GetProfile(string regionId, string accessKeyId, string secret)
        {
            return new DefaultProfile(regionId, accessKeyId, secret);
        }

        /// <summary>Registers the domain that serves a product in a region (endpointName names the entry).</summary>
        public static void AddEndpoint(string endpointName, string regionId, string product, string domain)
        {
            if (string.IsNullOrEmpty(regionId) || string.IsNullOrEmpty(product) || string.IsNullOrEmpty(domain))
                throw new ArgumentException("regionId, product and domain are required");
            lock (Endpoints)
            {
                Endpoints[regionId + "|" + product] = domain;
            }
        }

        /// <summary>The registered domain, or null.</summary>
        internal static string FindDomain(string regionId, string product)
        {
            lock (Endpoints)
            {
                string domain;
                return Endpoints.TryGetValue(regionId + "|" + product, out domain) ? domain : null;
            }
        }
    }
}
