/*
 * Plain data shapes for a batch of ACS requests. Each device request names a device by MAC,
 * carries two flags and a list of methods. A method has a name and an untyped Params value, and
 * the subclasses add the fields used by download, set-value and get-value calls.
 */
using System;
using System.Collections.Generic;
using System.Web;

namespace BelsaRix.AcsServer
{
    public class AcsRequestList
    {
        public List<AcsRequestBean> AcsRequestBeanList { get; set; }
    }
    
    public class AcsRequestBean
    {
        public string Mac { get; set; }
        public bool Favorite { get; set; }
        public bool IsDetail { get; set; }
        public List<AcsMethod> AcsMethods { get; set; }
    }

    public class AcsMethod
    {
        public string Method { get; set; }
        public object Params { get; set; }
    }
    public class DownloadMethod : AcsMethod
    {
        public string CommandKey { get; set; }
        public string Url { get; set; }
        public string FileType { get; set; }
    }
    public class SetParameterValuesMethod : AcsMethod
    {
        public string Name { get; set; }
        public string Value { get; set; }
        public string ValueType { get; set; }
    }
    public class GetParameterValuesMethod : AcsMethod
    {
        public string Name { get; set; }
    }
}
