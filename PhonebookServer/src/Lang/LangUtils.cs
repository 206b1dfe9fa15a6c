using System;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Windows;

namespace PhonebookServer.Lang
{
    /// <summary>
    /// Texts of the window in the current language: the STR_ and MSG_ strings of the resource
    /// dictionary Lang/&lt;culture&gt;.xaml (en-US, zh-CN) merged into the application's
    /// resources, which the pages also use as DynamicResource.
    /// </summary>
    public class LangUtils
    {
        private const string DEFAULT_LANG = "en-US";

        // the merged dictionary (typed object so that this class loads where WPF does not)
        private static object _current = null;

        /// <summary>
        /// The text for the key; the key itself when there is none (or no window toolkit).
        /// </summary>
        public static string GetDynamicString(string key)
        {
            if (string.IsNullOrEmpty(key))
                return string.Empty;
            try
            {
                string text = FindString(key);
                return text ?? key;
            }
            catch (Exception)
            {
                // WPF is not available (Mono)
                return key;
            }
        }

        /// <summary>
        /// Merges the dictionary of the culture (zh-* gives zh-CN, any other en-US) into the
        /// application's resources, replacing the one merged before.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void SetLanguage(CultureInfo culture)
        {
            string name = culture != null && culture.Name.StartsWith("zh", StringComparison.OrdinalIgnoreCase) ? "zh-CN" : DEFAULT_LANG;
            ResourceDictionary dict = new ResourceDictionary();
            dict.Source = new Uri("/PhonebookServer;component/src/Lang/" + name + ".xaml", UriKind.Relative);
            var merged = Application.Current.Resources.MergedDictionaries;
            if (_current != null)
                merged.Remove((ResourceDictionary)_current);
            merged.Add(dict);
            _current = dict;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static string FindString(string key)
        {
            if (Application.Current == null)
                return null;
            return Application.Current.TryFindResource(key) as string;
        }
    }
}
