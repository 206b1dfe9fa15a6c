/*
 * Replaces $KEY$ placeholders in text with values looked up through LangHelper. A key that has no
 * translation is left as its bare name.
 */
using BelsaRix.Modules.I18n;
using System;
using System.Text.RegularExpressions;

namespace BelsaRix.Maintain.VersionManagement
{
    public class LanguageTranslater
    {
        /// <summary>
        /// 键的样式
        /// </summary>
        private const string KEY_PATTERN = @"\$(.+?)\$";

        /// <summary>
        /// 构造函数
        /// </summary>
        public LanguageTranslater()
        {

        }

        /// <summary>
        /// 内容自适应
        /// </summary>
        /// <param name="content"></param>
        public string AdaptContent(string content)
        {
            // Null or whitespace-only content returns an empty string, not null.
            if (content == null || content.Trim().Length == 0) return "";
            Regex regex = new Regex(KEY_PATTERN);
            MatchCollection matches = regex.Matches(content);
            if (matches != null && matches.Count > 0)
            {
                foreach (Match match in matches)
                {
                    // The lazy pattern matches the shortest span between two dollar signs, so "$A$
                    // and $B$" yields $A$ and $B$. Replace swaps every occurrence at once, so a
                    // repeated key is already gone when its later matches come up.
                    content = content.Replace(match.Value, TranslateKey(match.Value));
                }
            }
            return content;
        }

        /// <summary>
        /// 翻译键为指定语言
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        private string TranslateKey(string key)
        {
            if (key == null || key.Trim().Length == 0) return "";
            key = key.Replace("$", "");
            string lang = LangHelper.GetLangByKey(null, key, "");
            // A lookup reported as "undefined" falls back to the key with its dollar signs
            // stripped, so $FOO$ becomes FOO.
            if (lang == "undefined") lang = key;
            return lang;
        }
    }
}
