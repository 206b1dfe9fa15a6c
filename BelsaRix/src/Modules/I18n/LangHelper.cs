/*
 * Resolves translation strings for Razor views through the shared Translator, using the current
 * thread's UI culture when no language is given and returning the UNDEF text when a key has no
 * entry; it can also map a translated value back to its key.
 */
using System;
using System.Web;
using System.Web.Mvc;

using System.Threading;

namespace BelsaRix.Modules.I18n
{
    public static class LangHelper
    {
        public const string UNDEF = "undefined";

        public static string GetLangByKey(this HtmlHelper htmlHelper, string key, string lang = "")
        {
            if (lang == null || lang.Trim().Length == 0)
                lang = Thread.CurrentThread.CurrentUICulture.Name;

            string result = Translator.GetInstance().GetLang(key, lang);
            if (result != null)
                return result;
            else
                return UNDEF;
        }

        public static string LangOutJsVar(this HtmlHelper htmlhelper, string key)
        {
            string lang = Thread.CurrentThread.CurrentUICulture.Name;

            string result = Translator.GetInstance().GetLang(key, lang);
            // Emits a JavaScript declaration: for example, key "title" with text "Hello" gives var
            // title = 'Hello'.
            if (result != null)
                return string.Format("var {0} = '{1}'", key, result);
            else
                return string.Format("var {0} = '{1}'", key, UNDEF);
        }

        public static string GetKeyByValue(this HtmlHelper htmlHelper, string value)
        {
            string key = Translator.GetInstance().GetKey(value);
            if (key != null)
                return key;
            else
                return value;
        } 
    }
}
