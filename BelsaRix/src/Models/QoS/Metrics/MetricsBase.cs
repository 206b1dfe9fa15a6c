/*
 * Base for the metric records: the constructor calls the abstract Parse, so each subclass fills
 * its fields during construction and uses Split to break the string into pairs.
 */
using System;
using System.Collections.Generic;

namespace BelsaRix.Models.QoS.Metrics
{
    /// rfc 6035
    /// <summary>
    /// RFC 3611 6.1 
    /// </summary>
    public abstract class MetricsBase
    {
        public string Content { get;private set; }
        public MetricsBase(string content)
        {
            this.Parse(content);
        }
        public Dictionary<string,string> Split(string content)
        {
            if (content == null || content.Trim().Length == 0) return null;
            Dictionary<string, string> parms = new Dictionary<string, string>();
            
            string[] contents = content.Split(' ');
            if(contents != null && contents.Length > 0 )
            {
                foreach(var item in contents)
                {
                    string it = item.Trim();
                    if (it.Length == 0) continue;

                    // A token must split into exactly two parts, so "A=1=2" and "A" are dropped
                    // while "A=" keeps an empty value.
                    string[] info = it.Split('=');
                    if(info.Length == 2)
                    {
                        // A repeated key makes Add throw ArgumentException out of the constructor.
                        parms.Add(info[0], info[1]);
                    }
                }
            }

            return parms;
        }

        public abstract void Parse(string content);

        public abstract string Recover();
    }
}
