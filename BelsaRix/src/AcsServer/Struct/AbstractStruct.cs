/*
 * Base for the SOAP body fragments. Each subclass writes itself into a body element with
 * AddThisToBody and reads itself back with ParseBodyOfThis, using the SoapMessageModel passed in.
 */
using BelsaRix.AcsServer.Model;
using System;
using System.Xml;

namespace BelsaRix.AcsServer.Struct
{
    public abstract class AbstractStruct
    {
        /** 讲此类的结构加入到Body的结构中 **/
        public abstract void AddThisToBody(XmlElement body, SoapMessageModel soapMessageModel);

        /** 解析Body结构到此类结构中 **/
        public abstract void ParseBodyOfThis(XmlElement body, SoapMessageModel soapMessageModel);

        protected string GetRequestElement(SoapMessageModel soapMessageModel, XmlElement req, String name)
        {
            // Returns the text of the matching child. When no child matches, the lookup returns
            // null and reading InnerText throws NullReferenceException.
            return GetRequestChildElement(soapMessageModel, req, name).InnerText;
        }

        /// <summary>
        /// Scans direct children only, compares the qualified Name including any prefix, and
        /// returns the first match or null.
        /// </summary>
        protected XmlElement GetRequestChildElement(SoapMessageModel soapMessageModel, XmlElement req, String name)
        {
            XmlNodeList ns = req.ChildNodes;
            XmlElement element = null;
            foreach (XmlNode n in ns)
            {
                if (n.Name == name && n is XmlElement)
                {
                    element = (XmlElement)n;
                    break;
                }
            }
            return element;
        }
    }
}
