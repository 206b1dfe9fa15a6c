/*
 * Holds a device's function key layout as three groups of pages, with each page holding a keyed
 * list of Fkey entries.
 */
using System.Collections.Generic;

namespace BelsaRix.Modules.Devices
{
    public class FunctionKey
    {
        public FunctionKey()
        {
            SideKeyPages = new List<KeyPage>();
            DssKeyPages = new List<KeyPage>();
            SoftKeyPages = new List<KeyPage>();
        }
        public List<KeyPage> SideKeyPages { set; get; }
        public List<KeyPage> DssKeyPages { set; get; }
        public List<KeyPage> SoftKeyPages { set; get; }
    }
    public class KeyPage
    {
        /// <summary>
        /// All lists start empty rather than null, so callers can add to them without checks.
        /// </summary>
        public KeyPage()
        {
            FkeyList = new List<Fkey>();
        }
        public string Key { set; get; }
        public List<Fkey> FkeyList { set; get; }
    }
}
